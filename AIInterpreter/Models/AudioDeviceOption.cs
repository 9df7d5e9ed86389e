/*
 * One entry of a device list: the name shown, the Windows endpoint and whether it is captured
 * directly or listened to by loopback.
 */
using NAudio.CoreAudioApi;

namespace AIInterpreter.Models;

public sealed record AudioDeviceOption(string Name, MMDevice Device, AudioSourceKind SourceKind)
{
    public override string ToString() => Name;
}
