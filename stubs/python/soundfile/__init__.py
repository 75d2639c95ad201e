"""Stand-in for the SoundFile package (not installable here). MiKara only checks that it imports
next to Demucs; nothing of it is called."""
__version__ = "0.12.1"
