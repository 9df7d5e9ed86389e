/*
 * AI reply suggestions as the panel joins them: a request built from the transcript, sent to a
 * handler that answers as a chat-completion service would, and the checks on its reply.
 */
using System.Net;
using System.Text.Json;
using AIInterpreter.Models;
using AIInterpreter.Services;
using Xunit;

namespace AIInterpreter.Tests;

public class AiReplyServiceTests
{
    private const string Suggestions = """{"analysis":"对方询问交期","checks":"请核对交期","replies":[{"title":"推荐回复","chinese":"我们下周发货。","english":"We ship next week."},{"title":"备选回复","chinese":"我确认后回复您。","english":"I will confirm and reply."}]}""";

    private sealed class Service(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string Sent = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Request = request;
            Sent = await request.Content!.ReadAsStringAsync(token);
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static string Completion(string content, string finish = "stop") =>
        JsonSerializer.Serialize(new { choices = new[] { new { finish_reason = finish, message = new { content } } }, usage = new { prompt_tokens = 120, completion_tokens = 45 } });

    private static readonly CloudAssistantSettings Settings = new();

    [Fact]
    public async Task TranscriptTurnsBecomeTwoBilingualSuggestions()
    {
        var transcript = new ConversationTranscript();
        transcript.Add(false, "When can you ship?");
        transcript.Add(true, "请稍等");
        transcript.Language = TranslationLanguage.FromCode("ru");
        transcript.Add(false, "Когда доставка?");
        var service = new Service(HttpStatusCode.OK, Completion(Suggestions));
        var request = AiReplyService.BuildRequest(transcript.Theirs.Concat(transcript.Mine).OrderBy(x => x.Sequence), "库存 500 件", "en", Settings);

        var result = await AiReplyService.GenerateAsync(new HttpClient(service), Settings, "sk-test", request, CancellationToken.None);

        Assert.Equal("https://api.deepseek.com/chat/completions", service.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", service.Request.Headers.Authorization!.ToString());
        var user = JsonDocument.Parse(service.Sent).RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
        var data = JsonDocument.Parse(user["DATA(JSON):\n".Length..]).RootElement;
        Assert.Equal("库存 500 件", data.GetProperty("facts").GetString());
        Assert.Equal(new[] { "other:When can you ship?", "me:请稍等" },
            data.GetProperty("conversation").EnumerateArray().Select(x => x.GetProperty("speaker").GetString() + ":" + x.GetProperty("text").GetString()));
        Assert.Equal(new[] { "我们下周发货。", "我确认后回复您。" }, result.Replies.Select(x => x.Chinese));
        Assert.Equal("We ship next week.", result.Replies[0].English);
        Assert.Equal("本次输入 120 / 输出 45 token", result.UsageLabel);
    }

    [Fact]
    public void RequestTakesTheLastEightTurnsAndNeedsTheOtherParty()
    {
        var transcript = new ConversationTranscript();
        for (var i = 1; i <= 12; i++) transcript.Add(i % 2 == 0, "line " + i);
        var request = JsonSerializer.Serialize(AiReplyService.BuildRequest(transcript.Theirs.Concat(transcript.Mine), ""));
        Assert.DoesNotContain("line 4", request);
        Assert.Contains("line 5", request);
        Assert.Contains("line 12", request);

        Assert.Throws<InvalidOperationException>(() => AiReplyService.BuildRequest(transcript.Mine, ""));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "密钥无效")]
    [InlineData(HttpStatusCode.PaymentRequired, "余额不足")]
    [InlineData(HttpStatusCode.TooManyRequests, "请求过多")]
    [InlineData(HttpStatusCode.Found, "重定向")]
    [InlineData(HttpStatusCode.OK, "回复被截断")]
    public async Task FailedAnswersGiveTheirMessage(HttpStatusCode status, string message)
    {
        var service = new Service(status, Completion(Suggestions, "length"));
        var request = AiReplyService.BuildRequest(new[] { new CaptionTurn { Source = "Hello", Language = TranslationLanguage.All[0] } }, "");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AiReplyService.GenerateAsync(new HttpClient(service), Settings, "sk-test", request, CancellationToken.None));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void ParseRefusesIncompleteReplies()
    {
        Assert.Equal(2, AiReplyService.Parse("<think>…</think>```json\n" + Suggestions + "\n```").Replies.Count);
        Assert.Throws<JsonException>(() => AiReplyService.Parse(Suggestions.Replace("对方询问交期", "asks about delivery")));
        Assert.Throws<JsonException>(() => AiReplyService.Parse(Suggestions[..Suggestions.IndexOf(",{\"title\":\"备选回复\"")] + "]}"));
        Assert.Throws<JsonException>(() => AiReplyService.Parse(Suggestions, "ru"));
    }
}
