using System.Text.Json;
using Xunit;

namespace Melronex.Browser.Tests;

public class NetworkTests
{
    /// <summary>
    /// The request body is read before the response body, the order in which a captured exchange
    /// arrives.
    /// </summary>
    private static NetworkConversation Read(string provider, string request, string response)
    {
        var record = new NetworkConversation { Provider = provider };
        record.ReadRequest(request);
        record.ReadResponse(response);
        return record;
    }

    [Fact]
    public void ChatGptSseAppendsPatchesOfTheVisibleAnswerOnly()
    {
        const string request = """{"action":"next","messages":[{"id":"u1","author":{"role":"user"},"content":{"content_type":"text","parts":["富士山の高さは？"]}}],"conversation_id":"c-123","parent_message_id":"p0","model":"auto"}""";
        // The system message marked is_visually_hidden_from_conversation must not leak its
        // "hidden" text. The bare {"v":"m"} appends to the last path, and the patch holds a
        // further append, giving "3776" + "m" + "です。".
        const string response = """
            event: delta_encoding
            data: "v1"

            event: delta
            data: {"p":"","o":"add","v":{"message":{"id":"sys","author":{"role":"system"},"content":{"content_type":"text","parts":[""]},"metadata":{"is_visually_hidden_from_conversation":true}},"conversation_id":"c-123"},"c":0}

            event: delta
            data: {"p":"/message/content/parts/0","o":"append","v":"hidden"}

            event: delta
            data: {"p":"","o":"add","v":{"message":{"id":"m-9","author":{"role":"assistant"},"content":{"content_type":"text","parts":[""]},"status":"in_progress","channel":"final","metadata":{}},"conversation_id":"c-123"},"c":1}

            event: delta
            data: {"p":"/message/content/parts/0","o":"append","v":"3776"}

            event: delta
            data: {"v":"m"}

            event: delta
            data: {"p":"","o":"patch","v":[{"p":"/message/content/parts/0","o":"append","v":"です。"},{"p":"/message/status","o":"replace","v":"finished_successfully"}]}

            data: {"type":"message_stream_complete","conversation_id":"c-123"}

            data: [DONE]
            """;
        var record = Read("chatgpt", request, response);
        Assert.Equal(("富士山の高さは？", "3776mです。", "c-123", "m-9"), (record.Prompt, record.Response, record.ConversationId, record.MessageId));
    }

    [Fact]
    public void GeminiFormBodyAndWrbFrResponse()
    {
        // f.req is a JSON array whose second item is itself a JSON string. The prompt sits at
        // [0][0] and the conversation id at [2][0].
        var inner = JsonSerializer.Serialize(new object?[] { new object?[] { "こんにちは", 0, null }, new[] { "ja" }, new[] { "c_abc", "r_1", "rc_0" } });
        var request = "f.req=" + Uri.EscapeDataString(JsonSerializer.Serialize(new object?[] { null, inner })).Replace("%20", "+") + "&at=token";
        string Payload(string text) => JsonSerializer.Serialize(new object?[] { null, new[] { "c_abc", "r_2" }, null, null, new object[] { new object[] { "rc_7", new[] { text } } } });
        // After the ")]}'" line come length-prefixed chunks. Each wrb.fr chunk carries the whole
        // text so far, so the last one wins ("こんにちは！", not concatenated), and the trailing
        // di/af.httprm chunk adds nothing.
        var response = ")]}'\n\n120\n" + JsonSerializer.Serialize(new[] { new object?[] { "wrb.fr", null, Payload("こんに") } })
            + "\n130\n" + JsonSerializer.Serialize(new[] { new object?[] { "wrb.fr", null, Payload("こんにちは！") } })
            + "\n25\n[[\"di\",80],[\"af.httprm\",79,\"x\",1]]\n";
        var record = Read("gemini", request, response);
        Assert.Equal(("こんにちは", "こんにちは！", "c_abc", "rc_7"), (record.Prompt, record.Response, record.ConversationId, record.MessageId));
    }

    [Fact]
    public void CopilotSentMessageAndStreamedReply()
    {
        // Frames end with U+001E, and the appendText pieces for msg-2 are joined in order.
        var record = Read("copilot", """{"event":"send","conversationId":"cv-1","content":[{"type":"text","text":"要約して"}],"mode":"chat"}""",
            "{\"event\":\"startMessage\",\"messageId\":\"msg-2\"}\u001e{\"event\":\"appendText\",\"messageId\":\"msg-2\",\"text\":\"はい、\"}\u001e{\"event\":\"appendText\",\"messageId\":\"msg-2\",\"text\":\"要約です。\"}\u001e{\"event\":\"done\",\"messageId\":\"msg-2\"}\u001e");
        Assert.Equal(("要約して", "はい、要約です。", "cv-1", "msg-2"), (record.Prompt, record.Response, record.ConversationId, record.MessageId));
    }

