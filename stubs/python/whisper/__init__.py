"""Stand-in for OpenAI Whisper (its models cannot be downloaded here).

load_model(name, device) returns a model whose transcribe() decodes the audio through ffmpeg as
Whisper does (16 kHz mono), finds the voiced stretches by their energy and makes each stretch one
word. The words are named, in order, by the initial prompt's words, then "la"; a pause of a second
or more starts a new segment. The language is the one asked for, else "de". Standard library only.
"""
import array
import math
import subprocess
import sys

SAMPLE_RATE = 16000
FRAME = SAMPLE_RATE // 100  # 10 ms
MIN_WORD_FRAMES = 5
MAX_GAP_FRAMES = 5
SEGMENT_PAUSE = 1.0


def load_audio(file, sr=SAMPLE_RATE):
    command = ["ffmpeg", "-nostdin", "-threads", "0", "-i", file, "-f", "s16le", "-ac", "1", "-acodec", "pcm_s16le", "-ar", str(sr), "-"]
    output = subprocess.run(command, capture_output=True, check=True).stdout
    samples = array.array("h")
    samples.frombytes(output[: len(output) // 2 * 2])
    if sys.byteorder != "little":
        samples.byteswap()
    return [s / 32768.0 for s in samples]


def _voiced_stretches(samples):
    energies = []
    for start in range(0, len(samples) - FRAME + 1, FRAME):
        chunk = samples[start:start + FRAME]
        energies.append(math.sqrt(sum(s * s for s in chunk) / FRAME))
    if not energies:
        return []
    threshold = max(max(energies) * 0.1, 1e-4)
    stretches, begin, silent = [], None, 0
    for index, energy in enumerate(energies + [0.0] * (MAX_GAP_FRAMES + 1)):
        if energy >= threshold:
            if begin is None:
                begin = index
            silent, end = 0, index + 1
        elif begin is not None:
            silent += 1
            if silent > MAX_GAP_FRAMES:
                if end - begin >= MIN_WORD_FRAMES:
                    stretches.append((begin * FRAME / SAMPLE_RATE, end * FRAME / SAMPLE_RATE))
                begin = None
    return stretches


class Whisper:
    def __init__(self, name, device):
        self.name = name
        self.device = device

    def transcribe(self, audio, language=None, word_timestamps=False, initial_prompt=None, **kwargs):
        samples = load_audio(audio) if isinstance(audio, str) else list(audio)
        names = (initial_prompt or "").split()
        words = [
            {"word": " " + (names[i] if i < len(names) else "la"), "start": round(start, 2), "end": round(end, 2), "probability": 0.9}
            for i, (start, end) in enumerate(_voiced_stretches(samples))
        ]
        segments = []
        for word in words:
            if not segments or word["start"] - segments[-1]["words"][-1]["end"] >= SEGMENT_PAUSE:
                segments.append({"id": len(segments), "start": word["start"], "words": []})
            segments[-1]["words"].append(word)
        for segment in segments:
            segment["end"] = segment["words"][-1]["end"]
            segment["text"] = "".join(w["word"] for w in segment["words"])
            if not word_timestamps:
                del segment["words"]
        return {"text": "".join(s["text"] for s in segments), "segments": segments, "language": language or "de"}


def load_model(name, device=None, download_root=None, in_memory=False):
    return Whisper(name, device or "cpu")
