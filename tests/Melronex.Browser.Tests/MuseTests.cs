using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace Melronex.Browser.Tests;

// ReadVisible follows the process-wide ServerSync.Current, which one test here signs in.
[Collection(nameof(HistorySplitTests))]
public class MuseTests
{
    /// <summary>
    /// A two-message page: sequence 0 is the user's question and sequence 1 the answer, whose
    /// markdown is the answer in bold. The assertions below compare against these exact strings.
    /// </summary>
    private static MuseSnapshot Snapshot(string url, string answer) => new()
    {
        Url = url,
        Messages =
        [
            new() { Sequence = 0, Role = "user", Response = "質問" },
            new() { Sequence = 1, Role = "assistant", Response = answer, ResponseMarkdown = "**" + answer + "**" }
        ]
    };

    [Fact]
    public void SaveKeepsOneRecordPerMessageAndRaisesTheRevisionOnlyOnAChange()
    {
        // A fresh id in the URL keeps this test's records apart from every other page that
        // ReadVisible returns.
        var url = "https://muse.ai/c/" + Guid.NewGuid().ToString("N");
        // The query and trailing slash are dropped, as the history window's page choice expects.
        MuseHistory.Save(Snapshot(url + "/?tab=1", "回答"));
        // The identical snapshot saved again must leave the revision at 1, because an unchanged
        // message is not a new revision.
        MuseHistory.Save(Snapshot(url + "/?tab=1", "回答"));
        var first = MuseHistory.ReadVisible().Where(r => r.Url == url).ToList();
        Assert.Equal(["user", "assistant"], first.Select(r => r.Role));
        Assert.Equal([1L, 1L], first.Select(r => r.Revision));
        Assert.All(first, r => Assert.Matches("^[a-f0-9]{32}$", r.Id));

        MuseHistory.Save(Snapshot(url, "回答の続き"));
        var second = MuseHistory.ReadVisible().Where(r => r.Url == url).ToList();
        // A changed answer keeps each message's id. Only the assistant's revision rises to 2, and
        // the unchanged question stays at 1.
        Assert.Equal(first.Select(r => r.Id), second.Select(r => r.Id));
        Assert.Equal([1L, 2L], second.Select(r => r.Revision));
        // The user record's Prompt is filled from the Response of the sequence-0 message.
        Assert.Equal(("質問", "回答の続き", "**回答の続き**"), (second[0].Prompt, second[1].Response, second[1].ResponseMarkdown));
    }

    [Fact]
    public void APageCapturedSignedOutAndAgainSignedInIsListedOnce()
    {
        var url = "https://muse.ai/c/" + Guid.NewGuid().ToString("N");
        MuseHistory.Save(Snapshot(url, "回答"));
        var user = Guid.NewGuid().ToString();
        // This changes the process-wide ServerSync.Current, so the finally block resets it for the
        // other tests in the collection.
        ServerSync.Current.UseSiteSession("https://sync.example/", user, "token", "利用者");
        try
        {
            MuseHistory.Save(Snapshot(url, "回答"));
            var visible = MuseHistory.ReadVisible().Where(r => r.Url == url).ToList();
            // The signed-out copy is not listed beside the new one: each message appears once,
            // owned by the signed-in user.
            Assert.Equal([(0, user), (1, user)], visible.Select(r => (r.Sequence, r.SyncUserId)));
        }
        finally
        {
            ServerSync.Current.ResetForStartup();
        }
    }

