/*
 * Prepares and speaks typed replies through TypedMessageService as the main window calls it, on the
 * built voice worker and the offline runtime pointed at this machine.
 */
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

[Collection("offline runtime")]
public class TypedMessageServiceTests
{
    public TypedMessageServiceTests(OfflineRuntime runtime)
    {
    }

    private static bool IsWave(byte[] audio) => audio.Length > 44 && System.Text.Encoding.ASCII.GetString(audio, 0, 4) == "RIFF";

    [Fact]
    public async Task PrepareShowsTheTranslationBeforeSpeakingIt()
    {
        var shown = new List<string>();
        var message = await TypedMessageService.PrepareAsync("明天见", CancellationToken.None, null, 0, shown.Add, "en");

        Assert.Equal(new[] { "[zh→en] 明天见" }, shown);
        Assert.Equal(("明天见", "[zh→en] 明天见", "en"), (message.Chinese, message.English, message.Language));
        Assert.True(IsWave(message.Audio));
    }

    [Fact]
    public async Task BilingualMessageKeepsTheGivenTranslation()
    {
        var message = await TypedMessageService.PrepareBilingualAsync("好的", "Está bien", CancellationToken.None, "未知人声", -1, "es");

        Assert.Equal(("好的", "Está bien", "es"), (message.Chinese, message.English, message.Language));
        Assert.True(IsWave(message.Audio));
    }

    [Fact]
    public async Task RequestsInFlightGetTheirOwnAnswers()
    {
        var longer = TypedMessageService.SynthesizeAsync("This sentence is clearly much longer than the other one.", CancellationToken.None, null, 0);
        var shorter = TypedMessageService.SynthesizeAsync("Hi.", CancellationToken.None, null, 0);

        Assert.True((await longer).Length > 2 * (await shorter).Length);
    }

    [Fact]
    public async Task WorkerErrorsAndCancellingSurface()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TypedMessageService.SynthesizeAsync(new string('a', 5001), CancellationToken.None, null, 0));
        Assert.Equal("Invalid speech request", error.Message);

        using var cancel = new CancellationTokenSource();
        var speaking = TypedMessageService.SynthesizeAsync(string.Join(' ', Enumerable.Repeat("A long sentence.", 200)), cancel.Token, null, 0);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => speaking);
    }
}
