namespace Melronex.Browser;

public partial class MainWindow
{
    private sealed partial record DomImageSnapshot
    {
        /// <summary>
        /// The Muse response with the media placeholders that this snapshot found for the message
        /// keyed historyMedia; "" when the snapshot holds no such message, so the caller drops it.
        /// </summary>
        public string AssignResponse(string historyMedia, string response) =>
            Turns?.FirstOrDefault(t => t.Key == historyMedia) is { } turn ? turn.ResponseMarkdown ?? response : "";
    }
}
