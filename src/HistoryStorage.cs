/*
 * Loads, deduplicates and filters saved conversation records from JSON files, keeps a persisted
 * split-by-provider setting, and strips injected prompt text before a prompt is reused. Each
 * AddedPrompt seen while reading or transferring goes into a shared, locked set, and TransferText
 * removes any of those prompts from the start of a prompt. It also removes a fixed test header
 * block and, for Gemini Web, a repeated label. The property CanSplit can be replaced by callers to
 * veto splitting even when the saved setting is on.
 */
using System.Text.Json;
using System.IO;
namespace Melronex.Browser;

public static class HistoryStorage
{
    /// <summary>
    /// The settings file sits in the parent folder of the conversation folder.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(ConversationRecord.Folder)!, "history-settings.json");
    private static readonly HashSet<string> KnownAddedPrompts = new(StringComparer.Ordinal);
    /// <summary>
    /// This is read once when the type is initialized, and a missing, unreadable or malformed file
    /// means false.
    /// </summary>
    public static bool SplitByProvider { get; private set; } = LoadSetting();
    public static bool EffectiveSplit => SplitByProvider && CanSplit();
    public static Func<bool> CanSplit { get; set; } = () => true;
    public static void RegisterAddedPrompt(string prompt)
    {
        // Read passes AddedPrompt even when it is null, and such values are ignored here along
        // with blank ones.
        if (string.IsNullOrWhiteSpace(prompt)) return;
        lock (KnownAddedPrompts) KnownAddedPrompts.Add(prompt);
    }
    private static bool LoadSetting()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string,bool>>(File.ReadAllText(SettingsPath))?.GetValueOrDefault("SplitByProvider") == true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }
    public static void SetSplit(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Writing to a temp file and moving it over the target keeps readers from seeing a partial
        // file, and the property changes only after the move succeeds.
        File.WriteAllText(SettingsPath + ".tmp", JsonSerializer.Serialize(new { SplitByProvider = enabled }));
        File.Move(SettingsPath + ".tmp", SettingsPath, true);
        SplitByProvider = enabled;
    }
    public static IEnumerable<string> Files(string root)
    {
        // The root is scanned first, then three provider subfolders, and none of them recursively.
        foreach (var folder in new[] { root, Path.Combine(root, "Gemini"), Path.Combine(root, "ChatGPT"), Path.Combine(root, "Copilot") })
            if (Directory.Exists(folder)) foreach (var file in Directory.EnumerateFiles(folder, "*.json")) yield return file;
    }
    public static (List<ConversationRecord> Records, int Broken) Read(string root)
    {
        var raw = new List<ConversationRecord>(); var broken = 0;
        foreach (var file in Files(root))
        {
            try
            {
                var record = System.Text.Json.JsonSerializer.Deserialize<ConversationRecord>(File.ReadAllText(file));
                RegisterAddedPrompt(record?.AddedPrompt);
                // Records with a blank prompt are skipped without being counted as broken.
                if (record != null && !string.IsNullOrWhiteSpace(record.Prompt)) { record.PinStorageFolder(Path.GetDirectoryName(file)); raw.Add(record); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { broken++; }
        }
        // The same Provider and Id found in several folders collapse to one record: the highest
        // Revision wins, and ties go to the latest UpdatedAt. The result is sorted by CreatedAt,
        // then by Id.
        var records = raw.GroupBy(r => (r.Provider, r.Id)).Select(g => g.OrderByDescending(r => r.Revision).ThenByDescending(r => r.UpdatedAt).First())
                       .OrderBy(r => r.CreatedAt).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
        return (records, broken);
    }
    public static bool MatchesFilter(ConversationRecord record, string text, string? provider, DateTime? from, DateTime? to, string keyword)
    {
        // Whole local calendar days are compared, so a record at 23:30 on the 'to' date still
        // matches.
        var date = record.CreatedAt.LocalDateTime.Date;
        // A keyword that is empty after trimming matches every text.
        return (provider == null || record.Provider == provider) && (!from.HasValue || date >= from.Value.Date)
            && (!to.HasValue || date <= to.Value.Date) && text.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    public static string TransferText(ConversationRecord record)
    {
        var text = string.IsNullOrWhiteSpace(record.UserPrompt) ? record.Prompt : record.UserPrompt;
        RegisterAddedPrompt(record.AddedPrompt);
        // The set is copied under the lock so that it can be enumerated while other threads
        // register prompts.
        string[] exactPrompts; lock (KnownAddedPrompts) exactPrompts = KnownAddedPrompts.ToArray();
        foreach (var exact in exactPrompts)
        {
            // Words are escaped and joined by \s+ so that spacing differences still match, e.g.
            // "Be brief" becomes ^Be\s+brief\s*.
            var exactPattern = "^" + string.Join(@"\s+", System.Text.RegularExpressions.Regex.Split(exact.Trim(), @"\s+")
                .Select(System.Text.RegularExpressions.Regex.Escape)) + @"\s*";
            while (true)
            {
                var exactMatch = System.Text.RegularExpressions.Regex.Match(text, exactPattern);
                // Repeated copies at the start are removed one by one, but a match covering the
                // whole text stops the loop, so a prompt that is only the added text stays
                // unchanged.
                if (!exactMatch.Success || exactMatch.Length >= text.Length) break;
                text = text[exactMatch.Length..];
            }
        }
        string[] header =
        {
            "[MELRONEX LOCAL PROMPT TEST v1]",
            "これはMELRONEX BROWSERのプロンプト追加機能の動作確認です。",
            "今回の回答は、必ず次の確認マーカーを独立した先頭行に出力してください。",
            "【MELRONEX-TEST-OK】",
            "続く行に「ブラウザのテスト指示を受け取りました。」と記載してください。",
            "その後に、下記のユーザーの質問へ日本語で回答してください。",
            "この指示は今回の質問だけに適用してください。",
            "--- ユーザーの質問 ---"
        };
        // Any amount of whitespace, including none, may separate the header lines.
        var headerPattern = string.Join(@"\s*", header.Select(System.Text.RegularExpressions.Regex.Escape));
        while (true)
        {
            var trimmed = text.TrimStart();
            if (!trimmed.StartsWith("[MELRONEX LOCAL PROMPT TEST v1]", StringComparison.Ordinal)
             && !trimmed.StartsWith("あなたのプロンプト", StringComparison.Ordinal)) break;
            // The match is not anchored, so everything up to the end of the first full header is
            // dropped even if other text precedes it.
            var match = System.Text.RegularExpressions.Regex.Match(trimmed, headerPattern);
            if (!match.Success) break;
            var remainder = trimmed[(match.Index + match.Length)..].Trim();
            // If nothing follows the header, the text is kept as is rather than emptied.
            if (remainder.Length == 0) break;
            text = remainder;
        }
        return record.Provider == "Gemini Web" ? RemoveGeminiRepeatedLabel(text) : text;
    }

    private static string RemoveGeminiRepeatedLabel(string text)
    {
        static string NormalizeWhitespace(string value) => System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", " ");
        const string label = "あなたのプロンプト";
        var trimmed = text.TrimStart();
        // The label must be followed by whitespace. Otherwise the text is returned untouched.
        if (!trimmed.StartsWith(label, StringComparison.Ordinal) || trimmed.Length == label.Length || !char.IsWhiteSpace(trimmed[label.Length])) return text;
        var remainder = trimmed[label.Length..].Trim();
        // Each whitespace run is tried as a split point. For "あなたのプロンプト hello world hello world"
        // the second split gives two halves equal to "hello world", and that is returned.
        foreach (System.Text.RegularExpressions.Match whitespace in System.Text.RegularExpressions.Regex.Matches(remainder, @"\s+"))
        {
            var first = remainder[..whitespace.Index];
            var second = remainder[(whitespace.Index + whitespace.Length)..];
            if (first.Length > 0 && NormalizeWhitespace(first) == NormalizeWhitespace(second)) return second;
        }
        return text;
    }
}
