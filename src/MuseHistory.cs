using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melronex.Browser;

/// <summary>
/// Keeps each Muse message as Root/{Id}.json with a readable Root/{Id}.md beside it. Attachment
/// folders sit beside the .md as {Id}_attachments_xxxxxxxx, the form MuseExports and
/// ServerAttachments accept.
/// </summary>
public static class MuseHistory
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "Muse");

    public static string SyncStatus { get; private set; } = "同期：未実行";

    private static int flushing;

    /// <summary>
    /// True for an https page of muse.ai, the address MuseClick opens.
    /// </summary>
    public static bool IsMuse([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "muse.ai";

    public static string MarkdownPath(MuseRecord record) => Path.Combine(Root, record.Id + ".md");

    public static void EnsureMarkdownFiles()
    {
        foreach (var record in ReadAll())
        {
            if (!File.Exists(MarkdownPath(record)))
            {
                WriteMarkdown(record);
            }
        }
    }

    /// <summary>
    /// Records kept without an owner, plus those of the account now in use, by page and position.
    /// A page captured signed out and again signed in has a record under each key, so only one
    /// per page and position is shown: the account's, which the sync and saved media follow.
    /// </summary>
    public static List<MuseRecord> ReadVisible()
    {
        var (server, user) = Owner();
        return ReadAll().Where(r => r.SyncUserId == null || (r.SyncServer == server && r.SyncUserId == user))
            .GroupBy(r => (r.Url, r.Sequence)).Select(g => g.OrderBy(r => r.SyncUserId == null).First())
            .OrderBy(r => r.Url, StringComparer.Ordinal).ThenBy(r => r.Sequence).ToList();
    }

    /// <summary>
    /// One record per message. A record is rewritten, and its revision raised, only when its role
    /// or text changed, so the polling timer can save the same page again and again.
    /// </summary>
    public static void Save(MuseSnapshot snapshot)
    {
        if (!IsMuse(snapshot.Url))
        {
            return;
        }
        // The history window preselects the open page by this same form of its address.
        var url = new Uri(snapshot.Url).GetLeftPart(UriPartial.Path).TrimEnd('/');
        var (server, user) = Owner();
        Directory.CreateDirectory(Root);
        foreach (var message in snapshot.Messages)
        {
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{server}\n{user}\n{url}\n{message.Sequence}")))
                .ToLowerInvariant()[..32];
            var old = Read(id);
            if (old is not null && old.Role == message.Role && old.Text == message.Response)
            {
                continue;
            }
            var now = DateTimeOffset.Now;
            Write(new MuseRecord
            {
                Id = id,
                Prompt = message.Role == "user" ? message.Response : null,
                Role = message.Role,
                Text = message.Response,
                Response = message.Role == "assistant" ? message.Response : "",
                ResponseMarkdown = message.ResponseMarkdown,
                Url = url,
                Sequence = message.Sequence,
                CreatedAt = old?.CreatedAt ?? now,
                UpdatedAt = now,
                Revision = (old?.Revision ?? 0) + 1,
                SyncServer = server,
                SyncUserId = user
            });
        }
    }

    /// <summary>
    /// Each message's Response here is the Markdown with melronex-image/melronex-file placeholders.
    /// They are written beside the record's .md and the record keeps the Markdown with local links.
    /// </summary>
    public static void SaveMedia(MuseSnapshot snapshot, IReadOnlyList<ThreadMarkdownImage> images,
        IReadOnlyList<ThreadAttachment> attachments, GeneratedFileCache cache)
    {
        var url = new Uri(snapshot.Url).GetLeftPart(UriPartial.Path).TrimEnd('/');
        var records = ReadAll().Where(r => r.Url == url).ToList();
        var (server, user) = Owner();
        foreach (var message in snapshot.Messages)
        {
            var record = records.FirstOrDefault(r => r.Sequence == message.Sequence && r.SyncServer == server && r.SyncUserId == user);
            // A record whose media is already saved keeps it until its text changes, so the
            // 60-second retry does not copy the same files again.
            if (record is null || record.ResponseMarkdown?.Contains(record.Id + "_attachments_", StringComparison.Ordinal) == true)
            {
                continue;
            }
            // A message whose Markdown comes back unchanged is not rewritten, so its revision stays.
            ThreadAttachmentExport.Write(MarkdownPath(record), message.Response, images, attachments, cache, resolved =>
            {
                if (resolved != record.ResponseMarkdown)
                {
                    Write(record with { ResponseMarkdown = resolved, UpdatedAt = DateTimeOffset.Now, Revision = record.Revision + 1 });
                }
            });
        }
    }

    /// <summary>
    /// Sends the records of the signed-in account whose revision the server has not acknowledged.
    /// Overlapping calls return at once, because the timer does not await this.
    /// </summary>
    public static async Task FlushAsync()
    {
        var sync = ServerSync.Current;
        if (!sync.CanUseCloud() || sync.Server is null || sync.UserId is null)
        {
            SyncStatus = "同期：オフ（PCのみ保存）";
            return;
        }
        if (Interlocked.Exchange(ref flushing, 1) == 1)
        {
            return;
        }
        try
        {
            foreach (var record in ReadAll().Where(r => r.SyncServer == sync.Server && r.SyncUserId == sync.UserId))
            {
                var ack = Path.Combine(Root, record.Id + ".json.ack");
                if (File.Exists(ack) && File.ReadAllText(ack) == record.Revision.ToString())
                {
                    continue;
                }
                var status = await sync.SendMuseAsync(record);
                if (status != 200)
                {
                    SyncStatus = $"同期：失敗（HTTP {status}、次回再送）";
                    return;
                }
                File.WriteAllText(ack, record.Revision.ToString());
            }
            SyncStatus = "同期：送信済み";
        }
        catch (Exception error)
        {
            SyncStatus = "同期：失敗（次回再送）";
            SupportLog.Current.Write("MuseSyncFailed", "Warning", null, null, null, error);
        }
        finally
        {
            flushing = 0;
        }
    }

    private static (string? Server, string? User) Owner()
    {
        var sync = ServerSync.Current;
        return sync.CanUseCloud() && sync.Server is not null && sync.UserId is not null ? (sync.Server, sync.UserId) : (null, null);
    }

    private static IEnumerable<MuseRecord> ReadAll() =>
        Directory.Exists(Root)
            ? Directory.GetFiles(Root, "*.json").Select(f => JsonSerializer.Deserialize<MuseRecord>(File.ReadAllBytes(f))!).ToList()
            : [];

    private static MuseRecord? Read(string id)
    {
        var file = Path.Combine(Root, id + ".json");
        return File.Exists(file) ? JsonSerializer.Deserialize<MuseRecord>(File.ReadAllBytes(file)) : null;
    }

    private static void Write(MuseRecord record)
    {
        // Written to a temporary file and moved, so a reader never sees half a record.
        var file = Path.Combine(Root, record.Id + ".json");
        File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(record, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, true);
        WriteMarkdown(record);
    }

    private static void WriteMarkdown(MuseRecord record) =>
        File.WriteAllText(MarkdownPath(record), "# Muse 会話\n\n日時: " + record.CreatedAt.ToString("O") + "\n\nURL: " + record.Url
            + "\n\n## " + (record.Role == "user" ? "あなた" : "Muse") + "\n\n" + (record.ResponseMarkdown ?? record.Text) + "\n",
            new UTF8Encoding(false));
}
