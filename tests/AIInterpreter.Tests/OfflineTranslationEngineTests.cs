/*
 * Runs the offline translation engine as the main window joins it, on this machine's python3 with
 * the recognizer and translator stand-ins, and the self-test's speech from the voice worker.
 */
using AIInterpreter.Models;
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

[Collection("offline runtime")]
public class OfflineTranslationEngineTests
{
    private readonly OfflineRuntime _runtime;

    public OfflineTranslationEngineTests(OfflineRuntime runtime) => _runtime = runtime;

    [Fact]
    public async Task SelfTestSpeechIsRecognizedThenTranslatedToChinese()
    {
        var language = TranslationLanguage.FromCode("en");
        var events = new List<string>();
        var translated = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var engine = new OfflineTranslationEngine { SpeakOutgoing = false, TargetLanguage = language.Code };
        engine.SourceText += (direction, text) => { lock (events) events.Add("source " + direction + " " + text); };
        engine.TranslatedText += (direction, text) => { lock (events) events.Add("translation " + direction); translated.TrySetResult(text); };
        await engine.StartAsync(default);
        var audio = await CaptionSelfTest.CreateAudioAsync(language, TypedMessageService.GetVoices("en")[0]);
        for (var offset = 0; offset < audio.Length; offset += 4800)
            engine.EnqueueAudio("en-zh", audio.AsMemory(offset, Math.Min(4800, audio.Length - offset)));
        engine.EnqueueAudio("en-zh", new byte[48000]);

        var result = await translated.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.StartsWith("[en→zh] ", result);
        Assert.Equal(2, events.Count);
        Assert.Equal("source en-zh " + result["[en→zh] ".Length..], events[0]);
        Assert.Equal("translation en-zh", events[1]);
    }

    [Fact]
    public async Task TwoWaySpeechIsTranslatedAndSpokenAsWave()
    {
        var wave = new TaskCompletionSource<(string, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var engine = new OfflineTranslationEngine { SpeakOutgoing = true, SpeechRate = 2, TargetLanguage = "ru" };
        engine.TranslatedWave += (direction, audio) => wave.TrySetResult((direction, audio));
        engine.Faulted += ex => wave.TrySetException(ex);
        await engine.StartAsync(default);
        var speech = await CaptionSelfTest.CreateAudioAsync(TranslationLanguage.FromCode("ru"), TypedMessageService.GetVoices("ru")[0]);
        engine.EnqueueAudio("zh-en", speech);
        engine.EnqueueAudio("zh-en", new byte[48000]);

        var (direction, audio) = await wave.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal("zh-en", direction);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(audio, 0, 4));
    }

    [Fact]
    public async Task SilenceAloneGivesNoText()
    {
        var texts = new List<string>();
        var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var engine = new OfflineTranslationEngine { TargetLanguage = "es" };
        engine.SourceText += (_, text) => texts.Add(text);
        engine.TranslatedText += (_, text) => { texts.Add(text); answered.TrySetResult(); };
        await engine.StartAsync(default);
        engine.EnqueueAudio("en-zh", new byte[24000 * 2 * 3]);
        // The worker answers in order, so the text's translation comes after anything the silence gave.
        engine.EnqueueText("zh-en", "你好");

        await answered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(new[] { "[zh→es] 你好" }, texts);
    }

    [Fact]
    public async Task StartFailsWithoutReadyRuntimeOrWithAWorkerThatEnds()
    {
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", OfflineRuntime.Prepare(ready: false, model: true));
            await using (var engine = new OfflineTranslationEngine())
                Assert.Contains("尚未准备离线模型", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(default))).Message);

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", OfflineRuntime.Prepare(ready: true, model: false));
            await using (var engine = new OfflineTranslationEngine())
                Assert.Contains("离线识别模型无法加载", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(default))).Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _runtime.Root);
        }
    }
}
