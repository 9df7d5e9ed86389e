/*
 * Cloud settings as the settings window keeps them; the key protection uses Windows DPAPI and is
 * not run here.
 */
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public class CloudAssistantSettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cloud", "cloud-assistant.json");
        var settings = new CloudAssistantSettings("https://llm.example.com/v1", "model-x", true, "c2VjcmV0", "异议处理", false);

        settings.Save(path);

        Assert.Equal(settings, CloudAssistantSettings.Load(path));
        Assert.Equal(new CloudAssistantSettings(), CloudAssistantSettings.Load(path + ".missing"));
    }

    [Theory]
    [InlineData("https://llm.example.com/v1/", "https://llm.example.com/v1/chat/completions")]
    [InlineData("https://llm.example.com/v1/chat/completions", "https://llm.example.com/v1/chat/completions")]
    [InlineData("http://llm.example.com/v1", null)]
    [InlineData("https://llm.example.com/v1?key=1", null)]
    [InlineData("https://user:pass@llm.example.com/v1", null)]
    public void CompletionUriAddsThePathAndRefusesUnsafeAddresses(string endpoint, string? expected)
    {
        var settings = new CloudAssistantSettings(endpoint);
        if (expected is null)
            Assert.Throws<InvalidOperationException>(() => settings.CompletionUri());
        else
            Assert.Equal(expected, settings.CompletionUri().ToString());
    }

    [Fact]
    public void ValidateRefusesABlankModelAndAKeyWithASpace()
    {
        new CloudAssistantSettings().Validate("sk-good");
        Assert.Contains("模型", Assert.Throws<InvalidOperationException>(() => new CloudAssistantSettings(Model: " ").Validate("sk-good")).Message);
        Assert.Contains("密钥", Assert.Throws<InvalidOperationException>(() => new CloudAssistantSettings().Validate("sk bad")).Message);
    }
}
