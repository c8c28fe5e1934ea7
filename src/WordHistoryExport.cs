/*
 * Exports saved conversation history and single Markdown artifacts as Word .docx packages built
 * directly with LINQ to XML. Read loads record JSON files under a root, keeps the newest revision
 * of each provider and ID, chooses the sibling .md text or regenerated Markdown, and Group merges
 * the turns into sessions. Write and WriteArtifact stream a fresh WordDocument into a ZIP inside a
 * temporary file and move it over the target only once fully flushed. WordDocument accumulates
 * body, relationships, numbering and packaged images while Markdown is converted, then serialises
 * every part in one pass at the end of its Write.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace Melronex.Browser;
public static class WordHistoryExport {
    /// <summary>
    /// Wraps one Markdown text in a single-turn session keyed "artifact" and writes it with a
    /// title; images maps image-link targets to PNG bytes, and localLinks lists extra link targets
    /// that still become hyperlinks.
    /// </summary>
    public static void WriteArtifact(string path, string title, string provider, string markdown,
        IReadOnlyDictionary<string, byte[]>? images = null, IReadOnlySet<string>? localLinks = null) {
        var full = Path.GetFullPath(path);
        if (!full.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Word形式を指定してください。");
        // The temporary file sits beside the target with a random suffix, so CreateNew does not
        // collide with another export and the final move stays in the same directory.
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // leaveOpen keeps the stream usable after the archive is disposed, which is when
                // the ZIP central directory gets written; Flush(true) then pushes everything to
                // disk before the move.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    new WordDocument(images, localLinks).Write(zip, new WordHistorySession("artifact", provider,
                        [new WordHistoryTurn(new ConversationRecord { Provider = provider }, markdown)]), title);
                stream.Flush(true);
            }
            // Replaces any existing file in one move; if anything earlier throws, the finally
            // removes the partial temporary file and the target is left as it was.
            File.Move(temp, full, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Skipped counts files that could not be read or parsed and records lacking Id or Provider;
    /// records with a blank Prompt are dropped without being counted. FallbackDocuments counts
    /// turns whose .md file could not be read.
    /// </summary>
    public static (List<WordHistorySession> Sessions, int Skipped, int FallbackDocuments) Read(string root) {
        var turns = new List<(ConversationRecord Record, string MarkdownFile)>();
        int skipped = 0;
        foreach (var file in HistoryStorage.Files(root)) {
            try {
                var r = System.Text.Json.JsonSerializer.Deserialize<ConversationRecord>(
                    File.ReadAllText(file));
                if (r is not null && !string.IsNullOrWhiteSpace(r.Prompt)) {
                    if (string.IsNullOrWhiteSpace(r.Id) || string.IsNullOrWhiteSpace(r.Provider)) {
                        skipped++; continue;
                    }
                    turns.Add((r, file));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Text.Json.JsonException) { skipped++; }
        }
        var current = new List<WordHistoryTurn>(); int fallback = 0;
        // Several files can hold revisions of one conversation; the highest Revision wins, with
        // the latest UpdatedAt breaking ties.
        foreach (var t in turns.GroupBy(t => (t.Record.Provider, t.Record.Id)).Select(g =>
            g.OrderByDescending(s => s.Record.Revision).ThenByDescending(s => s.Record.UpdatedAt).First()
        )) {
            string exported;
            // The exported Markdown is expected beside the JSON file under the same name with a
            // .md extension.
            try { exported = File.ReadAllText(Path.ChangeExtension(t.MarkdownFile, ".md")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                exported = t.Record.Markdown(); fallback++;
            }
            // The stored text is replaced by regenerated Markdown() when ForHistory(false) yields
            // a different prompt, when the text contains the non-empty trimmed AddedPrompt, or
            // when it contains either of the two section headings checked here.
            if (t.Record.ForHistory(false).Prompt != t.Record.Prompt
                || !string.IsNullOrEmpty(t.Record.AddedPrompt)
                   && exported.Contains(t.Record.AddedPrompt.Trim(), StringComparison.Ordinal)
                || exported.Contains("## ブラウザ追加指示", StringComparison.Ordinal)
                || exported.Contains("## 送信対象文", StringComparison.Ordinal))
                exported = t.Record.Markdown();
            current.Add(new WordHistoryTurn(t.Record, exported));
        }
        // Group deduplicates again by provider and ID, which leaves these already deduplicated
        // turns as they are.
        return (Group(current), skipped, fallback);
    }
    /// <summary>
    /// Turns inside a session are ordered by CreatedAt, then by Id ordinally; sessions come newest
    /// first by their first turn's CreatedAt.
    /// </summary>
    public static List<WordHistorySession> Group(IEnumerable<WordHistoryTurn> source) {
        var all = source.GroupBy(t => (t.Record.Provider, t.Record.Id))
            .Select(g => g.OrderByDescending(t => t.Record.Revision)
                .ThenByDescending(t => t.Record.UpdatedAt).First()).ToList();
        // A remote ID found in the snapshots of a local session is canonical for the whole session when it is unique.
        var bridges = all.Where(t => !string.IsNullOrWhiteSpace(t.Record.LocalSessionId)
                                     && RemoteSessionId(t.Record) is not null)
            .GroupBy(t => (t.Record.Provider, t.Record.LocalSessionId!))
            .ToDictionary(g => g.Key, g => g.Select(t => RemoteSessionId(t.Record)!).Distinct().ToArray());
        // Key precedence: the record's own remote ID, then a remote ID borrowed from its local
        // session if exactly one distinct one was seen there, then "local:" with the local session
        // ID, then "record:" with its Id. Example: turns A, B and C share local session L and only
        // C's URL yields remote X, so all three key to "remote:X"; if turn D of L yields Y as
        // well, A and B stay under "local:L". The prefixes keep the three ID spaces from
        // colliding.
        string Canonical(ConversationRecord r) {
            var session = RemoteSessionId(r);
            if (session is null && !string.IsNullOrWhiteSpace(r.LocalSessionId)
                                && bridges.TryGetValue((r.Provider,
                                    r.LocalSessionId), out var remote) && remote.Length == 1)
                session = remote[0];
            return session is null ? (string.IsNullOrWhiteSpace(r.LocalSessionId)
                ? "record:" + r.Id : "local:" + r.LocalSessionId) : "remote:" + session;
        }
        // Grouping also includes Provider, so equal keys from different providers remain separate
        // sessions.
        return all.GroupBy(t => (t.Record.Provider, Canonical(t.Record))).Select(
            g => new WordHistorySession(g.Key.Item2, g.Key.Provider, g.OrderBy(t => t.Record.CreatedAt)
                .ThenBy(t => t.Record.Id, StringComparer.Ordinal).ToArray())).OrderByDescending(
            s => s.Turns[0].Record.CreatedAt).ToList();
    }
    /// <summary>
    /// An empty session is rejected first because the title block reads the first and last turn;
    /// the file is then produced through the same temporary-file and move steps as WriteArtifact.
    /// </summary>
    public static void Write(string path, WordHistorySession session) {
        if (session.Turns.Count == 0) throw new InvalidOperationException("会話がありません。");
        var full = Path.GetFullPath(path);
        if (!full.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Word形式（.docx）を指定してください。");
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) new WordDocument().Write(zip, session);
                stream.Flush(true);
            }
            File.Move(temp, full, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// An ID parsed from the record URL takes priority; ConversationSessionId is used only when the
    /// URL yields none and it is not blank.
    /// </summary>
    internal static string? RemoteSessionId(ConversationRecord r) => ConversationRecord.SessionIdFromUrl(r.Url)
        ?? (string.IsNullOrWhiteSpace(r.ConversationSessionId) ? null : r.ConversationSessionId);
    private sealed class WordDocument(IReadOnlyDictionary<string, byte[]>? images = null,
            IReadOnlySet<string>? localLinks = null) {
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        readonly IReadOnlyDictionary<string, byte[]> images = images ?? new Dictionary<string, byte[]>();
        readonly IReadOnlySet<string> localLinks = localLinks ?? new HashSet<string>();
        /// <summary>
        /// Keyed by file name under word/media; its count also numbers the images and their
        /// relationship IDs.
        /// </summary>
        readonly Dictionary<string, byte[]> packagedImages = [];
        /// <summary>
        /// Counters behind the link1, link2… relationship IDs and the list numbering IDs, each
        /// unique within one package.
        /// </summary>
        int linkId, numberId;
        readonly XElement body = new(W + "body"), relationships = new(Rel + "Relationships"),
            numbering = new(W + "numbering");
        static XElement E(string name, params object?[] content) => new(W + name, content);
        static XAttribute A(string name, object value) => new(W + name, value);
        static XElement Val(string name, object value) => E(name, A("val", value));
        /// <summary>
        /// Drops characters XML 1.0 cannot hold so saving does not fail on control characters; a
        /// high surrogate directly followed by a low one is copied as a pair, while a lone
        /// surrogate fails IsXmlChar and is dropped.
        /// </summary>
        static string Clean(string value) {
            var b = new StringBuilder();
            for (int i = 0; i < value.Length; i++) {
                if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    b.Append(value[i]).Append(value[++i]);
                else if (XmlConvert.IsXmlChar(value[i])) b.Append(value[i]);
            } return b.ToString();
        }
        /// <summary>
        /// xml:space preserve keeps leading and trailing spaces in the run; code runs use Consolas
        /// with an East Asian font at size 19 half-points, 9.5 pt.
        /// </summary>
        static XElement Run(string text, bool bold = false, bool italic = false, bool code = false) {
            var p = E("rPr"); if (bold) p.Add(E("b")); if (italic) p.Add(E("i"));
            if (code) p.Add(E("rFonts", A("ascii", "Consolas"), A("hAnsi", "Consolas"), A("eastAsia", "Yu Gothic")), Val("sz", 19));
            return E("r", p, E("t", new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(text)));
        }
        /// <summary>
        /// Scans matches left to right and emits plain runs for the text between them.
        /// Alternatives: a code span closed by the same number of backticks, **bold**, __bold__,
        /// *italic* and [text](target); the inner text of a match becomes one run, so formatting
        /// does not nest. A link becomes a hyperlink only if its target is in localLinks or is an
        /// absolute http, https or mailto URI; otherwise the whole match stays literal, e.g.
        /// "[docs](file.txt)" keeps its brackets unless file.txt is a local link.
        /// </summary>
        IEnumerable<XElement> Inline(string text, int depth = 0) {
            if (depth > 8) { yield return Run(text); yield break; }
            // Do not render bare URL text as links; only Markdown links become hyperlinks.
            const string pattern = """(`+)(.+?)\1|\*\*(.+?)\*\*|__(.+?)__|\*([^*\n]+)\*|\[([^\]\n]+)\]\(([^\s)]+)\)""";
            int at = 0;
            foreach (Match m in Regex.Matches(text, pattern)) {
                if (m.Index > at) yield return Run(text[at..m.Index]);
                if (m.Groups[1].Success) yield return Run(m.Groups[2].Value, code: true);
                else if (m.Groups[3].Success || m.Groups[4].Success)
                    yield return Run(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value, bold: true);
                else if (m.Groups[5].Success) yield return Run(m.Groups[5].Value, italic: true);
                else if (localLinks.Contains(m.Groups[7].Value) || Uri.TryCreate(m.Groups[7].Value,
                             UriKind.Absolute, out var target) && target.Scheme is "https" or "http" or "mailto") {
                    // Each link gets its own external relationship, which the hyperlink element
                    // references by this ID.
                    string id = "link" + ++linkId;
                    relationships.Add(new XElement(Rel + "Relationship", new XAttribute("Id", id),
                        new XAttribute("Type", R.NamespaceName + "/hyperlink"), new XAttribute("Target", m.Groups[7].Value),
                        new XAttribute("TargetMode", "External")));
                    // Blue colour and single underline are set directly on the run, since Styles
                    // defines no character style for links.
                    var r = Run(m.Groups[6].Value); r.Element(W + "rPr")!.Add(Val("color", "2E74B5"), Val("u", "single"));
                    yield return E("hyperlink", new XAttribute(R + "id", id), r);
                }
                else yield return Run(m.Value);
                at = m.Index + m.Length;
            }
            if (at < text.Length) yield return Run(text[at..]);
        }
        /// <summary>
        /// Line breaks inside text become w:br runs within one paragraph instead of separate
        /// paragraphs; literal skips inline Markdown parsing, and the code font applies only when
        /// literal is set with the Code style.
        /// </summary>
        XElement Paragraph(string text, string style = "Normal", bool literal = false) {
            var p = E("p", E("pPr", Val("pStyle", style)));
            string[] lines = text.ReplaceLineEndings("\n").Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                if (i > 0) p.Add(E("r", E("br")));
                if (literal) p.Add(Run(lines[i], code: style == "Code"));
                else p.Add(Inline(lines[i]));
            }
            return p;
        }
        /// <summary>
        /// Each list gets its own abstractNum and num pair sharing one ID, so numbering restarts
        /// per list. All nine levels are defined; start applies only at startLevel and other levels
        /// start at 1. Indent grows by 360 twips per level from 540, e.g. level 2 indents 1260 with
        /// a 271-twip hanging number.
        /// </summary>
        int NewList(bool ordered, int start, int startLevel) {
            int id = ++numberId;
            var def = E("abstractNum", A("abstractNumId", id), Val("multiLevelType", "multilevel"));
            for (int level = 0; level < 9; level++) def.Add(E("lvl", A("ilvl", level),
                Val("start", level == startLevel ? start : 1), Val("numFmt", ordered ? "decimal" : "bullet"),
                Val("lvlText", ordered ? "%" + (level + 1) + "." : "•"), Val("lvlJc", "left"),
                E("pPr", E("tabs", E("tab", A("val", "num"), A("pos", 540 + level * 360))),
                    E("ind", A("left", 540 + level * 360), A("hanging", 271)))));
            // All abstractNum definitions are kept ahead of the w:num elements that reference them.
            var firstNum = numbering.Elements(W + "num").FirstOrDefault();
            if (firstNum is null) numbering.Add(def); else firstNum.AddBeforeSelf(def);
            numbering.Add(E("num", A("numId", id), Val("abstractNumId", id)));
            return id;
        }
        /// <summary>
        /// Strips outer pipes, splits on pipes not preceded by a backslash, then unescapes "\|";
        /// for example "| a \| b | c |" yields "a | b" and "c".
        /// </summary>
        static string[] Cells(string line) => Regex.Split(line.Trim().Trim('|'), @"(?<!\\)\|")
            .Select(c => c.Trim().Replace("\\|", "|")).ToArray();
        /// <summary>
        /// The table spans a fixed 9360 twips, the page width in Write less both margins; columns
        /// share it evenly with the remainder spread over the first ones, so 7 columns get 1338 and
        /// then six of 1337. Shorter rows are padded with empty cells, and the first row is a
        /// shaded header that repeats on each page.
        /// </summary>
        XElement Table(List<string[]> rows) {
            int columns = rows.Max(r => r.Length);
            int[] widths = [.. Enumerable.Range(0, columns).Select(i => 9360 / columns + (i < 9360 % columns ? 1 : 0))];
            var cellMar = E("tblCellMar",
                E("top", A("w", 80), A("type", "dxa")), E("start", A("w", 120), A("type", "dxa")),
                E("bottom", A("w", 80), A("type", "dxa")), E("end", A("w", 120), A("type", "dxa")));
            var borders = E("tblBorders", ("top left bottom right insideH insideV").Split(' ').Select(n =>
                E(n, A("val", "single"), A("sz", 4), A("color", "CBD5E1"))));
            var tbl = E("tbl", E("tblPr", E("tblW", A("w", 9360), A("type", "dxa")), E("tblInd", A("w", 120), A("type", "dxa")),
                borders, E("tblLayout", A("type", "fixed")), cellMar), E("tblGrid", widths.Select(width => E("gridCol", A("w", width)))));
            for (int r = 0; r < rows.Count; r++) {
                var row = E("tr");
                if (r == 0) row.Add(E("trPr", E("tblHeader")));
                for (int c = 0; c < columns; c++) {
                    var cellProps = E("tcPr", E("tcW", A("w", widths[c]), A("type", "dxa")));
                    if (r == 0) cellProps.Add(E("shd", A("val", "clear"), A("fill", "E8EEF5")));
                    row.Add(E("tc", cellProps, Paragraph(c < rows[r].Length ? rows[r][c] : "", r == 0 ? "TableHeader" : "TableText")));
                }
                tbl.Add(row);
            } return tbl;
        }
        /// <summary>
        /// Keeps two pieces of state: fence, the opening marker of an open code block, and
        /// nextList, the list in use at each nesting level. Checks run in order: image line, fenced
        /// code, fence opening, blank line, table, heading, list item, then quote or plain
        /// paragraph. Every non-list block clears nextList so the next list numbers afresh, while
        /// blank lines leave it alone, so items separated by blank lines stay in one list.
        /// </summary>
        void Markdown(string text) {
            string[] lines = text.ReplaceLineEndings("\n").Split('\n');
            string? fence = null;
            var nextList = new Dictionary<int, (bool Ordered, int Id)>();
            for (int i = 0; i < lines.Length; i++) {
                string line = lines[i], trimmed = line.TrimStart();
                // Only image references found in images and outside a code fence become pictures;
                // any other image line falls through as text. An invalid PNG throws out of Write.
                if (fence is null && Regex.Match(trimmed, @"^!\[[^\]]*\]\(([^\s)]+)\)\s*$") is { Success: true } imageLine
                    && images.TryGetValue(imageLine.Groups[1].Value, out var png)) {
                    body.Add(Image(png)); nextList.Clear(); continue;
                }
                if (fence is not null) {
                    // A closing line must begin with the opening marker and contain only its
                    // character, so "```" is closed by "```" or "`````" but not by "~~~" or
                    // "```js".
                    if (trimmed.StartsWith(fence) && trimmed.Trim().Trim(fence[0]).Length == 0) fence = null;
                    // Inside a Markdown code fence, preserve source lines; an empty source line
                    // represents a legitimately blank line in generated code.
                    else body.Add(Paragraph(line, "Code", true)); continue;
                }
                // An info string after the marker, as in "```js", is discarded; only the marker is
                // kept for matching the close.
                var openingFence = Regex.Match(trimmed, @"^(`{3,}|~{3,})");
                if (openingFence.Success) { fence = openingFence.Value; nextList.Clear(); continue; }
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line with a pipe starts a table only when every cell of the next line is three
                // or more dashes with optional colons; rows then continue while lines contain a
                // pipe and are not blank. The colons do not change alignment.
                if (i + 1 < lines.Length && line.Contains('|') && Cells(lines[i + 1]).All(c =>
                    Regex.IsMatch(c, "^:?-{3,}:?$"))) {
                    var table = new List<string[]> { Cells(line) }; i++;
                    while (i + 1 < lines.Length && lines[i + 1].Contains('|')
                           && !string.IsNullOrWhiteSpace(lines[i + 1])) table.Add(Cells(lines[++i]));
                    // An empty paragraph follows every table, so the next block, even another
                    // table, is separated from it.
                    body.Add(Table(table)); body.Add(Paragraph("")); nextList.Clear(); continue;
                }
                var h = Regex.Match(trimmed, @"^(#{1,6})\s+(.+)$");
                // "#" maps to Heading2 and "##" or deeper to Heading3; Heading1 is used by Write
                // for the per-turn headings.
                if (h.Success) { body.Add(Paragraph(h.Groups[2].Value, "Heading" + Math.Min(3, h.Groups[1].Length + 1))); nextList.Clear(); continue; }
                var item = Regex.Match(line, @"^(\s*)(?:([-+*])|([0-9]{1,9})[.)])\s+(.+)$");
                if (item.Success) {
                    // Two indent columns make one level, a tab counts as four spaces, capped at 8,
                    // so both "    - x" and "\t- x" are level 2.
                    int level = Math.Min(8, item.Groups[1].Value.Replace("\t", "    ").Length / 2);
                    bool ordered = item.Groups[3].Success;
                    // Deeper lists restart when a markdown list returns to a shallower level.
                    foreach (int k in nextList.Keys.Where(k => k > level).ToArray()) nextList.Remove(k);
                    // A new list starts when this level has none or the marker switches between
                    // bullet and number; an ordered list starts at its first item's number, so "3.
                    // x" counts from 3, and later item numbers are ignored.
                    if (!nextList.TryGetValue(level, out var list) || list.Ordered != ordered) {
                        int start = ordered ? int.Parse(item.Groups[3].Value) : 1;
                        list = (ordered, NewList(ordered, start, level));
                        nextList[level] = list;
                    }
                    var p = Paragraph(item.Groups[4].Value, "ListParagraph");
                    // ilvl and numId bind the paragraph to the level definitions NewList created
                    // for this list.
                    p.Element(W + "pPr")!.Add(E("numPr", Val("ilvl", level), Val("numId", list.Id)));
                    body.Add(p);
                } else {
                    nextList.Clear();
                    // Only "> " with a following space becomes a quote, and just one marker is
                    // removed.
                    body.Add(trimmed.StartsWith("> ", StringComparison.Ordinal)
                        ? Paragraph(trimmed[2..], "Quote") : Paragraph(line));
                }
            }
        }
        /// <summary>
        /// Checks the fixed eight-byte PNG signature, then reads width and height big-endian from
        /// bytes 16–23, the IHDR fields of the PNG format. Each pixel is 9525 EMUs, 96 per inch,
        /// scaled down to fit 6 by 9 inches but never enlarged; for 1000 by 500 pixels the scale is
        /// 5486.4, giving 5486400 by 2743200 EMUs, exactly 6 inches wide.
        /// </summary>
        XElement Image(byte[] bytes) {
            const double MaxImageWidth = 5486400; // 6 inches
            const double MaxImageHeight = 8229600; // 9 inches
            const long MaxImagePixels = 16000000;
            if (bytes.Length < 24 || bytes.Length > 18_000_000
                || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                throw new InvalidDataException("Invalid PNG");
            uint width = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4));
            if (width == 0 || height == 0 || (long)width * height > MaxImagePixels)
                throw new InvalidDataException("PNG dimensions");
            // The file name, relationship ID and docPr id all follow the count after adding, so
            // the third image is image3.png with relationship image3 and docPr id 3.
            string name = "image" + (packagedImages.Count + 1) + ".png";
            packagedImages.Add(name, bytes);
            string rid = "image" + packagedImages.Count;
            relationships.Add(new XElement(Rel + "Relationship", new XAttribute("Id", rid),
                new XAttribute("Type", R.NamespaceName + "/image"), new XAttribute("Target", "media/" + name)));
            XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing",
                a = "http://schemas.openxmlformats.org/drawingml/2006/main",
                pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";
            double scale = Math.Min(9525.0, Math.Min(MaxImageWidth / width, MaxImageHeight / height));
            long cx = Math.Max(1, (long)(width * scale)), cy = Math.Max(1, (long)(height * scale));
            var drawing = new XElement(pic + "pic", new XElement(pic + "nvPicPr", new XElement(pic + "cNvPr",
                new XAttribute("id", 0), new XAttribute("name", name)), new XElement(pic + "cNvPicPr")),
                new XElement(pic + "blipFill", new XElement(a + "blip", new XAttribute(R + "embed", rid)),
                    new XElement(a + "stretch", new XElement(a + "fillRect"))),
                new XElement(pic + "spPr", new XElement(a + "xfrm", new XElement(a + "off",
                        new XAttribute("x", 0), new XAttribute("y", 0)),
                    new XElement(a + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                    new XElement(a + "prstGeom", new XAttribute("prst", "rect"), new XElement(a + "avLst"))));
            var graphic = new XElement(a + "graphic", new XElement(a + "graphicData",
                new XAttribute("uri", pic.NamespaceName), drawing));
            var inline = new XElement(wp + "inline", new XElement(wp + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                new XElement(wp + "docPr", new XAttribute("id", packagedImages.Count), new XAttribute("name", name)), graphic);
            return E("p", E("r", E("drawing", inline)));
        }
        /// <summary>
        /// Sizes are half-points, so Normal's 22 is 11 pt and Title's 40 is 20 pt; spacing is in
        /// twentieths of a point. Title and headings keep with the next paragraph, each Heading
        /// style gets an outline level one below its digit, and every style but the default Normal
        /// is based on Normal.
        /// </summary>
        static XElement Styles() {
            var styles = E("styles", E("docDefaults", E("rPrDefault", E("rPr", E("rFonts",
                A("ascii", "Calibri"), A("hAnsi", "Calibri"), A("eastAsia", "Yu Gothic")), Val("sz", 22), Val("szCs", 22),
                E("lang", A("val", "en-US"), A("eastAsia", "ja-JP")))), E("pPrDefault", E("pPr",
                E("widowControl"), E("spacing", A("before", 0), A("after", 120), A("line", 300), A("lineRule", "auto"))))));
            Style("Normal", 22, 0, 120); Style("Title", 40, 0, 160, "1F4D78", true, true);
            Style("Subtitle", 20, 0, 120, "526174"); Style("Heading1", 32, 360, 200, "2E74B5", true, true);
            Style("Heading2", 26, 280, 140, "2E74B5", true, true); Style("Heading3", 24, 200, 100, "1F4D78", true, true);
            Style("ListParagraph", 22, 0, 80); Style("Code", 19, 0, 0); Style("Quote", 22, 0, 120, "526174");
            Style("TableText", 20, 0, 80); Style("TableHeader", 20, 0, 80, "1F2937", true);
            return styles;
            void Style(string id, int size, int before, int after, string color = "1F2937", bool bold = false, bool keep = false) {
                var p = E("pPr", E("spacing", A("before", before), A("after", after), A("line", 300), A("lineRule", "auto")));
                if (keep) p.AddFirst(E("keepNext"), E("keepLines"));
                if (id.StartsWith("Heading")) p.Add(Val("outlineLvl", int.Parse(id[^1..]) - 1));
                var rpr = E("rPr", Val("color", color), Val("sz", size));
                if (bold) rpr.AddFirst(E("b"));
                var st = E("style", A("type", "paragraph"), A("styleId", id), Val("name", id));
                if (id == "Normal") st.Add(A("default", 1)); else st.Add(Val("basedOn", "Normal"));
                st.Add(p, rpr);
                styles.Add(st);
            }
        }
        /// <summary>
        /// Writes one package part as UTF-8 without a byte-order mark, under a standalone XML
        /// declaration.
        /// </summary>
        static void Part(ZipArchive zip, string path, XElement element) {
            using var stream = zip.CreateEntry(path).Open();
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false });
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), element).Save(writer);
        }
        /// <summary>
        /// With a title it renders only the first turn under the title and an export-time subtitle;
        /// without one it writes a history title, date range, turn count and session key, then a
        /// Heading1 per turn. Content is converted before any part is written because conversion
        /// fills relationships, numbering and packagedImages.
        /// </summary>
        public void Write(ZipArchive zip, WordHistorySession session, string? title = null) {
            if (title is not null) {
                body.Add(Paragraph(title, "Title"),
                    Paragraph(session.Provider + " ／ " + DateTimeOffset.Now.ToString("yyyy/MM/dd HH:mm"), "Subtitle"));
                Markdown(session.Turns[0].Markdown);
            } else {
                body.Add(Paragraph(session.Provider + " 会話履歴", "Title"), Paragraph($"{session.Turns[0].Record.CreatedAt.LocalDateTime:yyyy/MM/dd HH:mm} ～ {session.Turns[^1].Record.CreatedAt.LocalDateTime:yyyy/MM/dd HH:mm}　／　{session.Turns.Count}件", "Subtitle"), Paragraph($"セッション: {session.Key}", "Subtitle"));
                int no = 0;
                foreach (var t in session.Turns) {
                    body.Add(Paragraph($"会話 {++no}　{t.Record.CreatedAt.LocalDateTime:yyyy/MM/dd HH:mm:ss}", "Heading1"));
                    Markdown(t.Markdown);
                }
            }
            // Added after all content so the section properties close the body: Letter size, 12240
            // by 15840 twips, with one-inch margins.
            body.Add(E("sectPr", E("pgSz", A("w", 12240), A("h", 15840)),
                E("pgMar", A("top", 1440), A("right", 1440), A("bottom", 1440), A("left", 1440),
                    A("header", 720), A("footer", 720), A("gutter", 0))));
            var doc = E("document", new XAttribute(XNamespace.Xmlns + "w", W),
                new XAttribute(XNamespace.Xmlns + "r", R), body);
            // The fixed IDs "styles" and "numbering" cannot clash with the linkN and imageN IDs
            // assigned during conversion.
            relationships.Add(new XElement(Rel + "Relationship", new XAttribute("Id", "styles"), new XAttribute("Type", R.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml")),
                new XElement(Rel + "Relationship", new XAttribute("Id", "numbering"), new XAttribute("Type", R.NamespaceName + "/numbering"), new XAttribute("Target", "numbering.xml")));
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            var types = new XElement(ct + "Types", new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")));
            // The png content type is declared only when at least one image was packaged.
            if (packagedImages.Count > 0) types.Add(new XElement(ct + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")));
            foreach (var image in packagedImages) using (var stream = zip.CreateEntry("word/media/" + image.Key).Open()) stream.Write(image.Value);
            foreach (var part in new[] { ("document", "document.main"), ("styles", "styles"), ("numbering", "numbering") })
                types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/word/" + part.Item1 + ".xml"),
                    new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml." + part.Item2 + "+xml")));
            // The numbering part is written and referenced even when no list was created, in which
            // case it is an empty numbering element.
            Part(zip, "[Content_Types].xml", types);
            Part(zip, "_rels/.rels", new XElement(Rel + "Relationships", new XElement(Rel + "Relationship",
                new XAttribute("Id", "document"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "word/document.xml"))));
            Part(zip, "word/document.xml", doc); Part(zip, "word/styles.xml", Styles()); Part(zip, "word/numbering.xml", numbering);
            Part(zip, "word/_rels/document.xml.rels", relationships);
        }
    }
}
