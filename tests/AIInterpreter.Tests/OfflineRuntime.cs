/*
 * Points the app's offline runtime at this machine for the tests that start it: a private data
 * folder through XDG_DATA_HOME, the runtime's python.exe as a link to this machine's python3, the
 * ready file, the speech model folder, empty voice model files, and PYTHONPATH at the stand-ins in
 * stubs/python. Tests that start the runtime share one collection, so they run one at a time.
 */
using System.Diagnostics;
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public sealed class OfflineRuntime
{
    public OfflineRuntime()
    {
        Root = Prepare(ready: true, model: true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(AppContext.BaseDirectory, "stubs", "python"));
    }

    public string Root { get; }

    /// <summary>
    /// Makes a data folder; a test may point XDG_DATA_HOME at it for a while, then back at Root.
    /// </summary>
    public static string Prepare(bool ready, bool model)
    {
        var root = Directory.CreateTempSubdirectory("aiinterpreter-").FullName;
        var app = Path.Combine(root, "AIInterpreter");
        Directory.CreateDirectory(Path.Combine(app, "offline-runtime", "Scripts"));
        using var python = Process.Start(new ProcessStartInfo("python3", "-c \"import sys; print(sys.executable)\"") { RedirectStandardOutput = true })!;
        File.CreateSymbolicLink(Path.Combine(app, "offline-runtime", "Scripts", "python.exe"), python.StandardOutput.ReadToEnd().Trim());
        if (ready) File.WriteAllText(Path.Combine(app, "offline-ready.txt"), "ready");
        if (model) Directory.CreateDirectory(Path.Combine(app, "whisper"));
        PlaceVoices(Path.Combine(app, "voices"), English, Russian, Spanish);
        return root;
    }

    public const string English = "kokoro-int8-multi-lang-v1_0/model.int8.onnx";
    public const string Russian = "vits-piper-ru_RU-dmitri-medium/ru_RU-dmitri-medium.onnx";
    public const string Spanish = "vits-piper-es_ES-davefx-medium/es_ES-davefx-medium.onnx";

    /// <summary>
    /// Puts an empty file where the voice worker loads each given model from.
    /// </summary>
    public static string PlaceVoices(string folder, params string[] models)
    {
        foreach (var model in models)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, model))!);
            File.WriteAllBytes(Path.Combine(folder, model), []);
        }
        return folder;
    }
}

[CollectionDefinition("offline runtime")]
public sealed class OfflineRuntimeCollection : ICollectionFixture<OfflineRuntime>
{
}
