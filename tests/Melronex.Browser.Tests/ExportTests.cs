using Xunit;

namespace Melronex.Browser.Tests;

public class ExportTests
{
    [Fact]
    public void RenderWritesTurnsInOrderAndRefusesAnIncompleteRange()
    {
        // The second turn has neither prompt nor answer, and the last two carry roles that change
        // their headings.
        ThreadMarkdownTurn[] turns = [new("質問1", "回答1"), new("", "", null), new("", "こんにちは", "user"), new("", "Museの回答", "assistant")];
        // The last argument marks the range as complete. Render refuses false, and it refuses an
        // empty turn list.
        var markdown = ThreadMarkdownExport.Render("ChatGPT Web", "題#名", "https://chatgpt.com/c/1?x=secret#f", turns, true);
        // The # in the title is escaped so that it stays text inside the heading.
        Assert.Contains("# 題\\#名\n", markdown);
        // The query and fragment are dropped from the URL, so the secret never reaches the file.
        Assert.Contains("URL: <https://chatgpt.com/c/1>", markdown);
        Assert.DoesNotContain("secret", markdown);
        Assert.True(markdown.IndexOf("## 1. 質問\n\n質問1", StringComparison.Ordinal) < markdown.IndexOf("## 1. 回答\n\n回答1", StringComparison.Ordinal));
        Assert.Contains("## 2. 回答\n\n（回答なし、または取得できませんでした）", markdown);
        Assert.Contains("## 3. あなた\n\nこんにちは", markdown);
        Assert.Contains("## 4. Muse\n\nMuseの回答", markdown);
        Assert.Throws<InvalidOperationException>(() => ThreadMarkdownExport.Render("ChatGPT Web", "t", "", turns, false));
        Assert.Throws<InvalidOperationException>(() => ThreadMarkdownExport.Render("ChatGPT Web", "t", "", [], true));
    }

    [Fact]
    public void AttachmentsAreCopiedBesideTheMarkdownAndFailuresNoted()
    {
        var folder = TestData.NewFolder();
        var cache = new GeneratedFileCache(Path.Combine(folder, "cache"));
        var key = GeneratedFileCache.KeyFor("https://chatgpt.com/c/1", "https://chatgpt.com/files/a");
        File.WriteAllText(cache.Allocate(key, "report.pdf"), "pdf");
        cache.Complete(key, "report.pdf");
        string saved = Guid.NewGuid().ToString(), failed = Guid.NewGuid().ToString();
        var target = Path.Combine(folder, "会話.md");
        // The failed attachment has no cache key and has a failure reason, so its link becomes a
        // note instead of a file.
        ThreadAttachmentExport.Write(target, $"[資料](melronex-file:{saved}) [失敗](melronex-file:{failed})", [],
            [new ThreadAttachment(saved, "report.pdf", key), new ThreadAttachment(failed, "x.pdf", null, "download-failed")], cache);
        var markdown = File.ReadAllText(target);
        var attachments = Assert.Single(Directory.GetDirectories(folder, "会話_attachments_*"));
        // Copies are numbered from 001 and keep the cached name after that prefix.
        Assert.Equal("pdf", File.ReadAllText(Path.Combine(attachments, "file-001-report.pdf")));
        // The folder name is URI-escaped in the link because it holds non-ASCII characters.
        Assert.Contains("[資料](" + Uri.EscapeDataString(Path.GetFileName(attachments)) + "/file-001-report.pdf)", markdown);
        Assert.Contains("[失敗]（添付ファイルを取得できませんでした）", markdown);
        // A link with no metadata fails the export and leaves no folder behind.
        var lonely = Path.Combine(folder, "欠落.md");
        // The second link is bare, and its id has no metadata in the list.
        Assert.Throws<InvalidDataException>(() => ThreadAttachmentExport.Write(lonely, $"[資料](melronex-file:{saved}) (melronex-file:{failed})", [],
            [new ThreadAttachment(saved, "report.pdf", key)], cache));
        Assert.False(File.Exists(lonely));
        Assert.Empty(Directory.GetDirectories(folder, "欠落_attachments_*"));
    }

    [Fact]
    public void GeneratedFileCacheChecksLinksNamesAndEntries()
    {
        const string source = "https://chatgpt.com/c/1";
        Assert.True(GeneratedFileCache.AllowedLink(source, "https://chatgpt.com/backend/file"));
        Assert.True(GeneratedFileCache.AllowedLink(source, "blob:https://chatgpt.com/0f0e"));
        Assert.True(GeneratedFileCache.AllowedLink(source, "sandbox:/mnt/data/a.csv"));
        Assert.True(GeneratedFileCache.AllowedLink(source, "data:text/plain,a"));
        // Allowed are https on the source host with its default port, blobs of that origin and
        // sandbox paths under /mnt/data. Refused are http, other hosts, other ports and relative
        // paths.
        foreach (var href in new[] { "https://evil.example/f", "https://chatgpt.com:8443/f", "blob:https://evil.example/1", "sandbox:/etc/passwd", "http://chatgpt.com/f", "file.pdf" })
            Assert.False(GeneratedFileCache.AllowedLink(source, href));
        Assert.Equal("b.pdf", GeneratedFileCache.SafeName("..\\a\\b.pdf"));
        Assert.Equal("_con.txt", GeneratedFileCache.SafeName("con.txt"));
        // A 200-character name comes back 124 characters long.
        Assert.Equal(124, GeneratedFileCache.SafeName(new string('a', 196) + ".pdf").Length);
        Assert.Throws<InvalidDataException>(() => GeneratedFileCache.SafeName("run.exe"));
        var cache = new GeneratedFileCache(TestData.NewFolder());
        var key = GeneratedFileCache.KeyFor(source, "sandbox:/mnt/data/a.csv");
        Assert.Null(cache.Resolve(key));
        // Complete needs a file already written at the allocated path.
        Assert.Throws<InvalidDataException>(() => cache.Complete(key, "a.csv"));
        var path = cache.Allocate(key, "a.csv");
        File.WriteAllText(path, "1,2");
        cache.Complete(key, "a.csv");
        Assert.Equal(path, cache.Resolve(key));
        // A file changed after Complete no longer resolves; a key of another shape never does.
        File.WriteAllText(path, "1,2,3");
        Assert.Null(cache.Resolve(key));
        Assert.Null(cache.Resolve("../x"));
    }
}
