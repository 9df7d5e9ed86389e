/*
 * Runs a request loop: it prints a ready line, then reads each input line as a JSON speech request
 * and checks it. It loads a sherpa-onnx voice model only when the language differs from the last
 * request, then synthesizes the text. The samples are wrapped in a 16-bit mono PCM WAV and sent
 * back as one JSON line tagged with the request id. One OfflineTts instance and its language are
 * shared across requests. A close message or end of input ends the loop.
 */
using System.Text.Json;
using SherpaOnnx;

class Program
{
    static void Main(string[] args)
    {
        // Passing false keeps the encoder from emitting a byte order mark, so output lines start
        // with plain JSON.
        Console.InputEncoding = new System.Text.UTF8Encoding(false);
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);

        // Without exactly one argument, the model directory, the process exits without printing
        // even the ready line.
        if (args.Length != 1)
            return;

        string modelDir = Path.GetFullPath(args[0]);
        OfflineTts? tts = null;
        string? loadedLanguage = null;

        Console.WriteLine("{\"type\":\"ready\"}");

        try
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // The id starts empty so that an error reply can still be sent when parsing fails
                // before the id is read.
                string? id = "";
                try
                {
                    using var request = JsonDocument.Parse(line);
                    var root = request.RootElement;
                    // The close check comes before the required fields are read, so a close
                    // message needs no id.
                    if (root.TryGetProperty("type", out var type) && type.GetString() == "close")
                        break;
                    id = root.GetProperty("id").GetString();
                    string text = root.GetProperty("text").GetString() ?? "";
                    string language = root.GetProperty("language").GetString() ?? "";
                    int speaker = root.GetProperty("speaker").GetInt32();
                    float speed = root.GetProperty("speed").GetSingle();
                    // Validation runs before any model change, so a rejected request leaves the
                    // loaded model untouched. Speed is accepted from 0.8 to 1.3 inclusive.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 5000
                        || (language != "en-us" && language != "en-gb" && language != "ru" && language != "es")
                        || speed is < 0.8f or > 1.3f)
                        throw new ArgumentException("Invalid speech request");
                    // Only one model is kept in memory. Switching between en-us and en-gb also
                    // reloads, because the language strings differ.
                    if (language != loadedLanguage)
                    {
                        tts?.Dispose();
                        tts = null;
                        // Cleared with the model, so a failed load is retried by the next request
                        // in any language.
                        loadedLanguage = null;
                        var config = new OfflineTtsConfig();
                        // Uses half the processor count, held between 2 and 4. For example, 12
                        // cores give 6, clamped to 4, and 2 cores give 1, raised to 2.
                        config.Model.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
                        config.Model.Provider = "cpu";
                        config.Model.Debug = 0;
                        config.MaxNumSentences = 1;
                        if (language.StartsWith("en"))
                        {
                            string kroot = Path.Combine(modelDir, "kokoro-int8-multi-lang-v1_0");
                            config.Model.Kokoro.Model = Path.Combine(kroot, "model.int8.onnx");
                            config.Model.Kokoro.Voices = Path.Combine(kroot, "voices.bin");
                            config.Model.Kokoro.Tokens = Path.Combine(kroot, "tokens.txt");
                            config.Model.Kokoro.DataDir = Path.Combine(kroot, "espeak-ng-data");
                            config.Model.Kokoro.Lexicon = Path.Combine(kroot, language == "en-gb" ? "lexicon-gb-en.txt" : "lexicon-us-en.txt");
                            config.Model.Kokoro.Lang = language == "en-gb" ? "en" : "en-us";
                        }
                        else
                        {
                            string voice = language == "ru" ? "ru_RU-dmitri-medium" : "es_ES-davefx-medium";
                            string vroot = Path.Combine(modelDir, $"vits-piper-{voice}");
                            config.Model.Vits.Model = Path.Combine(vroot, $"{voice}.onnx");
                            config.Model.Vits.Tokens = Path.Combine(vroot, "tokens.txt");
                            config.Model.Vits.DataDir = Path.Combine(vroot, "espeak-ng-data");
                        }
                        tts = new OfflineTts(config);
                        loadedLanguage = language;
                    }
                    // This is checked after loading because the valid speaker range comes from the
                    // loaded model.
                    if (speaker < 0 || speaker >= tts!.NumSpeakers)
                        throw new ArgumentException("Invalid speaker");
                    using var audio = tts.Generate(text, speed, speaker);
                    if (audio.Handle == IntPtr.Zero || audio.NumSamples == 0)
                        throw new InvalidOperationException("No speech generated; check selected language and voice data");
                    using var wav = new MemoryStream();
                    using (var writer = new BinaryWriter(wav, System.Text.Encoding.ASCII, true))
                    {
                        var samples = audio.Samples;
                        int sampleRate = audio.SampleRate;
                        // The RIFF size is the 44-byte header minus 8, plus the data bytes. For
                        // example, 24000 samples give 48000 data bytes and a size of 48036.
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples.Length * 2);
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
                        // The fields are format 1 (PCM) and one channel, followed by a byte rate
                        // of two bytes per sample and a block align of 2 at 16 bits.
                        writer.Write((short)1); writer.Write((short)1); writer.Write(sampleRate);
                        writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("data")); writer.Write(samples.Length * 2);
                        // Samples are clamped to the range -1 to 1, then scaled and truncated. For
                        // example, 0.5 times 32767 gives 16383.5, which is stored as 16383.
                        foreach (float sample in samples)
                            writer.Write((short)(Math.Clamp(sample, -1f, 1f) * short.MaxValue));
                        writer.Flush();
                        Console.WriteLine(JsonSerializer.Serialize(new { id, type = "result", wav = Convert.ToBase64String(wav.ToArray()) }));
                    }
                }
                catch (Exception ex) { Console.WriteLine(JsonSerializer.Serialize(new { id, type = "error", message = ex.Message })); }
            }
        }
        finally
        {
            // This runs however the loop ends, releasing the native model resources.
            tts?.Dispose();
        }
    }
}
