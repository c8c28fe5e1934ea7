using Xunit;
using System.Text.RegularExpressions;

namespace Melronex.Browser.Tests;

public class CaptureTests
{
    [Fact]
    public void ForUrlKnowsEachProviderAndRefusesOtherAddresses()
    {
        Assert.Equal(("gemini", "Gemini Web", "Llm/Gemini/Capture.js"), Describe("https://gemini.google.com/app/abc"));
        // Mail, Docs and admin hosts map to Gemini Workspace but share the Gemini script.
        foreach (var url in new[] { "https://mail.google.com/mail/u/0/#inbox", "https://docs.google.com/document/d/x/edit", "https://admin.google.com/" })
            Assert.Equal(("gemini-workspace", "Gemini Workspace", "Llm/Gemini/Capture.js"), Describe(url));
        Assert.Equal(("chatgpt", "ChatGPT Web", "Llm/ChatGpt/Capture.js"), Describe("https://chatgpt.com/c/1"));
        Assert.Equal(("copilot", "Copilot Web", "Llm/Copilot/Capture.js"), Describe("https://copilot.microsoft.com/chats/a"));
        // The shorter copilot.com host is the same provider.
        Assert.Equal("copilot", CaptureProvider.ForUrl("https://copilot.com/")?.Slug);
        // Only https on the default port without user info is accepted, and muse.ai is no capture
        // target here.
        foreach (var url in new[] { "http://chatgpt.com/c/1", "https://chatgpt.com:444/c/1", "https://u:p@chatgpt.com/c/1", "https://example.com/", "https://muse.ai/x", null })
            Assert.Null(CaptureProvider.ForUrl(url));
        // Muse is no DOM capture target, but its threads are exported.
        var muse = CaptureProvider.ForExportUrl("https://muse.ai/x");
        Assert.Equal(("muse", "Muse Web", "Llm/Muse/Capture.js"), (muse?.Slug, muse?.Name, muse?.Script));
        // Capture providers are export providers too, while unknown sites stay refused.
        Assert.Equal("chatgpt", CaptureProvider.ForExportUrl("https://chatgpt.com/c/1")?.Slug);
        Assert.Null(CaptureProvider.ForExportUrl("https://example.com/"));
    }

    private static (string?, string?, string?) Describe(string url)
    {
        var provider = CaptureProvider.ForUrl(url);
        return (provider?.Slug, provider?.Name, provider?.Script);
    }

