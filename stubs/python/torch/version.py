"""Stand-in for torch.version: the CUDA version the build was made for, None for a CPU build."""
cuda = None
