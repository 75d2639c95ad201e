"""Stand-in for PyTorch (PyTorch cannot be installed on this machine).

Only what MiKara's environment probe and the demucs stand-in read: the version string,
torch.version.cuda and torch.cuda. As it stands here it is a CPU build (version.cuda is None, CUDA
unavailable); stubs/make_wheels.py also packs it as a CUDA build, whose CUDA is available while
nvidia-smi answers.
"""
from . import cuda, version

__version__ = "2.5.1+cpu"
