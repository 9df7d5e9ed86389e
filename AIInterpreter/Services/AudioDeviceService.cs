/*
 * Reads the Windows audio endpoints through one enumerator and turns them into list entries:
 * microphones for direct capture, outputs both as playback targets and as loopback sources.
 * Every device handed out is kept and released with the service.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using AIInterpreter.Models;

namespace AIInterpreter.Services;

public sealed class AudioDeviceService : IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly List<MMDevice> _handedOut = new();

    public AudioDeviceSnapshot ReadSnapshot()
    {
        (string, string)[] Read(DataFlow flow) => _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(device => { using (device) return (device.ID, device.FriendlyName); }).ToArray();
        string? Default(DataFlow flow)
        {
            // Windows has no default endpoint when no device of that kind is active.
            if (!_enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)) return null;
            using var device = _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            return device.ID;
        }
        return new AudioDeviceSnapshot(Read(DataFlow.Capture), Read(DataFlow.Render), Default(DataFlow.Capture), Default(DataFlow.Render));
    }

    public IReadOnlyList<AudioDeviceOption> CaptureOptions(AudioDeviceSnapshot snapshot) =>
        Options(snapshot.Inputs, AudioSourceKind.Capture).Concat(Options(snapshot.Outputs, AudioSourceKind.Loopback)).ToList();

    public IReadOnlyList<AudioDeviceOption> RenderOptions(AudioDeviceSnapshot snapshot) =>
        Options(snapshot.Outputs, AudioSourceKind.Loopback);

    private List<AudioDeviceOption> Options(IReadOnlyList<(string Id, string Name)> devices, AudioSourceKind kind)
    {
        var options = new List<AudioDeviceOption>();
        foreach (var (id, name) in devices)
        {
            try
            {
                var device = _enumerator.GetDevice(id);
                _handedOut.Add(device);
                options.Add(new AudioDeviceOption(name, device, kind));
            }
            catch (COMException)
            {
                // The device was removed after the snapshot was read.
            }
        }
        return options;
    }

    public void Dispose()
    {
        foreach (var device in _handedOut) device.Dispose();
        _handedOut.Clear();
        _enumerator.Dispose();
    }
}
