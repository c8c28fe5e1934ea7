/*
 * Holds one exportable conversation: a session key, a provider and its turns, each pairing a
 * record with the Markdown to render. Label, Preview and FileName all read Turns[0], so they need
 * at least one turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Melronex.Browser;
public sealed record WordHistoryTurn(ConversationRecord Record, string Markdown);
public sealed record WordHistorySession(string Key, string Provider, IReadOnlyList<WordHistoryTurn> Turns)
{
    public string Label => $"{Turns[0].Record.CreatedAt.LocalDateTime:yyyy-MM-dd HH:mm}  {Provider}  {Turns.Count}件  {Preview}";
    public string Preview
    {
        get
        {
            var text = HistoryStorage.TransferText(Turns[0].Record).ReplaceLineEndings(" ");
            return text[..Math.Min(65, text.Length)];
        }
    }
    /// <summary>
    /// " Web" is removed from the provider and each invalid file-name character becomes "_" before
    /// the local timestamp is appended.
    /// </summary>
    public string FileName => $"会話-{new string(Provider.Replace(" Web", "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())}-{Turns[0].Record.CreatedAt.LocalDateTime:yyyyMMdd-HHmmss}.docx";
}
