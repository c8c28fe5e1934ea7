/*
 * Tracks which chat conversation a browser tab is showing and saves captured prompt and response
 * records to disk. LocalConversationIdentity turns page URLs into remote session keys through
 * ConversationRecord.SessionIdFromUrl and keeps one local session id per remote key, which Assign
 * stamps onto records. ConversationRecord holds the prompt, response and provenance fields and
 * checks observed page text against the prompt that was sent. Save fires BeforeSave, writes a JSON
 * file and a Markdown companion through temporary files, raises Revision, and then passes a
 * history clone to Saved.
 */
using System.IO;
namespace Melronex.Browser;
/// <summary>
/// Page state read from the browser; Matches compares its Turns against a baseline taken before
/// sending.
/// </summary>
public sealed record GeminiSnapshot(string Error, string Url, CapturedTurn[] Turns, bool Busy, bool EditorReady, System.Text.Json.JsonElement? Diagnostics = null, string? SessionKey = null);
public sealed class LocalConversationIdentity
{
    /// <summary>
    /// Fixed for the life of the instance, as 32 hex digits with no hyphens.
    /// </summary>
    public string TabId { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Replaced by Observe whenever the provider or the remote conversation changes.
    /// </summary>
    public string LocalSessionId { get; private set; } = Guid.NewGuid().ToString("N");
    private string? provider;
    private string? remote;
    /// <summary>
    /// Maps a remote session key to the local id first given to it, so going back to an earlier
    /// conversation restores that id.
    /// </summary>
    private readonly Dictionary<string, string> known = new();
    /// <summary>
    /// Used as the remote key for the gemini-workspace provider, whose URL is not parsed.
    /// </summary>
    private string? workspaceSession;
    /// <summary>
    /// The session is stored before Observe runs so that Observe can use it as the remote key.
    /// </summary>
    public void ObserveWorkspaceSession(string session, string? url)
    {
        workspaceSession = session;
        Observe(url);
    }
    public void Observe(string? url)
    {
        var slug = CaptureProvider.ForUrl(url)?.Slug;
        // URLs with no known provider leave all state unchanged.
        if (slug is null) return;
        var next = slug == "gemini-workspace"
            ? workspaceSession
            : ConversationRecord.SessionIdFromUrl(url);
        // A remote key that appears where there was none keeps the current id. For example, a tab
        // on chatgpt.com/ (key null) that moves to /c/abc keeps its id, which then becomes
        // known["chatgpt:abc"]. The first observation always gets a new id because provider starts
        // null.
        if (provider != slug || (remote is not null && next != remote))
            LocalSessionId = Guid.NewGuid().ToString("N");
        // A key seen before overrides any id just made.
        if (next is not null && known.TryGetValue(next, out var existing))
            LocalSessionId = existing;
        else if (next is not null)
            known[next] = LocalSessionId;
        provider = slug;
        remote = next;
    }
    /// <summary>
    /// Observe runs first so LocalSessionId matches the record's URL; ??= keeps ids the record
    /// already has.
    /// </summary>
    public void Assign(ConversationRecord record)
    {
        Observe(record.Url);
        record.TabId ??= TabId;
        record.LocalSessionId ??= LocalSessionId;
    }
}
public sealed class ConversationRecord
{
    /// <summary>
    /// Serialized comparison snapshot from the last completed save, used to skip rewrites that
    /// change nothing.
    /// </summary>
    private string? lastSavedContent;
    /// <summary>
    /// Filled on the first save through ??=, so later changes to EffectiveSplit do not move an
    /// existing record.
    /// </summary>
    private string? pinnedFolder;
    internal void PinStorageFolder(string folder) => pinnedFolder = folder;
    internal void PinMarkdownPath(string path) => MarkdownPath = path;
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public long Revision { get; set; }
    public string? SyncUserId { get; set; }
    public string? SyncServer { get; set; }
    /// <summary>
    /// Handlers receive the history clone written to disk, not this instance.
    /// </summary>
    public static event Action<ConversationRecord>? Saved;
    public string? TabId { get; set; }
    public string? LocalSessionId { get; set; }
    public string? ConversationSessionId { get; set; }
    /// <summary>
    /// Builds keys of the form "provider:id". Non-https URLs, URLs with user info and unknown hosts
    /// give null.
    /// </summary>
    public static string? SessionIdFromUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
            || uri.UserInfo.Length > 0)
            return null;
        if (uri.IsDefaultPort
            && uri.Host is "copilot.microsoft.com" or "copilot.com")
        {
            var path = uri.AbsolutePath.TrimEnd('/');
            // The site root and /chat mean no conversation exists yet.
            if (path.Length == 0 || path == "/chat")
                return null;
            var parts = path.Split('/',
                StringSplitOptions.RemoveEmptyEntries);
            var last = parts[^1];
            // A GUID as the last segment is formatted in lowercase hyphenated "D" form, so case
            // differences in the URL give the same key.
            if (Guid.TryParseExact(last, "D", out var guid))
                return $"copilot:{guid:D}";
            // && binds tighter than ||, so this accepts /chats/<id> or /chat/conversation/<id>.
            if (parts.Length == 2 && parts[0] == "chats"
                || parts.Length == 3
                && parts[0] == "chat"
                && parts[1] == "conversation")
                return $"copilot:{last}";
            // Any other Copilot path is hashed together with its host, giving a stable key of 64
            // hex digits instead of null.
            var pathKey = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(uri.Host + path))).ToLowerInvariant();
            return $"copilot-path:{pathKey}";
        }
        if (uri.Host == "chatgpt.com")
        {
            if (!uri.IsDefaultPort) return null;
            // Accepts /c/<id>, /uc/<id> and project paths /g/g-p-<name>/c/<id>. Group 1 is empty
            // for the project form, so that form gets the "chatgpt:" prefix.
            var match = System.Text.RegularExpressions.Regex.Match(
                uri.AbsolutePath,
                @"^/(?:(c|uc)/|g/g-p-[^/]+/c/)([^/]+)/?$");
            return match.Success
                ? (match.Groups[1].Value == "uc" ? "chatgpt-guest:" : "chatgpt:")
                  + match.Groups[2].Value
                : null;
        }
        if (uri.Host == "gemini.google.com")
        {
            if (!uri.IsDefaultPort) return null;
            // The optional /u/<n>/ account prefix is dropped, so /u/1/app/x and /app/x give the
            // same "gemini:x".
            var match = System.Text.RegularExpressions.Regex.Match(
                uri.AbsolutePath,
                @"^/(?:u/([0-9]+)/)?app/([^/]+)/?$");
            return match.Success
                ? "gemini:" + match.Groups[2].Value
                : null;
        }
        var provider = uri.Host switch
        {
            "gemini.google.com" => ("gemini", "/app/"),
            "chatgpt.com" => (
                "chatgpt",
                uri.AbsolutePath.StartsWith("/uc/", StringComparison.Ordinal) ? "/uc/" : "/c/"),
            "copilot.microsoft.com" => ("copilot", "/chats/"),
            "copilot.com" => ("copilot", "/chat/conversation/"),
            _ => ("", ""),
        };
        // Hosts outside the switch map to empty strings and return null here.
        if (provider.Item1.Length == 0 || !uri.AbsolutePath.StartsWith(provider.Item2, StringComparison.Ordinal))
            return null;
        // The id is the rest of the path after the prefix with trailing slashes removed; an empty
        // id or a deeper path gives null.
        var id = uri.AbsolutePath[provider.Item2.Length..].TrimEnd('/');
        if (id.Length <= 0 || id.Contains('/'))
            return null;
        return $"{provider.Item1}{(provider.Item2 == "/uc/" ? "-guest:" : ":")}{id}";
    }
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "Conversations");
    /// <summary>
    /// Every provider other than the two named ChatGPT and Copilot ones gets the gemini file
    /// prefix.
    /// </summary>
    private string FilePrefix => Provider switch
    {
        "ChatGPT Web" => "chatgpt",
        "Copilot Web" => "copilot",
        _ => "gemini",
    };
    public string Prompt { get; set; } = "";
    public string? UserPrompt { get; set; }
    public string? AddedPrompt { get; set; }
    public string? SubmittedPrompt { get; set; }
    public string? PromptTemplateVersion { get; set; }
    public string? SubmissionId { get; set; }
    /// <summary>
    /// Compares after collapsing whitespace, and an empty submitted prompt never matches. For
    /// Gemini, the page may show a "Your prompt" label and a shortened heading first. Example:
    /// submitted "Summarize this text now", observed "Your prompt Summarize this… Summarize this
    /// text now". The label is removed, the heading "Summarize this" is left after the ellipsis is
    /// dropped, and the expected text starts with it, so the result is true.
    /// </summary>
    public static bool MatchesSubmittedPrompt(string? observed, string? submitted, string? provider)
    {
        var actual = CollapseWhitespace(observed);
        var expected = CollapseWhitespace(submitted);
        if (expected.Length == 0)
            return false;
        if (actual == expected)
            return true;
        if (provider != "Gemini Web")
            return false;
        var prefix = System.Text.RegularExpressions.Regex.Match(
            actual,
            @"^(?:あなたのプロンプト|Your prompt)\s+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!prefix.Success)
            return false;
        var rest = actual[prefix.Length..];
        if (rest == expected)
            return true;
        // The leading space makes sure the expected text follows the heading as a separate part,
        // not in the middle of a word.
        if (!rest.EndsWith(" " + expected, StringComparison.Ordinal))
            return false;
        var heading = System.Text.RegularExpressions.Regex.Replace(
            rest[..^expected.Length].Trim(),
            @"(?:…|\.{3})$",
            "").Trim();
        return heading.Length > 0 && expected.StartsWith(heading, StringComparison.Ordinal);
    }
    public string? PromptProvenance { get; set; }
    /// <summary>
    /// The matched flag only changes PromptProvenance; all submission fields are copied either way.
    /// </summary>
    public void ApplySubmission(PromptSubmission submission, bool matched = true)
    {
        HistoryStorage.RegisterAddedPrompt(submission.AddedPrompt);
        UserPrompt = submission.UserPrompt;
        AddedPrompt = submission.AddedPrompt;
        SubmittedPrompt = submission.SubmittedPrompt;
        PromptTemplateVersion = submission.PromptTemplateVersion;
        SubmissionId = submission.SubmissionId;
        PromptProvenance = matched
            ? "CapturedBeforeSendAndMatchedOnPage"
            : "CapturedBeforeSendUnconfirmed";
    }
    public string? CaptureVersion { get; init; }
    public string Provider { get; init; } = "Gemini Web";
    public string Status { get; set; } = "Prepared";
    public string Url { get; set; } = "";
    public string Response { get; set; } = "";
    public string? ResponseMarkdown { get; set; }
    /// <summary>
    /// Left out of the JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalResponseMarkdown { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalImageSourceFingerprint { get; set; }
    /// <summary>
    /// Not serialized; set by SaveCore or PinMarkdownPath.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? MarkdownPath { get; private set; }
    /// <summary>
    /// Hashes Response and ResponseMarkdown together. Markdown uses LocalResponseMarkdown only
    /// while the stored fingerprint equals this value, so any later change to the response makes
    /// the local copy stale.
    /// </summary>
    public string ImageSourceFingerprint()
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(Response + "\n" + ResponseMarkdown);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(bytes));
    }
    public ResponseLink[] ResponseLinks { get; set; } = Array.Empty<ResponseLink>();
    public ConversationAttachment[] Attachments { get; set; } = Array.Empty<ConversationAttachment>();
    public List<string> PreviousResponses { get; set; } = new();
    public string Note { get; set; } = "";
    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the ResponseLinks and Attachments arrays and
    /// the PreviousResponses list with this record. Prompt becomes the transfer text, and the
    /// separate added and submitted parts are cleared.
    /// </summary>
    public ConversationRecord ForHistory(bool includeLocalImages = false)
    {
        var clone = (ConversationRecord)MemberwiseClone();
        clone.Prompt = HistoryStorage.TransferText(this);
        clone.UserPrompt = clone.Prompt;
        clone.AddedPrompt = null;
        clone.SubmittedPrompt = null;
        if (!includeLocalImages)
        {
            clone.LocalResponseMarkdown = null;
            clone.LocalImageSourceFingerprint = null;
        }
        return clone;
    }
    public static event Action<ConversationRecord>? BeforeSave;
    /// <summary>
    /// Failures are logged with their identifiers and then rethrown to the caller.
    /// </summary>
    public void Save(string? folder = null)
    {
        try { SaveCore(folder); }
        catch (Exception error)
        {
            SupportLog.Current.Write("ConversationSaveFailed", "Error", null, null,
                new { Provider, Id, SubmissionId, TabId, LocalSessionId,
                    Stage = "file-write" }, error);
            throw;
        }
    }

    private void SaveCore(string? folder)
    {
        // Handlers run before the session key and the snapshot are taken, so their changes are
        // saved.
        BeforeSave?.Invoke(this);
        ConversationSessionId = SessionIdFromUrl(Url);
        // An explicit folder wins, then the pinned folder. Otherwise a per-provider subfolder is
        // used when EffectiveSplit is on, and the result is pinned.
        folder ??= pinnedFolder ??= HistoryStorage.EffectiveSplit
            ? Path.Combine(Folder, Provider switch
            {
                "ChatGPT Web" => "ChatGPT",
                "Copilot Web" => "Copilot",
                _ => "Gemini",
            })
            : Folder;
        Directory.CreateDirectory(folder);
        var disk = ForHistory(includeLocalImages: true);
        // This is only a change-detection key. It leaves out Revision and UpdatedAt, which change
        // on every write and would make every save look new.
        var content = System.Text.Json.JsonSerializer.Serialize(new
        {
            ConversationSessionId,
            disk.Prompt,
            disk.UserPrompt,
            PromptTemplateVersion,
            SubmissionId,
            PromptProvenance,
            CaptureVersion,
            Response,
            ResponseMarkdown,
            Status,
            Url,
            Note,
            PreviousResponses,
            SyncUserId,
            SyncServer,
            TabId,
            LocalSessionId,
            ResponseLinks,
            Attachments,
            LocalResponseMarkdown,
            LocalImageSourceFingerprint,
        });
        // The name depends only on CreatedAt and Id, so each save overwrites the same file.
        var stableFile = Path.Combine(
            folder,
            $"{FilePrefix}-{CreatedAt:yyyyMMdd-HHmmss}-{Id}.json");
        MarkdownPath = Path.ChangeExtension(stableFile, ".md");
        // Skips the write when nothing has changed since the last save and both files still exist.
        if (content == lastSavedContent && File.Exists(stableFile)
            && File.Exists(Path.ChangeExtension(stableFile, ".md")))
            return;
        // Takes the larger of the in-memory and on-disk revisions, so a file already at revision 5
        // with memory at 3 gets written as 6.
        if (File.Exists(stableFile))
        {
            using var existing = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(stableFile));
            var root = existing.RootElement;
            if (root.TryGetProperty("Revision", out var revision)
                && revision.TryGetInt64(out var value))
                Revision = Math.Max(Revision, value);
        }
        UpdatedAt = DateTimeOffset.Now;
        Revision += 1;
        disk.UpdatedAt = UpdatedAt;
        disk.Revision = Revision;
        // Writing to a temporary file, flushing it to disk and then moving it means the JSON file
        // is either the old one or the complete new one.
        var temporary = stableFile + ".tmp";
        // Null properties are left out, and all Unicode ranges are written unescaped, so Japanese
        // text stays readable.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(disk, new System.Text.Json.JsonSerializerOptions { WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
                System.Text.Unicode.UnicodeRanges.All) });
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, stableFile, overwrite: true);
        var markdownFile = Path.ChangeExtension(stableFile, ".md");
        // The Markdown is written as UTF-8 without a BOM, also through a temporary file.
        File.WriteAllText(markdownFile + ".tmp", Markdown(), new System.Text.UTF8Encoding(false));
        File.Move(markdownFile + ".tmp", markdownFile, overwrite: true);
        // Updated only after both files are written, so a failed save is tried again next time.
        lastSavedContent = content;
        SupportLog.Current.Write("DomConversationSaved", "Information", null, null,
            new { Provider, Id, SubmissionId, TabId, LocalSessionId,
                ConversationSessionId, disk.Revision, disk.Status, CaptureVersion,
                PromptLength = disk.Prompt.Length, ResponseLength = Response.Length,
                PromptFingerprint = SupportLog.Fingerprint(disk.Prompt),
                ResponseFingerprint = SupportLog.Fingerprint(Response),
                MarkdownFingerprint = SupportLog.Fingerprint(ResponseMarkdown ?? Response),
                CreatedAt = true, SavedAt = true }, null);
        Saved?.Invoke(disk);
    }

    /// <summary>
    /// The response shown is, in order: the override, then LocalResponseMarkdown if its fingerprint
    /// is current, then ResponseMarkdown, then the plain Response.
    /// </summary>
    public string Markdown(string? responseOverride = null) =>
        "# " + Provider + " 会話\n\n"
        + "日時: " + CreatedAt.ToString("O") + "\n\n"
        + "状態: " + Status + "\n\n"
        + "URL: " + Url + "\n\n"
        + "## 質問\n\n"
        + HistoryStorage.TransferText(this) + "\n\n"
        + "## 回答\n\n"
        + (responseOverride ?? (LocalImageSourceFingerprint == ImageSourceFingerprint()
            ? LocalResponseMarkdown : null) ?? ResponseMarkdown ?? Response) + "\n\n"
        + "注記: " + Note + "\n";
    /// <summary>
    /// Converts CRLF to LF and trims the ends.
    /// </summary>
    public static string Normalize(string text) => text.Replace("\r\n", "\n").Trim();
    /// <summary>
    /// True only when the snapshot has exactly one more turn than the baseline, each baseline turn
    /// equals the turn at the same index by ==, and the new turn's prompt equals the given prompt
    /// after Normalize.
    /// </summary>
    public static bool Matches(CapturedTurn[] baseline, GeminiSnapshot snapshot, string prompt)
    {
        if (snapshot.Turns is not { Length: var length } turns || length != baseline.Length + 1
            || !baseline.Select((t, i) => t == turns[i]).All(x => x))
            return false;
        return Normalize(turns[^1].Prompt) == Normalize(prompt);
    }
    /// <summary>
    /// Null becomes an empty string, and every run of whitespace becomes a single space.
    /// </summary>
    internal static string CollapseWhitespace(string? value) =>
        System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s+", " ").Trim();
}
