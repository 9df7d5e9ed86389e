/*
 * Device choice and pause rules on snapshots built here; no Windows device is read.
 */
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public class AudioDeviceSelectionTests
{
    private static readonly (string Id, string Name)[] Outputs = { ("head", "耳机"), ("cable", "CABLE Input"), ("speaker", "扬声器") };
    private static readonly (string Id, string Name)[] Inputs = { ("mic", "麦克风"), ("usb", "USB 麦克风") };

    [Theory]
    [InlineData("speaker", true, "head")]
    [InlineData("speaker", false, "speaker")]
    [InlineData("gone", false, "gone")]
    [InlineData(null, false, "head")]
    public void ResolveFollowsTheDefaultOrKeepsThePreviousDevice(string? previous, bool follow, string expected) =>
        Assert.Equal(expected, AudioDeviceSelection.Resolve(Outputs, previous, "head", follow));

    [Theory]
    // Listening device: gone, or a followed default moved away; a moved default alone is fine unfollowed.
    [InlineData("gone", "mic", "cable", false, false, false, true)]
    [InlineData("speaker", "mic", "cable", true, false, false, true)]
    [InlineData("speaker", "mic", "cable", false, false, false, false)]
    [InlineData("head", "mic", "cable", true, true, false, false)]
    // Microphone and send cable count in two-way mode only; the send cable never follows.
    [InlineData("head", "gone", "gone", false, false, false, false)]
    [InlineData("head", "gone", "cable", false, false, true, true)]
    [InlineData("head", "usb", "cable", false, true, true, true)]
    [InlineData("head", "usb", "cable", false, false, true, false)]
    [InlineData("head", "mic", "gone", false, false, true, true)]
    [InlineData("head", "mic", "cable", true, true, true, false)]
    public void NeedsPauseWhenADeviceInUseIsLost(string remote, string microphone, string cable,
        bool followOutput, bool followInput, bool duplex, bool expected)
    {
        var snapshot = new AudioDeviceSnapshot(Inputs, Outputs, "mic", "head");
        Assert.Equal(expected, AudioDeviceSelection.NeedsPause(snapshot, remote, microphone, cable, followOutput, followInput, duplex));
    }
}
