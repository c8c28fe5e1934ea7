/*
 * Hooks a WebView's DevTools network events into a capture helper and turns the conversation
 * visible on the page into saved records. EnableNetworkCaptureAsync builds a NetworkCapture
 * holder, wires its handlers and a 30-second diagnostic timer, then switches on the Network
 * domain. ReadConversationAsync resolves a provider for the current URL and runs its page script
 * through RunCaptureScriptAsync, which injects the submissions already prepared for that view. It
 * then maps each captured turn to a record by key, saves it and counts how many passes its answer
 * stayed unchanged. Both await points are followed by a check that drops the result if the window
 * closed, the view was swapped or the URL changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser;

public partial class MainWindow
{
    private sealed partial class NetworkCapture
    {
        /// <summary>
        /// Every field is filled by EnableNetworkCaptureAsync before its first await, so handlers
        /// that run later find the collections created.
        /// </summary>
        public MainWindow window = null!;
        public CoreWebView2 core = null!;
        public Dictionary<string, NetworkConversation> pending = null!;
        public Dictionary<string, string> sockets = null!;
        public Dictionary<string, MemoryStream> streamTails = null!;
        public Dictionary<string, Task<byte[]>> streamStarts = null!;
        public HashSet<string> routes = null!;
        public Dictionary<string, Task> requestBodies = null!;
        public HashSet<string> diagnosticRoutes = null!;
        public HashSet<string> audioExclusions = null!;
        public DispatcherTimer diagnosticTimer = null!;
        public HashSet<string> reportedPending = null!;
    }

    private async Task EnableNetworkCaptureAsync(CoreWebView2 core)
    {
        var capture = new NetworkCapture { window = this, core = core };
        capture.core.PermissionRequested += capture.OnPermissionRequested;
        capture.pending = new Dictionary<string, NetworkConversation>();
        capture.sockets = new Dictionary<string, string>();
        capture.streamTails = new Dictionary<string, MemoryStream>();
        capture.streamStarts = new Dictionary<string, Task<byte[]>>();
        capture.routes = new HashSet<string>();
        capture.requestBodies = new Dictionary<string, Task>();
        capture.diagnosticRoutes = new HashSet<string>();
        capture.audioExclusions = new HashSet<string>();
        // Ticks every 30 seconds into OnDiagnosticTick until the window closes.
        capture.diagnosticTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        capture.reportedPending = new HashSet<string>();
        capture.diagnosticTimer.Tick += capture.OnDiagnosticTick;
        capture.diagnosticTimer.Start();
        // Closing, because WindowClosed (Closed, wired first in XAML) disposes the views, and Log then reads core.Source.
        Closing += capture.OnWindowClosed;
        capture.core.SourceChanged += capture.OnSourceChanged;
        capture.Subscribe("requestWillBeSent", capture.OnRequestWillBeSent);
        capture.Subscribe("responseReceived", capture.OnResponseReceived);
        capture.Subscribe("dataReceived", capture.OnDataReceived);
        capture.core.GetDevToolsProtocolEventReceiver("Network.loadingFinished").DevToolsProtocolEventReceived += capture.OnLoadingFinished;
        capture.core.GetDevToolsProtocolEventReceiver("Network.loadingFailed").DevToolsProtocolEventReceived += capture.OnLoadingFailed;
        capture.Subscribe("webSocketCreated", capture.OnWebSocketCreated);
        capture.Subscribe("webSocketFrameSent", capture.OnWebSocketFrameSent);
        capture.Subscribe("webSocketFrameReceived", capture.OnWebSocketFrameReceived);
        capture.Subscribe("webSocketClosed", capture.OnWebSocketClosed);
        try
        {
            // Buffer limits are 32 MiB in total, 16 MiB per resource and 1 MiB of POST data. They
            // bound how much body data DevTools keeps for later reads.
            await capture.core.CallDevToolsProtocolMethodAsync("Network.enable", "{\"maxTotalBufferSize\":33554432,\"maxResourceBufferSize\":16777216,\"maxPostDataSize\":1048576}");
        }
        catch (Exception exception)
        {
            // On failure the handlers stay attached, but no NetworkCaptureEnabled entry is logged.
            capture.Log("NetworkCaptureFailed", "", new { Step = "enable" }, "Warning", exception);
            return;
        }
        capture.Log("NetworkCaptureEnabled", "", new { Version = "v2" }, "Information", null);
    }

    /// <summary>
    /// Runs the provider's capture script on the core, for the capture loop and AiSnapshot alike;
    /// Known is how many submissions the page was told about.
    /// </summary>
    private async Task<(string Json, int Known)> RunCaptureScriptAsync(CoreWebView2 core, CaptureProvider provider)
    {
        // Only submissions prepared on this same core are sent. Each one is reduced to the five
        // fields the page script receives as window.__melronexKnownSubmissions.
        var known = submissionRecords
            .Where(pair => pair.Key.Core == core)
            .Select(pair => new { pair.Value.SubmissionId, pair.Value.UserPrompt, pair.Value.AddedPrompt, pair.Value.SubmittedPrompt, pair.Value.PromptTemplateVersion })
            .ToArray();
        // Scripts are cached by provider script name, so each one is read from disk once and then
        // reused.
        if (!SnapshotScripts.TryGetValue(provider.Script, out var script))
            SnapshotScripts[provider.Script] = script = ReadCaptureScript(provider.Script);
        var json = await core.ExecuteScriptAsync("(() => { try { window.__melronexKnownSubmissions = " + JsonSerializer.Serialize(known) + ";\n" + script + "; } catch (error) { return { error: '画面取得処理でエラーが発生しました。', diagnostics: { errorName: error.name, stack: String(error.stack || '').split('\\n').slice(1, 5) } }; } })()")
            .WaitAsync(TimeSpan.FromSeconds(15));
        return (json, known.Length);
    }

    private async Task ReadConversationAsync(bool captureImages = true)
    {
        // Muse pages skip DOM capture entirely. They only show saved counts for this view, which
        // are zero when the view has none recorded.
        if (MuseHistory.IsMuse(Web.CoreWebView2?.Source))
        {
            displayedKeys = Array.Empty<string>();
            ReviewCapture.IsEnabled = false;
            var museView = Web.CoreWebView2;
            var museCounts = museView is null || !museSavedCounts.TryGetValue(museView, out var savedCounts) ? default : savedCounts;
            CaptureStatus.Text = museCounts.User + museCounts.Assistant == 0
                ? "Muse：会話の取得待機中（保存した会話は「Muse履歴」で確認）"
                : $"Muse：質問 {museCounts.User}件／回答 {museCounts.Assistant}件をPCに保存／{MuseHistory.SyncStatus}（Muse履歴で確認）";
            return;
        }
        // retryDomImages is cleared only by a pass that hands images to the save below, so a pass
        // that ends early or finds no stable turn does not use up a pending retry.
        var retryImages = captureImages && retryDomImages;
        var captureView = Web;
        // A null provider means the URL belongs to no supported chat site, so nothing is read.
        var provider = CaptureProvider.ForUrl(captureView.CoreWebView2?.Source);
        if (provider is null)
        {
            displayedKeys = Array.Empty<string>();
            ReviewCapture.IsEnabled = false;
            CaptureStatus.Text = "Gemini／ChatGPT／Copilotの会話画面で、通常どおり入力・送信してください。";
            return;
        }
        // The URL is taken before the await so the check after it can detect navigation during the
        // script run.
        var source = Web.CoreWebView2.Source;
        // Observe runs before LocalSessionId is read so the session id reflects the current URL.
        localIdentities[captureView.CoreWebView2].Observe(source);
        var localSession = localIdentities[captureView.CoreWebView2].LocalSessionId;
        captureStage = "execute-dom-script";
        var (json, known) = await RunCaptureScriptAsync(captureView.CoreWebView2, provider);
        // A result that arrives after closing, a view swap or a URL change would belong to another
        // page, so it is discarded.
        if (closed || captureView != Web || source != Web.CoreWebView2.Source)
            return;
        captureStage = "deserialize-dom-result";
        var snapshot = JsonSerializer.Deserialize<GeminiSnapshot>(json, CaptureJson)
            ?? throw new InvalidOperationException("画面を取得できませんでした。");
        // This state fingerprint is logged only when it differs from the previous pass, which
        // keeps repeated identical passes out of the support log.
        var diagnostic = provider.Slug + localSession + snapshot.Error + (snapshot.Turns?.Length ?? 0).ToString() + snapshot.Busy.ToString() + snapshot.EditorReady.ToString();
        if (lastCaptureDiagnostic != diagnostic)
        {
            lastCaptureDiagnostic = diagnostic;
            SupportLog.Current.Write("DomCaptureState", "Information", windowId, source, new
            {
                provider.Slug,
                provider.Version,
                LocalSessionId = localSession,
                TabId = localIdentities[captureView.CoreWebView2].TabId,
                KnownSubmissions = known,
                State = snapshot.Error != null ? "elements-unavailable" : (snapshot.Turns?.Length ?? 0) == 0 ? "waiting-for-conversation" : "detected",
                snapshot.Busy,
                snapshot.EditorReady,
                Turns = snapshot.Turns?.Length ?? 0,
                Responses = snapshot.Turns?.Count(turn => !string.IsNullOrWhiteSpace(turn.Response)) ?? 0,
                snapshot.Diagnostics
            }, null);
        }
        // Both error branches share the same 15-second throttle field. They differ only in the log
        // event name and payload.
        if (snapshot.Error != null)
        {
            if (provider.Slug == "copilot")
            {
                if (Environment.TickCount64 - lastCopilotDiagnostic > 15000)
                {
                    lastCopilotDiagnostic = Environment.TickCount64;
                    SupportLog.Current.Write("CopilotCaptureUnavailable", "Warning", windowId, null, new { provider.Version, snapshot.Diagnostics }, null);
                }
                displayedKeys = Array.Empty<string>();
                ReviewCapture.IsEnabled = false;
                CaptureStatus.Text = snapshot.Error + "（自動再確認中）";
                return;
            }
            if (Environment.TickCount64 - lastCopilotDiagnostic > 15000)
            {
                lastCopilotDiagnostic = Environment.TickCount64;
                SupportLog.Current.Write("ConversationCaptureUnavailable", "Warning", windowId, null, new { provider.Slug, provider.Version, snapshot.Diagnostics }, null);
            }
            displayedKeys = Array.Empty<string>();
            ReviewCapture.IsEnabled = false;
            CaptureStatus.Text = snapshot.Error + "（自動再確認中）";
            return;
        }
        captureStage = "identify-and-save-dom-turns";
        if (provider.Slug == "gemini-workspace")
            localIdentities[captureView.CoreWebView2].ObserveWorkspaceSession(snapshot.SessionKey, snapshot.Url);
        var keys = new List<string>();
        var imageRecords = new Dictionary<string, ConversationRecord>();
        // This stops two turns with the same prompt in one ChatGPT session from reusing the same
        // saved record.
        var usedChatGptRecords = new HashSet<string>();
        var index = 0;
        localIdentities[captureView.CoreWebView2].Observe(snapshot.Url);
        foreach (var capturedTurn in snapshot.Turns ?? Array.Empty<CapturedTurn>())
        {
            var position = index++;
            var turn = capturedTurn;
            // A turn without a submission borrows one only if exactly one prepared submission on
            // this core has the same submitted prompt. If none or several match, it stays
            // unmatched, and a borrowed one is marked PreparedUnconfirmed.
            if (turn.Submission is null)
            {
                var candidates = submissionRecords
                    .Where(pair => pair.Key.Core == captureView.CoreWebView2 && pair.Value.SubmittedPrompt == turn.Prompt)
                    .Select(pair => pair.Value)
                    .ToArray();
                if (candidates.Length == 1)
                {
                    var candidate = candidates[0];
                    turn = turn with
                    {
                        Submission = new PromptSubmission(candidate.SubmissionId, candidate.UserPrompt, candidate.AddedPrompt, candidate.SubmittedPrompt, candidate.PromptTemplateVersion, "PreparedUnconfirmed", candidate.CreatedAt.ToString("O"))
                    };
                }
            }
            // Throwing aborts the rest of the pass. Turns processed earlier in the loop are
            // already saved.
            if (string.IsNullOrEmpty(turn.Key) || string.IsNullOrWhiteSpace(turn.Prompt))
                throw new InvalidOperationException("質問を識別できません。取得を中断します。");
            // Keys with a submission combine the tab and submission id. Other keys combine the
            // slug, the turn key and the prompt, and Copilot also adds the local session because
            // its turn keys alone do not separate sessions.
            var key = turn.Submission != null
                ? localIdentities[captureView.CoreWebView2].TabId + "\nsubmission:" + turn.Submission.SubmissionId
                : provider.Slug + "\n" + (provider.Slug == "copilot" ? localIdentities[captureView.CoreWebView2].LocalSessionId + "\n" : "") + turn.Key + "\n" + turn.Prompt;
            var remoteSession = ConversationRecord.SessionIdFromUrl(snapshot.Url);
            // ChatGPT keys use the session and the turn's position, so a repeated prompt in one
            // chat stays distinct. For example, session abc, third turn, prompt Hi gives
            // "chatgpt\nabc\n2\nHi".
            if (provider.Slug == "chatgpt" && remoteSession != null && turn.Submission == null)
                key = "chatgpt\n" + remoteSession + "\n" + position.ToString() + "\n" + turn.Prompt;
            keys.Add(key);
            if (!captured.TryGetValue(key, out var record))
            {
                var view = captureView.CoreWebView2;
                // A prepared record is adopted only if no other key already holds it. Its prompt
                // is replaced by the text shown on the page.
                if (turn.Submission != null && view != null && submissionRecords.TryGetValue((view, turn.Submission.SubmissionId), out var prepared) && !captured.Values.Contains(prepared))
                {
                    record = prepared;
                    record.Prompt = turn.Prompt;
                }
                else
                {
                    ConversationRecord? savedRecord = null;
                    // Saved ChatGPT Web records are loaded from history once and cached. One is
                    // reused when its URL session and prompt match, the turn already has an answer
                    // and no earlier turn in this pass claimed it.
                    if (provider.Slug == "chatgpt" && remoteSession != null && turn.Response.Length > 0)
                    {
                        savedChatGptRecords ??= HistoryStorage.Read(ConversationRecord.Folder).Records.Where(r => r.Provider == "ChatGPT Web").ToList();
                        savedRecord = savedChatGptRecords.FirstOrDefault(r => ConversationRecord.SessionIdFromUrl(r.Url) == remoteSession && r.Prompt == turn.Prompt && !usedChatGptRecords.Contains(r.Id));
                    }
                    record = savedRecord ?? new ConversationRecord
                    {
                        Prompt = turn.Prompt,
                        UserPrompt = turn.UserPrompt,
                        Provider = provider.Name,
                        CaptureVersion = provider.Version,
                        Url = snapshot.Url,
                        Status = "Observed"
                    };
                }
                ServerSync.Current.AssignOwner(record);
                localIdentities[captureView.CoreWebView2].Observe(snapshot.Url);
                record.TabId ??= localIdentities[captureView.CoreWebView2].TabId;
                // gemini-workspace always takes the current local session, while other providers
                // keep any session the record already has.
                if (provider.Slug == "gemini-workspace")
                    record.LocalSessionId = localIdentities[captureView.CoreWebView2].LocalSessionId;
                else
                    record.LocalSessionId ??= localIdentities[captureView.CoreWebView2].LocalSessionId;
                if (turn.Submission != null)
                    record.ApplySubmission(turn.Submission, true);
                record.Save(null);
                captured.Add(key, record);
                // A new key starts its stability count at zero.
                stableCounts[key] = 0;
            }
            // The id is claimed even when the record was already in captured, so a later turn in
            // this pass cannot reuse it from history.
            if (provider.Slug == "chatgpt")
                usedChatGptRecords.Add(record.Id);
            var links = turn.ResponseLinks ?? Array.Empty<ResponseLink>();
            // Response text, markdown and links are compared, so a change in any of them counts as
            // a new answer.
            var changed = record.Response != turn.Response || record.ResponseMarkdown != turn.ResponseMarkdown || !record.ResponseLinks.AsSpan().SequenceEqual(links);
            if (turn.Submission != null)
                record.ApplySubmission(turn.Submission, true);
            // The count rises only on passes with an unchanged, non-empty answer while the page is
            // not busy. Anything else resets it to zero. Three such passes in a row give 1, 2, 3,
            // and the stored value is capped at 3.
            var stable = !changed && turn.Response.Length > 0 && !snapshot.Busy ? stableCounts[key] + 1 : 0;
            stableCounts[key] = Math.Min(stable, 3);
            var status = stable >= 3 ? "AwaitingReview" : "Capturing";
            if (changed || record.Status != status || record.Url != snapshot.Url)
            {
                // When an answer already marked AwaitingReview changes, the earlier text is kept
                // in PreviousResponses.
                if (changed && record.Status == "AwaitingReview" && record.Response.Length > 0)
                    record.PreviousResponses.Add(record.Response);
                record.Response = turn.Response;
                record.ResponseMarkdown = turn.ResponseMarkdown;
                record.ResponseLinks = links;
                record.Status = status;
                record.Url = snapshot.Url;
                record.Note = provider.Name + "画面から取得。送信前の入力・回答完了・会話全体の完全性は未確認。";
            }
            // The record is saved on every pass, even when nothing changed.
            record.Save(null);
            // Images are queued only for stable turns whose image fingerprint changed, or for all
            // stable turns while a retry is pending. They are keyed by the page's turn key.
            if (captureImages && stable >= 3 && (retryImages || record.LocalImageSourceFingerprint != record.ImageSourceFingerprint()))
                imageRecords[turn.Key] = record;
        }
        if (imageRecords.Count > 0)
        {
            // The retry flag is cleared only when images are actually handed to the save.
            if (retryImages)
                retryDomImages = false;
            await SaveAutomaticDomImagesAsync(captureView.CoreWebView2, provider, imageRecords);
        }
        // The image save awaits too, so the close, view and URL checks run again before the UI is
        // updated.
        if (closed || captureView != Web || source != Web.CoreWebView2?.Source)
            return;
        displayedKeys = keys.ToArray();
        if (provider.Slug == "copilot" && keys.Count > 0)
        {
            // The summary of session, turn count and answered count changes only when Copilot
            // capture makes progress, so the log records progress only.
            var summary = localIdentities[captureView.CoreWebView2].LocalSessionId + ":" + keys.Count.ToString() + ":" + keys.Count(item => captured[item].Response.Length > 0).ToString();
            if (summary != lastCopilotSavedSummary)
            {
                lastCopilotSavedSummary = summary;
                SupportLog.Current.Write("CopilotCaptureSaved", "Information", windowId, null, new { provider.Version, Turns = keys.Count, snapshot.Diagnostics }, null);
            }
        }
        // Review needs paid features and at least one captured turn.
        ReviewCapture.IsEnabled = LicenseRuntime.Current.PaidFeatures && keys.Count > 0;
        var answered = keys.Count(item => captured[item].Response.Length > 0);
        // With no turns, the status asks the user to type in the site's own input box. Otherwise
        // it shows question and answer counts and notes when some answers are still missing.
        CaptureStatus.Text = keys.Count == 0
            ? "記録待機中 — サービス本来の入力欄で入力・送信してください。"
            : $"質問 {keys.Count}件／回答 {answered}件をPCに保存しました（回答完了は未確認）。" + (answered < keys.Count ? " 回答待ち、または回答本文を未検出です。" : "");
    }
}
