"""Stand-in for `python -m demucs --two-stems vocals -n MODEL -d DEVICE -o OUT FILE...`.

Instead of a neural model it splits a 16-bit stereo WAV by its stereo image, the way a plain
karaoke filter does: vocals.wav is the centre (L+R)/2 on both channels, no_vocals.wav the sides
(L-R)/2 and its negative. The files land where Demucs puts them: OUT/MODEL/<input name>/.
Standard library only.
"""
import argparse
import array
import os
import sys
import wave


def split(path, destination):
    with wave.open(path, "rb") as source:
        channels, width, rate, frames = source.getnchannels(), source.getsampwidth(), source.getframerate(), source.getnframes()
        if width != 2:
            raise SystemExit("stand-in demucs reads 16-bit WAV only: " + path)
        samples = array.array("h")
        samples.frombytes(source.readframes(frames))
    if sys.byteorder != "little":
        samples.byteswap()
    if channels == 1:
        left = right = samples
    else:
        left, right = samples[0::channels], samples[1::channels]

    centre, sides = array.array("h"), array.array("h")
    for l, r in zip(left, right):
        mid, side = (l + r) // 2, (l - r) // 2
        centre.extend((mid, mid))
        sides.extend((side, -side))

    os.makedirs(destination, exist_ok=True)
    for name, data in (("vocals.wav", centre), ("no_vocals.wav", sides)):
        if sys.byteorder != "little":
            data.byteswap()
        with wave.open(os.path.join(destination, name), "wb") as target:
            target.setnchannels(2)
            target.setsampwidth(2)
            target.setframerate(rate)
            target.writeframes(data.tobytes())


def main():
    parser = argparse.ArgumentParser(prog="demucs")
    parser.add_argument("tracks", nargs="+")
    parser.add_argument("--two-stems", dest="two_stems")
    parser.add_argument("-n", "--name", default="htdemucs")
    parser.add_argument("-d", "--device", default="cpu")
    parser.add_argument("-o", "--out", default="separated")
    args = parser.parse_args()
    if args.two_stems != "vocals":
        raise SystemExit("stand-in demucs supports --two-stems vocals only")
    if args.device == "cuda":
        import torch
        if not torch.cuda.is_available():
            raise SystemExit("CUDA requested but torch.cuda.is_available() is False")

    for track in args.tracks:
        name = os.path.splitext(os.path.basename(track))[0]
        destination = os.path.join(args.out, args.name, name)
        print(f"Separating track {track}", flush=True)
        split(track, destination)
        print(f"Separated tracks will be stored in {os.path.abspath(os.path.join(args.out, args.name))}", flush=True)


if __name__ == "__main__":
    main()
