/*
 * Copies a conversation record for sync and rewrites its local Markdown links to point at server
 * attachment URLs. Snapshot accepts only relative links into the Markdown file's own
 * "_attachments_" folder. It hashes each such file with SHA-256 and stores one copy per hash in
 * the queue folder through AssetPath. Links that don't match are left unchanged. Linked, oversized
 * or changed files throw and abort the whole snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Melronex.Browser;

internal static class ServerAttachments
{
    /// <summary>
    /// 100 MiB per attachment.
    /// </summary>
    internal const long MaximumBytes = 104_857_600;
    internal static string AssetPath(string queue, string id, string sha) =>
        Path.Combine(queue, id + ".assets", sha);
    internal static ConversationRecord Snapshot(ConversationRecord record,
        string? markdownPath, string queue)
    {
        var result = record.ForHistory(false);
        result.Attachments = Array.Empty<ConversationAttachment>();
        // With no Markdown path, no local response, or a stale image fingerprint, the copy keeps
        // what ForHistory produced and has no attachments.
        if (markdownPath is null || record.LocalResponseMarkdown is null ||
            record.LocalImageSourceFingerprint != record.ImageSourceFingerprint())
            return result;
        var root = Path.GetDirectoryName(Path.GetFullPath(markdownPath))!;
        var prefix = Path.GetFileNameWithoutExtension(markdownPath) + "_attachments_";
        var attachments = new Dictionary<string, ConversationAttachment>();
        long total = 0;
        result.ResponseMarkdown = Regex.Replace(record.LocalResponseMarkdown,
            @"\]\(([^\r\n()]+)\)", match =>
        {
            var path = Uri.UnescapeDataString(match.Groups[1].Value);
            if (Uri.TryCreate(path, UriKind.Absolute, out _)) return match.Value;
            var parts = path.Split('/');
            // Needs exactly "folder/file", where the folder is the prefix plus eight lowercase hex
            // digits. For "notes.md", "notes_attachments_0a1b2c3d/img.png" qualifies; an empty,
            // ".", ".." or invalid-name segment leaves the link as it is.
            if (parts.Length != 2 ||
                !parts[0].StartsWith(prefix, StringComparison.Ordinal) ||
                !Regex.IsMatch(parts[0][prefix.Length..], "^[a-f0-9]{8}$") ||
                parts.Any(p => p.Length == 0 || p == "." || p == ".." ||
                    p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return match.Value;
            var directory = Path.Combine(root, parts[0]);
            var file = Path.Combine(directory, parts[1]);
            // A reparse point at any of the three levels is rejected, so only plain files under
            // the Markdown's folder are read.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Attachment links are not supported");
            var info = new FileInfo(file);
            if (info.Length < 1 || info.Length > MaximumBytes)
                throw new InvalidDataException("Attachment size limit");
            var bytes = File.ReadAllBytes(file);
            // A length different from the earlier FileInfo check means the file changed between
            // the two reads.
            if (bytes.Length != info.Length)
                throw new IOException("Attachment changed");
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Identical content shares one hash, so it is stored and counted once, but every link
            // to it is still rewritten.
            if (!attachments.ContainsKey(sha))
            {
                total += bytes.Length;
                // Limits are 64 distinct files and 300 MiB in total; the count is checked before
                // adding, so the 65th distinct file throws.
                if (attachments.Count >= 64 || total > 314_572_800)
                    throw new InvalidDataException("Attachment count or size limit");
                var destination = AssetPath(queue, record.Id, sha);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Writing to ".tmp" and then moving with overwrite means the final asset path
                // never holds a half-written file.
                File.WriteAllBytes(destination + ".tmp", bytes);
                File.Move(destination + ".tmp", destination, true);
                var name = parts[1];
                // Over 160 characters, the name keeps its first 120 plus its extension; a
                // 200-character "….png" becomes 124 characters.
                if (name.Length > 160)
                    name = name[..120] + Path.GetExtension(name);
                attachments.Add(sha, new ConversationAttachment(sha, name, bytes.Length));
            }
            // Resolved against SyncServer as a relative URI, so whether SyncServer ends in a slash
            // decides if the path is appended or replaces its last segment.
            var uri = new Uri(new Uri(record.SyncServer), "hooks/browser/attachments/" +
                record.Id + "/" + sha).AbsoluteUri;
            return "](" + uri + ")";
        });
        result.Attachments = attachments.Values.ToArray();
        return result;
    }
}
