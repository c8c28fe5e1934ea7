/*
 * Turns WebView2 DevTools Network events into saved conversation records for the chat provider of
 * the current page. Accepted POST requests become NetworkConversation records held in pending
 * under their CDP request id. The response is then read from a CDP stream started in
 * OnResponseReceived, or from Network.getResponseBody, and passed to ReadResponse, Finish and
 * Save. Copilot WebSocket traffic is tracked separately through sockets, with records saved as
 * frames arrive. The handlers share the request-id dictionaries, so a request body recovery or
 * stream start begun in one event is awaited and removed by the event that ends the request.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace Melronex.Browser;

public partial class MainWindow : Window
{
    private sealed partial class NetworkCapture
    {
        /// <summary>
        /// Every capture event goes through SupportLog with this window's id and the page URL
        /// passed through SupportLog.SafeUrl. The caller's id and detail are wrapped beside that
        /// URL.
        /// </summary>
        internal void Log(string name, string id, object? detail = null, string level = "Information", Exception? exception = null)
            => SupportLog.Current.Write(name, level,
                window.windowId, null, new { id, providerUrl = SupportLog.SafeUrl(core.Source), detail }, exception);

        /// <summary>
        /// Logs each distinct routing decision once. Static resource types, pages with no capture
        /// provider and non-absolute URLs are skipped.
        /// </summary>
        internal void LogEndpoint(string id, string raw, string method, string transport, string reason)
        {
            if (transport is "Script" or "Stylesheet" or "Image" or "Font" or "Media") return;
            var provider = CaptureProvider.ForUrl(core.Source)?.Slug;
            if (provider is null || !Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return;
            var endpoint = uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
            var audio = ChatGptVoicePolicy.Classify(raw, method);
            // Only the local reason is replaced. The route decision below then records the policy
            // exclusion instead of the caller's reason, while the request itself is still handled
            // by the caller.
            if (audio is not null)
            {
                reason = "audio-excluded-by-policy";
                // The key is page source plus route, so the exclusion event and status text appear
                // once per route on each page.
                if (audioExclusions.Add(core.Source + audio))
                {
                    Log("AudioConversationExcluded", id,
                        new { provider, endpoint, route = audio, action = reason, networkTransport = true,
                            routeSource = "dom", domObserved = false, limitation = "route-observed; not-proof-of-audio-turn-or-transcript-completeness" });
                    window.NetworkCaptureStatus.Text = "？？？ChatGPT????ｉ?????Γ?????????????????????????音声記録を取得";
                }
            }
            // The reset runs before the Add below, so the set never holds more than 200 keys.
            // After a reset, routes already seen are logged again instead of being muted for the
            // rest of the session.
            if (diagnosticRoutes.Count >= 200) { Log("NetworkRouteBudgetReset", id, new { provider, action = "retain-diagnostics-for-later-requests" }); diagnosticRoutes.Clear(); }
            // The key parts are joined without separators, and HashSet.Add returns false on a
            // repeat, which suppresses duplicate logs.
            if (diagnosticRoutes.Add(provider + endpoint + method + transport + reason))
                Log("NetworkRouteDecision", id, new { provider, endpoint, method, transport, reason });
        }

        /// <summary>
        /// Warns about records still pending after 60 seconds. reportedPending makes each request
        /// id warn at most once, however many ticks pass.
        /// </summary>
        internal void OnDiagnosticTick(object? sender, EventArgs e)
        {
            foreach (var item in pending)
                if (DateTimeOffset.Now - item.Value.CreatedAt > TimeSpan.FromSeconds(60) &&
                    reportedPending.Add(item.Key))
                    Log("NetworkConversationPending", item.Key, new
                    {
                        item.Value.Provider,
                        item.Value.Id,
                        item.Value.Status,
                        promptLength = item.Value.Prompt.Length,
                        responseLength = item.Value.Response.Length
                    }, "Warning");
        }

        /// <summary>
        /// Stops the timer and logs each record still pending as abandoned. These records are
        /// logged but not saved.
        /// </summary>
        internal void OnWindowClosed(object? sender, EventArgs e)
        {
            diagnosticTimer.Stop();
            foreach (var item in pending)
                Log("NetworkCaptureAbandoned", item.Key, new
                {
                    item.Value.Provider,
                    item.Value.Id,
                    action = "window-closed"
                }, "Warning");
        }

        /// <summary>
        /// Any navigation resets the capture status line to the waiting text.
        /// </summary>
        internal void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            window.NetworkCaptureStatus.Text = "通信履歴：待機中（新たな保存・更新があれば表示します）。";
        }

        internal void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only noted beside the network routes (a microphone request precedes audio that is left
            // out); the state is left untouched because InputGuard decides it.
            Log("NetworkPermissionRequested", "", new { kind = e.PermissionKind.ToString(), e.IsUserInitiated });
        }

        /// <summary>
        /// Any slug other than "chatgpt" or "copilot" maps to "Gemini Web". Only Provider and
        /// Prompt go into the transfer record.
        /// </summary>
        internal void Save(NetworkConversation record)
        {
            var provider = record.Provider switch
            {
                "chatgpt" => "ChatGPT Web",
                "copilot" => "Copilot Web",
                _ => "Gemini Web",
            };
            var transfer = new ConversationRecord
            {
                Provider = provider,
                Prompt = record.Prompt,
            };
            // The prompt is replaced by the TransferText result before saving. The lengths and
            // fingerprints logged below therefore describe the transformed prompt.
            record.Prompt = HistoryStorage.TransferText(transfer);
            NetworkSaveResult result;
            try { result = NetworkHistoryStore.Save(Path.Combine(ConversationRecord.Folder, "Network"), record); }
            catch (Exception ex) { Log("NetworkConversationSaveFailed", record.Id, new { record.Provider, action = "file-write" }, "Error", ex); throw; }
            Log("NetworkConversationSaveResult", record.Id, new
            {
                record.Provider,
                providerConversationId = record.ConversationId,
                record.MessageId,
                status = record.Status,
                saveResult = result.ToString(),
                promptLength = record.Prompt.Length,
                responseLength = record.Response.Length,
                promptFingerprint = SupportLog.Fingerprint(record.Prompt),
                responseFingerprint = SupportLog.Fingerprint(record.Response)
            });
            // The "incomplete" suffix is added when the result is neither Waiting nor AlreadySaved
            // and the status is not "Captured". The ID suffix is added when either conversation id
            // or message id is blank and the result is not Waiting.
            window.NetworkCaptureStatus.Text = "通信履歴（" + record.Provider + "）：" + result switch
            {
                NetworkSaveResult.New => "新規保存しました。",
                NetworkSaveResult.Updated => "既存の履歴を更新しました。",
                NetworkSaveResult.AlreadySaved => "保存済みです（重複保存なし）。",
                _ => "受信待機・受信中です。",
            } + (result != NetworkSaveResult.Waiting && record.Status != "Captured" && result != NetworkSaveResult.AlreadySaved ? " 取得未完了です。" : "")
              + (result != NetworkSaveResult.Waiting && (string.IsNullOrWhiteSpace(record.ConversationId) || string.IsNullOrWhiteSpace(record.MessageId)) ? " ID未取得のため通信間の重複照合はできません。" : "");
        }

        /// <summary>
        /// Registers a handler for the CDP event "Network." + name. The parsed document is disposed
        /// once action returns, so action must not keep the JsonElement. A throwing action is
        /// logged with its exception type name only.
        /// </summary>
        internal void Subscribe(string name, Action<JsonElement> action) =>
            core.GetDevToolsProtocolEventReceiver("Network." + name).DevToolsProtocolEventReceived += (_, e) =>
            {
                try { using var doc = JsonDocument.Parse(e.ParameterObjectAsJson); action(doc.RootElement); }
                catch (Exception exception) { SupportLog.Current.Write("NetworkCaptureFailed", "Warning", null, null, new { callback = name, error = exception.GetType().Name }); }
            };

        /// <summary>
        /// Fetches the POST body when the request event lacked it and fills the same record
        /// instance. Failures are swallowed, so awaiting this task never throws.
        /// </summary>
        internal async Task ReadRequestBodyAsync(string id, NetworkConversation record)
        {
            try
            {
                using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                    "Network.getRequestPostData", JsonSerializer.Serialize(new { requestId = id })));
                record.ReadRequest(Text(doc.RootElement, "postData"));
                Log("NetworkRequestBodyRecovered", id, new { record.Provider, record.Id, promptLength = record.Prompt.Length });
            }
            catch (Exception exception)
            {
                SupportLog.Current.Write("NetworkCaptureFailed", "Warning", null, null, new { callback = "request-body", error = exception.GetType().Name });
            }
        }

        internal void OnRequestWillBeSent(JsonElement e)
        {
            var id = Text(e, "requestId");
            // A reused request id, as with a redirect, drops the earlier record without saving it.
            if (pending.Remove(id, out var stale))
            {
                Log("NetworkCaptureAbandoned", id, new
                {
                    stale.Provider,
                    stale.Id,
                    action = "request-id-reused-or-redirected"
                }, "Warning");
            }
            var r = e.GetProperty("request");
            var raw = Text(r, "url");
            // On Copilot pages, distinct POST paths are logged as route diagnostics, up to 100 of
            // them.
            if (CaptureProvider.ForUrl(core.Source)?.Slug == "copilot" && Text(r, "method") == "POST" && Uri.TryCreate(raw, UriKind.Absolute, out var parsed))
            {
                var path = parsed.GetLeftPart(UriPartial.Path);
                if (routes.Count < 100 && routes.Add(path))
                    SupportLog.Current.Write("CopilotNetworkRoute", "Information", null, null,
                        new { endpoint = path, transport = Text(e, "type") });
            }
            var provider = NetworkConversation.ProviderFor(raw);
            // The checks run in order: unknown endpoint, then non-POST, then the cap of 64 pending
            // records. A POST to an unknown endpoint is therefore reported as
            // unsupported-endpoint.
            var reason = provider is null ? "unsupported-endpoint" :
                Text(r, "method") != "POST" ? "unsupported-method" :
                pending.Count >= 64 ? "pending-limit" : "accepted";
            LogEndpoint(id, raw, Text(r, "method"), Text(e, "type"), reason);
            if (reason != "accepted") return;
            Log("NetworkRequestAccepted", id, new { provider });
            // The null-forgiving operator is sound here, since "accepted" is only chosen when
            // provider is non-null.
            var record = new NetworkConversation { Provider = provider!, Endpoint = new Uri(raw).GetLeftPart(UriPartial.Path) };
            record.ReadRequest(Text(r, "postData"));
            // Recovery starts only when postData is absent but hasPostData is true. The task is
            // kept so the finishing handlers can await it before reading the response.
            if (string.IsNullOrEmpty(Text(r, "postData")) &&
                r.TryGetProperty("hasPostData", out var hasPostData) &&
                hasPostData.ValueKind == JsonValueKind.True)
                requestBodies[id] = ReadRequestBodyAsync(id, record);
            // Only recognized endpoints enter the capture buffer.
            pending[id] = record;
            Log("NetworkRequestParsed", id, new
            {
                provider,
                record.Id,
                record.ConversationId,
                promptLength = record.Prompt.Length,
                bodyPresent = !string.IsNullOrEmpty(Text(r, "postData"))
            });
        }

        /// <summary>
        /// Asks CDP to stream the resource and returns the bytes it had already buffered. It
        /// returns an empty array on any failure, so the concatenation in ReadStreamAsync still
        /// works.
        /// </summary>
        internal async Task<byte[]> ReadStreamPrefixAsync(string id)
        {
            try
            {
                using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(
                    "Network.streamResourceContent", JsonSerializer.Serialize(new { requestId = id })));
                return Convert.FromBase64String(Text(doc.RootElement, "bufferedData"));
            }
            catch (Exception exception)
            {
                Log("NetworkStreamUnavailable", id, new { method = "getResponseBody" }, "Warning", exception);
                return Array.Empty<byte>();
            }
        }

        internal void OnResponseReceived(JsonElement e)
        {
            // ResponseReceived arrives before its data frames. Starting the CDP stream in that callback
            // avoids a race where the first SSE frame arrives before the stream has been subscribed.
            var id = Text(e, "requestId");
            if (!pending.TryGetValue(id, out var record)) return;
            Log("NetworkResponseStarted", id, new
            {
                record.Provider,
                record.Id,
                status = e.GetProperty("response").GetProperty("status").GetDouble()
            });
            // Only ChatGPT responses are streamed. The other providers are read in full with
            // getResponseBody when loading finishes.
            if (record.Provider != "chatgpt") return;
            // The tail is created before the stream request, so data frames arriving while that
            // call is awaited are already collected.
            streamTails[id] = new MemoryStream();
            streamStarts[id] = ReadStreamPrefixAsync(id);
        }

        /// <summary>
        /// Only requests with a started stream are handled. Empty data is skipped.
        /// </summary>
        internal void OnDataReceived(JsonElement e)
        {
            if (!streamTails.TryGetValue(Text(e, "requestId"), out var tail)) return;
            var data = Text(e, "data");
            if (data.Length == 0) return;
            var bytes = Convert.FromBase64String(data);
            // The 16 MiB cap throws before writing. Subscribe's handler catches and logs the
            // exception, so the tail keeps its earlier bytes.
            if (tail.Length + bytes.Length > 16_777_216) throw new InvalidOperationException("ResponseTooLarge");
            tail.Write(bytes);
        }

        /// <summary>
        /// Returns null when no stream was started or its tail is gone. Otherwise it awaits the
        /// buffered prefix and joins it with the tail before decoding.
        /// </summary>
        internal async Task<string?> ReadStreamAsync(string id)
        {
            if (!streamStarts.Remove(id, out var start)) return null;
            var initial = await start;
            if (!streamTails.Remove(id, out var tail)) return null;
            // Bytes are joined before UTF-8 decoding, so a multibyte character split across chunks
            // decodes intact.
            using (tail) return Encoding.UTF8.GetString([.. initial, .. tail.ToArray()]);
        }

        internal async void OnLoadingFinished(object? _, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            // The record is declared outside the try, so the catch can still save a partial
            // capture.
            NetworkConversation? record = null;
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                var id = Text(doc.RootElement, "requestId");
                if (!pending.Remove(id, out record)) return;
                // The body recovery task is awaited first so the prompt is complete before the
                // record is saved.
                if (requestBodies.Remove(id, out var requestBodyRecovery)) await requestBodyRecovery;
                var streamedBody = await ReadStreamAsync(id);
                // A streamed body is wrapped in the same body/base64Encoded shape that
                // getResponseBody returns, so both paths share the parsing below.
                var response = string.IsNullOrEmpty(streamedBody)
                    ? await core.CallDevToolsProtocolMethodAsync("Network.getResponseBody",
                        JsonSerializer.Serialize(new { requestId = id }))
                    : JsonSerializer.Serialize(new { body = streamedBody, base64Encoded = false });
                using var result = JsonDocument.Parse(response);
                var body = Text(result.RootElement, "body");
                // 16,777,216 bytes is 16 MiB, the same cap as OnDataReceived. It is checked on the
                // body as returned, before any base64 decoding.
                if (body.Length > 16_777_216) throw new InvalidOperationException("ResponseTooLarge");
                if (result.RootElement.TryGetProperty("base64Encoded", out var encoded) && encoded.GetBoolean())
                    body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                record.ReadResponse(body);
                record.Finish(true);
                Log("NetworkResponseParsed", id, new
                {
                    record.Provider,
                    record.Id,
                    record.Status,
                    responseBodyLength = body.Length,
                    promptLength = record.Prompt.Length,
                    responseLength = record.Response.Length
                });
                Save(record);
                SupportLog.Current.Write("NetworkConversationSaved", "Information", null, null, new
                {
                    record.Provider,
                    record.Status,
                    promptLength = record.Prompt.Length,
                    responseLength = record.Response.Length
                });
            }
            catch (Exception exception)
            {
                // A failure after the record was taken out of pending still saves it, finished as
                // incomplete. A second save failure is ignored so that the original error is the
                // one logged.
                if (record is not null)
                {
                    record.Finish(false);
                    try { Save(record); } catch { }
                }
                SupportLog.Current.Write("NetworkCaptureFailed", "Warning", window.windowId, null, new
                {
                    callback = "response",
                    record?.Id,
                    record?.Provider,
                    error = exception.GetType().Name
                }, exception);
            }
        }

        /// <summary>
        /// Saves what was received before the network failure. The record counts as complete only
        /// if the stream contains the SSE terminator "data: [DONE]". Non-streamed providers get a
        /// null body and are marked incomplete.
        /// </summary>
        internal async void OnLoadingFailed(object? _, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                var id = Text(doc.RootElement, "requestId");
                if (!pending.Remove(id, out var r)) return;
                if (requestBodies.Remove(id, out var recovery)) await recovery;
                var body = await ReadStreamAsync(id);
                if (body is not null) r.ReadResponse(body);
                r.Finish(body?.Contains("data: [DONE]", StringComparison.Ordinal) == true);
                Save(r);
                SupportLog.Current.Write("NetworkResponseInterrupted", "Warning", null, null, new
                {
                    r.Provider,
                    error = Text(doc.RootElement, "errorText"),
                    streamLength = body?.Length ?? 0
                });
            }
            catch (Exception exception) { SupportLog.Current.Write("NetworkCaptureFailed", "Warning", null, null, new { callback = "stream", error = exception.GetType().Name }); }
        }

        /// <summary>
        /// Only Copilot sockets are registered in sockets, keyed by request id with the endpoint
        /// path as value. Frame handlers ignore other sockets.
        /// </summary>
        internal void OnWebSocketCreated(JsonElement e)
        {
            var raw = Text(e, "url");
            LogEndpoint(Text(e, "requestId"), raw, "CONNECT", "WebSocket", NetworkConversation.ProviderFor(raw) == "copilot" ? "accepted" : "unsupported-websocket");
            if (CaptureProvider.ForUrl(core.Source)?.Slug == "copilot" && Uri.TryCreate(raw, UriKind.Absolute, out var parsed)) SupportLog.Current.Write("CopilotNetworkRoute", "Information", null, null, new { endpoint = parsed.GetLeftPart(UriPartial.Path), transport = "WebSocket" });
            if (NetworkConversation.ProviderFor(raw) == "copilot") sockets[Text(e, "requestId")] = new Uri(raw).GetLeftPart(UriPartial.Path);
        }

        internal void OnWebSocketFrameSent(JsonElement e)
        {
            var id = Text(e, "requestId");
            if (!sockets.TryGetValue(id, out var endpoint)) return;
            // One payload may carry several messages separated by U+001E, and empty pieces are
            // skipped.
            foreach (var frame in Text(e.GetProperty("response"), "payloadData").Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
            {
                var record = new NetworkConversation { Provider = "copilot", Endpoint = endpoint };
                record.ReadRequest(frame);
                if (record.Prompt.Length == 0) SupportLog.Current.Write("CopilotNetworkRequestUnrecognized", "Warning", null, null, new { record.ResponseStructure });
                else { if (pending.Remove(id, out var rotated)) { rotated.Finish(false); Save(rotated); } pending[id] = record; Save(record); }
            }
        }

        internal void OnWebSocketFrameReceived(JsonElement e)
        {
            var id = Text(e, "requestId"); if (!sockets.ContainsKey(id) || !pending.TryGetValue(id, out var record)) return; var payload = Text(e.GetProperty("response"), "payloadData");
            // Payloads over 16,777,216 characters are ignored without logging.
            if (payload.Length > 16_777_216) return;
            record.ReadResponse(payload);
            record.UpdatedAt = DateTimeOffset.Now;
            var complete = false;
            foreach (var frame in payload.Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
            {
                // A frame ends the turn if its "event" is "done" or its numeric "type" is 2.
                // Frames that are not JSON are skipped.
                try { using var frameDoc = JsonDocument.Parse(frame); complete |= Text(frameDoc.RootElement, "event") == "done" || frameDoc.RootElement.TryGetProperty("type", out var type) && type.TryGetInt32(out var number) && number == 2; }
                catch (JsonException) { }
            }
            // A complete record leaves pending, so later frames on this socket are ignored until a
            // new prompt is sent.
            if (complete) { record.Finish(true); pending.Remove(id); } else record.Status = "Streaming";
            // The record is saved on every received frame, so the stored history follows the reply
            // while it streams.
            Save(record);
        }

        internal void OnWebSocketClosed(JsonElement e)
        {
            // Closing the socket forgets it and saves any unfinished turn as incomplete.
            var id = Text(e, "requestId"); sockets.Remove(id); if (pending.Remove(id, out var record)) { record.Finish(false); Save(record); }
        }
    }
}
