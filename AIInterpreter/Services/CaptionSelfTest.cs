/*
 * Produces short speech samples for self-tests. CreateAudioAsync synthesizes a language's sample
 * sentence and converts it into headerless 24 kHz 16-bit mono PCM, the same format the playback
 * buffer uses. CreateEnglishAudio speaks a fixed English sentence with an installed system voice,
 * in that same format.
 */
using System.IO;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using AIInterpreter.Models;

namespace AIInterpreter.Services;

public static class CaptionSelfTest
{
    public static async Task<byte[]> CreateAudioAsync(TranslationLanguage language, string voice)
    {
        // CancellationToken.None means this synthesis cannot be cancelled by the caller.
        var bytes = await TypedMessageService.SynthesizeAsync(language.Sample, CancellationToken.None, voice, 0, language.Code);
        using var stream = new MemoryStream(bytes);
        using var reader = new WaveFileReader(stream);
        ISampleProvider sample = reader.ToSampleProvider();
        if (sample.WaveFormat.Channels == 2) sample = new StereoToMonoSampleProvider(sample);
        if (sample.WaveFormat.SampleRate != 24000) sample = new WdlResamplingSampleProvider(sample, 24000);
        var pcm = new SampleToWaveProvider16(sample);
        using var output = new MemoryStream();
        // Uses 0.1 s blocks (4800 bytes), the same size the playback pipe uses.
        var buffer = new byte[24000 * 2 / 10];
        int read;
        while ((read = pcm.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, read);
        // Returns raw samples without a WAV header.
        return output.ToArray();
    }

    public static byte[] CreateEnglishAudio()
    {
        using var synthesizer = new SpeechSynthesizer();
        // Takes the first enabled voice whose culture is English. It throws if none is installed.
        var voice = synthesizer.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "en") ??
            throw new InvalidOperationException("电脑缺少英语朗读声音，无法运行内置语音测试；不影响接收通话英文。");
        synthesizer.SelectVoice(voice.VoiceInfo.Name);
        using var stream = new MemoryStream();
        synthesizer.SetOutputToAudioStream(stream, new SpeechAudioFormatInfo(24000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        synthesizer.Speak("Hello, how are you today?");
        // Detaches the synthesizer from the stream before its bytes are read.
        synthesizer.SetOutputToNull();
        return stream.ToArray();
    }
}
