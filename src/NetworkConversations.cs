/*
 * Rebuilds one chat exchange (prompt, answer, conversation and message identifiers) from the
 * captured request and response bodies of three chat web services, and records diagnostics for
 * login attempts. ProviderFor picks a provider from a URL. A NetworkConversation with that
 * Provider is given the request body through ReadRequest and the response body, whole or as
 * streamed lines, through ReadResponse. Finish then sets its Status, and Markdown renders it. Each
 * parsed response node is also summarized as JSON path shapes in ResponseStructure.
 * LoginDiagnostics places the current attempt in an async-local slot for Step, Response and Fail
 * to log against until Dispose restores the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
namespace Melronex.Browser;
#pragma warning disable CA1869
public sealed class NetworkConversation {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Provider { get; set; } = "";
    public string? ConversationId { get; set; }
    public string? MessageId { get; set; }
    public string Prompt { get; set; } = "";
    public string Response { get; set; } = "";
    /// <summary>
    /// Finish replaces this with Interrupted, UnrecognizedFormat, MissingConversationId or
    /// Captured.
    /// </summary>
    public string Status { get; set; } = "AwaitingResponse";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public string Endpoint { get; set; } = "";
    public string CaptureSource { get; set; } = "network-v1";
    public string ResponseStructure { get; set; } = "";
    private struct PathInfo { public List<string> paths; }
    /// <summary>
    /// Descends at most to depth 5 and stops once 60 paths exist. Objects contribute only their
    /// first 20 keys. Arrays record their count and then descend into their first two items as
    /// "[]". For example, {"a":[1,2,3]} yields "$.a[3]", "$.a[]:Number", "$.a[]:Number".
    /// </summary>
    private static void DescribePath(JsonNode? node, string path, int depth, ref PathInfo info) {
        if (depth > 5 || info.paths.Count >= 60) return;
        if (node is JsonObject obj) {
            foreach (var item in obj.Take(20)) DescribePath(item.Value, path + "." + item.Key, depth + 1, ref info);
        } else if (node is JsonArray arr) {
            info.paths.Add(path + "[" + arr.Count + "]");
            foreach (var item in arr.Take(2)) DescribePath(item, path + "[]", depth + 1, ref info);
        } else info.paths.Add(path + ":" + (node == null ? "null" : node.GetValueKind().ToString()));
    }
    private void Describe(JsonNode? node) {
        // The length check comes before appending, so the text can end somewhat past 6000
        // characters.
        if (ResponseStructure.Length > 6000) return;
        var info = new PathInfo { paths = [] };
        DescribePath(node, "$", 0, ref info);
        var format = string.Join(";", info.paths);
        // Streams repeat the same event shape many times, so a shape already present as text is
        // not appended again.
        if (!ResponseStructure.Contains(format, StringComparison.Ordinal))
            ResponseStructure += format + "\n";
    }
    /// <summary>
    /// Carried across stream events: the last message header decides whether later patch deltas
    /// count. It starts true, so deltas that arrive before any header are accepted.
    /// </summary>
    private bool chatAnswer = true;
    /// <summary>
    /// Path and operation persist because later deltas may omit "p" and "o" and inherit the
    /// previous ones.
    /// </summary>
    private string? chatPath;
    private string? chatOperation;
    private static bool ChatGptEndpoint(Uri uri) => uri.Host is "chatgpt.com" &&
        uri.AbsolutePath is "/backend-api/conversation" or "/backend-api/f/conversation" or
        "/backend-anon/conversation" or "/backend-anon/f/conversation";
    private void ReadChatGptRequest(JsonObject n) {
        if (n["messages"] is not JsonArray messages) return;
        // Picks the last user-authored message. Non-string parts give null from S and are dropped
        // before joining.
        JsonNode? message = messages.LastOrDefault(m => S(m?["author"]?["role"]) == "user");
        if (message?["content"]?["parts"] is JsonArray prompt)
            Prompt = string.Join("\n", prompt.Select(S).Where(s => s != null));
    }
    private void ReadChatGptResponse(JsonObject o) {
        if (o["v"] is JsonObject state)
            ConversationId = S(state["conversation_id"]) ?? ConversationId;
        JsonObject? message = o["message"] as JsonObject ??
            (o["v"] as JsonObject)?["message"] as JsonObject;
        if (message != null)
            chatAnswer = S(message["author"]?["role"]) == "assistant" &&
                S(message["channel"]) is not "analysis" and not "commentary" &&
                message["metadata"]?["is_visually_hidden_from_conversation"]?.ToJsonString() is not "true";
        if (chatAnswer && message?["content"]?["parts"] is JsonArray parts) {
            Response = string.Join("\n", parts.Select(S).Where(s => s != null));
            MessageId = S(message["id"]) ?? MessageId;
        }
        chatPath = S(o["p"]) ?? chatPath;
        chatOperation = S(o["o"]) ?? chatOperation;
        // Example: {"p":"/message/content/parts/0","o":"append","v":"Hel"} followed by {"v":"lo"}
        // gives "Hello", because the second event reuses the stored path and operation.
        if (chatAnswer && chatPath == "/message/content/parts/0" && S(o["v"]) is { } v) {
            if (chatOperation == "append") Response += v;
            else if (chatOperation == "replace") Response = v;
        }
        // Batched patches go back through ReadNode, so each also gets Describe and the generic
        // conversation id lookup.
        if (o["v"] is JsonArray batch) foreach (var item in batch.OfType<JsonObject>()) ReadNode(item);
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, giving two alternatives: the substrate chat hub path, or
    /// one of the two copilot hosts with any of three path forms.
    /// </summary>
    private static bool CopilotEndpoint(Uri uri) =>
        uri.Host == "substrate.office.com" && uri.AbsolutePath.StartsWith(
        "/m365Copilot/Chathub/", StringComparison.OrdinalIgnoreCase) ||
        uri.Host is "copilot.com" or "copilot.microsoft.com" &&
            (uri.AbsolutePath.StartsWith("/c/api/") || uri.AbsolutePath.StartsWith("/api/") ||
             uri.AbsolutePath.Contains("/ChatHub"));
    /// <summary>
    /// Later sources override earlier ones: a "content" array replaces message text, and the first
    /// "arguments" entry's message text overrides both. A content array without text items leaves
    /// Prompt empty.
    /// </summary>
    private void ReadCopilotRequest(JsonObject n) {
        Describe(n);
        JsonObject? message = n["message"] as JsonObject;
        Prompt = S(message?["text"]) ?? S(n["text"]) ?? "";
        if (n["content"] is JsonArray content)
            Prompt = string.Join("\n", content.OfType<JsonObject>().Where(x => S(x["type"]) == "text")
                .Select(x => S(x["text"])).Where(x => x != null));
        if (n["arguments"] is JsonArray args && args.FirstOrDefault() is JsonObject m) {
            ConversationId = S(m["conversationId"]) ?? ConversationId;
            Prompt = S(m["message"]?["text"]) ?? Prompt;
        }
    }
    /// <summary>
    /// Event-style streams append text piece by piece. Message lists found in "arguments", "item"
    /// or the object itself replace Response with a full snapshot.
    /// </summary>
    private void ReadCopilotResponse(JsonObject o) {
        if (S(o["event"]) == "appendText" && S(o["text"]) is { } text) Response += text;
        if (S(o["event"]) == "conversationCreated") ConversationId = S(o["id"]) ?? ConversationId;
        if (S(o["event"]) == "startMessage") MessageId = S(o["messageId"]) ?? MessageId;
        if (o["arguments"] is JsonArray args) foreach (var m in args.OfType<JsonObject>()) ReadCopilotMessages(m);
        if (o["item"] is JsonObject item) ReadCopilotMessages(item);
        ReadCopilotMessages(o);
    }
    private void ReadCopilotMessages(JsonObject n) {
        ConversationId = S(n["conversationId"]) ?? ConversationId;
        if (n["messages"] is not JsonArray messages) return;
        foreach (var message in messages.OfType<JsonObject>()) {
            var role = S(message["author"]);
            // Each matching bot or assistant message overwrites the last, so the final one in the
            // list wins.
            if (role is "bot" or "assistant" && S(message["text"]) is { } text) {
                Response = text;
                MessageId = S(message["messageId"]) ?? MessageId;
            }
        }
    }
    private static bool GeminiEndpoint(Uri uri) =>
        uri.Host == "gemini.google.com" && uri.AbsolutePath.EndsWith("/StreamGenerate");
    private void ReadGeminiRequest(string body) {
        // The body is form-encoded. The f.req field has its "f.req=" prefix cut off and '+' turned
        // into a space before unescaping. Without that field, the whole body is parsed as JSON.
        string? frq = body.Split('&').FirstOrDefault(x => x.StartsWith("f.req="));
        JsonNode? outer = Parse(frq is null ? body : Uri.UnescapeDataString(frq[6..].Replace("+", " ")));
        // Element 1 of the outer array is itself a JSON string and needs a second parse. The
        // prompt sits at [0][0] and the conversation id at [2][0].
        JsonNode? inner = Parse(S(At(outer, 1)));
        Prompt = S(At(inner, 0, 0)) ?? "";
        // Unlike the response side, this assigns without fallback, so a missing id clears any
        // earlier value.
        ConversationId = S(At(inner, 2, 0));
    }
    private void ReadGeminiResponse(JsonNode? n) {
        if (n is not JsonArray batches) return;
        foreach (var item in batches) {
            // Only entries tagged "wrb.fr" carry a payload, held as a JSON string at index 2.
            if (S(At(item, 0)) != "wrb.fr") continue;
            JsonNode? payload = Parse(S(At(item, 2)));
            ConversationId = S(At(payload, 1, 0)) ?? ConversationId;
            // The answer text lives at payload[4][0][1][0] and its id at [4][0][0]. Each matching
            // entry replaces the previous answer.
            if (S(At(payload, 4, 0, 1, 0)) is { } text) {
                Response = text;
                MessageId = S(At(payload, 4, 0, 0)) ?? MessageId;
            }
        }
    }

    public static string? ProviderFor(string url) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.UserInfo.Length != 0 ||
            !uri.IsDefaultPort || uri.Scheme is not ("https" or "wss")) return null;
        if (ChatGptEndpoint(uri)) return "chatgpt";
        if (GeminiEndpoint(uri)) return "gemini";
        return CopilotEndpoint(uri) ? "copilot" : null;
    }
    /// <summary>
    /// Only JSON string values yield text; numbers, booleans, objects and arrays give null.
    /// </summary>
    private static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? text) ? text : null;
    /// <summary>
    /// Walks the indexes in order. A non-array or an index out of range yields null, which then
    /// stays null. For example, At(x, 4, 0) on a three-item array is null.
    /// </summary>
    private static JsonNode? At(JsonNode? n, params int[] indexes) {
        foreach (int index in indexes)
            n = n is JsonArray a && a.Count > index ? a[index] : null;
        return n;
    }
    /// <summary>
    /// Malformed or null text returns null instead of throwing; null is parsed as an empty string,
    /// which fails and is caught.
    /// </summary>
    private static JsonNode? Parse(string? text) { try { return JsonNode.Parse(text ?? ""); } catch { return null; } }
    public void ReadRequest(string body) {
        if (Provider == "gemini") { ReadGeminiRequest(body); return; }
        if (Parse(body) is not JsonObject n) return;
        // Generic id fields are read first so that provider-specific readers can override them.
        ConversationId = S(n["conversation_id"]) ?? S(n["conversationId"]) ?? ConversationId;
        if (Provider == "chatgpt") ReadChatGptRequest(n);
        else if (Provider == "copilot") ReadCopilotRequest(n);
    }
    public void ReadResponse(string body) {
        if (Parse(body) is { } n) ReadNode(n);
        else foreach (var line in body.Replace("\u001e", "\n").Split('\n')) {
            var t = line.Trim();
            if (t.StartsWith("data:")) t = t[5..].TrimStart();
            if (t == "[DONE]") continue;
            if (Parse(t) is { } json) ReadNode(json);
        }
    }
    private void ReadNode(JsonNode? n) {
        Describe(n);
        // Gemini responses are arrays, so they bypass the object check that the other providers
        // need.
        if (Provider == "gemini") { ReadGeminiResponse(n); return; }
        if (n is not JsonObject o) return;
        ConversationId = S(o["conversation_id"]) ?? S(o["conversationId"]) ?? ConversationId;
        if (Provider == "chatgpt") ReadChatGptResponse(o);
        else if (Provider == "copilot") ReadCopilotResponse(o);
    }
    public void Finish(bool success) {
        // Example: success with both texts but no conversation id gives MissingConversationId; an
        // empty response gives UnrecognizedFormat; failure gives Interrupted whatever was read.
        Status = !success ? "Interrupted" : Prompt.Length > 0 && Response.Length > 0
            ? (string.IsNullOrEmpty(ConversationId) ? "MissingConversationId" : "Captured")
            : "UnrecognizedFormat";
        UpdatedAt = DateTimeOffset.Now;
    }
    public string Markdown() => $"# {ProviderForDisplay()} 通信取得の会話履歴\n\n取得元: {CaptureSource}\n\n状態: {Status}\n\n会話ID: {ConversationId ?? "未取得"}\n\n## 質問\n\n{Prompt}\n\n## 回答\n\n{Response}\n";
    /// <summary>
    /// Any provider other than chatgpt or gemini, including an empty one, is shown as Copilot.
    /// </summary>
    private string ProviderForDisplay() => Provider == "chatgpt" ? "ChatGPT" : Provider == "gemini" ? "Gemini" : "Copilot";
}

public sealed class LoginDiagnostics : IDisposable {
    /// <summary>
    /// AsyncLocal flows through awaits, so static Step and Response calls deeper in the login flow
    /// find the attempt that encloses them.
    /// </summary>
    private static readonly AsyncLocal<LoginDiagnostics?> active = new();
    private readonly LoginDiagnostics? previous;
    private readonly string? previousLogId;
    private readonly SupportLog logger;
    private string? endpoint;
    private readonly DateTimeOffset started = DateTimeOffset.Now;
    public static LoginDiagnostics? Current => active.Value;
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Service { get; }
    public string Stage { get; private set; } = "入力確認";
    public int? HttpStatus { get; private set; }
    public LoginDiagnostics(string service, SupportLog? logger = null) {
        Service = service; this.logger = logger ?? SupportLog.Current;
        // Saves the enclosing attempt and log id for Dispose to restore, so nested attempts must
        // be disposed innermost first.
        previous = active.Value; active.Value = this;
        previousLogId = SupportLog.LoginAttemptId;
        SupportLog.LoginAttemptId = Id;
        this.logger.Write("LoginAttempt", "Information", null, null, new { Service = service });
    }
    public static void Step(string stage) {
        if (Current is not { } current) return;
        // Clearing the status and endpoint keeps a failure report from blaming an earlier stage's
        // response.
        current.Stage = stage; current.HttpStatus = null; current.endpoint = null;
        current.logger.Write("LoginStep", "Information", null, null, new { current.Service, Stage = stage });
    }
    public static void Response(HttpResponseMessage response, string url) {
        if (Current is not { } current) return;
        // Only the SafeUrl form is kept for the failure report; the raw url goes to this log
        // entry.
        current.HttpStatus = (int)response.StatusCode; current.endpoint = SupportLog.SafeUrl(url);
        current.logger.Write("LoginHttpResponse", "Information", null, url,
            new { current.Service, current.Stage, current.HttpStatus });
    }
    public string Fail(Exception error) {
        HttpRequestException? http = error as HttpRequestException;
        // Prefers the status carried by the exception and otherwise uses the last recorded
        // response.
        int? status = http?.StatusCode is { } s ? (int)s : HttpStatus;
        SocketException? socket = error.InnerException as SocketException;
        // Arms are tried in order. For example, a TaskCanceledException reports TIMEOUT even after
        // a 500 response, and an HttpRequestException carrying 503 reports HTTP_503 before any DNS
        // check.
        string cause = error switch {
            TaskCanceledException or TimeoutException => "TIMEOUT",
            _ when status is >= 400 => $"HTTP_{status}",
            HttpRequestException when socket?.SocketErrorCode == SocketError.HostNotFound => "DNS_FAILED",
            _ when http is not null => "NETWORK_" + http.HttpRequestError.ToString().ToUpperInvariant(),
            CryptographicException => "SIGNATURE_OR_STORAGE_FAILED",
            System.Text.Json.JsonException => "INVALID_RESPONSE",
            _ => "LOGIN_FLOW_FAILED"
        };
        logger.Write("LoginFailed", "Warning", null, endpoint, new {
            Service, Stage, HttpStatus = status, Cause = cause,
            HttpError = http?.HttpRequestError.ToString(), SocketError = socket?.SocketErrorCode.ToString()
        }, error);
        // A non-null LastFailure means writing the log failed, and the report shows why.
        string log = logger.LastFailure is null ? "記録済み" : $"保存失敗（{logger.LastFailure}）";
        return $"問い合わせ番号：{Id}\n日時：{started:yyyy-MM-dd HH:mm:ss zzz}\n接続先：{Service}\n処理段階：{Stage}\n" +
            $"通信先：{endpoint ?? "未記録"}\n判定：{cause}\nHTTP：{(status is null ? "応答なし" : status.ToString())}\n" +
            $"例外：{error.GetType().Name}\nアプリ：{typeof(LoginDiagnostics).Assembly.GetName().Version}\n" +
            $"セッション：{logger.SessionId}\nログ：{log}\nログ保存先：{logger.Folder}";
    }
    public void Dispose() { active.Value = previous; SupportLog.LoginAttemptId = previousLogId; }
}
#pragma warning restore CA1869
