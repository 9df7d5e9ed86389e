/*
 * Edits the cloud assistant's address, model, key and options in a modal dialog, handing results
 * back through Settings and ApiKey once DialogResult is true. The constructor fills the fields
 * from a settings record. Provider and endpoint changes wipe the key box. Save builds a new record
 * with `with`, checks it, attaches the key and writes it to disk. Forget writes a record with no
 * stored key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AIInterpreter.Services;

namespace AIInterpreter;

public partial class CloudAssistantWindow : Window
{
    public CloudAssistantSettings Settings { get; private set; }
    public string ApiKey { get; private set; }
    /// <summary>
    /// Stays true while the constructor fills the controls, so the change handlers leave the loaded
    /// key and endpoint alone.
    /// </summary>
    private bool _loading = true;

    public CloudAssistantWindow(CloudAssistantSettings settings, string apiKey)
    {
        Settings = settings;
        ApiKey = apiKey;
        InitializeComponent();
        EndpointBox.Text = settings.Endpoint;
        ModelBox.Text = settings.Model;
        ApiKeyBox.Password = apiKey;
        RememberKey.IsChecked = settings.RememberKey;
        JsonMode.IsChecked = settings.JsonMode;
        // Index 0 is the provider with a fixed endpoint, which is why the endpoint box becomes
        // read-only for it.
        ProviderBox.SelectedIndex = settings.IsDeepSeek ? 0 : 1;
        EndpointBox.IsReadOnly = ProviderBox.SelectedIndex == 0;
        _loading = false;
    }

    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        EndpointBox.IsReadOnly = ProviderBox.SelectedIndex == 0;
        // Setting the text here also fires Endpoint_Changed, so switching provider shows the
        // key-reset notice as well.
        EndpointBox.Text = ProviderBox.SelectedIndex == 0 ? "https://api.deepseek.com" : "";
        ModelBox.Text = ProviderBox.SelectedIndex == 0 ? "deepseek-flash" : "";
        ApiKeyBox.Clear();
    }

    private void Endpoint_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Never send a key saved for one base URL to a different server.
        ApiKeyBox.Clear();
        SettingsStatus.Text = "接口地址已改变，请重新填写此服务商的密钥。";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The record is copied rather than changed, so Settings stays as it was if any later
            // step throws.
            var next = Settings with
            {
                Endpoint = EndpointBox.Text.Trim(),
                Model = ModelBox.Text.Trim(),
                RememberKey = RememberKey.IsChecked == true,
                JsonMode = JsonMode.IsChecked == true,
            };
            // Validation sees the raw password before WithKey runs. Any throw here or from Save
            // lands in the catch, leaving the dialog open with Settings unchanged.
            next.Validate(ApiKeyBox.Password);
            next = next.WithKey(ApiKeyBox.Password);
            next.Save();
            Settings = next;
            // The plain key is returned to the caller even when RememberKey is off.
            ApiKey = ApiKeyBox.Password;
            DialogResult = true;
        }
        catch (Exception)
        {
            SettingsStatus.Text = "保存失败：请确认 HTTPS 地址、模型和密钥完整，以及设置目录可写。";
        }
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both the flag and the stored protected key are blanked before saving, so nothing of
            // the key stays on disk.
            Settings = Settings with { RememberKey = false, ProtectedKey = "" };
            Settings.Save();
            ApiKey = "";
            ApiKeyBox.Clear();
            RememberKey.IsChecked = false;
            DialogResult = true;
        }
        catch (Exception)
        {
            SettingsStatus.Text = "无法清除已保存密钥，请检查设置目录是否可写。";
        }
    }
}
