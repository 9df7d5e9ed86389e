/*
 * The transcript's rules that the captions, the overlay and the AI panel rest on.
 */
using AIInterpreter.Models;
using Xunit;

namespace AIInterpreter.Tests;

public class ConversationTranscriptTests
{
    [Fact]
    public void TurnsOpenAndCompletePerSideWithOneSequence()
    {
        var transcript = new ConversationTranscript { Language = TranslationLanguage.FromCode("ru") };
        var theirs = transcript.Add(false, "Привет");
        var mine = transcript.Add(true, "你好");
        var next = transcript.Add(false, "Как дела?");
        var changed = new List<string>();
        theirs.PropertyChanged += (_, e) => changed.Add(e.PropertyName!);

        Assert.Same(theirs, transcript.Complete(false, "你好"));
        Assert.Same(mine, transcript.Complete(true, "Здравствуйте"));
        Assert.Equal(new long[] { 1, 2, 3 }, new[] { theirs.Sequence, mine.Sequence, next.Sequence });
        Assert.Equal(("你好", "ru"), (theirs.Translation, theirs.Language.Code));
        Assert.Equal(new[] { "Translation" }, changed);
        Assert.True(next.IsPending);
    }

    [Fact]
    public void FailPendingMarksOnlyOpenTurnsAndCompleteWithoutPendingAddsATurn()
    {
        var transcript = new ConversationTranscript();
        var done = transcript.Add(false, "Hello");
        transcript.Complete(false, "你好");
        var open = transcript.Add(true, "谢谢");

        transcript.FailPending();
        var late = transcript.Complete(true, "Thanks");

        Assert.Equal((false, true), (done.Failed, open.Failed));
        Assert.NotSame(open, late);
        Assert.Equal(("", "Thanks", 3L), (late.Source, late.Translation, late.Sequence));
        transcript.Clear();
        Assert.Empty(transcript.Mine.Concat(transcript.Theirs));
        Assert.Equal(4, transcript.Add(false, "Again").Sequence);
    }
}
