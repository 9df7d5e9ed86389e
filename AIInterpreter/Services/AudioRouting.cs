/*
 * Classifies audio devices by name substring and checks the outgoing setup before translated
 * speech is sent. A caller passes the real microphone, the output cable and the remote-listening
 * device. The check returns the first problem message found, or null when the route is usable.
 */
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;
using AIInterpreter.Models;

namespace AIInterpreter.Services;

public static class AudioRouting
{
    /// <summary>
    /// A broad check covering any cable or Voicemeeter name, used to reject a microphone.
    /// </summary>
    public static bool IsVirtualDevice(string name) =>
        name.Contains("CABLE", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Voicemeeter", StringComparison.OrdinalIgnoreCase);

    // Matches any VB-Audio Virtual Cable generation (Standard = CABLE, B = "VB-Audio Virtual Cable",
    // A = "CABLE-A Input") but excludes Voicemeeter and the 16-channel Pro build.
    public static bool IsVirtualCable(string name) =>
        !Regex.IsMatch(name, @"16\s*ch", RegexOptions.IgnoreCase) &&
        (name.Contains("VB-Audio Virtual Cable", StringComparison.OrdinalIgnoreCase) ||
         name.Contains("CABLE", StringComparison.OrdinalIgnoreCase) &&
         name.Contains("Input", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks run in order and only the first failure is returned. A missing microphone is
    /// therefore reported before a missing cable.
    /// </summary>
    public static string? ValidateOutgoing(
        AudioDeviceOption? microphone,
        AudioDeviceOption? output,
        AudioDeviceOption remote)
    {
        if (microphone is null) return "未检测到你的麦克风，请连接后重新检测设备。";
        if (IsVirtualDevice(microphone.Name))
            return "你的麦克风选到了虚拟通道，可能反复识别自己的译音。请手动选择真实麦克风，或调整 Windows 默认输入。";
        if (output is null || !IsVirtualCable(output.Name))
            return "尚未安装英文发送通道。双向交流需要免费的 VB-CABLE 虚拟音频线；可先切换为「听懂对方」使用中文字幕。";
        // Devices are compared by endpoint ID, not name, so two devices with identical names are
        // still told apart.
        if (output.Device.ID == remote.Device.ID)
            return "发送通道与监听通道相同，会重复翻译自己的译音。请把对方声音来源选择为微信使用的耳机。";
        return null;
    }
}
