/*
 * Runs the reply-suggestion panel. Caption changes in the attached conversation clear any shown
 * result. In auto mode with consent, they also arm a debounce timer, and its tick sends the other
 * party's newest caption in the current language. Every request goes through BeginGenerate, which
 * allows one at a time and requires consent. GenerateAsync builds the request, awaits the service
 * and shows the result only if nothing invalidated it meanwhile. A revision counter ties the shown
 * suggestions to the state they came from, so stale ones can't be adopted. Pause and ShutdownAsync
 * cancel work, and shutdown waits for the pending operation.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AIInterpreter.Models;
using AIInterpreter.Services;

namespace AIInterpreter.Controls;

public partial class AiReplyPanel : UserControl
{
    /// <summary>
    /// Created once and disposed only in ShutdownAsync, after the pending operation has finished.
    /// </summary>
    private readonly HttpClient _client = AiReplyService.CreateClient();
    /// <summary>
    /// Auto-mode debounce: the tick re-arms itself while a request runs or less than 15 seconds
    /// have passed since the last request.
    /// </summary>
    private readonly DispatcherTimer _debounce = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    private ConversationTranscript? _conversation;
    /// <summary>
    /// Latest generation task, set only by BeginGenerate, so ShutdownAsync can await it.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    /// <summary>
    /// Non-null exactly while a generation runs; BeginGenerate and the timer tick use it as the
    /// busy flag.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private CloudAssistantSettings _settings = new(
        "https://api.deepseek.com", "deepseek-flash", false, "", "商务沟通", true);
    private string _apiKey = "";
    private bool _closed;
    /// <summary>
    /// True until the constructor finishes, so events raised while initial control state is set
    /// don't invalidate or pause anything.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// Marks the shown suggestions as coming from the connection test, which makes adoption ask for
    /// confirmation first.
    /// </summary>
    private bool _demoResult;
    /// <summary>
    /// Bumped by every invalidation. _resultRevision records which revision the shown suggestions
    /// belong to, with -1 meaning none.
    /// </summary>
    private long _revision;
    private long _resultRevision = -1;
    /// <summary>
    /// Sequence of the caption that last triggered an auto request, so one caption never triggers
    /// twice.
    /// </summary>
    private long _lastAutoSequence = -1;
    /// <summary>
    /// UTC start of the last request; MinValue lets the first auto tick pass the 15-second check.
    /// </summary>
    private DateTime _lastRequest = DateTime.MinValue;

    public event Action<ReplySuggestion>? AdoptRequested;

    public AiReplyPanel()
    {
        InitializeComponent();
        // Any failure while loading, checking the address or reading the key falls back to
        // defaults with an empty key, so the panel still opens.
        try
        {
            _settings = CloudAssistantSettings.Load(null);
            // The result is discarded; an unusable address throws here and takes the fallback
            // path.
            _settings.CompletionUri();
            _apiKey = _settings.ReadKey();
            if (_apiKey.Length > 0)
            {
                AiStatus.Text = "已读取加密密钥 · 勾选本次授权后可生成；尚未连接云端。";
            }
        }
        catch
        {
            _settings = new CloudAssistantSettings(
                "https://api.deepseek.com", "deepseek-flash", false, "", "商务沟通", true);
            _apiKey = "";
            AiStatus.Text = "原云端设置无法读取，请重新配置。未连接云端。";
        }
        var styles = new[] { "商务沟通", "澄清需求", "异议处理", "日常交流" };
        // An unknown stored style gives -1 from IndexOf and falls back to the first entry.
        ReplyStyle.SelectedIndex = Array.IndexOf(styles, _settings.Style);
        if (ReplyStyle.SelectedIndex < 0)
        {
            ReplyStyle.SelectedIndex = 0;
        }
        UpdateDestination();
        _initializing = false;
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            if (_cancel != null ||
                DateTime.UtcNow - _lastRequest < TimeSpan.FromSeconds(15))
            {
                _debounce.Start();
                return;
            }
            // Only captions in the current language count; if the newest has sequence 12 and 12
            // was already sent, nothing happens.
            var latest = _conversation?.Theirs.LastOrDefault(x => x.Language.Code == _language);
            if (AutoSuggest.IsChecked == true &&
                CloudConsent.IsChecked == true && IsVisible &&
                latest != null &&
                latest.Sequence != _lastAutoSequence)
            {
                // Recorded before the request starts, so a failed or cancelled request is not
                // retried for the same caption.
                _lastAutoSequence = latest.Sequence;
                BeginGenerate(false);
            }
        };
    }

    private void UpdateDestination()
    {
        // Only scheme, host and port of the completion address are shown, never its path.
        DestinationText.Text = "上传到：" + _settings.CompletionUri()
            .GetLeftPart(UriPartial.Authority) +
            "\n最近最多 8 句字幕及业务资料 · API 按量计费";
    }

    private string _language = "en";

    /// <summary>
    /// Stops auto mode and any running request and drops shown suggestions, since they were built
    /// for the previous language.
    /// </summary>
    public void SetLanguage(string language)
    {
        _language = language;
        Pause();
        Invalidate();
        SourceText.Text = "当前语言：" + TranslationLanguage.FromCode(language).Name;
        AnalysisText.Text = "收到当前语言的对方字幕后，生成对应回复。";
    }
    /// <summary>
    /// Unhooks the previous conversation first, so re-attaching never leaves duplicate handlers.
    /// </summary>
    public void Attach(ConversationTranscript conversation)
    {
        if (_conversation != null)
        {
            _conversation.Theirs.CollectionChanged -= Changed;
            _conversation.Mine.CollectionChanged -= Changed;
        }
        _conversation = conversation;
        conversation.Theirs.CollectionChanged += Changed;
        conversation.Mine.CollectionChanged += Changed;
    }

    /// <summary>
    /// Cancels a running request, and the revision bump makes GenerateAsync drop its result even if
    /// it still arrives.
    /// </summary>
    private void Invalidate()
    {
        _revision++;
        _cancel?.Cancel();
        Suggestions.ItemsSource = null;
        _resultRevision = -1;
        ChecksText.Text = "价格、交期、数量和承诺需以已确认资料为准。";
    }

    /// <summary>
    /// Any change on either side clears the result, but only additions to the other party's list
    /// restart the debounce.
    /// </summary>
    private void Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Invalidate();
        _debounce.Stop();
        AnalysisText.Text = "对话已更新，请生成最新建议。";
        SourceText.Text = _conversation?.Theirs.LastOrDefault(x => x.Language.Code == _language)
            ?.Source ?? "等待对方字幕…";
        if (_conversation?.Theirs.Count == 0)
        {
            AnalysisText.Text = "等待对方字幕…";
        }
        else if (sender == _conversation?.Theirs &&
            e.Action == NotifyCollectionChangedAction.Add &&
            AutoSuggest.IsChecked == true &&
            CloudConsent.IsChecked == true && IsVisible && !_closed)
        {
            // The timer was stopped above, so each new caption pushes the tick three seconds
            // further out.
            _debounce.Start();
        }
    }

    private void Auto_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }
        _debounce.Stop();
        // Auto mode can't stay on without consent; unchecking it here re-enters this handler,
        // which then only stops the timer.
        if (AutoSuggest.IsChecked == true && CloudConsent.IsChecked != true)
        {
            AutoSuggest.IsChecked = false;
            AiStatus.Text = "请先授权上传和 API 计费，再开启自动建议。";
            return;
        }
        if (AutoSuggest.IsChecked == true)
        {
            AiStatus.Text = "自动建议已开启：对方新字幕会上传，最多每 15 秒提交一次；取消请求也可能计费。";
            // Starts the timer at once when captions exist, so the latest one is sent without
            // waiting for a new caption.
            if (_conversation?.Theirs.Count > 0)
            {
                _debounce.Start();
            }
        }
    }

    private void Consent_Changed(object sender, RoutedEventArgs e)
    {
        // Only withdrawal acts; granting consent starts nothing by itself.
        if (!_initializing && CloudConsent.IsChecked != true)
        {
            Pause();
            Invalidate();
            AiStatus.Text = "云端授权已关闭，不再上传文字。";
        }
    }

    private void Facts_Changed(
        object sender, TextChangedEventArgs e)
    {
        if (!_initializing)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// The chosen style is what BuildRequest reads; it is saved so the next start restores it.
    /// </summary>
    private void Style_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || ReplyStyle.SelectedItem is not ComboBoxItem { Content: string style })
        {
            return;
        }
        _settings = _settings with { Style = style };
        Invalidate();
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            AiStatus.Text = "沟通偏好未能保存，本次仍然生效。";
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Pause();
        var dialog = new CloudAssistantWindow(_settings, _apiKey)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true)
        {
            _settings = dialog.Settings;
            _apiKey = dialog.ApiKey;
            // New settings require consent again before anything is uploaded.
            CloudConsent.IsChecked = false;
            Invalidate();
            UpdateDestination();
            AiStatus.Text = _apiKey.Length > 0
                ? "设置已保存，尚未连接。请勾选授权，然后测试连接。"
                : "密钥已清除；本地字幕翻译和人声不受影响。";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Pause();
    }
    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        BeginGenerate(false);
    }

    private void Demo_Click(object sender, RoutedEventArgs e)
    {
        BeginGenerate(true);
    }

    private void BeginGenerate(bool demo)
    {
        // A click during a running request is ignored, not queued.
        if (_cancel != null || _closed)
        {
            return;
        }
        _debounce.Stop();
        if (CloudConsent.IsChecked != true)
        {
            AiStatus.Text = "请先勾选本次上传和 API 费用授权。";
            return;
        }
        // Not awaited here; GenerateAsync catches its own failures, and the stored task is awaited
        // by ShutdownAsync.
        _operation = GenerateAsync(demo);
    }

    
    private async Task GenerateAsync(bool demo)
    {
        // The using scope encloses the try/finally below, so _cancel is cleared before this source
        // is disposed.
        using var cancel = new CancellationTokenSource();
        _cancel = cancel;
        SetBusy(true);
        // Captured before the await and compared afterwards to drop results made stale by an
        // invalidation.
        var requestVersion = _revision;
        Suggestions.ItemsSource = null;
        _resultRevision = -1;
        try
        {
            // Inside the try, so a configuration failure is reported like a request failure.
            _settings.Validate(_apiKey);
            // The connection test sends one sample turn and no business notes; a real request
            // merges both sides in sequence order.
            var source = demo
                ? new[]
                {
                    new CaptionTurn
                    {
                        Source = TranslationLanguage.FromCode(_language).Sample,
                        IsMine = false,
                        Language = TranslationLanguage.FromCode(_language)
                    }
                }
                : (_conversation?.Theirs.Concat(_conversation.Mine)
                    .OrderBy(x => x.Sequence).ToArray() ??
                  Array.Empty<CaptionTurn>());
            var request = AiReplyService.BuildRequest(
                source,
                demo ? "" : BusinessFacts.Text,
                _language,
                _settings);
            // With no caption from the other party in the current language, only the prefix is
            // shown.
            SourceText.Text = (demo
                ? "测试示例（未上传实际通话/业务资料）："
                : "根据最近对话：") + source.Where(x => !x.IsMine && x.Language.Code == _language)
                .LastOrDefault()?.Source;
            AnalysisText.Text = "正在分析；建议不会自动播放。";
            AiStatus.Text = "正在请求云端…同传继续运行。";
            var timer = Stopwatch.StartNew();
            // Set before the await, so the 15-second auto spacing counts from the start of every
            // request, including failed ones.
            _lastRequest = DateTime.UtcNow;
            var result = await AiReplyService.GenerateAsync(
                _client,
                _settings,
                _apiKey,
                request,
                cancel.Token,
                _language);
            // A cancellation that arrives after the service returned still takes the cancellation
            // path.
            cancel.Token.ThrowIfCancellationRequested();
            // Results are dropped silently if the panel closed or the conversation changed during
            // the request.
            if (!_closed && requestVersion == _revision)
            {
                AnalysisText.Text = result.Analysis;
                ChecksText.Text = result.Checks;
                Suggestions.ItemsSource = result.Replies;
                _resultRevision = requestVersion;
                _demoResult = demo;
                AiStatus.Text = $"{(demo ? "连接测试成功" : "建议已生成")} · {timer.Elapsed.TotalSeconds:F1} 秒\n{result.UsageLabel} · 费用以服务商账单为准";
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
            {
                AiStatus.Text = "本次建议已停止，已提交请求可能计费；不会自动重试。同传继续。";
                AnalysisText.Text = "等待生成最新建议。";
            }
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                AiStatus.Text = ex is InvalidOperationException or TimeoutException
                    ? ex.Message
                    : "云端请求失败，请检查配置后手动重试。";
                AnalysisText.Text = "暂未生成建议；没有发送任何语音。";
                // Any failure turns auto mode off and opens the setup area, so the error doesn't
                // repeat on every new caption.
                AutoSuggest.IsChecked = false;
                AiSetupExpander.IsExpanded = true;
            }
        }
        finally
        {
            _cancel = null;
            if (!_closed)
            {
                SetBusy(false);
            }
        }
    }

    private void Adopt_Click(object sender, RoutedEventArgs e)
    {
        // Refuses clicks on suggestions from an older revision; the button's DataContext is the
        // bound ReplySuggestion.
        if (_resultRevision != _revision ||
            (sender as Button)?.DataContext
                is not ReplySuggestion suggestion)
        {
            return;
        }
        // The text boxes bind two-way, so these checks see the user's edits.
        if (string.IsNullOrWhiteSpace(suggestion.Chinese) ||
            string.IsNullOrWhiteSpace(suggestion.English))
        {
            AiStatus.Text = "请同时填写中文和对应外语。";
            return;
        }
        if (_demoResult && MessageBox.Show(
                Window.GetWindow(this),
                "这是连接测试示例，不是实际通话。仍要放入回复框供你修改吗？",
                "测试话术",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK)
        {
            return;
        }
        // Raises a new trimmed copy, so the listener never holds the object bound to the list.
        AdoptRequested?.Invoke(new ReplySuggestion
        {
            Title = suggestion.Title,
            Chinese = suggestion.Chinese.Trim(),
            English = suggestion.English.Trim()
        });
    }

    private void SetBusy(bool busy)
    {
        // While busy, only the stop button is enabled.
        CloudSettingsButton.IsEnabled =
            GenerateButton.IsEnabled = DemoButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
    }

    public void Pause()
    {
        // Unchecking raises Auto_Changed, which also stops the timer; the explicit Stop covers
        // auto mode already being off.
        AutoSuggest.IsChecked = false;
        _debounce.Stop();
        _cancel?.Cancel();
    }

    public async Task ShutdownAsync()
    {
        // Set first so the cancelled operation leaves the UI alone; the key is cleared and the
        // client disposed only after the operation has finished.
        _closed = true;
        _debounce.Stop();
        _cancel?.Cancel();
        if (_conversation != null)
        {
            _conversation.Theirs.CollectionChanged -= Changed;
            _conversation.Mine.CollectionChanged -= Changed;
        }
        await _operation;
        _apiKey = "";
        _client.Dispose();
    }
}
