/*
 * Runs the bundled setup script through OfflineModelManager.InstallAsync, with this machine's
 * python and a private LOCALAPPDATA, and cancels it while it builds the runtime.
 */
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public class OfflineModelManagerTests
{
    private static bool SetupRunning() => Directory.GetDirectories("/proc").Any(process =>
    {
        try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(OfflineModelManager.SetupScript); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    });

    [Fact]
    public async Task CancellingTheInstallEndsTheSetupScript()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Directory.CreateTempSubdirectory().FullName);
        using var cancel = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => OfflineModelManager.InstallAsync(_ => cancel.Cancel(), cancel.Token));

        var stopped = DateTime.UtcNow.AddSeconds(1);
        while (SetupRunning() && DateTime.UtcNow < stopped) await Task.Delay(50);
        Assert.False(SetupRunning());
    }
}
