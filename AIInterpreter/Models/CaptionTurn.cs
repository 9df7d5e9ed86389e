/*
 * One caption card: a speaker's original text and, once it arrives, its translation. A turn is
 * pending until it is translated or marked failed, and it reports both changes so lists can
 * scroll to it.
 */
using System.ComponentModel;

namespace AIInterpreter.Models;

public sealed class CaptionTurn : INotifyPropertyChanged
{
    private string _translation = "";
    private bool _failed;

    public event PropertyChangedEventHandler? PropertyChanged;
    public long Sequence { get; init; }
    public bool IsMine { get; init; }
    public TranslationLanguage Language { get; init; } = TranslationLanguage.All[0];
    public string Source { get; init; } = "";
    public bool IsPending => _translation.Length == 0 && !_failed;

    public string Translation
    {
        get => _translation;
        set { _translation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Translation))); }
    }

    public bool Failed
    {
        get => _failed;
        set { _failed = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Failed))); }
    }
}