    [Fact]
    public void MarkdownPathIsTheSavedFileNamedAfterTheId()
    {
        var url = "https://muse.ai/c/" + Guid.NewGuid().ToString("N");
        MuseHistory.Save(Snapshot(url, "回答"));
        var record = MuseHistory.ReadVisible().First(r => r.Url == url && r.Role == "assistant");
        var path = MuseHistory.MarkdownPath(record);
        // Attachment links are "{Id}_attachments_xxxxxxxx/name" beside this file, for export and sync.
        Assert.Equal((MuseHistory.Root, record.Id), (Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)));
        Assert.Contains("**回答**", File.ReadAllText(path));
    }

    [Fact]
    public void SessionsGroupMusePagesAndOrderTheirMessages()
    {
        MuseRecord Record(string url, int sequence, string role, string text, string? markdown = null) =>
            new() { Id = Guid.NewGuid().ToString("N"), Url = url, Sequence = sequence, Role = role, Text = text, ResponseMarkdown = markdown };
        var sessions = MuseExports.Sessions(
        [
            Record("https://muse.ai/c/a", 2, "assistant", "a2", "**a2**"),
            Record("https://muse.ai/c/b", 0, "user", "b0"),
            Record("https://muse.ai/c/a", 0, "user", "a0"),
            Record("https://example.com/c/a", 1, "user", "other site")
        ]);
        // Only muse.ai pages form sessions, so the example.com record is dropped. Keys are
        // compared through SessionKey, where a trailing slash gives the same key.
        Assert.Equal([MuseExports.SessionKey("https://muse.ai/c/a/"), MuseExports.SessionKey("https://muse.ai/c/b")], sessions.Select(s => s.Key));
        // Turns sort by Sequence, so 0 comes before 2. An assistant turn uses ResponseMarkdown
        // when it is set.
        Assert.Equal(["## あなた\n\na0", "## Muse\n\n**a2**"], sessions[0].Turns.Select(t => t.Markdown));
        Assert.Equal("a0", sessions[0].Turns[0].Record.Prompt);
    }

    [Fact]
    public void WriteWordCopiesALinkedAssetAndRemovesItsFolderOnFailure()
    {
        var id = Guid.NewGuid().ToString("N");
        // Two attachment folders hold a file of the same name.
        foreach (var (suffix, text) in new[] { ("0123abcd", "メモ"), ("4567cdef", "別のメモ") })
        {
            var assets = Path.Combine(MuseHistory.Root, id + "_attachments_" + suffix);
            Directory.CreateDirectory(assets);
            File.WriteAllText(Path.Combine(assets, "note.txt"), text);
        }
        var session = MuseExports.Sessions([new MuseRecord { Id = id, Role = "assistant", Url = "https://muse.ai/c/w",
            Text = "t", ResponseMarkdown = $"[メモ]({id}_attachments_0123abcd/note.txt) [別]({id}_attachments_4567cdef/note.txt)" }]).Single();
        var folder = TestData.NewFolder();

        MuseExports.WriteWord(Path.Combine(folder, "out.docx"), session);
        Assert.True(File.Exists(Path.Combine(folder, "out.docx")));
        // Each copied name carries the id and the folder suffix, so the two files called note.txt
        // do not overwrite each other.
        var copied = Directory.GetDirectories(folder, "out_attachments_*").Single();
        Assert.Equal("メモ", File.ReadAllText(Path.Combine(copied, id + "-0123abcd-note.txt")));
        Assert.Equal("別のメモ", File.ReadAllText(Path.Combine(copied, id + "-4567cdef-note.txt")));

        // The asset is copied before the writer refuses a name that is not .docx.
        Assert.Throws<ArgumentException>(() => MuseExports.WriteWord(Path.Combine(folder, "bad.txt"), session));
        Assert.Empty(Directory.GetDirectories(folder, "bad_attachments_*"));
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(answer(request));
        }
    }

    [Fact]
    public async Task SendMuseAsyncChecksTheSessionAndTheAcknowledgement()
    {
        const string server = "https://sync.example/";
        var user = Guid.NewGuid().ToString();
        var record = new MuseRecord { Id = Guid.NewGuid().ToString("N"), Role = "assistant", Response = "回答", Revision = 3,
            SyncServer = server, SyncUserId = user };
        var ack = (object)new { id = record.Id, revision = 3 };
        var handler = new Handler(request =>
        {
            Assert.Equal(server + "hooks/browser/conversations", request.RequestUri!.AbsoluteUri);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(ack) };
        });
        using var sync = new ServerSync(handler, TestData.NewFolder(), startTimer: false);
        sync.UseSiteSession(server, user, "token", "利用者");

        // A record owned by another user gets 401 without any request reaching the handler.
        Assert.Equal(401, await sync.SendMuseAsync(record with { SyncUserId = Guid.NewGuid().ToString() }));
        Assert.Equal(0, handler.Calls);
        Assert.Equal(200, await sync.SendMuseAsync(record));
        ack = new { id = record.Id, revision = 2 };
        // An acknowledgement naming revision 2 for a record at revision 3 is reported as 502,
        // although the HTTP status was 200.
        Assert.Equal(502, await sync.SendMuseAsync(record));
        Assert.Equal(2, handler.Calls);
    }
}
