"""Stand-in for torch.cuda: a CUDA build sees the GPUs that nvidia-smi lists, a CPU build none."""
import subprocess

from . import version


def _gpu_names():
    if version.cuda is None:
        return []
    try:
        answer = subprocess.run(["nvidia-smi", "--query-gpu=name", "--format=csv,noheader"], capture_output=True, text=True)
    except OSError:
        return []
    return [line.strip() for line in answer.stdout.splitlines() if line.strip()] if answer.returncode == 0 else []


def is_available():
    return bool(_gpu_names())


def get_device_name(device=None):
    names = _gpu_names()
    if not names:
        raise RuntimeError("Found no NVIDIA driver on your system.")
    return names[device if isinstance(device, int) else 0]
