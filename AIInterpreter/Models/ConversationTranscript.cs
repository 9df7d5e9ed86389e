/*
 * Holds both sides of the call as caption turns. Each original text opens a pending turn with the
 * next number of one counter shared by both sides, and each translation completes that side's
 * oldest pending turn. New turns take the current language.
 */
using System.Collections.ObjectModel;

namespace AIInterpreter.Models;

public sealed class ConversationTranscript
{
    private long _sequence;

    public ObservableCollection<CaptionTurn> Mine { get; } = new();
    public ObservableCollection<CaptionTurn> Theirs { get; } = new();
    public TranslationLanguage Language { get; set; } = TranslationLanguage.All[0];

    public CaptionTurn Add(bool mine, string text)
    {
        var turn = new CaptionTurn { Sequence = ++_sequence, IsMine = mine, Language = Language, Source = text };
        (mine ? Mine : Theirs).Add(turn);
        return turn;
    }

    /// <summary>
    /// With no pending turn on that side, a new turn holds just the translation.
    /// </summary>
    public CaptionTurn Complete(bool mine, string text)
    {
        var turn = (mine ? Mine : Theirs).FirstOrDefault(x => x.IsPending) ?? Add(mine, "");
        turn.Translation = text;
        return turn;
    }

    public void FailPending()
    {
        foreach (var turn in Mine.Concat(Theirs).Where(x => x.IsPending).ToArray())
            turn.Failed = true;
    }

    /// <summary>
    /// The counter keeps running, so a turn after Clear never reuses an earlier number.
    /// </summary>
    public void Clear()
    {
        Mine.Clear();
        Theirs.Clear();
    }
}
