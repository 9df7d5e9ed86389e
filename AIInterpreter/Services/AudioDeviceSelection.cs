/*
 * Rules for choosing devices and for noticing that a running session has lost one. Resolve picks
 * the Windows default while following the system, else the remembered device even while it is
 * unplugged. NeedsPause says when a device in use is gone or a followed default has moved away.
 */
namespace AIInterpreter.Services;

public static class AudioDeviceSelection
{
    public static string? Resolve(IReadOnlyList<(string Id, string Name)> devices, string? previousId, string? defaultId, bool follow) =>
        follow || previousId is null ? defaultId : previousId;

    /// <summary>
    /// The listening device always counts; the microphone and the send cable only in two-way mode.
    /// The send cable never follows the system.
    /// </summary>
    public static bool NeedsPause(AudioDeviceSnapshot snapshot, string? remoteId, string? microphoneId,
        string? callOutputId, bool followOutput, bool followInput, bool duplex)
    {
        static bool Gone(IReadOnlyList<(string Id, string Name)> devices, string? id) => devices.All(x => x.Id != id);
        if (Gone(snapshot.Outputs, remoteId) || (followOutput && snapshot.DefaultOutput != remoteId))
            return true;
        return duplex && (Gone(snapshot.Inputs, microphoneId) || (followInput && snapshot.DefaultInput != microphoneId) ||
            Gone(snapshot.Outputs, callOutputId));
    }
}
