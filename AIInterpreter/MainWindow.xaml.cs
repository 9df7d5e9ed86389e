/*
 * Main window for live captions and typed replies: it lists audio devices, captures the other
 * party's audio by loopback (and in two-way mode the microphone), feeds both into one offline
 * translation engine, and shows results in the window, the transcript boxes and a floating
 * overlay. Every handler runs on the UI thread, and the flags `_loading`, `_transitioning`,
 * `_running`, `_closing` and a non-null `_typedCancellation` decide which actions are allowed at a
 * given moment. Typed replies are translated, turned into speech and played either to local
 * headphones or to the virtual cable that carries them into the call. A one-second timer checks
 * for device changes every third tick, warns about silence, and can start captions on its own.
 * Preferences are read once at construction and written after most user changes.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIInterpreter.Controls;
using AIInterpreter.Models;
using AIInterpreter.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIInterpreter;

public partial class MainWindow : Window
{
    private readonly AudioDeviceService _devices = new();
    private OfflineTranslationEngine? _offlineEngine;
    private AudioCapturePipe? _microphoneCapture;
    private AudioCapturePipe? _remoteCapture;
    private AudioPlaybackPipe? _callMicPlayback;
    private FloatingSubtitleWindow? _overlay;
    /// <summary>
    /// True only between a successful StartAsync and the next StopAsync; device pickers and several
    /// actions refuse to run while it is set.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set while a start, stop, self-test, model install or device repair is in progress, so that
    /// these long async actions cannot overlap.
    /// </summary>
    private bool _transitioning;
    /// <summary>
    /// `_loading` makes the selection and checkbox handlers return early while the code itself
    /// changes controls. `_allowClose` and `_closing` drive the two-pass close sequence.
    /// `_hasFault` hides the silence warning and overlay level until a new translation arrives.
    /// </summary>
    private bool _loading = true, _outgoingMuted, _allowClose, _closing, _hasFault;
    /// <summary>
    /// Non-null exactly while a typed message or a voice sample is being prepared or played; the
    /// Stop button, StopAsync and the device sync all cancel through it.
    /// </summary>
    private CancellationTokenSource? _typedCancellation;
    /// <summary>
    /// Cache of the last translated and synthesized message. It is reused only when the Chinese
    /// text and the language code still match, and it is cleared when the text, voice or rate
    /// changes.
    /// </summary>
    private PreparedMessage? _preparedMessage;
    /// <summary>
    /// AI suggestion adopted into the text box; its English is reused only while the box still
    /// holds exactly its Chinese text.
    /// </summary>
    private ReplySuggestion? _aiDraft;
    /// <summary>
    /// Latest device sync started by the timer. Closing awaits it so that a sync cannot touch
    /// devices that are being disposed.
    /// </summary>
    private Task _deviceSyncTask = Task.CompletedTask;
    /// <summary>
    /// Ticks counted by the timer: consecutive seconds with platform audio detected, and seconds
    /// since the last device poll.
    /// </summary>
    private int _platformActiveTicks, _devicePollTicks;
    /// <summary>
    /// Snapshot last applied to the lists; its Signature is compared to detect device changes.
    /// </summary>
    private AudioDeviceSnapshot? _deviceSnapshot;
    /// <summary>
    /// Remembered device IDs used when a list has no selection, for example when a device is
    /// unplugged. `_typedDeviceId` is the device that typed playback is using right now.
    /// </summary>
    private string? _preferredHeadphones, _preferredMicrophone, _preferredRemote, _preferredOutput, _typedDeviceId;
    /// <summary>
    /// UTC time the remote level last went above the sound threshold; it feeds the 10-second
    /// silence warning.
    /// </summary>
    private DateTime _lastRemoteSound;
    private readonly DispatcherTimer _monitor = new() { Interval = TimeSpan.FromSeconds(1) };
    public ConversationTranscript Conversation { get; } = new();
    private CallPlatform SelectedPlatform => PlatformBox.SelectedItem as CallPlatform ?? CallPlatform.All[0];
    private string? SelectedVoice => VoiceBox.SelectedItem as string;
    private TranslationLanguage SelectedLanguage => LanguageBox.SelectedItem as TranslationLanguage ?? TranslationLanguage.All[0];
    /// <summary>
    /// Maps the speed picker to a synthesis rate: index 0 (slow) gives -1, index 2 (fast) gives 2,
    /// and index 1 (normal) or no selection gives 0.
    /// </summary>
    private int SelectedSpeechRate => SpeechRateBox.SelectedIndex switch { 0 => -1, 2 => 2, _ => 0 };
    /// <summary>
    /// Preferences are kept in a JSON file next to the executable, not in a per-user folder.
    /// </summary>
    private string SettingsFile => Path.Combine(AppContext.BaseDirectory, "preferences.json");
    private bool IsDuplex => ModeBox.SelectedIndex == 1;

    public MainWindow()
    {
        // Language and platform must have a selection before AttachAI, the voice list and the
        // preferences read from them through the Selected* properties.
        InitializeComponent();
        LanguageBox.ItemsSource = TranslationLanguage.All;
        LanguageBox.SelectedIndex = 0;
        AiPanel.Attach(Conversation);
        AiPanel.AdoptRequested += AdoptAiReply;
        PlatformBox.ItemsSource = CallPlatform.All;
        PlatformBox.SelectedIndex = 0;
        // If enumerating voices throws, the box stays empty and a tooltip explains it instead of
        // failing construction.
        try { VoiceBox.ItemsSource = TypedMessageService.GetEnglishVoices(); VoiceBox.SelectedIndex = 0; }
        catch { VoiceBox.ToolTip = "未检测到可用外语声音"; }
        IncomingTurnsList.ItemsSource = Conversation.Theirs;
        OutgoingTurnsList.ItemsSource = Conversation.Mine;
        // Both transcript collections share one handler, with a flag telling which side changed.
        Conversation.Theirs.CollectionChanged += (_, e) => TranscriptChanged(false, e);
        Conversation.Mine.CollectionChanged += (_, e) => TranscriptChanged(true, e);
        RefreshModelStatus();
        // The device lists are filled before preferences are loaded, because SelectDevice can only
        // pick saved IDs from lists that already exist.
        RefreshDevices();
        LoadPreferences();
        // `_loading` was true during all of the above, so no selection handler ran. UpdateMode and
        // UpdatePlatform are called explicitly to bring the labels in line with what was loaded.
        _loading = false;
        UpdateMode();
        UpdatePlatform();
        _monitor.Tick += Monitor_Tick;
        _monitor.Start();
        Closing += OnClosing;
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        // Second pass: after shutdown has finished, the re-posted Close gets through here.
        if (_allowClose) return;
        // The first close request is always cancelled so the async shutdown can finish. Repeated
        // requests while it runs return at the next check.
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        _typedCancellation?.Cancel();
        AiPanel.Pause();
        // The timer is stopped before awaiting the sync task, so no new sync can start during
        // shutdown.
        _monitor.Stop();
        // Saved before StopAsync and before devices are disposed, while the device lists still
        // hold their selections.
        SavePreferences();
        await _deviceSyncTask;
        await StopAsync();
        await TypedMessageService.ShutdownAsync();
        await AiPanel.ShutdownAsync();
        _overlay?.ClosePermanently();
        _devices.Dispose();
        _allowClose = true;
        // Close is posted rather than called inside the Closing handler; with `_allowClose` set,
        // the next Closing returns at once and the window really closes.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshDevices();

    private async void RepairListeningButton_Click(object sender, RoutedEventArgs e)
    {
        // Refused during another transition, while typed audio plays, or while closing.
        if (_transitioning || _typedCancellation is not null || _closing)
            return;
        _transitioning = true;
        // Auto-start is turned off so the timer cannot restart captions on the old route before
        // the user picks a device.
        AutoWeChatCheckBox.IsChecked = false;
        try
        {
            await StopAsync().ConfigureAwait(true);
            if (_closing)
                return;
            RefreshDevices();
            // Only physical outputs are offered, taken from the freshly refreshed headphone list;
            // a null list gives an empty array and the message below.
            var physical = (HeadphonesBox.ItemsSource as IEnumerable<AudioDeviceOption>)?
                .Where(x => !AudioRouting.IsVirtualDevice(x.Name)).ToArray() ??
                Array.Empty<AudioDeviceOption>();
            if (physical.Length == 0)
            {
                TypedMessageStatus.Text = "没有可用的真实耳机/扬声器，请连接设备后再修正。";
                return;
            }
            // The dialog is built in code: a device list and a confirm button that stays disabled
            // until an entry is chosen.
            var choices = new ComboBox { ItemsSource = physical, Height = 36, Margin = new Thickness(0, 12, 0, 12) };
            var confirm = new Button { Content = "使用这个设备收听", Height = 36, IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock
            {
                Text = "选择你实际听到对方声音的设备",
                FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = "同传已暂停。这里只调整本软件的收听和试听设备，不更改 Windows/微信设置，也不更改 CABLE Input 发送通道。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
            });
            panel.Children.Add(choices);
            panel.Children.Add(confirm);
            var dialog = new Window
            {
                Owner = this, Title = "修正收听设备", Width = 520, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(23, 44, 58)), Content = panel
            };
            choices.SelectionChanged += (_, _) => confirm.IsEnabled = choices.SelectedItem is AudioDeviceOption;
            confirm.Click += (_, _) => dialog.DialogResult = true;
            // Closing the dialog or confirming with no selection leaves every setting as it was;
            // captions stay stopped.
            if (dialog.ShowDialog() != true || choices.SelectedItem is not AudioDeviceOption option)
                return;

            // With `_loading` set, the checkbox and selection changes below do not fire their
            // handlers, so FollowSystem_Changed cannot re-resolve devices and overwrite the
            // choice.
            _loading = true;
            try
            {
                FollowSystemOutput.IsChecked = false;
                // The headphones and the remote loopback source are pointed at the same chosen
                // device, both as selection and as the remembered fallback.
                _preferredHeadphones = _preferredRemote = option.Device.ID;
                SelectDevice(HeadphonesBox, option.Device.ID, null);
                SelectDevice(RemoteSourceBox, option.Device.ID, AudioSourceKind.Loopback);
            }
            finally { _loading = false; }
            SavePreferences();
            UpdateDeviceSyncStatus();
            RepairListeningButton.Visibility = Visibility.Collapsed;
            // Captions are not restarted and the blocked message is not resent; the user has to
            // press Send or Start again.
            TypedMessageStatus.Text = $"已改为收听：{option.Name}。可重新点发送；点开始恢复字幕。不会自动重发。";
        }
        catch (Exception)
        {
            TypedMessageStatus.Text = "设备修正未完成，请连接耳机/扬声器后重试。";
        }
        finally { _transitioning = false; }
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        UpdateLanguage();
        SavePreferences();
    }

    /// <summary>
    /// Changing the language discards the prepared message and the AI draft, because both hold text
    /// and audio in the old language.
    /// </summary>
    private void UpdateLanguage()
    {
        var language = SelectedLanguage;
        var voice = SelectedVoice;
        _preparedMessage = null;
        _aiDraft = null;
        TypedEnglishPreview.Clear();
        Conversation.Language = language;
        AiPanel.SetLanguage(language.Code);
        VoiceBox.ItemsSource = TypedMessageService.GetVoices(language.Code);
        // The voice list is rebuilt for the new language. The previous voice is kept if the new
        // list contains it; otherwise the first voice is taken, or none if the list is empty.
        VoiceBox.SelectedItem = VoiceBox.Items.Contains(voice) ? voice : VoiceBox.Items.Cast<string>().FirstOrDefault();
        LanguageHint.Text = $"中文 ↔ {language.Name} · 对方原话与中文逐句对照";
        TypedMessageStatus.Text = $"当前发送{language.Name}语音。请核对译文后发送。";
        _overlay?.SetLanguage(language.Name);
        // Refreshes the route hint and status lines, which include the language name.
        UpdateMode();
    }

    private async void PreviewVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        // Preview is refused while captions run, because loopback capture of the headphones would
        // pick up the sample as remote speech.
        if (_running || _transitioning || _typedCancellation is not null || _closing)
        {
            TypedMessageStatus.Text = "请先停止同传或当前播放再试听人声，避免把试听声音识别为对方语音。";
            return;
        }
        // The sample only plays on a real output device, never on a virtual one.
        if (HeadphonesBox.SelectedItem is not AudioDeviceOption device ||
            AudioRouting.IsVirtualDevice(device.Name))
        {
            TypedMessageStatus.Text = "请选择真实耳机用于试听。";
            return;
        }
        // The token source is registered in `_typedCancellation` so that the Stop button and a
        // device change can cancel the preview. `using` disposes it after the finally block has
        // cleared the field.
        using var cancellation = new CancellationTokenSource();
        _typedCancellation = cancellation;
        _typedDeviceId = device.Device.ID;
        ToggleControls(false);
        PreviewTypedButton.IsEnabled = SendTypedButton.IsEnabled = StartButton.IsEnabled = false;
        CancelTypedButton.IsEnabled = true;
        try
        {
            TypedMessageStatus.Text = "正在生成所选人声…试听仅在本机耳机播放。";
            var audio = await TypedMessageService.SynthesizeAsync(
                SelectedLanguage.Sample, cancellation.Token, SelectedVoice, SelectedSpeechRate,
                SelectedLanguage.Code);
            // The `false` argument plays locally only; the empty Chinese string is there because a
            // sample has no source text.
            await TypedMessageService.PlayAsync(
                new PreparedMessage("", SelectedLanguage.Sample, audio, SelectedLanguage.Code),
                device.Device, false, cancellation.Token);
            TypedMessageStatus.Text = "人声试听完成，没有向通话发送。";
        }
        catch (OperationCanceledException)
        {
            TypedMessageStatus.Text = "已停止人声试听。";
        }
        catch (Exception ex)
        {
            TypedMessageStatus.Text = "人声试听失败：" + ex.Message;
        }
        finally
        {
            _typedCancellation = null;
            if (!_closing)
            {
                ToggleControls(true);
                PreviewTypedButton.IsEnabled = SendTypedButton.IsEnabled = StartButton.IsEnabled = true;
                CancelTypedButton.IsEnabled = false;
            }
        }
    }

    private void AiToggle_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the AI panel between visible and collapsed.
        var visible = AiPanel.Visibility != Visibility.Visible;
        AiPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        AiToggleButton.Content = visible ? "收起 AI 助手" : "AI 回复助手";
        if (visible && WindowState == WindowState.Normal)
        {
            // The window is widened to at least 1460 but never beyond the work area, and then
            // moved left if its right edge would be off screen. Example: width 1120 and Left 600
            // on a work area from 0 to 1920 gives width 1460 and Left min(600, 1920−1460) = 460.
            Width = Math.Min(Math.Max(Width, 1460), SystemParameters.WorkArea.Width);
            Left = Math.Max(SystemParameters.WorkArea.Left,
                Math.Min(Left, SystemParameters.WorkArea.Right - Width));
        }
        // Hiding the panel also pauses it.
        if (!visible)
            AiPanel.Pause();
    }

    private void AdoptAiReply(ReplySuggestion suggestion)
    {
        // While audio is playing the message box is read-only and the prepared message is in use,
        // so adopting is refused.
        if (_typedCancellation is not null || _closing)
        {
            TypedMessageStatus.Text = "当前正在播放，请先停止或等待完成，再采用话术。";
            return;
        }
        // The text is set first because its TextChanged handler clears `_aiDraft`,
        // `_preparedMessage` and the preview. The draft is stored only after that, so it survives.
        ChineseMessageBox.Text = suggestion.Chinese;
        _aiDraft = suggestion;
        _preparedMessage = null;
        TypedEnglishPreview.Text = suggestion.English;
        TypedMessageStatus.Text = "AI 话术已放入，尚未发送。确认后点击发送；修改中文后将重新翻译。";
    }

    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
        EnsureOverlay();
        _overlay!.Show();
        _overlay.Activate();
    }

    private async void InstallModelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _transitioning)
            return;
        _transitioning = true;
        ToggleControls(false);
        StartButton.IsEnabled = false;
        try
        {
            // The free space check is made on the drive that holds the model folder.
            var root = new DriveInfo(Path.GetPathRoot(OfflineModelManager.AppDataDirectory)!);
            // The 4L makes the product a long: 4 × 1024³ = 4,294,967,296 bytes, which would
            // overflow an int.
            if (root.AvailableFreeSpace < 4L * 1024 * 1024 * 1024)
                throw new IOException("模型所在磁盘空间不足。至少腾出 4 GB 后再准备模型；已安装的模型可以继续使用。");
            // Progress messages are marshalled to the dispatcher because the installer may report
            // from another thread. The default token means an install cannot be cancelled.
            await OfflineModelManager.InstallAsync(
                message => Dispatcher.InvokeAsync(() => DiagnosticText.Text = message), default).ConfigureAwait(true);
            RefreshModelStatus();
            DiagnosticText.Text = "模型准备完成。点击「检查翻译」验证实际效果。";
        }
        catch (Exception ex)
        {
            DisplayFault(ex);
        }
        finally
        {
            _transitioning = false;
            ToggleControls(true);
            StartButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// One button both starts and stops, depending on `_running`; it is disabled during the await
    /// so a double click cannot start twice.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_transitioning || _typedCancellation is not null)
            return;
        _transitioning = true;
        StartButton.IsEnabled = false;
        try
        {
            if (_running)
            {
                // Stopping by hand also turns off auto-start, or the timer could start captions
                // again within seconds.
                AutoWeChatCheckBox.IsChecked = false;
                await StopAsync();
            }
            else
            {
                await StartAsync();
            }
        }
        finally
        {
            _transitioning = false;
            StartButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The self-test uses a separate engine fed with generated speech, so it never touches the call
    /// devices. It is refused while captions run or another transition is active.
    /// </summary>
    private async void SelfTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running || _transitioning)
            return;
        _transitioning = true;
        ToggleControls(false);
        StartButton.IsEnabled = false;
        _hasFault = false;
        EnsureOverlay();
        _overlay!.ResetTranscripts();
        _overlay.SetProgress("内置外语测试中，不采集通话");
        _overlay.Show();
        IncomingTranscript.Clear();
        DiagnosticText.Text = "正在用内置外语检查识别、翻译和字幕；此测试不检查微信设备设置。";
        SetStatus("正在自检", "#4969A0");
        try
        {
            OfflineTranslationEngine? engine = null;
            try
            {
                // SpeakOutgoing is false, so no speech is synthesized; only the recognition and
                // translation steps are checked.
                engine = new OfflineTranslationEngine
                {
                    SpeakOutgoing = false,
                    TargetLanguage = SelectedLanguage.Code
                };
                // RunContinuationsAsynchronously keeps the awaiting code below from running inline
                // on the thread that raises TranslatedText.
                var completion = new TaskCompletionSource<string>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                engine.SourceText += (_, text) =>
                    Dispatcher.InvokeAsync(() => _overlay?.AppendTheirEnglish(text));
                // TrySet is used because only the first translation or fault completes the test;
                // later events are ignored.
                engine.TranslatedText += (_, text) => completion.TrySetResult(text);
                engine.Faulted += ex => completion.TrySetException(ex);
                await engine.StartAsync(default);
                var audio = await CaptionSelfTest.CreateAudioAsync(SelectedLanguage, SelectedVoice);
                // The sample is fed in 4800-byte chunks every 100 ms, so 48,000 bytes per second
                // of feed, rather than in one burst. The last chunk is shortened to the bytes that
                // are left.
                for (var offset = 0; offset < audio.Length; offset += 4800)
                {
                    engine.EnqueueAudio("en-zh", audio.AsMemory(offset, Math.Min(4800, audio.Length - offset)));
                    await Task.Delay(100);
                }
                // After the sample, 48,000 zero bytes are queued, the same as ten chunks at the
                // pace above, so the engine receives silence after the speech.
                engine.EnqueueAudio("en-zh", new byte[48000]);
                // If no translation arrives within 60 seconds, WaitAsync throws TimeoutException,
                // which FriendlyError turns into the timeout message.
                var result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(60));
                IncomingTranscript.Text = "内置外语测试结果：" + Environment.NewLine + result;
                _overlay.AppendTheirChinese(result);
                IncomingStatusText.Text = "自检成功";
                DiagnosticText.Text = "翻译自检通过。接通微信后点击「开始字幕」；音量条有变化，才表示收到对方声音。";
                SetStatus("自检通过", "#159E70");
            }
            finally
            {
                // The test engine is disposed even when the wait times out or faults.
                if (engine is not null)
                    await engine.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            DisplayFault(ex);
        }
        finally
        {
            _transitioning = false;
            ToggleControls(true);
            StartButton.IsEnabled = true;
        }
    }

    private async void Monitor_Tick(object? sender, EventArgs e)
    {
        // Nothing runs while a sync is still in progress, so at most one sync exists and
        // `_deviceSyncTask` always points to it.
        if (_closing || !_deviceSyncTask.IsCompleted)
            return;
        // Device polling happens every third tick, about every three seconds, and is put off while
        // a transition is running.
        if (++_devicePollTicks >= 3 && !_transitioning)
        {
            _devicePollTicks = 0;
            _deviceSyncTask = SyncDevicesAsync();
            await _deviceSyncTask;
            if (_closing)
                return;
        }

        // Only while captions run and no fault is shown: after 10 seconds with no remote level
        // above the threshold, the level bar is zeroed and a hint is shown.
        if (_running && !_hasFault && DateTime.UtcNow - _lastRemoteSound > TimeSpan.FromSeconds(10))
        {
            RemoteLevel.Value = 0;
            IncomingStatusText.Text = "暂未收到声音 · 请确认对方正在说话";
            DiagnosticText.Text = "如果对方正在说话但音量条不动，请让微信扬声器与本程序的「对方声音来自」对应同一副耳机。";
        }

        // Auto-start only acts when enabled and when nothing else is running, starting or playing.
        if (AutoWeChatCheckBox.IsChecked != true || _transitioning || _running || _closing ||
            _typedCancellation is not null)
            return;
        _transitioning = true;
        try
        {
            var platform = SelectedPlatform;
            // The platform is read on the UI thread, and its audio sessions are then checked on a
            // pool thread.
            var active = await Task.Run(() => PlatformAudioMonitor.IsAudioActive(platform))
                .ConfigureAwait(true);
            // Two consecutive active ticks are needed: active, active gives 1, 2 and a start;
            // active, silent, active gives 1, 0, 1 and waits.
            _platformActiveTicks = active ? _platformActiveTicks + 1 : 0;
            if (_platformActiveTicks >= 2)
            {
                StartButton.IsEnabled = false;
                await StartAsync();
                // StartAsync reports its own faults and returns without `_running`; auto-start is
                // turned off then, so it does not retry every second.
                if (!_running)
                    AutoWeChatCheckBox.IsChecked = false;
            }
        }
        catch (Exception ex)
        {
            DisplayFault(ex);
            AutoWeChatCheckBox.IsChecked = false;
        }
        finally { _transitioning = false; StartButton.IsEnabled = true; }
    }

    private void HeadphonesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The RemoteSourceBox check guards against the event firing while the window is still
        // being built, before that box exists. Changes are ignored while running.
        if (_loading || _running || RemoteSourceBox is null) return;
        if (HeadphonesBox.SelectedItem is AudioDeviceOption output)
        {
            // `_loading` stops the checkbox from re-resolving devices through FollowSystem_Changed
            // and stops the remote box from re-running its own handler.
            _loading = true;
            FollowSystemOutput.IsChecked = false;
            // Choosing headphones also makes them the loopback source for the other party's voice,
            // and switches off following the system output.
            _preferredHeadphones = _preferredRemote = output.Device.ID;
            SelectDevice(RemoteSourceBox, output.Device.ID, AudioSourceKind.Loopback);
            _loading = false;
            SavePreferences();
            UpdateDeviceSyncStatus();
        }
    }

    private void MicrophoneBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _running) return;
        // A manual microphone choice turns off input following, again under `_loading` so that
        // device re-resolution does not undo the choice.
        _loading = true;
        FollowSystemInput.IsChecked = false;
        _loading = false;
        _preferredMicrophone = (MicrophoneBox.SelectedItem as AudioDeviceOption)?.Device.ID;
        SavePreferences();
        UpdateDeviceSyncStatus();
    }

    private void RemoteSourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _running) return;
        _loading = true;
        FollowSystemOutput.IsChecked = false;
        _loading = false;
        _preferredRemote = (RemoteSourceBox.SelectedItem as AudioDeviceOption)?.Device.ID;
        SavePreferences();
        UpdateDeviceSyncStatus();
    }

    private void CallOutputBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _running)
            return;
        // The send channel is remembered but never forced to follow the system.
        _preferredOutput = (CallMicOutputBox.SelectedItem as AudioDeviceOption)?.Device.ID;
        SavePreferences();
    }

    private void FollowSystem_Changed(object sender, RoutedEventArgs e)
    {
        // Toggling a follow option re-resolves all devices right away, which may replace a manual
        // choice with the current Windows default.
        if (_loading || _running || _transitioning || _typedCancellation is not null)
            return;
        RefreshDevices();
        SavePreferences();
    }

    private void UpdateDeviceSyncStatus()
    {
        DeviceSyncStatus.Text =
            $"输出：{(FollowSystemOutput.IsChecked == true ? "跟随电脑" : "手动")} · " +
            $"输入：{(FollowSystemInput.IsChecked == true ? "跟随电脑" : "手动")} · 列表自动同步";
        // A virtual output is flagged because preview only plays on real headphones.
        if (HeadphonesBox.SelectedItem is AudioDeviceOption output && AudioRouting.IsVirtualDevice(output.Name))
            DeviceSyncStatus.Text += " · 当前输出为虚拟设备，试听不可用";
    }

    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) UpdateMode();
    }

    private void UpdateMode()
    {
        // The overlay microphone state always follows the mode. The button and hint texts are left
        // alone while running, so the Stop label is kept.
        _overlay?.SetMicrophoneEnabled(IsDuplex);
        if (_running) return;
        StartButton.Content = IsDuplex ? "开始双向同传" : "开始字幕";
        RouteHintText.Text = IsDuplex
            ? $"你的中文 → {SelectedLanguage.Name}语音送入 {SelectedPlatform.Name}；对方语音 → 中文字幕。"
            : $"对方{SelectedLanguage.Name} → 中文字幕。保留原声，不使用你的麦克风，也不播放中文译音。";
        OutgoingStatusText.Text = IsDuplex
            ? "麦克风双向模式；打字发送请先停止双向同传"
            : $"可直接打字发送{SelectedLanguage.Name}，不需要麦克风";
    }

    /// <summary>
    /// Shows the empty placeholder only when the changed side has no turns.
    /// </summary>
    private void TranscriptChanged(bool mine, NotifyCollectionChangedEventArgs e)
    {
        (mine ? OutgoingEmpty : IncomingEmpty).Visibility =
            (mine ? Conversation.Mine.Count : Conversation.Theirs.Count) == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        if (e.NewItems is not null)
        {
            foreach (CaptionTurn item in e.NewItems)
            {
                // Each new turn is watched, so a turn whose text grows later also scrolls the
                // list.
                item.PropertyChanged += (_, _) => ScrollTranscript(mine);
            }
        }
        ScrollTranscript(mine);
    }

    private void ScrollTranscript(bool mine)
    {
        // The scroll is queued at Loaded priority, so it runs after layout has measured the new
        // content; ScrollToEnd then reaches the real end.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (MainFollowLatest.IsChecked == true)
                (mine ? OutgoingScroll : IncomingScroll).ScrollToEnd();
        }));
    }

    private void PlatformBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The active-tick count is reset so that audio seen for the old platform does not count
        // toward auto-start for the new one.
        _platformActiveTicks = 0;
        UpdatePlatform();
        SavePreferences();
    }

    private void UpdatePlatform()
    {
        PlatformHelpText.Text = SelectedPlatform.SetupHelp;
        SendTypedButton.Content = "发送到 " + SelectedPlatform.Name;
        AutoWeChatCheckBox.Content = $"{SelectedPlatform.Name} 有声音时自动开始（提示音也可能触发）";
        _overlay?.SetPlatform(SelectedPlatform.Name);
        UpdateMode();
    }

    private async void CheckConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        var platform = SelectedPlatform;
        var listening = (RemoteSourceBox.SelectedItem as AudioDeviceOption)?.Device.ID;
        CheckConnectionButton.IsEnabled = false;
        try
        {
            // Audio sessions are read on a pool thread, then described on the UI thread together
            // with the chosen listening device.
            DiagnosticText.Text = PlatformAudioMonitor.Describe(
                platform, await Task.Run(() => PlatformAudioMonitor.ReadSessions(platform)), listening);
        }
        catch (Exception ex)
        {
            DiagnosticText.Text = "连接检查未完成：" + ex.Message;
        }
        finally { CheckConnectionButton.IsEnabled = true; }
    }

    private void VoiceOptions_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The cache check only looks at text and language, so a voice or speed change must drop
        // the prepared audio here.
        _preparedMessage = null;
    }

    private async void ChineseMessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter with no other modifier sends. Marking the key handled stops the
        // multi-line box from inserting a newline.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            await ProcessTypedMessageAsync(true);
        }
    }

    private void ChineseMessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit invalidates the AI draft and the prepared audio. The null check covers the
        // event firing while the window is still being built.
        _aiDraft = null;
        _preparedMessage = null;
        if (TypedEnglishPreview is not null)
            TypedEnglishPreview.Clear();
    }

    private async void PreviewTypedButton_Click(object sender, RoutedEventArgs e)
    {
        await ProcessTypedMessageAsync(false);
    }

    private async void SendTypedButton_Click(object sender, RoutedEventArgs e)
    {
        await ProcessTypedMessageAsync(true);
    }

    private void CancelTypedButton_Click(object sender, RoutedEventArgs e)
    {
        _typedCancellation?.Cancel();
    }

    /// <summary>
    /// Shared path for local preview (`send` false) and sending into the call (`send` true). It
    /// validates the state and devices, prepares or reuses the message, plays it, and then restores
    /// the controls.
    /// </summary>
    private async Task ProcessTypedMessageAsync(bool send)
    {
        if (_typedCancellation is not null || _transitioning || _closing)
            return;
        // While captions run, only sending in captions-only mode is allowed. Two-way mode would
        // overlap two foreign voices, and a local preview would be captured as remote speech.
        if (_running)
        {
            if (IsDuplex || !send)
            {
                TypedMessageStatus.Text = IsDuplex
                    ? "请先停止麦克风双向同传，再打字发送，避免两路外语重叠。"
                    : "请先停止字幕再本机试听，避免将试听声音当成对方语音。打字发送可与字幕同时使用。";
                return;
            }
        }
        var text = ChineseMessageBox.Text.Trim();
        if (text.Length == 0)
        {
            TypedMessageStatus.Text = "请先在上方输入中文。";
            return;
        }
        var deviceBox = send ? CallMicOutputBox : HeadphonesBox;
        // Sending needs a virtual cable as target; preview needs a device that is not virtual. A
        // missing selection fails both.
        if (deviceBox.SelectedItem is not AudioDeviceOption device ||
            (send ? !AudioRouting.IsVirtualCable(device.Name) : AudioRouting.IsVirtualDevice(device.Name)))
        {
            TypedMessageStatus.Text = send ? "没有可用的外语发送通道，请打开声音设置选择 CABLE Input。" : "请先选择真实耳机用于试听。";
            return;
        }
        // If the listening loopback and the send channel are the same device, the capture would
        // hear the reply as the other party. Sending is blocked and the repair button is shown.
        if (send && RemoteSourceBox.SelectedItem is AudioDeviceOption listeningDevice &&
            listeningDevice.Device.ID == device.Device.ID)
        {
            TypedMessageStatus.Text =
                "发送被保护性拦截：收听和发送都选了 CABLE Input。发送通道不用改，请点“修正收听设备”，选择实际听对方的耳机/扬声器。";
            RepairListeningButton.Visibility = Visibility.Visible;
            return;
        }
        using var cancellation = new CancellationTokenSource();
        _typedCancellation = cancellation;
        _typedDeviceId = device.Device.ID;
        ChineseMessageBox.IsReadOnly = true;
        PreviewTypedButton.IsEnabled = SendTypedButton.IsEnabled = StartButton.IsEnabled = false;
        CancelTypedButton.IsEnabled = true;
        ToggleControls(false);
        SavePreferences();
        try
        {
            TypedMessageStatus.Text = "正在本地翻译并生成外语语音…";
            // The message is rebuilt only if the cached one was made for other text or another
            // language; a preview followed by a send reuses the same audio.
            if (_preparedMessage?.Chinese != text || _preparedMessage?.Language != SelectedLanguage.Code)
            {
                var draft = _aiDraft;
                // If the text is still exactly the adopted AI suggestion, its English is used
                // directly and only speech is generated. Otherwise the text is translated, and the
                // callback shows the English before the audio is ready.
                _preparedMessage = draft is not null && draft.Chinese == text
                    ? await TypedMessageService.PrepareBilingualAsync(
                        text, draft.English, cancellation.Token, SelectedVoice, SelectedSpeechRate,
                        SelectedLanguage.Code)
                    : await TypedMessageService.PrepareAsync(
                        text, cancellation.Token, SelectedVoice, SelectedSpeechRate, english =>
                    {
                        TypedEnglishPreview.Text = english;
                        TypedMessageStatus.Text = "译文已显示 · 正在生成语音…";
                    }, SelectedLanguage.Code);
            }
            // Catches a cancel that arrived after preparation finished but before playback.
            cancellation.Token.ThrowIfCancellationRequested();
            // Stops here without touching the UI if the window started closing meanwhile.
            if (_closing)
                return;
            TypedEnglishPreview.Text = _preparedMessage!.English;
            TypedMessageStatus.Text = send ? "正在发送到外语音频通道…" : "正在耳机中试听，不向微信发送…";
            await TypedMessageService.PlayAsync(_preparedMessage, device.Device, send, cancellation.Token);
            if (_closing)
                return;
            if (send)
            {
                // Only messages actually sent go into the outgoing transcript and the overlay;
                // previews leave no record.
                AppendBounded(OutgoingTranscript, text + Environment.NewLine + _preparedMessage.English + Environment.NewLine);
                EnsureOverlay();
                _overlay!.AppendMyChinese(text);
                _overlay.AppendMyEnglish(_preparedMessage.English);
            }
            TypedMessageStatus.Text = send
                ? "外语已送入音频通道。" + SelectedPlatform.Name +
                  " 输入须使用 CABLE Output；请对方确认收听。"
                : "试听完成（仅本机）。点“发送到 " + SelectedPlatform.Name + "”才会进入通话。";
        }
        catch (OperationCanceledException)
        {
            // Messages are skipped while closing, since the window is being torn down.
            if (!_closing)
                TypedMessageStatus.Text = "已停止，不会自动重发。";
        }
        catch (Exception ex)
        {
            if (!_closing)
                TypedMessageStatus.Text = "未完成：" + ex.Message;
        }
        finally
        {
            _typedCancellation = null;
            if (!_closing)
            {
                ChineseMessageBox.IsReadOnly = false;
                PreviewTypedButton.IsEnabled = SendTypedButton.IsEnabled = StartButton.IsEnabled = true;
                CancelTypedButton.IsEnabled = false;
                // Device controls are re-enabled only if captions are not running; a send made
                // during captions leaves them locked.
                ToggleControls(!_running);
            }
        }
    }

    private void RefreshDevices(AudioDeviceSnapshot? snapshot = null)
    {
        snapshot ??= _devices.ReadSnapshot();
        // Current selections are read first, with the remembered IDs as fallback, because
        // replacing ItemsSource below clears the selections.
        var outputId = (HeadphonesBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredHeadphones;
        var microphoneId = (MicrophoneBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredMicrophone;
        var remoteId = (RemoteSourceBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredRemote;
        var callOutputId = (CallMicOutputBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredOutput;
        // The outer `_loading` value is restored in the finally, so a call from the constructor
        // leaves it true while one from a handler leaves it false.
        var wasLoading = _loading;
        _loading = true;
        try
        {
            var capture = _devices.CaptureOptions(snapshot);
            var outputs = _devices.RenderOptions(snapshot);
            // Microphones and loopback sources come from one capture list, split by kind.
            MicrophoneBox.ItemsSource = capture.Where(x => x.SourceKind == AudioSourceKind.Capture).ToList();
            RemoteSourceBox.ItemsSource = capture.Where(x => x.SourceKind == AudioSourceKind.Loopback).ToList();
            HeadphonesBox.ItemsSource = outputs;
            CallMicOutputBox.ItemsSource = outputs;
            // Resolve picks between the previous ID and the system default according to the follow
            // option. The headphones and the remote source are both resolved against the output
            // list.
            SelectDevice(MicrophoneBox, AudioDeviceSelection.Resolve(
                snapshot.Inputs, microphoneId, snapshot.DefaultInput,
                FollowSystemInput.IsChecked == true), AudioSourceKind.Capture);
            SelectDevice(HeadphonesBox, AudioDeviceSelection.Resolve(
                snapshot.Outputs, outputId, snapshot.DefaultOutput,
                FollowSystemOutput.IsChecked == true), null);
            SelectDevice(RemoteSourceBox, AudioDeviceSelection.Resolve(
                snapshot.Outputs, remoteId, snapshot.DefaultOutput,
                FollowSystemOutput.IsChecked == true), AudioSourceKind.Loopback);
            // The send channel keeps its previous ID, or else the first output whose name marks it
            // as a virtual cable. It never follows the system default.
            var callOutputResolvedId = callOutputId ?? outputs.FirstOrDefault(x => AudioRouting.IsVirtualCable(x.Name))?.Device.ID;
            SelectDevice(CallMicOutputBox, callOutputResolvedId, null);
            // Remembered IDs take the new selection, or keep the old ID when that device is
            // absent, so an unplugged device is picked again when it returns.
            _preferredHeadphones = (HeadphonesBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? outputId;
            _preferredMicrophone = (MicrophoneBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? microphoneId;
            _preferredRemote = (RemoteSourceBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? remoteId;
            _preferredOutput = callOutputResolvedId;
            _deviceSnapshot = snapshot;
            UpdateDeviceSyncStatus();
        }
        finally { _loading = wasLoading; }
    }

    /// <summary>
    /// Runs from the timer about every three seconds. It compares a fresh snapshot with the last
    /// applied one and changes nothing when they match.
    /// </summary>
    private async Task SyncDevicesAsync()
    {
        static string? SelectedDeviceId(ComboBox box) => (box.SelectedItem as AudioDeviceOption)?.Device.ID;

        try
        {
            var snapshot = _devices.ReadSnapshot();
            if (snapshot.Signature == _deviceSnapshot?.Signature)
                return;
            // Typed playback is cancelled if its device has disappeared, or if it plays on
            // followed headphones and the system default has moved to another device.
            if (_typedCancellation is not null && (!snapshot.Outputs.Any(x => x.Id == _typedDeviceId) ||
                (FollowSystemOutput.IsChecked == true && _typedDeviceId == SelectedDeviceId(HeadphonesBox) &&
                 snapshot.DefaultOutput != _typedDeviceId)))
            {
                _typedCancellation.Cancel();
                DeviceSyncStatus.Text = "播放设备已变化，已停止当前语音；稍后自动更新列表，请重新确认后播放。";
                // It returns before refreshing, so `_deviceSnapshot` stays old; the next poll sees
                // the difference again and updates the lists after playback has stopped.
                return;
            }
            // Running captions are stopped only when NeedsPause says the change affects the
            // devices in use; other changes just refresh the lists.
            var routeChanged = _running && AudioDeviceSelection.NeedsPause(
                snapshot, SelectedDeviceId(RemoteSourceBox), SelectedDeviceId(MicrophoneBox),
                SelectedDeviceId(CallMicOutputBox), FollowSystemOutput.IsChecked == true,
                FollowSystemInput.IsChecked == true, IsDuplex);
            if (routeChanged)
            {
                _transitioning = true;
                AutoWeChatCheckBox.IsChecked = false;
                // `_transitioning` keeps the timer and buttons from starting anything during the
                // stop.
                try { await StopAsync(); } finally { _transitioning = false; }
                if (_closing)
                    return;
            }
            // The snapshot that was already read is passed in, so the lists match exactly what was
            // compared.
            RefreshDevices(snapshot);
            if (routeChanged)
            {
                AiPanel.Pause();
                DiagnosticText.Text = "电脑音频设备已变化，同传已安全暂停并同步设备。请确认通话软件扬声器仍与“对方声音来源”一致，再点开始。";
                DeviceSyncStatus.Text = "设备已同步 · 同传已暂停，请确认后重新开始";
                _overlay?.SetProgress("设备已变更，请确认后重新开始同传。");
            }
        }
        catch (Exception)
        {
            // The snapshot is not stored on failure, so the next poll tries again.
            DeviceSyncStatus.Text = "设备同步暂未完成，将自动重试；也可点刷新设备。";
        }
    }

    /// <summary>
    /// Selects the entry with the given ID and, if a kind is given, that kind. No match or a null
    /// list leaves SelectedItem null, which clears the box.
    /// </summary>
    private static void SelectDevice(ComboBox box, string? id, AudioSourceKind? kind)
    {
        var options = box.ItemsSource as IEnumerable<AudioDeviceOption>;
        box.SelectedItem = options?.FirstOrDefault(x => x.Device.ID == id && (kind is null || x.SourceKind == kind));
    }

    private async Task StartAsync()
    {
        // Each precondition failure is shown through DisplayFault and returns without throwing;
        // callers check `_running` to see if the start worked.
        if (!OfflineModelManager.IsReady)
        {
            DisplayFault(new InvalidOperationException("尚未准备离线模型，请打开声音设置准备模型。"));
            return;
        }
        if (RemoteSourceBox.SelectedItem is not AudioDeviceOption remote)
        {
            DisplayFault(new InvalidOperationException("未检测到播放设备，请连接耳机后重新检测设备。"));
            return;
        }
        // Listening on a virtual source is refused, since it could carry this program's own output
        // back into translation.
        if (AudioRouting.IsVirtualDevice(remote.Name))
        {
            RepairListeningButton.Visibility = Visibility.Visible;
            DisplayFault(new InvalidOperationException(
                "当前收听来源是虚拟通道，可能重复翻译自己的声音。请点下方“修正收听设备”，选择真实耳机/扬声器。"));
            return;
        }
        var microphone = MicrophoneBox.SelectedItem as AudioDeviceOption;
        var callOutput = CallMicOutputBox.SelectedItem as AudioDeviceOption;
        if (IsDuplex)
        {
            // In two-way mode the microphone, send channel and listening source are checked
            // together; the error text, if any, comes from the routing rules.
            var outgoingError = AudioRouting.ValidateOutgoing(microphone, callOutput, remote);
            if (outgoingError is not null)
            {
                DisplayFault(new InvalidOperationException(outgoingError));
                return;
            }
        }
        SavePreferences();
        _hasFault = false;
        ToggleControls(false);
        SetStatus("正在准备识别", "#4969A0");
        DiagnosticText.Text = "正在加载本地模型…";
        OutgoingTranscript.Clear();
        IncomingTranscript.Clear();
        EnsureOverlay();
        _overlay!.ResetTranscripts();
        _overlay.Show();
        _overlay.SetProgress("正在准备离线识别…");
        try
        {
            _offlineEngine = new OfflineTranslationEngine
            {
                SpeakOutgoing = IsDuplex,
                VoiceName = SelectedVoice,
                SpeechRate = SelectedSpeechRate,
                TargetLanguage = SelectedLanguage.Code
            };
            WireOfflineEngine(_offlineEngine);
            // The engine is started before any capture, so the first audio buffers already have a
            // running engine to go to.
            await _offlineEngine.StartAsync(default);
            // A close during the load has already stopped or will stop the engine; no capture
            // is opened after it.
            if (_closing)
                return;
            if (IsDuplex)
            {
                _callMicPlayback = new AudioPlaybackPipe(callOutput!.Device);
                _callMicPlayback.Faulted += ShowFault;
                _microphoneCapture = new AudioCapturePipe(microphone!);
                // Microphone audio is dropped while the overlay mute is on; capture keeps running,
                // so the level bar still moves.
                _microphoneCapture.AudioAvailable += audio =>
                {
                    if (!_outgoingMuted)
                        _offlineEngine?.EnqueueAudio("zh-en", audio);
                };
                _microphoneCapture.LevelChanged += level =>
                    _ = Dispatcher.InvokeAsync(() => MicrophoneLevel.Value = level);
                _microphoneCapture.Faulted += ShowFault;
                _microphoneCapture.Start();
            }

            _remoteCapture = new AudioCapturePipe(remote);
            _remoteCapture.AudioAvailable += audio => _offlineEngine?.EnqueueAudio("en-zh", audio);
            // Handlers run on capture threads, so the UI work is posted to the dispatcher.
            _remoteCapture.LevelChanged += level => _ = Dispatcher.InvokeAsync(() =>
            {
                // The level is scaled by 3 and capped at 1: 0.2 shows as 0.6, and 0.5 shows full.
                RemoteLevel.Value = Math.Min(1, level * 3);
                // Any level above 0.004 counts as sound for the silence warning.
                if (level > 0.004f)
                    _lastRemoteSound = DateTime.UtcNow;
                if (!_hasFault)
                    _overlay?.SetRemoteAudioLevel(level);
            });
            _remoteCapture.Faulted += ShowFault;
            _remoteCapture.Start();

            // The silence timer starts counting from now, not from an earlier session.
            _lastRemoteSound = DateTime.UtcNow;
            _running = true;
            StartButton.Content = "停止";
            StartButton.Background = new SolidColorBrush(Color.FromRgb(201, 79, 99));
            SetStatus(IsDuplex ? "双向模式 · 等待语音" : "中文字幕 · 等待语音", "#159E70");
            IncomingStatusText.Text = $"监听中 · 等待对方说{SelectedLanguage.Name}";
            OutgoingStatusText.Text = IsDuplex
                ? $"发送通道已打开 · {SelectedPlatform.Name} 输入须选 CABLE Output"
                : "打字回复不使用麦克风";
            DiagnosticText.Text = "正在监听：" + remote.Name;
            _overlay.SetRunning(true);
        }
        catch (Exception ex)
        {
            // A failure part way through tears down whatever was already created, then shows the
            // error.
            await StopAsync();
            DisplayFault(ex);
        }
    }

    /// <summary>
    /// Connects engine events to the UI. Direction "en-zh" is the other party's speech and "zh-en"
    /// is the user's microphone. Every UI update is posted to the dispatcher and skipped once
    /// closing has begun.
    /// </summary>
    private void WireOfflineEngine(OfflineTranslationEngine engine)
    {
        engine.Progress += (direction, text) => _ = Dispatcher.InvokeAsync(() =>
        {
            if (_closing)
                return;
            if (direction == "en-zh")
            {
                IncomingStatusText.Text = text;
                _overlay?.SetProgress(text);
            }
            else
            {
                OutgoingStatusText.Text = text;
            }
        });
        engine.SourceText += (direction, text) => _ = Dispatcher.InvokeAsync(() =>
        {
            if (_closing)
                return;
            // Recognized text is appended without a line break and the translation with one, so
            // each transcript entry reads as source followed by translation.
            AppendBounded(direction == "zh-en" ? OutgoingTranscript : IncomingTranscript, text);
            if (direction == "zh-en")
                _overlay?.AppendMyChinese(text);
            else
                _overlay?.AppendTheirEnglish(text);
        });
        engine.TranslatedText += (direction, text) => _ = Dispatcher.InvokeAsync(() =>
        {
            if (_closing)
                return;
            // A successful translation clears the fault flag, which turns the silence warning and
            // overlay level back on.
            _hasFault = false;
            AppendBounded(direction == "zh-en" ? OutgoingTranscript : IncomingTranscript, text + Environment.NewLine);
            if (direction == "zh-en")
            {
                _overlay?.AppendMyEnglish(text);
                OutgoingStatusText.Text = "外语译文已生成";
            }
            else
            {
                _overlay?.AppendTheirChinese(text);
                IncomingStatusText.Text = "中文字幕已更新";
            }
            DiagnosticText.Text = "正在监听通话。对方说完短句后，识别结果会显示在这里。";
            SetStatus(IsDuplex ? "双向模式运行中" : "中文字幕运行中", "#159E70");
        });
        // Audio is handed straight to the playback pipe without the dispatcher. Only the user's
        // translated speech is played into the call; translations of the other party are never
        // voiced.
        engine.TranslatedWave += (direction, wave) =>
        {
            // After StopAsync nulls the pipe, late waves are dropped by the null check.
            if (direction == "zh-en")
                _callMicPlayback?.AddWave(wave);
        };
        engine.Faulted += ShowFault;
    }

    private static void AppendBounded(TextBox box, string text)
    {
        box.AppendText(text);
        // When the text passes 12,000 characters, only the last 9,000 are kept: 12,500 characters
        // drop the first 3,500. The gap between the two limits means trimming does not happen on
        // every append.
        if (box.Text.Length > 12000)
            box.Text = box.Text[^9000..];
        box.ScrollToEnd();
    }

    private void EnsureOverlay()
    {
        // The overlay is created once, on first need, and reused after that. Its settings are
        // copied from the current selections.
        if (_overlay is not null)
            return;
        _overlay = new FloatingSubtitleWindow(Conversation);
        _overlay.SetLanguage(SelectedLanguage.Name);
        _overlay.SetPlatform(SelectedPlatform.Name);
        _overlay.SetMicrophoneEnabled(IsDuplex);
        // The overlay mute only sets a flag that the microphone handler reads; it does not stop
        // capture.
        _overlay.MuteChanged += muted => _outgoingMuted = muted;
        _overlay.StopRequested += async () =>
        {
            // Stopping from the overlay follows the same rules as the main button: ignored during
            // a transition, and it turns auto-start off.
            if (_transitioning)
                return;
            AutoWeChatCheckBox.IsChecked = false;
            _transitioning = true;
            try { await StopAsync(); } finally { _transitioning = false; }
        };
    }

    /// <summary>
    /// Used by pipes and the engine, whose events may come from other threads. The message is
    /// posted to the dispatcher and dropped once closing has begun.
    /// </summary>
    private void ShowFault(Exception exception)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!_closing)
                DisplayFault(exception);
        });
    }

    private void DisplayFault(Exception exception)
    {
        // Setting `_hasFault` suppresses the silence warning and overlay level updates until
        // StopAsync or the next translation clears it.
        _hasFault = true;
        var message = FriendlyError(exception);
        SetStatus("需要处理", "#C94F63");
        DiagnosticText.Text = message;
        IncomingStatusText.Text = "翻译暂停或失败 · 请查看提示";
        _overlay?.SetFault(message);
    }

    /// <summary>
    /// Safe to call when nothing is running. It also cancels any typed playback, so every stop
    /// interrupts a reply that is playing.
    /// </summary>
    private async Task StopAsync()
    {
        _typedCancellation?.Cancel();
        _running = false;
        // Captures are disposed before the engine, so no new audio is queued into an engine that
        // is shutting down. The playback pipe goes last, after the engine can no longer send
        // waves.
        _microphoneCapture?.Dispose();
        _remoteCapture?.Dispose();
        _microphoneCapture = null;
        _remoteCapture = null;
        if (_offlineEngine is not null)
            await _offlineEngine.DisposeAsync();
        _offlineEngine = null;
        _callMicPlayback?.Dispose();
        _callMicPlayback = null;
        _outgoingMuted = false;
        _hasFault = false;
        _overlay?.SetMuted(false);
        _overlay?.SetRunning(false);
        RemoteLevel.Value = MicrophoneLevel.Value = 0;
        ToggleControls(true);
        // The accent brush from resources is used if it exists; otherwise a fixed color is
        // applied.
        StartButton.Background = TryFindResource("AccentBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(77, 99, 232));
        // UpdateMode runs after `_running` is cleared, so it restores the start button text and
        // hints.
        UpdateMode();
        SetStatus("已停止", "#647087");
        IncomingStatusText.Text = "已停止监听";
    }

    private void ToggleControls(bool enabled)
    {
        // These are the controls that must stay locked while audio runs; the send and preview
        // buttons are handled separately by their callers.
        foreach (var control in new Control[] { FollowSystemOutput, FollowSystemInput, LanguageBox, PreviewVoiceButton, PlatformBox,
                VoiceBox, SpeechRateBox, MicrophoneBox, RemoteSourceBox, CallMicOutputBox, HeadphonesBox, ModeBox,
                InstallModelButton, RefreshButton, SelfTestButton, AutoWeChatCheckBox })
            control.IsEnabled = enabled;
    }

    private void RefreshModelStatus()
    {
        ModelStatusText.Text = OfflineModelManager.IsReady ? "离线模型已安装 · 可检查翻译" : "尚未准备离线模型";
        ModelStatusDot.Fill = new SolidColorBrush(OfflineModelManager.IsReady ? Color.FromRgb(21, 158, 112) : Color.FromRgb(210, 155, 50));
        InstallModelButton.Content = OfflineModelManager.IsReady ? "修复 / 更新模型" : "准备离线模型";
    }

    private void SetStatus(string text, string color)
    {
        StatusText.Text = text;
        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private static string FriendlyError(Exception ex)
    {
        // The innermost exception supplies the message, while the timeout check looks at the outer
        // exception type.
        var message = ex.GetBaseException().Message;
        if (ex is TimeoutException)
            return "识别响应超时，请停止后重试。离线识别速度受电脑性能影响。";
        if (message.Contains("No space left", StringComparison.OrdinalIgnoreCase))
            return "磁盘空间不足。新版语音不写临时文件，但系统运行仍需可用空间。";
        return message;
    }

    /// <summary>
    /// Saved settings. When the JSON lacks a property, the constructor default is used, so a file
    /// with fewer fields still loads.
    /// </summary>
    private sealed record Preferences(
        string? Headphones, string? Microphone, string? Remote, string? Output,
        bool Duplex, bool AutoStart, string Platform = "wechat", string? Voice = null,
        int RateIndex = 1, string Language = "en", bool FollowOutput = true, bool FollowInput = true);

    private void SavePreferences()
    {
        try
        {
            // Each device falls back to its remembered ID, so an unplugged device is still saved.
            var settings = new Preferences(
                (HeadphonesBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredHeadphones,
                (MicrophoneBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredMicrophone,
                (RemoteSourceBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredRemote,
                (CallMicOutputBox.SelectedItem as AudioDeviceOption)?.Device.ID ?? _preferredOutput,
                IsDuplex,
                AutoWeChatCheckBox.IsChecked == true,
                SelectedPlatform.Id,
                SelectedVoice,
                SpeechRateBox.SelectedIndex,
                SelectedLanguage.Code,
                FollowSystemOutput.IsChecked == true,
                FollowSystemInput.IsChecked == true);
            // Write failures from IO or permissions are ignored; the settings are then simply not
            // kept.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void LoadPreferences()
    {
        try
        {
            if (!File.Exists(SettingsFile)) return;
            var settings = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsFile));
            if (settings is null) return;
            // The follow options are set first because RefreshDevices at the end reads them to
            // choose between saved and default devices.
            FollowSystemOutput.IsChecked = settings.FollowOutput;
            FollowSystemInput.IsChecked = settings.FollowInput;
            _preferredHeadphones = settings.Headphones;
            _preferredMicrophone = settings.Microphone;
            _preferredRemote = settings.Remote;
            _preferredOutput = settings.Output;
            SelectDevice(HeadphonesBox, settings.Headphones, null);
            SelectDevice(MicrophoneBox, settings.Microphone, AudioSourceKind.Capture);
            SelectDevice(RemoteSourceBox, settings.Remote, AudioSourceKind.Loopback);
            SelectDevice(CallMicOutputBox, settings.Output, null);
            // The handlers are muted by `_loading` during construction, so mode, platform and
            // language take effect only through the explicit updates the code calls afterward.
            ModeBox.SelectedIndex = settings.Duplex ? 1 : 0;
            AutoWeChatCheckBox.IsChecked = settings.AutoStart;
            PlatformBox.SelectedItem = CallPlatform.FromId(settings.Platform);
            LanguageBox.SelectedItem = TranslationLanguage.FromCode(settings.Language);
            // UpdateLanguage rebuilds the voice list, so the saved voice can be selected only
            // after it, and only if the new list has it.
            UpdateLanguage();
            if (settings.Voice is not null && VoiceBox.Items.Contains(settings.Voice))
                VoiceBox.SelectedItem = settings.Voice;
            // The saved speed index is clamped into the three entries, so a bad value cannot
            // select a missing item.
            SpeechRateBox.SelectedIndex = Math.Clamp(settings.RateIndex, 0, 2);
            // A final refresh re-resolves every device with the loaded IDs and follow options.
            RefreshDevices();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }
}
