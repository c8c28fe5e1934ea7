using System.Text.Json;

namespace Melronex.Browser.Tests;

public class SupportTests
{
    [Fact]
    public void SupportLogWritesEntriesAndRollsOver()
    {
        // A 600-byte limit per file forces rollover within a few 200-character entries.
        var log = new SupportLog(TestData.NewFolder(), fileLimit: 600);
        log.Write("Saved", "Warning", "w1", "https://user:pw@example.com/a?q=secret#f", new { count = 2 }, new InvalidOperationException("x"));
        var file = Assert.Single(Directory.GetFiles(log.Folder));
        var entry = JsonDocument.Parse(File.ReadAllLines(file)[0]).RootElement;
        Assert.Equal("Saved", entry.GetProperty("event").GetString());
        Assert.Equal("Warning", entry.GetProperty("level").GetString());
        Assert.Equal("w1", entry.GetProperty("window").GetString());
        // The stored URL keeps no user info, query or fragment.
        Assert.Equal("https://example.com/a", entry.GetProperty("url").GetString());
        Assert.Equal(2, entry.GetProperty("detail").GetProperty("count").GetInt32());
        Assert.Equal(typeof(InvalidOperationException).FullName, entry.GetProperty("exception").GetProperty("type").GetString());
        // A warning, even one carrying an exception, does not set LastFailure.
        Assert.Null(log.LastFailure);

        for (int i = 0; i < 4; i++) log.Write("Filler", detail: new string('x', 200));
        var parts = Directory.GetFiles(log.Folder).Order().ToArray();
        Assert.True(parts.Length > 1);
        // Parts are numbered with four digits from 0000, so an ordinal sort gives write order. No
        // part may exceed the limit.
        Assert.EndsWith("-0000.jsonl", parts[0]);
        Assert.EndsWith("-0001.jsonl", parts[1]);
        Assert.All(parts, p => Assert.True(new FileInfo(p).Length <= 600));

        Assert.Equal("[unsupported]", SupportLog.SafeUrl("file:///c:/secret.txt"));
        Assert.Null(SupportLog.SafeUrl(null));
        // The fingerprint treats CRLF and LF alike and ignores trailing whitespace.
        Assert.Equal(SupportLog.Fingerprint("a\r\nb "), SupportLog.Fingerprint("a\nb"));
    }

    [Fact]
    public void DownloadMetadataKeepsOnlyCoarseFacts()
    {
        // Only the scheme, the host and a category are kept, never the path or the query. A blob
        // URL keeps no host.
        Assert.Equal(new DownloadLogMetadata.Address("https", "chatgpt.com", "download-api"), DownloadLogMetadata.Describe("https://chatgpt.com/backend-api/files/download/x?sig=1"));
        Assert.Equal("file-resource", DownloadLogMetadata.Describe("https://example.com/files/a").Category);
        Assert.Equal("backend-api", DownloadLogMetadata.Describe("https://chatgpt.com/backend-api/conversation").Category);
        Assert.Equal(new DownloadLogMetadata.Address("blob", "", "blob"), DownloadLogMetadata.Describe("blob:https://chatgpt.com/1"));
        Assert.Equal("other", DownloadLogMetadata.Describe("ftp://example.com/a").Scheme);
        Assert.Equal("invalid", DownloadLogMetadata.Describe("not a url").Category);
        // MIME types lose their parameters and case, and unknown or null types become "other".
        Assert.Equal("text/plain", DownloadLogMetadata.Mime("Text/Plain; charset=utf-8"));
        Assert.Equal("other", DownloadLogMetadata.Mime("application/x-secret"));
        Assert.Equal("other", DownloadLogMetadata.Mime(null));
    }

    [Fact]
    public void AddressesAcceptOnlyPlainHttp()
    {
        // A bare host gets https and has its surrounding spaces trimmed. User info, file URLs and
        // blank input are refused.
        Assert.True(BrowserAddress.TryParse(" example.com/a ", out var address));
        Assert.Equal("https://example.com/a", address!.AbsoluteUri);
        Assert.True(BrowserAddress.TryParse("http://localhost:8080/", out _));
        Assert.False(BrowserAddress.TryParse("https://user:pw@example.com/", out _));
        Assert.False(BrowserAddress.TryParse("file:///c:/x", out _));
        Assert.False(BrowserAddress.TryParse("   ", out _));
    }

    [Fact]
    public void UpdateAndEditionRules()
    {
        // Versions compare part by part as numbers, so 10 beats 9. Equal or unparsable versions
        // are not new.
        Assert.True(BrowserUpdate.IsNew("1.10.0", "1.9.5"));
        Assert.False(BrowserUpdate.IsNew("1.2.0", "1.2.0"));
        Assert.False(BrowserUpdate.IsNew("latest", "1.0.0"));

        Assert.True(EditionPolicy.ManagedInputEnabled(site: false, paidRequested: true));
        Assert.False(EditionPolicy.ManagedInputEnabled(false, false));
        Assert.True(EditionPolicy.LocalAllowed(site: false, licensed: false));
        Assert.False(EditionPolicy.LocalAllowed(site: true, licensed: false));
        Assert.True(EditionPolicy.PaidFeatures(site: true, paidRequested: false, cloudAllowed: true, authenticated: false));
        Assert.False(EditionPolicy.PaidFeatures(site: false, paidRequested: true, cloudAllowed: true, authenticated: false));
        Assert.False(EditionPolicy.PaidFeatures(site: true, paidRequested: true, cloudAllowed: false, authenticated: true));
    }
}