    /// <summary>
    /// Only https on the default port without user info, and only the chat path itself, map to a
    /// provider. "conversations" is rejected.
    /// </summary>
    [Theory]
    [InlineData("https://chatgpt.com/backend-api/f/conversation", "chatgpt")]
    [InlineData("https://chatgpt.com/backend-anon/conversation", "chatgpt")]
    [InlineData("https://gemini.google.com/_/BardChatUi/data/assistant.lamda.BardFrontendService/StreamGenerate?bl=x&rt=c", "gemini")]
    [InlineData("wss://copilot.microsoft.com/c/api/chat?api-version=2", "copilot")]
    [InlineData("https://substrate.office.com/m365Copilot/Chathub/abc", "copilot")]
    [InlineData("https://chatgpt.com/backend-api/conversations", null)]
    [InlineData("http://chatgpt.com/backend-api/conversation", null)]
    [InlineData("https://chatgpt.com:8443/backend-api/conversation", null)]
    [InlineData("https://user@chatgpt.com/backend-api/conversation", null)]
    [InlineData("not a url", null)]
    public void ProviderForMapsOnlyChatEndpoints(string url, string? expected) => Assert.Equal(expected, NetworkConversation.ProviderFor(url));

    [Fact]
    public void FinishNamesWhatIsMissing()
    {
        string Finish(bool success, string prompt, string response, string? conversation)
        {
            var record = new NetworkConversation { Prompt = prompt, Response = response, ConversationId = conversation };
            record.Finish(success);
            return record.Status;
        }
        // An empty response gives UnrecognizedFormat even with a conversation id. A failed
        // exchange gives Interrupted even when everything was read.
        Assert.Equal("Captured", Finish(true, "q", "a", "c"));
        Assert.Equal("MissingConversationId", Finish(true, "q", "a", null));
        Assert.Equal("UnrecognizedFormat", Finish(true, "q", "", "c"));
        Assert.Equal("Interrupted", Finish(false, "q", "a", "c"));
    }

    [Fact]
    public void HistoryStoreWaitsThenSavesOnceAndUpdatesChanges()
    {
        var folder = Path.Combine(TestData.NewFolder(), "Network");
        var first = new NetworkConversation { Provider = "chatgpt", Prompt = "q", Response = "a", ConversationId = "c", MessageId = "m" };
        // An unfinished record is only Waiting and writes nothing, not even the folder.
        Assert.Equal(NetworkSaveResult.Waiting, NetworkHistoryStore.Save(folder, first));
        Assert.False(Directory.Exists(folder));
        first.Finish(true);
        Assert.Equal(NetworkSaveResult.New, NetworkHistoryStore.Save(folder, first));
        // Another exchange carrying the same provider ids and content is the same message seen again.
        var again = new NetworkConversation { Provider = "chatgpt", Prompt = "q", Response = "a", ConversationId = "c", MessageId = "m" };
        again.Finish(true);
        Assert.Equal(NetworkSaveResult.AlreadySaved, NetworkHistoryStore.Save(folder, again));
        again.Response = "a2";
        // A changed response under the same ids is Updated in place: one .json remains, and its
        // .md sibling holds the new text.
        Assert.Equal(NetworkSaveResult.Updated, NetworkHistoryStore.Save(folder, again));
        var json = Assert.Single(Directory.GetFiles(folder, "*.json"));
        Assert.Equal("a2", JsonSerializer.Deserialize<NetworkConversation>(File.ReadAllText(json))!.Response);
        Assert.Contains("a2", File.ReadAllText(Path.ChangeExtension(json, ".md")));
    }

    /// <summary>
    /// Classify requires the chatgpt.com host, and the conversation route itself is not an audio
    /// route.
    /// </summary>
    [Theory]
    [InlineData("https://chatgpt.com/backend-api/synthesize?message_id=m&conversation_id=c&voice=cove&format=aac", "GET", "read-aloud")]
    [InlineData("https://chatgpt.com/backend-api/transcribe", "POST", "dictation")]
    [InlineData("https://chatgpt.com/voice/get_token", "POST", "voice-session")]
    [InlineData("https://chatgpt.com/backend-api/conversation", "POST", null)]
    [InlineData("https://example.com/backend-api/transcribe", "POST", null)]
    public void VoicePolicyNamesAudioRoutes(string url, string method, string? expected) => Assert.Equal(expected, ChatGptVoicePolicy.Classify(url, method));
}
