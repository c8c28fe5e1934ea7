using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melronex.Browser;

public static class NetworkHistoryStore
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Writes the exchange as JSON and Markdown once it has finished. With both provider ids the
    /// file is named after them, so the same message seen again lands on the same file; without
    /// them each exchange keeps its own file.
    /// </summary>
    public static NetworkSaveResult Save(string folder, NetworkConversation record)
    {
        if (record.Status is "AwaitingResponse" or "Streaming") return NetworkSaveResult.Waiting;
        var key = string.IsNullOrWhiteSpace(record.ConversationId) || string.IsNullOrWhiteSpace(record.MessageId)
            ? record.Id
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(record.ConversationId + "\n" + record.MessageId)))[..32].ToLowerInvariant();
        var path = Path.Combine(folder, record.Provider + "-" + key + ".json");
        var result = NetworkSaveResult.New;
        if (File.Exists(path))
        {
            var saved = JsonSerializer.Deserialize<NetworkConversation>(File.ReadAllText(path));
            if (saved?.Prompt == record.Prompt && saved.Response == record.Response) return NetworkSaveResult.AlreadySaved;
            result = NetworkSaveResult.Updated;
        }
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(record, Indented));
        File.WriteAllText(Path.ChangeExtension(path, ".md"), record.Markdown());
        return result;
    }
}
