/*
 * The call connection check on audio sessions built here, and how call apps are recognized.
 */
using AIInterpreter.Services;
using Xunit;
using Session = AIInterpreter.Services.PlatformAudioMonitor.Session;

namespace AIInterpreter.Tests;

public class PlatformAudioMonitorTests
{
    private static readonly CallPlatform WeChat = CallPlatform.FromId("wechat");

    [Fact]
    public void DescribeReportsInputSendingCableAndListeningDevice()
    {
        Assert.StartsWith("暂未检测到 微信 音频", PlatformAudioMonitor.Describe(WeChat, Array.Empty<Session>(), "head"));

        var sessions = new[] { new Session("cable-out", "CABLE Output (VB-Audio)", true, true), new Session("head", "耳机", false, false) };
        var muted = PlatformAudioMonitor.Describe(WeChat, sessions, "head");
        Assert.Contains("CABLE Output (VB-Audio)（已静音）", muted);
        Assert.Contains("发送需使用 CABLE Output", muted);
        Assert.Contains("字幕监听设备匹配", muted);

        sessions[0] = sessions[0] with { Muted = false };
        var other = PlatformAudioMonitor.Describe(WeChat, sessions, "speaker");
        Assert.Contains("已接入英文通道", other);
        Assert.Contains("请检查通话扬声器与字幕耳机是否相同", other);
    }

    [Fact]
    public void PlatformsMatchProcessNamesAndFallBack()
    {
        Assert.True(CallPlatform.FromId("zoom").Matches("zoom.EXE"));
        Assert.False(WeChat.Matches("Zoom.exe"));
        Assert.Same(CallPlatform.All[0], CallPlatform.FromId("skype"));
    }
}
