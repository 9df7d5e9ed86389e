/*
 * Prepares and plays typed replies. The Chinese text is translated by the offline runtime, the
 * translation is spoken by the voice worker (voice-tts), and the WAV is played on one chosen
 * device. One voice worker process is kept while the app runs: requests carry ids and each answer
 * completes the request with the same id. One translation engine is kept for the language last
 * asked for; a cancelled or failed translation drops it, so a late answer can't reach the next
 * request.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AIInterpreter.Services;

/// <summary>A typed reply: its Chinese, the translation and the spoken WAV.</summary>
public sealed record PreparedMessage(string Chinese, string English, byte[] Audio, string Language);

public static class TypedMessageService
{
    /// <summary>
    /// Speakers are ids in kokoro-multi-lang-v1_0 for English; the piper voices hold one speaker.
    /// </summary>
    private static readonly AiVoice[] Voices =
    {
        new("Heart（美式女声）", "en", "en-us", 3, "kokoro-int8-multi-lang-v1_0"),
        new("Michael（美式男声）", "en", "en-us", 16, "kokoro-int8-multi-lang-v1_0"),
        new("Emma（英式女声）", "en", "en-gb", 21, "kokoro-int8-multi-lang-v1_0"),
        new("George（英式男声）", "en", "en-gb", 26, "kokoro-int8-multi-lang-v1_0"),
        new("Dmitri（俄语男声）", "ru", "ru", 0, "vits-piper-ru_RU-dmitri-medium"),
        new("Davefx（西班牙语男声）", "es", "es", 0, "vits-piper-es_ES-davefx-medium")
    };
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> Pending = new();
    private static readonly SemaphoreSlim VoiceGate = new(1, 1);
    private static readonly SemaphoreSlim TranslationGate = new(1, 1);
    private static Process? _voiceWorker;
    private static OfflineTranslationEngine? _translator;
    private static long _nextId;

    public static IReadOnlyList<string> GetVoices(string language) => Voices.Where(v => v.Language == language).Select(v => v.Name).ToArray();
    public static IReadOnlyList<string> GetEnglishVoices() => GetVoices("en");

    /// <summary>
    /// Translates, shows the translation through onEnglish, then speaks it.
    /// </summary>
    public static async Task<PreparedMessage> PrepareAsync(string chinese, CancellationToken token, string? voice, int rate, Action<string> onEnglish, string language = "en")
    {
        var english = await TranslateAsync(chinese, language, token);
        onEnglish(english);
        return await PrepareBilingualAsync(chinese, english, token, voice, rate, language);
    }

    /// <summary>
    /// Speaks the given translation as it is, without translating again.
    /// </summary>
    public static async Task<PreparedMessage> PrepareBilingualAsync(string chinese, string english, CancellationToken token, string? voice, int rate, string language = "en") =>
        new(chinese, english, await SynthesizeAsync(english, token, voice, rate, language), language);

    private static async Task<string> TranslateAsync(string chinese, string language, CancellationToken token)
    {
        await TranslationGate.WaitAsync(token);
        try
        {
            var engine = _translator;
            if (engine?.TargetLanguage != language)
            {
                if (engine is not null) await engine.DisposeAsync();
                _translator = engine = new OfflineTranslationEngine { TargetLanguage = language };
                // A worker that ends between two requests is dropped, so the next one starts anew.
                engine.Faulted += _ => { if (_translator == engine) _translator = null; };
                await engine.StartAsync(token);
            }
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string> translated = (direction, text) => { if (direction == "zh-en") answer.TrySetResult(text); };
            Action<Exception> faulted = ex => answer.TrySetException(ex);
            engine.TranslatedText += translated;
            engine.Faulted += faulted;
            try
            {
                engine.EnqueueText("zh-en", chinese);
                return await answer.Task.WaitAsync(token);
            }
            finally
            {
                engine.TranslatedText -= translated;
                engine.Faulted -= faulted;
            }
        }
        catch (Exception)
        {
            var broken = _translator;
            _translator = null;
            if (broken is not null) await broken.DisposeAsync();
            throw;
        }
        finally { TranslationGate.Release(); }
    }

    /// <summary>
    /// A null or unknown voice takes the language's first voice. The rate (-1, 0 or 2) moves the
    /// speed in steps of 0.1 within the worker's 0.8 to 1.3.
    /// </summary>
    public static async Task<byte[]> SynthesizeAsync(string text, CancellationToken token, string? voice, int rate, string language = "en")
    {
        var choice = Voices.FirstOrDefault(v => v.Language == language && v.Name == voice) ?? Voices.First(v => v.Language == language);
        var id = Interlocked.Increment(ref _nextId).ToString();
        var answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Pending[id] = answer;
        try
        {
            await VoiceGate.WaitAsync(token);
            try
            {
                var worker = _voiceWorker ??= await StartVoiceWorkerAsync();
                await worker.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    id, text, language = choice.Accent, speaker = choice.Speaker, speed = Math.Clamp(1 + rate * 0.1f, 0.8f, 1.3f)
                }));
                await worker.StandardInput.FlushAsync();
            }
            finally { VoiceGate.Release(); }
            return await answer.Task.WaitAsync(token);
        }
        finally { Pending.TryRemove(id, out _); }
    }

    private static async Task<Process> StartVoiceWorkerAsync()
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "voice-tts.exe" : "voice-tts"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add(Path.Combine(OfflineModelManager.AppDataDirectory, "voices"));
        var worker = Process.Start(start) ?? throw new InvalidOperationException("无法启动外语语音程序。");
        if (await worker.StandardOutput.ReadLineAsync() is null)
            throw new InvalidOperationException("外语语音程序启动失败，请修复 / 更新模型后重试。");
        _ = Task.Run(() => ReadVoiceAnswersAsync(worker));
        return worker;
    }

    private static async Task ReadVoiceAnswersAsync(Process worker)
    {
        string? line;
        while ((line = await worker.StandardOutput.ReadLineAsync()) is not null)
        {
            using var answer = JsonDocument.Parse(line);
            var root = answer.RootElement;
            if (!Pending.TryGetValue(root.GetProperty("id").GetString() ?? "", out var request)) continue;
            if (root.GetProperty("type").GetString() == "result")
                request.TrySetResult(Convert.FromBase64String(root.GetProperty("wav").GetString()!));
            else
                request.TrySetException(new InvalidOperationException(root.GetProperty("message").GetString()));
        }
        // The worker has ended: waiting requests fail, and the next request starts a new worker.
        if (_voiceWorker == worker) _voiceWorker = null;
        foreach (var request in Pending.Values)
            request.TrySetException(new InvalidOperationException("外语语音程序已退出，请重试。"));
    }

    /// <summary>
    /// Plays the WAV on the device and completes when it has played; a cancel stops it.
    /// </summary>
    public static async Task PlayAsync(PreparedMessage message, MMDevice device, bool send, CancellationToken token)
    {
        using var reader = new WaveFileReader(new MemoryStream(message.Audio));
        using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        output.PlaybackStopped += (_, e) => { if (e.Exception is null) stopped.TrySetResult(); else stopped.TrySetException(e.Exception); };
        output.Init(reader);
        output.Play();
        using (token.Register(() => output.Stop()))
            await stopped.Task;
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Closes the translation engine and the voice worker.
    /// </summary>
    public static async Task ShutdownAsync()
    {
        if (_translator is not null) await _translator.DisposeAsync();
        _translator = null;
        var worker = _voiceWorker;
        _voiceWorker = null;
        if (worker is null) return;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await worker.StandardInput.WriteLineAsync("{\"type\":\"close\"}");
            worker.StandardInput.Close();
            await worker.WaitForExitAsync(wait.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { worker.Kill(); }
    }
}
