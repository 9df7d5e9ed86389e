/*
 * Runs the built voice worker as the app starts it and speaks to it one JSON line at a time.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace AIInterpreter.Tests;

public class VoiceWorkerTests
{
    private static Process Start(params string[] models)
    {
        var folder = OfflineRuntime.PlaceVoices(Directory.CreateTempSubdirectory().FullName, models);
        return Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "voice-tts"), folder)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        })!;
    }

    [Fact]
    public void AnswersEachRequestWithItsIdAndClosesOnRequest()
    {
        using var worker = Start(OfflineRuntime.English, OfflineRuntime.Russian);
        Assert.Equal("{\"type\":\"ready\"}", worker.StandardOutput.ReadLine());
        worker.StandardInput.WriteLine("{\"id\":\"1\",\"text\":\"Hello there\",\"language\":\"en-us\",\"speaker\":3,\"speed\":1.0}");
        worker.StandardInput.WriteLine("{\"id\":\"2\",\"text\":\"Добрый день\",\"language\":\"ru\",\"speaker\":0,\"speed\":1.2}");
        worker.StandardInput.WriteLine("{\"id\":\"3\",\"text\":\"\",\"language\":\"en-us\",\"speaker\":3,\"speed\":1.0}");
        foreach (var id in new[] { "1", "2" })
        {
            using var result = JsonDocument.Parse(worker.StandardOutput.ReadLine()!);
            Assert.Equal(id, result.RootElement.GetProperty("id").GetString());
            Assert.Equal("result", result.RootElement.GetProperty("type").GetString());
            var wav = Convert.FromBase64String(result.RootElement.GetProperty("wav").GetString()!);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.True(BitConverter.ToInt32(wav, 40) > 0);
        }
        using (var error = JsonDocument.Parse(worker.StandardOutput.ReadLine()!))
        {
            Assert.Equal("3", error.RootElement.GetProperty("id").GetString());
            Assert.Equal("error", error.RootElement.GetProperty("type").GetString());
        }
        worker.StandardInput.WriteLine("{\"type\":\"close\"}");
        Assert.True(worker.WaitForExit(10000));
    }

    [Fact]
    public void FailedModelLoadDoesNotBreakTheLanguageLoadedBefore()
    {
        using var worker = Start(OfflineRuntime.English);
        Assert.Equal("{\"type\":\"ready\"}", worker.StandardOutput.ReadLine());
        foreach (var (language, type) in new[] { ("en-us", "result"), ("es", "error"), ("en-us", "result") })
        {
            worker.StandardInput.WriteLine($"{{\"id\":\"1\",\"text\":\"Hello\",\"language\":\"{language}\",\"speaker\":0,\"speed\":1.0}}");
            using var answer = JsonDocument.Parse(worker.StandardOutput.ReadLine()!);
            Assert.Equal(type, answer.RootElement.GetProperty("type").GetString());
        }
        worker.StandardInput.WriteLine("{\"type\":\"close\"}");
        Assert.True(worker.WaitForExit(10000));
    }
}
