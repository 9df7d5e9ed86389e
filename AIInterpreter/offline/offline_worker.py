"""Offline speech and translation worker for the app's OfflineTranslationEngine.

Arguments: the speech model folder and the target language (en, ru or es). It prints a ready line,
then reads one JSON object a line: {"type":"audio","direction":...,"pcm":base64} with 24 kHz 16-bit
mono PCM, {"type":"text","direction":...,"text":...} or {"type":"close"}. "en-zh" is the other
party (target language to Chinese), "zh-en" the user (Chinese to the target language). Audio is
gathered per direction into utterances by level; an utterance ends after a short silence or at a
length cap, is recognized with faster-whisper and translated with argostranslate. Each answer is
one JSON line: progress, source, translation or error.
"""
import base64
import io
import json
import math
import sys
import wave
from array import array

import argostranslate.translate
from faster_whisper import WhisperModel

RATE = 24000
FRAME_BYTES = RATE // 50 * 2  # 20 ms of 16-bit samples
LEVEL = 0.01  # root mean square of a frame that counts as speech, 1 being full scale
END_FRAMES = 30  # 0.6 s of silence ends an utterance
MAX_BYTES = RATE * 2 * 15  # an utterance is cut at 15 s


def send(message):
    print(json.dumps(message), flush=True)


def level(frame):
    samples = array("h", frame)
    return math.sqrt(sum(s * s for s in samples) / len(samples)) / 32768


class Utterances:
    """Gathers one direction's audio and yields each finished utterance."""

    def __init__(self):
        self.pending = bytearray()
        self.speech = bytearray()
        self.silent = 0

    def feed(self, pcm):
        self.pending += pcm
        while len(self.pending) >= FRAME_BYTES:
            frame = bytes(self.pending[:FRAME_BYTES])
            del self.pending[:FRAME_BYTES]
            loud = level(frame) > LEVEL
            if not loud and not self.speech:
                continue
            self.speech += frame
            self.silent = 0 if loud else self.silent + 1
            if self.silent >= END_FRAMES or len(self.speech) >= MAX_BYTES:
                yield bytes(self.speech)
                self.speech = bytearray()
                self.silent = 0


def recognize(model, pcm, language):
    audio = io.BytesIO()
    with wave.open(audio, "wb") as output:
        output.setnchannels(1)
        output.setsampwidth(2)
        output.setframerate(RATE)
        output.writeframes(pcm)
    audio.seek(0)
    segments, _ = model.transcribe(audio, language=language)
    return "".join(segment.text for segment in segments).strip()


def translate(direction, text, source, target):
    send({"type": "progress", "direction": direction, "text": "正在翻译…"})
    send({"type": "translation", "direction": direction, "text": argostranslate.translate.translate(text, source, target)})


def main():
    model_folder, target = sys.argv[1], sys.argv[2]
    try:
        model = WhisperModel(model_folder, device="cpu", compute_type="int8")
    except Exception as error:
        send({"type": "error", "message": "离线识别模型无法加载，请修复 / 更新模型：" + str(error)})
        return 1
    languages = {"en-zh": (target, "zh"), "zh-en": ("zh", target)}
    utterances = {direction: Utterances() for direction in languages}
    send({"type": "ready"})
    for line in sys.stdin:
        try:
            request = json.loads(line)
            if request.get("type") == "close":
                break
            direction = request["direction"]
            source, target_code = languages[direction]
            if request["type"] == "text":
                translate(direction, request["text"], source, target_code)
                continue
            for pcm in utterances[direction].feed(base64.b64decode(request["pcm"])):
                send({"type": "progress", "direction": direction, "text": "正在识别…"})
                text = recognize(model, pcm, source)
                # An utterance with no text sends nothing more.
                if text:
                    send({"type": "source", "direction": direction, "text": text})
                    translate(direction, text, source, target_code)
        except Exception as error:
            send({"type": "error", "message": "离线识别或翻译失败：" + str(error)})
    return 0


if __name__ == "__main__":
    sys.exit(main())
