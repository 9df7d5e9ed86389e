/*
 * Keeps the chat-service settings as an immutable record saved as indented JSON in the per-user
 * app data folder. It turns the endpoint into an HTTPS completion address, checks the model and
 * key text, and protects the key for the current Windows user. The normalized endpoint is part of
 * the protection entropy, so a saved key can be read back only while the endpoint normalizes to
 * the same address. Callers pair WithKey with Save, and Load with ReadKey.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace AIInterpreter.Services;

/// <summary>OpenAI 兼容云端模型设置。</summary>
public sealed record CloudAssistantSettings(
    string Endpoint = "https://api.deepseek.com",
    string Model = "deepseek-flash",
    bool RememberKey = false,
    string ProtectedKey = "",
    string Style = "商务沟通",
    bool JsonMode = true)
{
 public static string SettingsPath => Path.Combine(OfflineModelManager.AppDataDirectory, "cloud-assistant.json");
 public Uri CompletionUri()
 {
  // Refuses relative or non-HTTPS addresses, and any address carrying user info, a query or a
  // fragment, so nothing secret or extra travels in the URL.
  if (!Uri.TryCreate(Endpoint.Trim(), UriKind.Absolute, out var uri) ||
      uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
   throw new InvalidOperationException("接口地址必须为 HTTPS，且不能包含密钥、查询参数或账号信息。");
  var address = uri.AbsoluteUri.TrimEnd('/');
  return new Uri(address.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ? address : address + "/chat/completions");
 }
 [System.Text.Json.Serialization.JsonIgnore]
 public bool IsDeepSeek => CompletionUri().Host.Equals("api.deepseek.com", StringComparison.OrdinalIgnoreCase);
 public void Validate(string key)
 {
  // Called only for its exception, so a bad endpoint is reported before the model and key checks.
  CompletionUri();
  if (string.IsNullOrWhiteSpace(Model) || Model.Length > 120 || Model.Any(char.IsControl)) throw new InvalidOperationException("请填写服务商提供的模型名称。");
  if (string.IsNullOrWhiteSpace(key) || key.Length > 4096 || key.Any(char.IsWhiteSpace) || key.Any(char.IsControl)) throw new InvalidOperationException("请在 API 密钥框填写有效密钥（不要包含空格或换行）。");
 }
 private byte[] Entropy => Encoding.UTF8.GetBytes("AIInterpreter.Cloud.v1|" + CompletionUri().AbsoluteUri);
 /// <summary>
 /// If RememberKey is off or the key is empty, the stored value is cleared instead of kept.
 /// </summary>
 public CloudAssistantSettings WithKey(string key) => this with { ProtectedKey = RememberKey && key.Length > 0 ? Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)) : "" };
 public string ReadKey() => RememberKey && ProtectedKey.Length > 0 ? Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(ProtectedKey), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)) : "";
 public static CloudAssistantSettings Load(string? path = null) => File.Exists(path ?? SettingsPath) ? JsonSerializer.Deserialize<CloudAssistantSettings>(File.ReadAllText(path ?? SettingsPath)) ?? new() : new();
 /// <summary>
 /// Writes to a temporary file and then moves it over the target, so an interrupted write leaves
 /// the previous settings file intact.
 /// </summary>
 public void Save(string? path = null) { path ??= SettingsPath; Directory.CreateDirectory(Path.GetDirectoryName(path)!); var tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, path, true); }
}
