"""Stand-in for faster-whisper, which is not served here: only the members the offline worker calls.

WhisperModel needs an existing model folder, as a local model does. transcribe reads the WAV it is
given and returns one segment whose text is computed from the audio: its length in seconds and
the language asked for. No speech is recognized.
"""
import os
import wave
from collections import namedtuple

Segment = namedtuple("Segment", "start end text")
TranscriptionInfo = namedtuple("TranscriptionInfo", "language duration")


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default"):
        if not os.path.isdir(model_size_or_path):
            raise ValueError("no model folder at " + model_size_or_path)

    def transcribe(self, audio, language=None, **options):
        with wave.open(audio, "rb") as source:
            seconds = source.getnframes() / source.getframerate()
        segments = [Segment(0.0, seconds, f" {seconds:.1f} seconds of {language} speech")] if seconds > 0 else []
        return iter(segments), TranscriptionInfo(language, seconds)
