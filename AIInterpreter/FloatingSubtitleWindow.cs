/*
 * Shows both speakers' bilingual captions in a floating, draggable window over a shared
 * ConversationTranscript. Each speaker's original text opens a turn, and the translation completes
 * that speaker's pending turn. Faults mark pending turns as failed. One status line is shared by
 * progress, audio level and fault messages, with _hasFault keeping an error shown until a run
 * starts, a turn completes or the captions are cleared. Mute and stop are reported to the owner
 * through events. Closing only hides the window unless ClosePermanently is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIInterpreter.Models;

namespace AIInterpreter;

public partial class FloatingSubtitleWindow : Window
{
    public ObservableCollection<CaptionTurn> MyTurns => _conversation.Mine;
    public ObservableCollection<CaptionTurn> TheirTurns => _conversation.Theirs;
    public event Action<bool>? MuteChanged;
    public event Action? StopRequested;
    private readonly ConversationTranscript _conversation;
    private bool _allowClose;
    private bool _muted;
    private bool _hasFault;

    public FloatingSubtitleWindow() : this(new ConversationTranscript()) { }
    public FloatingSubtitleWindow(ConversationTranscript conversation)
    {
        _conversation = conversation;
        InitializeComponent();
        MyTurnsList.ItemsSource = MyTurns;
        TheirTurnsList.ItemsSource = TheirTurns;
        // The placeholders show only while the list is empty, so they come back after Clear.
        MyTurns.CollectionChanged += (_, _) => MyPlaceholder.Visibility = MyTurns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TheirTurns.CollectionChanged += (_, _) => TheirPlaceholder.Visibility = TheirTurns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Closing the window hides it so it can be shown again. Only ClosePermanently sets
        // _allowClose, letting the close go through.
        Closing += (_, e) => { if (!_allowClose) { e.Cancel = true; Hide(); } };
    }

    public void SetPlatform(string name)
    {
        PlatformTitle.Text = name + " · 双语字幕";
        Title = name + " · 双语字幕";
    }

    public void SetMicrophoneEnabled(bool enabled)
    {
        MuteButton.IsEnabled = enabled;
        // The tooltip is set whether the button is turned on or off.
        MuteButton.ToolTip = "仅双向语音模式使用麦克风";
    }

    public void SetRunning(bool running)
    {
        if (running)
        {
            _hasFault = false;
            ErrorBanner.Visibility = Visibility.Collapsed;
        }
        OverlayStatusText.Text = running ? "监听中 · 双方双语逐句对照" : "等待开始";
        OverlayStatusText.Foreground = new SolidColorBrush(running
            ? Color.FromRgb(0x08, 0x7A, 0x52) : Color.FromRgb(0x64, 0x70, 0x87));
    }

    public void SetProgress(string text)
    {
        if (!_hasFault) OverlayStatusText.Text = text;
    }

    public void SetRemoteAudioLevel(float level)
    {
        // Writing `!(level > 0.004f)` also rejects NaN, and a level of 0.002 is ignored. Any
        // status containing 翻译 is left in place, which includes the fault status.
        if (_hasFault || !(level > 0.004f) || OverlayStatusText.Text.Contains("翻译")) return;
        OverlayStatusText.Text = "听到对方声音 · 正在识别";
    }

    public void SetFault(string message)
    {
        _hasFault = true;
        OverlayStatusText.Text = "翻译异常 · 请查看提示";
        ErrorText.Text = message;
        ErrorBanner.Visibility = Visibility.Visible;
        // Pending turns are marked failed so they don't stay open waiting for a translation that
        // will not arrive.
        _conversation.FailPending();
    }

    public void SetLanguage(string name) => TheirPlaceholder.Text = "等待对方说" + name + "…\n原话和中文会在同一张卡片显示。";
    public void SetMuted(bool muted)
    {
        _muted = muted;
        MuteButton.Content = muted ? "恢复麦克风" : "麦克风静音";
    }

    /// <summary>
    /// Chinese from me and English from the other side open new turns, and the matching
    /// translations complete them in Complete.
    /// </summary>
    public void AppendMyChinese(string text) => ScrollTo(_conversation.Add(true, text));
    public void AppendTheirEnglish(string text) => ScrollTo(_conversation.Add(false, text));
    public void AppendMyEnglish(string text) => Complete(true, text);
    public void AppendTheirChinese(string text) => Complete(false, text);

    private void Complete(bool mine, string text)
    {
        var turn = _conversation.Complete(mine, text);
        // A completed turn shows the pipeline is working again, so any fault banner is cleared.
        _hasFault = false;
        ErrorBanner.Visibility = Visibility.Collapsed;
        OverlayStatusText.Text = "字幕已更新 · 双语逐句对照";
        ScrollTo(turn);
    }

    /// <summary>
    /// Loaded priority runs after layout has measured the new card, so ScrollToEnd reaches it.
    /// Nothing scrolls while FollowLatest is unchecked.
    /// </summary>
    private void ScrollTo(CaptionTurn turn) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
    {
        if (FollowLatest.IsChecked == true) (turn.IsMine ? MyScroll : TheirScroll).ScrollToEnd();
    });

    public void ResetTranscripts()
    {
        _conversation.Clear();
        _hasFault = false; ErrorBanner.Visibility = Visibility.Collapsed;
    }
    public void ClosePermanently() { _allowClose = true; Close(); }

    private void FontSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Resources["CaptionEnglishSize"] = e.NewValue;
        // The Chinese line is kept two points larger: a slider value of 14 gives 14 for English
        // and 16 for Chinese.
        Resources["CaptionChineseSize"] = e.NewValue + 2;
    }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Hide();
    /// <summary>
    /// The button state is flipped first, so listeners receive the new mute value.
    /// </summary>
    private void MuteButton_Click(object sender, RoutedEventArgs e) { SetMuted(!_muted); MuteChanged?.Invoke(_muted); }
    private void ClearButton_Click(object sender, RoutedEventArgs e) => ResetTranscripts();
    private void StopButton_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
}
