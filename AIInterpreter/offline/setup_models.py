"""Prepares the app's offline runtime; the app runs it through OfflineModelManager.InstallAsync.

It creates the private Python runtime (a venv) where the app looks for it, installs faster-whisper
and argostranslate into it, downloads the speech model, installs the translation packages between
English and Chinese, Russian and Spanish, downloads the voice worker's models and finally writes the
ready file. Each step prints a progress line; any failure exits non-zero. It needs the network.
"""
import os
import subprocess
import sys
import tarfile
import tempfile
import urllib.request
import venv

APP = os.path.join(os.environ["LOCALAPPDATA"], "AIInterpreter")
RUNTIME = os.path.join(APP, "offline-runtime")
PYTHON = os.path.join(RUNTIME, "Scripts", "python.exe")
WHISPER = os.path.join(APP, "whisper")
VOICES = os.path.join(APP, "voices")
READY = os.path.join(APP, "offline-ready.txt")
VOICE_MODELS = ["kokoro-int8-multi-lang-v1_0", "vits-piper-ru_RU-dmitri-medium", "vits-piper-es_ES-davefx-medium"]
VOICE_URL = "https://github.com/k2-fsa/sherpa-onnx/releases/download/tts-models/{}.tar.bz2"
# argos translates through English, so each language needs a package each way with English.
PAIRS = {("en", "zh"), ("zh", "en"), ("en", "ru"), ("ru", "en"), ("en", "es"), ("es", "en")}


def step(text):
    print(text, flush=True)


def run_in_runtime(*arguments):
    subprocess.run([PYTHON, *arguments], check=True)


def install_translation_packages():
    """Runs inside the private runtime, where argostranslate is installed."""
    import argostranslate.package

    argostranslate.package.update_package_index()
    for package in argostranslate.package.get_available_packages():
        if (package.from_code, package.to_code) in PAIRS:
            step(f"正在安装翻译包 {package.from_code} → {package.to_code}…")
            argostranslate.package.install_from_path(package.download())


def main():
    if sys.argv[1:] == ["translation-packages"]:
        install_translation_packages()
        return 0
    step("正在创建离线运行环境…")
    venv.create(RUNTIME, with_pip=True)
    step("正在安装语音识别与翻译组件…")
    run_in_runtime("-m", "pip", "install", "--upgrade", "faster-whisper", "argostranslate")
    step("正在下载语音识别模型…")
    run_in_runtime("-c", "import sys\nfrom faster_whisper import download_model\ndownload_model('small', output_dir=sys.argv[1])", WHISPER)
    step("正在下载翻译模型…")
    run_in_runtime(os.path.abspath(__file__), "translation-packages")
    os.makedirs(VOICES, exist_ok=True)
    for name in VOICE_MODELS:
        step(f"正在下载外语人声 {name}…")
        with tempfile.TemporaryDirectory() as folder:
            archive = os.path.join(folder, name + ".tar.bz2")
            urllib.request.urlretrieve(VOICE_URL.format(name), archive)
            with tarfile.open(archive) as voices:
                voices.extractall(VOICES)
    with open(READY, "w", encoding="utf-8") as ready:
        ready.write("ready\n")
    step("离线模型已准备完成。")
    return 0


if __name__ == "__main__":
    sys.exit(main())
