"""Stand-in for Demucs (its models cannot be downloaded here). Run as `python -m demucs`; see
__main__.py."""
__version__ = "4.0.1"
