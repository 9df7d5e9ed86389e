/*
 * The outgoing route check on device entries built here. The same-device check reads the Windows
 * endpoint, which can't be made here, so it is read, not run.
 */
using AIInterpreter.Models;
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public class AudioRoutingTests
{
    private static AudioDeviceOption Option(string name) => new(name, null!, AudioSourceKind.Capture);

    [Fact]
    public void OutgoingChecksRunInOrder()
    {
        var remote = Option("耳机");
        Assert.Contains("未检测到你的麦克风", AudioRouting.ValidateOutgoing(null, null, remote));
        Assert.Contains("虚拟通道", AudioRouting.ValidateOutgoing(Option("CABLE Output"), null, remote));
        Assert.Contains("VB-CABLE", AudioRouting.ValidateOutgoing(Option("麦克风"), null, remote));
        Assert.Contains("VB-CABLE", AudioRouting.ValidateOutgoing(Option("麦克风"), Option("扬声器"), remote));
    }

    [Theory]
    [InlineData("CABLE Input (VB-Audio Virtual Cable)", true)]
    [InlineData("CABLE-A Input", true)]
    [InlineData("CABLE In 16ch (VB-Audio Virtual Cable)", false)]
    [InlineData("Voicemeeter Input (VB-Audio Voicemeeter VAIO)", false)]
    public void VirtualCableExcludesSixteenChannelAndVoicemeeter(string name, bool cable) =>
        Assert.Equal(cable, AudioRouting.IsVirtualCable(name));
}
