"""Stand-in for torchaudio, which MiKara's CUDA setup installs next to torch; nothing of it is
called."""
__version__ = "2.5.1"
