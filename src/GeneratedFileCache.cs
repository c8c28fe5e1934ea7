/*
 * Stores files fetched from generated-document links on disk, in one directory per SHA-256 key of
 * the source page and link. AllowedLink screens links, KeyFor names the directory and Allocate
 * gives the target path. Once the file is in place, Complete writes a small JSON manifest, and
 * Resolve returns the path only while that manifest still matches the file. Stored and read-back
 * names both pass through SafeName.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Melronex.Browser;

public sealed partial class GeneratedFileCache
{
    public static GeneratedFileCache Current { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "Attachments"));
    /// <summary>
    /// 100 MiB, that is 104,857,600 bytes; Complete refuses larger files and Resolve ignores them.
    /// </summary>
    public const long MaximumBytes = 100 * 1024 * 1024;
    private readonly string root;
    public GeneratedFileCache(string root) { this.root = root; }
    /// <summary>
    /// Both strings must be absolute URIs. An https link must share scheme, host and port with the
    /// source, and a blob link is judged by the URL after its "blob:" prefix. Sandbox links pass
    /// only under /mnt/data/, and any data: link passes.
    /// </summary>
    public static bool AllowedLink(string source, string href)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var s) || !Uri.TryCreate(href, UriKind.Absolute, out var h)) return false;
        if (h.Scheme == "https") return h.GetLeftPart(UriPartial.Authority) == s.GetLeftPart(UriPartial.Authority);
        if (h.Scheme == "blob" && Uri.TryCreate(href[5..], UriKind.Absolute, out var b)) return b.GetLeftPart(UriPartial.Authority) == s.GetLeftPart(UriPartial.Authority);
        return h.Scheme == "sandbox" && h.AbsolutePath.StartsWith("/mnt/data/", StringComparison.Ordinal) || h.Scheme == "data";
    }
    /// <summary>
    /// Keeps the last path segment, replaces invalid characters and trims. A 200-character name
    /// ending .pdf is cut to 120 characters plus ".pdf", 124 in all. Unlisted extensions throw, and
    /// reserved device names get a prefix, so con.txt becomes _con.txt.
    /// </summary>
    public static string SafeName(string name)
    {
        var leaf = Path.GetFileName(name.Replace('\\', '/'));
        foreach (var ch in Path.GetInvalidFileNameChars()) leaf = leaf.Replace(ch, '_');
        leaf = leaf.Trim().TrimEnd('.'); if (leaf.Length > 160) leaf = leaf[..120] + Path.GetExtension(leaf);
        string[] allowed = [".md", ".markdown", ".pdf", ".docx", ".xlsx", ".pptx", ".csv", ".txt", ".json", ".html", ".svg", ".zip", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".avif", ".bmp", ".tif", ".tiff"];
        if (!allowed.Contains(Path.GetExtension(leaf).ToLowerInvariant())) throw new InvalidDataException("Unsupported generated document");
        if (DeviceName().IsMatch(leaf)) leaf = "_" + leaf;
        return leaf;
    }
    public static string KeyFor(string source, string href) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source + "\n" + href))).ToLowerInvariant();
    private string DirectoryFor(string key)
    {
        // Accepts only 64 lowercase hex characters, the form KeyFor produces, so the directory is
        // always a direct child of root.
        if (!HashName().IsMatch(key)) throw new InvalidDataException();
        return Path.Combine(root, key);
    }
    public string Allocate(string key, string name)
    {
        var dir = DirectoryFor(key); Directory.CreateDirectory(dir);
        return Path.Combine(dir, SafeName(name));
    }
    public void DiscardIncomplete(string key, string name) { if (Resolve(key) is null) File.Delete(Path.Combine(DirectoryFor(key), SafeName(name))); }
    public void Complete(string key, string name)
    {
        var path = Allocate(key, name); var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaximumBytes) throw new InvalidDataException();
        // The manifest goes to a temporary file first and is moved over the old one, so it is
        // replaced by a rename rather than rewritten in place.
        var dir = DirectoryFor(key); var tmp = Path.Combine(dir, ".melronex-entry.tmp");
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(new Entry(SafeName(name), info.Length))); File.Move(tmp, Path.Combine(dir, ".melronex-entry"), true);
    }
    /// <summary>
    /// Yields null on any failure: a missing or unreadable manifest, an unsupported stored name, a
    /// length mismatch or an oversized file.
    /// </summary>
    public string? Resolve(string key)
    {
        try
        {
            var dir = DirectoryFor(key); var entry = System.Text.Json.JsonSerializer.Deserialize<Entry>(File.ReadAllText(Path.Combine(dir, ".melronex-entry")));
            if (entry is null) return null;
            var path = Path.Combine(dir, SafeName(entry.Name)); var info = new FileInfo(path);
            return info.Exists && info.Length == entry.Length && info.Length <= MaximumBytes ? path : null;
        }
        catch { return null; }
    }
    private sealed record Entry(string Name, long Length);
    [GeneratedRegex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)] private static partial Regex DeviceName();
    [GeneratedRegex("^[a-f0-9]{64}$")] private static partial Regex HashName();
}
