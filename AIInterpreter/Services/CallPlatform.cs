/*
 * Defines the supported call apps. Each has an id, a display name, the process names that identify
 * it, and setup help text. Audio monitoring matches running processes against these names.
 */
using System.IO;
using AIInterpreter.Models;

namespace AIInterpreter.Services;

public sealed record CallPlatform(string Id, string Name, string[] ProcessNames, string SetupHelp)
{
    public override string ToString() => Name;
    /// <summary>
    /// The extension is stripped and the comparison ignores case, so "zoom.EXE" matches "Zoom".
    /// </summary>
    public bool Matches(string name) =>
        ProcessNames.Contains(Path.GetFileNameWithoutExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An unknown id falls back to the first entry, so the order of All matters.
    /// </summary>
    public static CallPlatform FromId(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    public static IReadOnlyList<CallPlatform> All { get; } = new CallPlatform[]
    {
        new CallPlatform("wechat", "微信",
            ["Weixin", "WeChat", "WeChatAppEx", "WeChatPlayer"],
            "微信无设备菜单时：Windows 设置 → 系统 → 声音 → 应用音量和设备首选项，将微信输入设为 CABLE Output。已配置好的微信无需重设。"),
        new CallPlatform("whatsapp", "WhatsApp",
            ["WhatsApp", "WhatsApp.Root", "WhatsAppNative"],
            "WhatsApp Windows 桌面版：通话的音视频 / 麦克风设置选择 CABLE Output，扬声器选真实耳机。若无设备入口，在 Windows 应用音频设置中为 WhatsApp 指定输入。"),
        new CallPlatform("zoom", "Zoom",
            ["Zoom", "ZoomWorkplace", "CptHost"],
            "Zoom Windows 桌面版：设置 → 音频，麦克风选 CABLE Output，扬声器选真实耳机。加入电脑音频，确保会议麦克风未静音。")
    };
}
