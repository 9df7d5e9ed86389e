/*
 * Captures one device through WASAPI: a microphone directly, an output by loopback. Each captured
 * block is converted to 24 kHz 16-bit mono PCM, the format the translation engine takes, and handed
 * on together with its level from 0 to 1. A capture that stops with an error reaches Faulted.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using AIInterpreter.Models;

namespace AIInterpreter.Services;

public sealed class AudioCapturePipe : IDisposable
{
    readonly WasapiCapture _capture;
    readonly BufferedWaveProvider _captured;
    readonly IWaveProvider _pcm;
    bool _disposed;

    public event Action<ReadOnlyMemory<byte>>? AudioAvailable;
    public event Action<float>? LevelChanged;
    public event Action<Exception>? Faulted;

    public AudioCapturePipe(AudioDeviceOption option)
    {
        _capture = option.SourceKind == AudioSourceKind.Loopback
            ? new WasapiLoopbackCapture(option.Device)
            : new WasapiCapture(option.Device);
        // WASAPI reports an extensible format, which the sample converters take in its standard
        // form. ReadFully off: the converter reads only what was captured, never padded silence.
        var format = _capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : _capture.WaveFormat;
        _captured = new BufferedWaveProvider(format) { ReadFully = false, DiscardOnBufferOverflow = true };
        ISampleProvider sample = _captured.ToSampleProvider();
        if (sample.WaveFormat.Channels == 2) sample = new StereoToMonoSampleProvider(sample);
        if (sample.WaveFormat.SampleRate != 24000) sample = new WdlResamplingSampleProvider(sample, 24000);
        _pcm = new SampleToWaveProvider16(sample);
        _capture.DataAvailable += Captured;
        _capture.RecordingStopped += (_, e) =>
        {
            if (!_disposed && e.Exception is not null) Faulted?.Invoke(e.Exception);
        };
    }

    public void Start() => _capture.StartRecording();

    void Captured(object? sender, WaveInEventArgs e)
    {
        _captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
        var block = new byte[24000 * 2 / 10];
        int read;
        while ((read = _pcm.Read(block, 0, block.Length)) > 0)
        {
            var pcm = block[..read];
            // The level is the block's root mean square, 1 being full scale.
            double sum = 0;
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                double value = BitConverter.ToInt16(pcm, i) / 32768.0;
                sum += value * value;
            }
            LevelChanged?.Invoke((float)Math.Sqrt(sum / Math.Max(1, pcm.Length / 2)));
            AudioAvailable?.Invoke(pcm);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _capture.StopRecording(); } catch { }
        _capture.Dispose();
    }
}
