/*
 * Reports which active audio sessions belong to a call app's processes. ReadSessions walks every
 * active render endpoint and then every capture endpoint. It keeps active sessions whose owning
 * process matches the platform, recording the device, direction and mute state. Devices and
 * sessions are disposed as they are visited, and failures on one device or process skip only that
 * item. IsAudioActive and Describe both consume this list. Describe turns it into a status line
 * about input, the sending cable and the listening device.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace AIInterpreter.Services;

public static class PlatformAudioMonitor
{
    public sealed record Session(string DeviceId, string DeviceName, bool IsCapture, bool Muted);

    public static IReadOnlyList<Session> ReadSessions(CallPlatform platform)
    {
        var result = new List<Session>();
        using var enumerator = new MMDeviceEnumerator();
        // Render is enumerated first, so IsCapture is false for playback sessions and true for
        // microphone sessions.
        foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
        {
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            using (device)
            {
                try
                {
                    var sessions = device.AudioSessionManager.Sessions;
                    for (var i = 0; i < sessions.Count; i++)
                    {
                        using var session = sessions[i];
                        if (session.State != AudioSessionState.AudioSessionStateActive) continue;
                        try
                        {
                            using var process = Process.GetProcessById((int)session.GetProcessID);
                            if (platform.Matches(process.ProcessName))
                                result.Add(new Session(
                                    device.ID,
                                    device.FriendlyName,
                                    flow == DataFlow.Capture,
                                    session.SimpleAudioVolume.Mute || device.AudioEndpointVolume.Mute));
                        }
                        catch (ArgumentException)
                        {
                            // The process exited between the audio-session query and process lookup.
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            // No permission to inspect the process; ignore this stale/protected session.
                        }
                    }
                }
                catch (COMException)
                {
                    // A device can be unplugged while sessions are being enumerated.
                }
            }
        }
        return result;
    }

    /// <summary>
    /// True when the app has any playback session, meaning it is currently producing sound.
    /// </summary>
    public static bool IsAudioActive(CallPlatform platform) => ReadSessions(platform).Any(s => !s.IsCapture);

    // Truthfully describes the local device configuration; it cannot prove the remote person heard it.
    public static string Describe(CallPlatform platform, IReadOnlyList<Session> sessions, string listening)
    {
        if (sessions.Count == 0) return $"暂未检测到 {platform.Name} 音频。请打开 Windows 桌面版并接通通话 / 加入电脑音频后再检查。网页版本请手动设置浏览器输入。";
        var captures = sessions.Where(s => s.IsCapture).ToArray();
        // Sending counts as connected only when some unmuted capture session uses a device whose
        // name contains "CABLE Output".
        var toRemote = captures.Any(s => s.DeviceName.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase) && !s.Muted);
        return
            $"{platform.Name} 输入：" + (captures.Length == 0 ? "未检测到麦克风。" : string.Join("、", captures.Select(s => s.DeviceName + (s.Muted ? "（已静音）" : ""))) + "。") +
            (toRemote ? "已接入英文通道。" : "发送需使用 CABLE Output，且通话未静音。") +
            (sessions.Any(s => !s.IsCapture && s.DeviceId == listening && !s.Muted) ? "字幕监听设备匹配。" : "请检查通话扬声器与字幕耳机是否相同。") +
            "不代表已确认远端收听。";
    }
}
