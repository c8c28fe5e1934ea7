using Jint;
using Xunit;

namespace Melronex.Browser.Tests;

public class PromptTests
{
    private const string Label = "--- ユーザーの質問 ---";

    [Fact]
    public void BrowserPromptWrapsTheQuestionOnlyWhenSet()
    {
        BrowserPrompt.Save("  \n ");
        Assert.Null(BrowserPrompt.Prepare("今日の予定は？"));

        BrowserPrompt.Save("  簡潔に答えて。 \n");
        var prepared = BrowserPrompt.Prepare("今日の予定は？");
        Assert.NotNull(prepared);
        Assert.Equal("今日の予定は？", prepared.UserPrompt);
        Assert.Equal("簡潔に答えて。\n\n" + Label + "\n", prepared.AddedPrompt);
        // The host refuses a submission whose text is not the wrapper followed by the question.
        Assert.Equal(prepared.AddedPrompt + prepared.UserPrompt, prepared.SubmittedPrompt);
        Assert.Equal("browser-custom-v1", prepared.PromptTemplateVersion);
        BrowserPrompt.Save("");
    }

    [Fact]
    public void TestPromptIsExactlyTheHeaderTransferStrips()
    {
        var header = BrowserScripts.ReadText("TestPrompt.txt");
        var lines = header.TrimEnd('\r', '\n').Split('\n');
        Assert.Equal("[MELRONEX LOCAL PROMPT TEST v1]", lines[0].TrimEnd('\r'));
        Assert.Equal(Label, lines[^1].TrimEnd('\r'));
        // The runtime never adds this header: it only refuses a question that already starts with
        // it. A question recorded with the header, pasted by hand, transfers alone, even twice.
        Assert.Equal("東京の天気は？", HistoryStorage.TransferText(new ConversationRecord { Provider = "ChatGPT Web", Prompt = header + "東京の天気は？" }));
        Assert.Equal("東京の天気は？", HistoryStorage.TransferText(new ConversationRecord { Provider = "ChatGPT Web", Prompt = header + header + "東京の天気は？" }));
        // A header with nothing after it is the whole question and stays.
        Assert.Equal(header, HistoryStorage.TransferText(new ConversationRecord { Provider = "ChatGPT Web", Prompt = header }));
    }

    [Fact]
    public void TransferStripsRegisteredAddedPromptsButNeverEmptiesTheText()
    {
        var added = "回答は箇条書きで。 " + Guid.NewGuid().ToString("N") + "\n\n" + Label + "\n";
        // A record's own added prompt is registered as it is read, and whitespace runs may differ.
        var record = new ConversationRecord { Provider = "Copilot Web", Prompt = added.Replace("\n\n", "\n") + "会議の要点は？", AddedPrompt = added };
        Assert.Equal("会議の要点は？", HistoryStorage.TransferText(record));
        // Registered earlier, it is stripped from other records too.
        Assert.Equal("次の議題は？", HistoryStorage.TransferText(new ConversationRecord { Provider = "Copilot Web", Prompt = added + "次の議題は？" }));
        Assert.Equal(added, HistoryStorage.TransferText(new ConversationRecord { Provider = "Copilot Web", Prompt = added }));
        // The user's own question, when recorded, wins over the submitted text.
        Assert.Equal("元の質問", HistoryStorage.TransferText(new ConversationRecord { Provider = "Copilot Web", Prompt = added + "別の文", UserPrompt = "元の質問" }));
    }

    [Fact]
    public void TransferDropsGeminisRepeatedLabelOnlyForGemini()
    {
        var prompt = "あなたのプロンプト 売上を 要約して 売上を\n要約して";
        Assert.Equal("売上を\n要約して", HistoryStorage.TransferText(new ConversationRecord { Provider = "Gemini Web", Prompt = prompt }));
        Assert.Equal(prompt, HistoryStorage.TransferText(new ConversationRecord { Provider = "ChatGPT Web", Prompt = prompt }));
        // Halves that differ are a real question that starts with the label.
        var unequal = "あなたのプロンプト 売上を 要約して";
        Assert.Equal(unequal, HistoryStorage.TransferText(new ConversationRecord { Provider = "Gemini Web", Prompt = unequal }));
    }

    // A page with one chat input and one send button, whatever the site's selectors name.
    private const string FakePage = """
        class Node {}
        class HTMLElement extends Node {}
        class HTMLTextAreaElement extends HTMLElement {}
        class HTMLInputElement extends HTMLElement {}
        const shown = element => Object.assign(element, { isConnected: true, getClientRects: () => [{}], contains: node => node === element });
        const editor = shown(Object.assign(new HTMLTextAreaElement(), { value: '要約して', closest: () => null }));
        const button = shown(Object.assign(new HTMLElement(), { closest: () => button, getAttribute: () => null }));
        const document = { querySelectorAll: selector => selector.includes('button') ? [button] : [editor] };
        const getComputedStyle = () => ({ visibility: 'visible' });
        const setTimeout = () => 0, clearTimeout = () => {};
        const posted = [], listeners = {};
        const window = { __melronexPromptMode: 'inject', chrome: { webview: { postMessage: message => posted.push(message.state ?? message.type) } },
          addEventListener: (type, listener) => { listeners[type] = listener; } };
        window.top = window;
        const event = { key: 'Enter', keyCode: 13, target: editor, held: false, preventDefault() { event.held = true; }, stopImmediatePropagation() {} };
        """;

    [Theory]
    [InlineData("https://chatgpt.com/c/1")]
    [InlineData("https://gemini.google.com/app")]
    [InlineData("https://copilot.microsoft.com/")]
    [InlineData("https://muse.ai/c/1")]
    [InlineData("https://chat.openai.com/")]
    [InlineData("http://chatgpt.com/")]
    [InlineData("https://forum.example.com/thread")]
    public void PromptRuntimeHoldsSendsOnlyWhereTheHostAnswers(string url)
    {
        var page = new Uri(url);
        var engine = new Engine().Execute(FakePage + $"const location = {{ protocol: '{page.Scheme}:', hostname: '{page.Host}', href: '{url}' }};");
        // The host installs the runtime with the test prompt in place of its placeholder.
        engine.Execute(BrowserScripts.PromptRuntime().Replace("__MELRONEX_PROMPT_JSON__", System.Text.Json.JsonSerializer.Serialize(BrowserScripts.ReadText("TestPrompt.txt"))));
        engine.Execute("listeners.keydown?.(event);");
        var answered = CaptureProvider.ForPromptUrl(url) is not null;
        Assert.Equal(answered, engine.Evaluate("event.held").AsBoolean());
        Assert.Equal(answered ? "ready,preparing,melronex-prepare-prompt" : "", engine.Evaluate("posted.join()").AsString());
    }

    [Fact]
    public void PromptManifestScriptsAllExistWithTheirPlaceholders()
    {
        // The host replaces these tokens, so each must appear exactly once in the built script.
        var runtime = BrowserScripts.PromptRuntime();
        Assert.Equal(2, runtime.Split("__MELRONEX_PROMPT_JSON__").Length);
        Assert.Equal(2, BrowserScripts.HistoryInsert().Split("__MELRONEX_HISTORY_REQUEST__").Length);
    }
}
