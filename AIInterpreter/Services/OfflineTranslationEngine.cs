/*
 * Runs the offline speech and translation worker on the private Python runtime and talks to it
 * one JSON object a line each way. Audio from the capture threads is queued without blocking and
 * written by one background task; a second task reads the worker's lines and raises the matching
 * events off the UI thread. Direction "en-zh" is the other party (target language to Chinese) and
 * "zh-en" the user's microphone (Chinese to the target language). With SpeakOutgoing, every
 * "zh-en" translation is also spoken, one after another, and handed on as a WAV.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace AIInterpreter.Services;

public sealed class OfflineTranslationEngine : IAsyncDisposable
{
    private readonly Channel<string> _requests = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    private Process? _process;
    private Task _speaking = Task.CompletedTask;
    private string _lastError = "";
    private bool _disposed;

    public bool SpeakOutgoing { get; set; }
    public string? VoiceName { get; set; }
    public int SpeechRate { get; set; }
    public string TargetLanguage { get; set; } = "en";

    public event Action<string, string>? Progress;
    public event Action<string, string>? SourceText;
    public event Action<string, string>? TranslatedText;
    public event Action<string, byte[]>? TranslatedWave;
    public event Action<Exception>? Faulted;

    /// <summary>
    /// Completes when the worker reports ready; throws with the worker's message if it ends first.
    /// </summary>
    public async Task StartAsync(CancellationToken token)
    {
        if (!OfflineModelManager.IsReady)
            throw new InvalidOperationException("尚未准备离线模型，请打开声音设置准备模型。");
        var start = new ProcessStartInfo(OfflineModelManager.RuntimePython)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add(OfflineModelManager.WorkerScript);
        start.ArgumentList.Add(Path.Combine(OfflineModelManager.AppDataDirectory, "whisper"));
        start.ArgumentList.Add(TargetLanguage);
        OfflineModelManager.ConfigureWorker(start);
        _process = Process.Start(start) ?? throw new InvalidOperationException("无法启动离线识别程序。");
        // Standard error is drained so a full pipe cannot stall the worker; its last line explains
        // an exit that sent no message.
        _process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastError = e.Data; };
        _process.BeginErrorReadLine();
        _ = Task.Run(() => WriteAsync(_process.StandardInput));
        _ = Task.Run(() => ReadAsync(_process.StandardOutput));
        await _ready.Task.WaitAsync(token);
    }

    /// <summary>
    /// Takes 24 kHz 16-bit mono PCM from a capture thread; it only queues, so it never blocks.
    /// </summary>
    public void EnqueueAudio(string direction, ReadOnlyMemory<byte> pcm) =>
        _requests.Writer.TryWrite(JsonSerializer.Serialize(new { type = "audio", direction, pcm = Convert.ToBase64String(pcm.Span) }));

    /// <summary>
    /// Asks for a text translation, answered by the usual TranslatedText event.
    /// </summary>
    public void EnqueueText(string direction, string text) =>
        _requests.Writer.TryWrite(JsonSerializer.Serialize(new { type = "text", direction, text }));

    private async Task WriteAsync(StreamWriter input)
    {
        try
        {
            await foreach (var line in _requests.Reader.ReadAllAsync())
            {
                await input.WriteLineAsync(line);
                await input.FlushAsync();
            }
            input.Close();
        }
        catch (IOException)
        {
            // The worker has exited; the reader reports it.
        }
    }

    private async Task ReadAsync(StreamReader output)
    {
        string? line;
        while ((line = await output.ReadLineAsync()) is not null)
        {
            string type, direction, text;
            try
            {
                using var message = JsonDocument.Parse(line);
                var root = message.RootElement;
                type = root.GetProperty("type").GetString() ?? "";
                direction = root.TryGetProperty("direction", out var d) ? d.GetString() ?? "" : "";
                text = root.TryGetProperty(type == "error" ? "message" : "text", out var t) ? t.GetString() ?? "" : "";
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                continue;
            }
            switch (type)
            {
                case "ready": _ready.TrySetResult(); break;
                case "progress": Progress?.Invoke(direction, text); break;
                case "source": SourceText?.Invoke(direction, text); break;
                case "translation":
                    TranslatedText?.Invoke(direction, text);
                    if (SpeakOutgoing && direction == "zh-en") _speaking = SpeakAsync(_speaking, text);
                    break;
                case "error": Fail(new InvalidOperationException(text)); break;
            }
        }
        if (!_disposed)
            Fail(new InvalidOperationException("离线识别程序已退出。" + _lastError));
    }

    /// <summary>
    /// Before ready, a failure ends StartAsync; after it, the failure reaches Faulted.
    /// </summary>
    private void Fail(Exception exception)
    {
        if (!_ready.TrySetException(exception) && _ready.Task.IsCompletedSuccessfully && !_disposed)
            Faulted?.Invoke(exception);
    }

    /// <summary>
    /// Each sentence waits for the one before it, so the waves keep the order of the speech.
    /// </summary>
    private async Task SpeakAsync(Task previous, string text)
    {
        await previous;
        try
        {
            var wave = await TypedMessageService.SynthesizeAsync(text, _stop.Token, VoiceName, SpeechRate, TargetLanguage);
            if (!_disposed) TranslatedWave?.Invoke("zh-en", wave);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!_disposed) Faulted?.Invoke(ex);
        }
    }

    /// <summary>
    /// Asks the worker to close, waits up to three seconds, then kills it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _requests.Writer.TryWrite("{\"type\":\"close\"}");
        _requests.Writer.TryComplete();
        if (_process is null) return;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await _process.WaitForExitAsync(wait.Token); }
        catch (OperationCanceledException) { _process.Kill(true); }
        _process.Dispose();
    }
}
