/*
 * Stand-in for the sherpa-onnx offline text-to-speech API, which is not served here. It keeps only
 * the members the voice worker calls and hands the speech to Debian's espeak-ng: the voice comes
 * from the config (Kokoro "en-us" or "en", a VITS model named ru_RU-… or es_ES-…), the rate is
 * scaled by the speed, and espeak-ng's 16-bit WAV is read back as float samples. The model file
 * must exist, as for a real load, but is not read; the speaker counts are those of the real models.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class OfflineTtsKokoroModelConfig
{
    public string Model { get; set; } = "";
    public string Voices { get; set; } = "";
    public string Tokens { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string Lexicon { get; set; } = "";
    public string Lang { get; set; } = "";
}

public sealed class OfflineTtsVitsModelConfig
{
    public string Model { get; set; } = "";
    public string Tokens { get; set; } = "";
    public string DataDir { get; set; } = "";
}

public sealed class OfflineTtsModelConfig
{
    public OfflineTtsKokoroModelConfig Kokoro { get; } = new();
    public OfflineTtsVitsModelConfig Vits { get; } = new();
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class OfflineTtsConfig
{
    public OfflineTtsModelConfig Model { get; } = new();
    public int MaxNumSentences { get; set; } = 1;
}

public sealed class OfflineTtsGeneratedAudio : IDisposable
{
    private GCHandle _samples;

    internal OfflineTtsGeneratedAudio(float[] samples, int sampleRate)
    {
        Samples = samples;
        SampleRate = sampleRate;
        // An empty synthesis keeps a zero handle, which callers read as "nothing generated".
        if (samples.Length > 0) _samples = GCHandle.Alloc(samples, GCHandleType.Pinned);
    }

    public IntPtr Handle => _samples.IsAllocated ? _samples.AddrOfPinnedObject() : IntPtr.Zero;
    public int NumSamples => Samples.Length;
    public float[] Samples { get; }
    public int SampleRate { get; }

    public void Dispose()
    {
        if (_samples.IsAllocated) _samples.Free();
    }
}

public sealed class OfflineTts : IDisposable
{
    private readonly string _voice;

    public OfflineTts(OfflineTtsConfig config)
    {
        var model = config.Model.Kokoro.Model.Length > 0 ? config.Model.Kokoro.Model : config.Model.Vits.Model;
        if (!File.Exists(model)) throw new FileNotFoundException("Model file not found", model);
        if (config.Model.Kokoro.Model.Length > 0)
        {
            // The Kokoro multi-lang v1.0 model holds 53 speakers.
            _voice = config.Model.Kokoro.Lang == "en" ? "en-gb" : "en-us";
            NumSpeakers = 53;
        }
        else
        {
            // A piper VITS model holds one speaker; its file name carries the locale.
            var name = Path.GetFileName(config.Model.Vits.Model);
            _voice = name.StartsWith("ru_RU-") ? "ru" : name.StartsWith("es_ES-") ? "es" : "en-us";
            NumSpeakers = 1;
        }
    }

    public int NumSpeakers { get; }

    public OfflineTtsGeneratedAudio Generate(string text, float speed, int speakerId)
    {
        var start = new ProcessStartInfo("espeak-ng") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "-v", _voice, "-s", ((int)(175 * speed)).ToString(), "--stdout", "--", text })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        using var wav = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(wav);
        process.WaitForExit();
        return Read(wav.ToArray());
    }

    /// <summary>
    /// Reads a 16-bit WAV whose chunk sizes may be placeholders: the data chunk runs to the end.
    /// </summary>
    private static OfflineTtsGeneratedAudio Read(byte[] wav)
    {
        int sampleRate = 22050, offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var size = BitConverter.ToInt32(wav, offset + 4);
            offset += 8;
            if (id == "fmt ") sampleRate = BitConverter.ToInt32(wav, offset + 4);
            if (id == "data")
            {
                var samples = new float[(wav.Length - offset) / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(wav, offset + i * 2) / 32768f;
                return new OfflineTtsGeneratedAudio(samples, sampleRate);
            }
            offset += size;
        }
        return new OfflineTtsGeneratedAudio([], sampleRate);
    }

    public void Dispose()
    {
    }
}
