"""Stand-in for torch.version of a CPU build: no CUDA version."""
cuda = None
