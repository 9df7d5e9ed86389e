/*
 * Finds the per-user data folder and the bundled setup and worker scripts, and treats the offline
 * runtime as ready only when a marker file and the private Python interpreter both exist.
 * InstallAsync runs the setup script with whatever "python" resolves to, sends each non-blank
 * output or error line to the progress callback, and throws on a nonzero exit. ConfigureWorker
 * sets the translation environment variables for any process start info passed to it, including
 * the installer's.
 */
namespace AIInterpreter.Services;

using System.Diagnostics;
using System.IO;

/// <summary>管理离线语音/翻译运行时。设置 AIINTERPRETER_TRANSLATION_HOME 可指定预置的翻译模型目录。</summary>
public static class OfflineModelManager
{
 public static string AppDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIInterpreter");
 public static string RuntimePython => Path.Combine(AppDataDirectory, "offline-runtime", "Scripts", "python.exe");
 public static string ReadyFile => Path.Combine(AppDataDirectory, "offline-ready.txt");
 public static string SetupScript => Path.Combine(AppContext.BaseDirectory, "offline", "setup_models.py");
 public static string WorkerScript => Path.Combine(AppContext.BaseDirectory, "offline", "offline_worker.py");
 public static bool IsReady => File.Exists(ReadyFile) && File.Exists(RuntimePython);
 public static void ConfigureWorker(ProcessStartInfo start)
 {
  // A set environment variable always wins, even if it names a missing folder, and in that case no
  // package folder is passed on.
  var bundled = Environment.GetEnvironmentVariable("AIINTERPRETER_TRANSLATION_HOME") ?? Path.Combine(AppContext.BaseDirectory, "translation-models");
  if (Directory.Exists(bundled)) start.Environment["ARGOS_PACKAGES_DIR"] = bundled;
  start.Environment["ARGOS_DEVICE_TYPE"] = "cpu";
  start.Environment["ARGOS_INTRA_THREADS"] = "2";
 }
 public static async Task InstallAsync(Action<string> progress, CancellationToken cancellationToken = default)
 {
  if (!File.Exists(SetupScript)) throw new FileNotFoundException("找不到离线模型安装程序。", SetupScript);
  var start = new ProcessStartInfo { FileName = "python", Arguments = $"\"{SetupScript}\"", UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
  ConfigureWorker(start);
  using var process = new Process { StartInfo = start, EnableRaisingEvents = true };
  process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress(e.Data); };
  process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress(e.Data); };
  if (!process.Start()) throw new InvalidOperationException("无法启动本地模型安装程序。");
  // Reading must begin after Start, and both streams are drained so a full pipe cannot stall the
  // script.
  process.BeginOutputReadLine(); process.BeginErrorReadLine();
  // Cancellation kills the script and what it started, ends the wait with an exception, and the
  // exit-code check is then skipped.
  try { await process.WaitForExitAsync(cancellationToken); }
  catch (OperationCanceledException) { process.Kill(true); throw; }
  if (process.ExitCode != 0) throw new InvalidOperationException("离线模型安装失败，请检查网络连接后重试。");
 }
}
