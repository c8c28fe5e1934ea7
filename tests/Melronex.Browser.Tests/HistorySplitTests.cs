namespace Melronex.Browser.Tests;

// SetSplit and CanSplit are process-wide, so these tests run apart from every other test that
// saves a record.
[CollectionDefinition(nameof(HistorySplitTests), DisableParallelization = true)]
public sealed class HistorySplitCollection;

[Collection(nameof(HistorySplitTests))]
public sealed class HistorySplitTests
{
    static string FolderOf(ConversationRecord record) => Path.GetDirectoryName(record.MarkdownPath)!;

    [Fact]
    public void SplitSavesNewRecordsPerProviderAndKeepsEarlierFolders()
    {
        // CanSplit is a static hook, so the saved value is put back in finally for the tests that
        // follow.
        var canSplit = HistoryStorage.CanSplit;
        try
        {
            HistoryStorage.CanSplit = () => true;
            HistoryStorage.SetSplit(true);
            Assert.True(HistoryStorage.EffectiveSplit);
            // The setting is written to history-settings.json beside the history folder, not
            // inside it.
            Assert.Contains("\"SplitByProvider\":true", File.ReadAllText(Path.Combine(Path.GetDirectoryName(ConversationRecord.Folder)!, "history-settings.json")));
            var chatGpt = new ConversationRecord { Provider = "ChatGPT Web", Prompt = "分割の質問", Url = "https://chatgpt.com/" };
            chatGpt.Save();
            Assert.Equal(Path.Combine(ConversationRecord.Folder, "ChatGPT"), FolderOf(chatGpt));
            // Read still finds records kept in a provider subfolder.
            Assert.Contains(HistoryStorage.Read(ConversationRecord.Folder).Records, r => r.Id == chatGpt.Id);

            // Turning the split off sends new records to the root, while a saved record stays in
            // the folder it was first written to.
            HistoryStorage.SetSplit(false);
            chatGpt.Response = "回答";
            chatGpt.Save();
            Assert.Equal(Path.Combine(ConversationRecord.Folder, "ChatGPT"), FolderOf(chatGpt));
            var gemini = new ConversationRecord { Provider = "Gemini Web", Prompt = "統合の質問", Url = "https://gemini.google.com/app" };
            gemini.Save();
            Assert.Equal(ConversationRecord.Folder, FolderOf(gemini));
        }
        finally { HistoryStorage.SetSplit(false); HistoryStorage.CanSplit = canSplit; }
    }

    [Fact]
    public void SplitIsOffWhileCanSplitSaysNo()
    {
        var canSplit = HistoryStorage.CanSplit;
        try
        {
            HistoryStorage.SetSplit(true);
            HistoryStorage.CanSplit = () => false;
            // SplitByProvider keeps the stored choice, while EffectiveSplit also needs CanSplit to
            // allow it.
            Assert.True(HistoryStorage.SplitByProvider);
            Assert.False(HistoryStorage.EffectiveSplit);
            var copilot = new ConversationRecord { Provider = "Copilot Web", Prompt = "無償の質問", Url = "https://copilot.com/chat" };
            copilot.Save();
            // Because the split is not in effect, the record goes to the root folder.
            Assert.Equal(ConversationRecord.Folder, FolderOf(copilot));
        }
        finally { HistoryStorage.SetSplit(false); HistoryStorage.CanSplit = canSplit; }
    }
}
