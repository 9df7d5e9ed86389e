/*
 * Allows only one running copy through a named system mutex. A second start shows a notice and
 * shuts down before any window opens, and exit releases the mutex only in the process that created
 * it.
 */
using System.Threading;
using System.Windows;

namespace AIInterpreter;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private bool _ownsMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        _singleInstanceMutex = new Mutex(true, "AIInterpreter-WeChat-Offline-SingleInstance", out var createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            MessageBox.Show("微信同传程序已经在运行。请先关闭旧窗口，再打开新版本。", "程序已在运行",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex is only valid for the owning process, so a refused second copy just
        // disposes its handle.
        if (_ownsMutex) _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
