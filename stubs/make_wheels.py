"""Stand-in for the package indexes that MiKara's CUDA setup and Whisper install read from (PyPI and
the PyTorch indexes cannot be reached here).

Packs the stand-in packages in stubs/python as wheels into OUT, for pip to read through
PIP_NO_INDEX=1 and PIP_FIND_LINKS=OUT: torch as a CUDA build (2.5.1+cu128, CUDA 12.8), torchaudio,
demucs, soundfile and openai-whisper. The CPU build of torch goes to OUT/cpu, where find-links does
not look, to be installed by its path. Standard library only.

    python3 make_wheels.py OUT
"""
import base64
import hashlib
import os
import sys
import zipfile

HERE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "python")


def package_files(package, replacements):
    root = os.path.join(HERE, package)
    for name in sorted(os.listdir(root)):
        if name.endswith(".py"):
            with open(os.path.join(root, name), encoding="utf-8") as handle:
                text = handle.read()
            for old, new in replacements.get(name, []):
                text = text.replace(old, new)
            yield f"{package}/{name}", text.encode("utf-8")


def write_wheel(folder, distribution, version, package, replacements=None):
    os.makedirs(folder, exist_ok=True)
    stem = f"{distribution.replace('-', '_')}-{version}"
    info = f"{stem}.dist-info"
    files = list(package_files(package, replacements or {}))
    files.append((f"{info}/METADATA", f"Metadata-Version: 2.1\nName: {distribution}\nVersion: {version}\n".encode()))
    files.append((f"{info}/WHEEL", b"Wheel-Version: 1.0\nGenerator: mikara-make-wheels\nRoot-Is-Purelib: true\nTag: py3-none-any\n"))
    record = []
    for name, data in files:
        digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
        record.append(f"{name},sha256={digest},{len(data)}")
    record.append(f"{info}/RECORD,,")
    files.append((f"{info}/RECORD", ("\n".join(record) + "\n").encode()))
    path = os.path.join(folder, f"{stem}-py3-none-any.whl")
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as wheel:
        for name, data in files:
            wheel.writestr(name, data)
    return path


def main(out):
    cuda_build = {"__init__.py": [("+cpu", "+cu128")], "version.py": [("cuda = None", 'cuda = "12.8"')]}
    write_wheel(out, "torch", "2.5.1+cu128", "torch", cuda_build)
    write_wheel(os.path.join(out, "cpu"), "torch", "2.5.1+cpu", "torch")
    write_wheel(out, "torchaudio", "2.5.1", "torchaudio")
    write_wheel(out, "demucs", "4.0.1", "demucs")
    write_wheel(out, "soundfile", "0.12.1", "soundfile")
    write_wheel(out, "openai-whisper", "20240930", "whisper")


if __name__ == "__main__":
    main(sys.argv[1])
