"""Stand-in for PyTorch, CPU build (PyTorch cannot be installed on this machine).

Only what MiKara's environment probe reads: the version string, torch.version.cuda (None for a
CPU build) and torch.cuda.is_available() (False).
"""
from . import cuda, version

__version__ = "2.5.1+cpu"
