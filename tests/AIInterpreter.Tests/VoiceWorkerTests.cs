/*
 * Runs the built voice worker as the app starts it and speaks to it one JSON line at a time.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace AIInterpreter.Tests;

public class VoiceWorkerTests
{
    [Fact]
    public void AnswersEachRequestWithItsIdAndClosesOnRequest()
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "voice-tts"), Directory.CreateTempSubdirectory().FullName)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using var worker = Process.Start(start)!;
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
}
