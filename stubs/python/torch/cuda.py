"""Stand-in for torch.cuda of a CPU build: no CUDA device is available."""


def is_available():
    return False


def get_device_name(device=None):
    raise RuntimeError("Found no NVIDIA driver on your system.")
