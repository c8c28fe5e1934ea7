using Xunit;
using System.IO.Compression;
using System.Text.Json;

namespace Melronex.Browser.Tests;

public class ConversationRecordTests
{
    /// <summary>
    /// Every record from this helper has the same provider and a response built from its prompt, so
    /// a turn's answer can be found by its prompt.
    /// </summary>
    private static ConversationRecord Record(string prompt, string url, string? localSession = null) =>
        new() { Provider = "ChatGPT Web", Prompt = prompt, Url = url, Response = "回答:" + prompt, LocalSessionId = localSession };

    [Fact]
    public void SaveWritesJsonAndMarkdownAndCountsRevisions()
    {
        var folder = TestData.NewFolder();
        var record = Record("質問", "https://chatgpt.com/c/abc");
        record.Save(folder);
        var json = Assert.Single(Directory.GetFiles(folder, "chatgpt-*.json"));
        var markdown = Path.ChangeExtension(json, ".md");
        Assert.Equal(markdown, record.MarkdownPath);
        Assert.Contains("回答:質問", File.ReadAllText(markdown));
        // The session id is made from the provider and the last segment of the /c/ address.
        Assert.Equal((1L, "chatgpt:abc"), (record.Revision, record.ConversationSessionId));
        // An unchanged save writes nothing.
        record.Save(folder);
        Assert.Equal(1, record.Revision);
        record.Response = "新しい回答";
        record.Save(folder);
        Assert.Equal(2, record.Revision);
        Assert.Contains("新しい回答", File.ReadAllText(markdown));
        // Deleting the markdown makes the next save rewrite it and raise the revision, which
        // brings the count on disk to 3.
        File.Delete(markdown);
        record.Save(folder);
        Assert.True(File.Exists(markdown));
        Assert.Equal(3, JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("Revision").GetInt64());
        // A change of the attachments alone is saved too.
        record.Attachments = [new ConversationAttachment(new string('a', 64), "図.png", 3)];
        record.Save(folder);
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("Attachments").GetArrayLength());
        // Another writer of the same record never lowers the count on disk.
        var other = new ConversationRecord { Id = record.Id, CreatedAt = record.CreatedAt, Provider = record.Provider, Prompt = "質問", Response = "別" };
        other.Save(folder);
        Assert.Equal(5, other.Revision);
    }

    [Fact]
    public void AddedPromptNeverReachesHistoryOrMarkdown()
    {
        var added = "追加指示-" + Guid.NewGuid().ToString("N") + "\n";
        var record = new ConversationRecord { Provider = "Gemini Web", Prompt = added + "本当の質問", Url = "https://gemini.google.com/app/x" };
        // With matched: false the provenance stays unconfirmed even though the submission id is
        // kept.
        record.ApplySubmission(new PromptSubmission("s1", "本当の質問", added, added + "本当の質問", "local-v1", "Prepared", DateTimeOffset.Now.ToString("O")), matched: false);
        Assert.Equal(("s1", "CapturedBeforeSendUnconfirmed"), (record.SubmissionId, record.PromptProvenance));
        var history = record.ForHistory();
        Assert.Equal(("本当の質問", "本当の質問", null, null), (history.Prompt, history.UserPrompt, history.AddedPrompt, history.SubmittedPrompt));
        Assert.Equal(added, record.AddedPrompt);
        var folder = TestData.NewFolder();
        record.Save(folder);
        // Trim drops the trailing newline, so the check looks for the added text itself in every
        // written file.
        foreach (var file in Directory.GetFiles(folder))
            Assert.DoesNotContain(added.Trim(), File.ReadAllText(file));
        // A prompt missing on either side is no match.
        Assert.False(ConversationRecord.MatchesSubmittedPrompt(null, "本当の質問", "Gemini Web"));
        Assert.False(ConversationRecord.MatchesSubmittedPrompt("本当の質問", null, "Gemini Web"));
        // The registered added prompt is stripped from a later turn that has no submission.
        Assert.Equal("別の質問", new ConversationRecord { Prompt = added + "別の質問" }.ForHistory().Prompt);
    }

    [Fact]
    public void HistoryReadKeepsNewestRevisionAndCountsBrokenFiles()
    {
        var folder = TestData.NewFolder();
        var record = Record("質問", "https://chatgpt.com/c/a");
        record.Save(folder);
        // An older copy of the record in the provider folder loses to the newer one.
        Directory.CreateDirectory(Path.Combine(folder, "ChatGPT"));
        var json = Directory.GetFiles(folder, "*.json").Single();
        File.Copy(json, Path.Combine(folder, "ChatGPT", Path.GetFileName(json)));
        record.Response = "最新";
        record.Save(folder);
        // A record with a blank prompt does not come back from Read, so only one record is
        // returned.
        Record("  ", "https://chatgpt.com/c/b").Save(folder);
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{");
        var (records, broken) = HistoryStorage.Read(folder);
        Assert.Equal(1, broken);
        var read = Assert.Single(records);
        Assert.Equal((record.Id, 2L, "最新"), (read.Id, read.Revision, read.Response));
    }

    [Fact]
    public void WordExportGroupsSessionsByRemoteIdAndWritesTheTurns()
    {
        var folder = TestData.NewFolder();
        Record("最初の質問", "https://chatgpt.com/c/r1", "L1").Save(folder);
        // No id in its address yet, but its local session carries the remote id.
        Record("二番目の質問", "https://chatgpt.com/", "L1").Save(folder);
        Record("別の会話", "https://chatgpt.com/c/r2", "L2").Save(folder);
        var (sessions, skipped, fallback) = WordHistoryExport.Read(folder);
        Assert.Equal((0, 0), (skipped, fallback));
        Assert.Equal(2, sessions.Count);
        // The two prompts that share L1 fall into one session keyed by the remote id r1.
        var session = Assert.Single(sessions, s => s.Key == "remote:chatgpt:r1");
        Assert.Equal(new[] { "最初の質問", "二番目の質問" }, session.Turns.Select(t => t.Record.Prompt));
        var docx = Path.Combine(folder, session.FileName);
        WordHistoryExport.Write(docx, session);
        using var zip = ZipFile.OpenRead(docx);
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var document = reader.ReadToEnd();
        Assert.Contains("最初の質問", document);
        Assert.Contains("回答:二番目の質問", document);
        Assert.DoesNotContain("別の会話", document);
    }
}
