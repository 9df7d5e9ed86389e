/*
 * Plays 24 kHz 16-bit mono audio on one chosen output device through a single buffer that is fed
 * in two ways. Raw PCM is appended directly. Whole WAV clips are queued and drained one at a time
 * by a background task, which converts each clip to the buffer's format and feeds it in small
 * blocks. Playback starts in the constructor. Device and drain errors reach Faulted unless the
 * pipe is already disposed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AIInterpreter.Services;

public sealed class AudioPlaybackPipe : IDisposable
{
    readonly BufferedWaveProvider _buffer;
    readonly WasapiOut _output;
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most 8 whole clips, with one background reader. With FullMode Wait, TryWrite
    /// returns false rather than waiting when all 8 slots are taken.
    /// </summary>
    readonly Channel<byte[]> _waves = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(8)
    {
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = true
    });
    bool _disposed;

    public event Action<Exception>? Faulted;

    public AudioPlaybackPipe(MMDevice device)
    {
        // The buffer holds up to 8 seconds of audio. With discarding turned off, overflow is not
        // silently dropped.
        _buffer = new BufferedWaveProvider(new WaveFormat(24000, 16, 1))
        {
            BufferDuration = TimeSpan.FromSeconds(8),
            DiscardOnBufferOverflow = false
        };
        // Shared mode on the chosen device, independent of the Windows default output.
        _output = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
        _output.Init(_buffer);
        _output.Play();
        _output.PlaybackStopped += (_, e) =>
        {
            // Once disposed, stop errors are expected and are not reported.
            if (!_disposed && e.Exception is not null) Faulted?.Invoke(e.Exception);
        };
        _ = Task.Run(() => PlayQueuedWavesAsync(_stop.Token));
    }

    public void AddPcm16(ReadOnlySpan<byte> audio)
    {
        if (_disposed || audio.IsEmpty) return;
        var buffer = audio.ToArray();
        _buffer.AddSamples(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Throws when the queue already holds 8 clips, so the caller learns at once that speech is
    /// backing up.
    /// </summary>
    public void AddWave(ReadOnlyMemory<byte> wave)
    {
        if (_disposed || wave.IsEmpty) return;
        // Never block the caller for the length of a sentence.
        if (!_waves.Writer.TryWrite(wave.ToArray()))
            throw new InvalidOperationException("英文发送排队过多，请暂停说话，等待当前译音播放完成。");
    }

    async Task PlayQueuedWavesAsync(CancellationToken token)
    {
        try
        {
            await foreach (var wave in _waves.Reader.ReadAllAsync(token))
            {
                using var stream = new MemoryStream(wave);
                using var reader = new WaveFileReader(stream);
                ISampleProvider sample = reader.ToSampleProvider();
                // Stereo clips are averaged into mono at half volume per channel, so the mix
                // cannot clip.
                if (sample.WaveFormat.Channels == 2)
                    sample = new StereoToMonoSampleProvider(sample) { LeftVolume = 0.5f, RightVolume = 0.5f };
                if (sample.WaveFormat.SampleRate != 24000) sample = new WdlResamplingSampleProvider(sample, 24000);
                var pcm = new SampleToWaveProvider16(sample);
                // 24000 samples × 2 bytes ÷ 10 gives 4800 bytes, which is 0.1 s of mono audio.
                var block = new byte[24000 * 2 / 10];
                int read;
                while ((read = pcm.Read(block, 0, block.Length)) > 0)
                {
                    // Keep the exposed buffer bounded so cancellation and interruption remain responsive.
                    while (_buffer.BufferedDuration.TotalSeconds > 0.5)
                        await Task.Delay(20, token);
                    token.ThrowIfCancellationRequested();
                    AddPcm16(block.AsSpan(0, read));
                }
                // Waits until this clip has fully played before taking the next one, so at most
                // one clip is in the buffer.
                while (_buffer.BufferedBytes > 0)
                    await Task.Delay(20, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!_disposed) Faulted?.Invoke(exception);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Completing the writer and then cancelling ends the ReadAllAsync loop and every delay
        // loop through OperationCanceledException, which is swallowed.
        _waves.Writer.TryComplete();
        _stop.Cancel();
        try { _output.Stop(); } catch { }
        _output.Dispose();
    }
}