    [Fact]
    public void PromptContinuesOnlyWithinOneConversation()
    {
        // Continuation holds within one conversation, or from a provider's start page into its
        // first conversation.
        Assert.True(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/c/a", "https://chatgpt.com/c/a"));
        // A new chat that gets its address goes on.
        Assert.True(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/", "https://chatgpt.com/c/a"));
        Assert.True(CaptureProvider.AllowsPromptContinuation("https://gemini.google.com/app", "https://gemini.google.com/app/x"));
        // Switching conversations, going back to the start page or changing provider ends it. An
        // unknown site never continues.
        Assert.False(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/c/a", "https://chatgpt.com/c/b"));
        Assert.False(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/c/a", "https://chatgpt.com/"));
        Assert.False(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/", "https://gemini.google.com/app"));
        Assert.False(CaptureProvider.AllowsPromptContinuation("https://chatgpt.com/", "https://example.com/"));
        Assert.False(CaptureProvider.AllowsPromptContinuation("https://example.com/", "https://example.com/"));
    }

    [Fact]
    public void SessionIdFromUrlGivesOneKeyPerConversation()
    {
        // An account segment like /u/1 and a trailing slash do not change the key.
        Assert.Equal("gemini:abc", ConversationRecord.SessionIdFromUrl("https://gemini.google.com/u/1/app/abc"));
        Assert.Equal("gemini:abc", ConversationRecord.SessionIdFromUrl("https://gemini.google.com/app/abc/"));
        // The query and a project prefix before /c/ are ignored.
        Assert.Equal("chatgpt:123", ConversationRecord.SessionIdFromUrl("https://chatgpt.com/c/123?model=x"));
        Assert.Equal("chatgpt:123", ConversationRecord.SessionIdFromUrl("https://chatgpt.com/g/g-p-a/c/123"));
        // Guest chats get their own prefix, so their keys differ from signed-in ones.
        Assert.Equal("chatgpt-guest:9", ConversationRecord.SessionIdFromUrl("https://chatgpt.com/uc/9"));
        Assert.Equal("copilot:abc", ConversationRecord.SessionIdFromUrl("https://copilot.microsoft.com/chats/abc"));
        Assert.Equal("copilot:xyz", ConversationRecord.SessionIdFromUrl("https://copilot.com/chat/conversation/xyz"));
        var guid = Guid.NewGuid();
        // A GUID in a Copilot path is keyed in lowercase D form.
        Assert.Equal($"copilot:{guid:D}", ConversationRecord.SessionIdFromUrl($"https://copilot.com/x/{guid.ToString("D").ToUpperInvariant()}"));
        // Other Copilot pages are keyed by their path, with or without a trailing slash.
        var pathKey = ConversationRecord.SessionIdFromUrl("https://copilot.microsoft.com/pages/p/");
        Assert.StartsWith("copilot-path:", pathKey);
        Assert.Equal(pathKey, ConversationRecord.SessionIdFromUrl("https://copilot.microsoft.com/pages/p"));
        // Refused: a wrong scheme, user info, a port, start pages, extra path parts, other hosts
        // and non-addresses.
        foreach (var url in new[] { "http://chatgpt.com/c/1", "https://u@chatgpt.com/c/1", "https://chatgpt.com:444/c/1",
            "https://chatgpt.com/", "https://chatgpt.com/c/1/x", "https://gemini.google.com/app", "https://gemini.google.com:8443/app/a",
            "https://copilot.microsoft.com/", "https://copilot.com/chat", "https://mail.google.com/mail/", "not a url", null })
            Assert.Null(ConversationRecord.SessionIdFromUrl(url));
    }

    [Fact]
    public void LocalIdentityKeepsOneSessionPerConversation()
    {
        var identity = new LocalConversationIdentity();
        identity.Observe("https://chatgpt.com/");
        var first = identity.LocalSessionId;
        // A new chat keeps its session when the page gets its address.
        identity.Observe("https://chatgpt.com/c/a");
        Assert.Equal(first, identity.LocalSessionId);
        identity.Observe("https://chatgpt.com/c/b");
        var second = identity.LocalSessionId;
        Assert.NotEqual(first, second);
        // Returning to a known conversation restores its session.
        identity.Observe("https://chatgpt.com/c/a");
        Assert.Equal(first, identity.LocalSessionId);
        identity.Observe("https://gemini.google.com/app/a");
        Assert.NotEqual(first, identity.LocalSessionId);
        Assert.NotEqual(second, identity.LocalSessionId);
        // Unknown pages leave the session alone.
        var gemini = identity.LocalSessionId;
        identity.Observe("https://example.com/");
        Assert.Equal(gemini, identity.LocalSessionId);
        // Workspace pages take their id from the reported session, not the address.
        identity.ObserveWorkspaceSession("w1", "https://mail.google.com/mail/u/0/");
        var workspace = identity.LocalSessionId;
        identity.ObserveWorkspaceSession("w1", "https://docs.google.com/document/d/x");
        Assert.Equal(workspace, identity.LocalSessionId);
        identity.ObserveWorkspaceSession("w2", "https://docs.google.com/document/d/x");
        Assert.NotEqual(workspace, identity.LocalSessionId);
        // Assign keeps a TabId already set and stamps the current session.
        var record = new ConversationRecord { Url = "https://docs.google.com/document/d/x", TabId = "earlier" };
        identity.Assign(record);
        Assert.Equal(("earlier", identity.LocalSessionId), (record.TabId, record.LocalSessionId));
    }

    [Fact]
    public void EveryResourceTheCodeReadsIsEmbedded()
    {
        var src = SourceFolder();
        // Names come from every literal passed to ReadText or ReadEmbeddedText in src, plus each
        // export provider's script.
        var names = Directory.GetFiles(src, "*.cs")
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:ReadText|ReadEmbeddedText)\(""([^""]+)""\)").Select(m => m.Groups[1].Value))
            .Concat(new[] { "https://gemini.google.com/app", "https://mail.google.com/mail/", "https://chatgpt.com/", "https://copilot.com/", "https://muse.ai/x" }
                .Select(url => CaptureProvider.ForExportUrl(url)!.Script))
            .Distinct().ToArray();
        Assert.Contains("DomMarkdown.js", names);
        // A missing resource makes ReadText throw InvalidOperationException.
        var missing = names.Where(name => { try { BrowserScripts.ReadText(name); return false; } catch (InvalidOperationException) { return true; } }).ToArray();
        Assert.Empty(missing);
        // These read every script the prompt manifest lists.
        Assert.NotEmpty(BrowserScripts.PromptRuntime());
        Assert.NotEmpty(BrowserScripts.HistoryInsert());
        using var settings = typeof(BrowserScripts).Assembly.GetManifestResourceStream("Melronex.Browser.license-settings.json");
        Assert.NotNull(settings);
    }

    private static string SourceFolder()
    {
        // Walks up from the test output folder until src/Melronex.Browser.csproj appears.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "src", "Melronex.Browser.csproj")))
                return Path.Combine(folder.FullName, "src");
        throw new DirectoryNotFoundException("src");
    }
}
