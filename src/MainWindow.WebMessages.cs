using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs for every web message from any page in this view. Each await below can let the view
        /// navigate away, which is why every branch rechecks the source before acting or calling
        /// back into the page.
        /// </summary>
        private async void OnWebMessageReceived(
            CoreWebView2 core,
            CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Messages from pages that no capture provider recognises are dropped before parsing.
            var provider = CaptureProvider.ForPromptUrl(args.Source);
            if (provider is null)
            {
                return;
            }
            // Declared outside the try so the finally block can see it. Only the submission branch
            // sets it, so other message types never send the acknowledgement there.
            string? submissionId = null;

            try
            {
                // A missing "type" or "id" makes GetProperty throw KeyNotFoundException, and a
                // non-string value throws InvalidOperationException. The outer catches handle
                // both.
                using var json = JsonDocument.Parse(args.WebMessageAsJson);
                if (json.RootElement.GetProperty("type").GetString() == "melronex-prompt-display-diagnostic")
                {
                    // Clone keeps the diagnostics valid after the JsonDocument is disposed at the
                    // end of this block.
                    SupportLog.Current.Write(
                        "PromptDisplayDiagnostic",
                        "Information",
                        windowId,
                        detail: json.RootElement.GetProperty("diagnostics").Clone()
                    );
                }
                else if (json.RootElement.GetProperty("type").GetString() == "melronex-send-prompt")
                {
                    var sendId = json.RootElement.GetProperty("id").GetString();
                    // The URL at request time. Comparing it with core.Source after each await
                    // stops input from reaching a page the view has since navigated to.
                    var sourceAtRequest = args.Source;
                    var nativeSent = false;
                    try
                    {
                        // An id must be 1 to 100 characters. Throwing only reaches the local
                        // catch, so the log entry and the page callback below still run with
                        // nativeSent false.
                        if (
                            !provider.NativeMouseSend
                            || sendId is null
                            || sendId.Length is <= 0 or > 100
                            || !CaptureProvider.AllowsPromptContinuation(
                                sourceAtRequest,
                                core.Source)
                        )
                        {
                            throw new InvalidOperationException();
                        }

                        // Serialize yields a quoted JSON string, which is also a valid JavaScript
                        // literal. If the page function is absent, the result is null, its
                        // ValueKind is not Object, and nothing is sent.
                        using var target = JsonDocument.Parse(
                            await core.ExecuteScriptAsync(
                                "window.__melronexSendTarget?.(" +
                                JsonSerializer.Serialize(sendId) +
                                ")")
                        );
                        if (target.RootElement.ValueKind is JsonValueKind.Object
                            && CaptureProvider.AllowsPromptContinuation(
                                sourceAtRequest,
                                core.Source))
                        {
                            // Enter is pressed only when the provider allows keyboard send and the
                            // page asks for "enter". Otherwise the click path needs "x" and "y",
                            // and a missing one throws into the local catch.
                            if (provider.NativeKeyboardSend
                                && target.RootElement.TryGetProperty(
                                    "mode",
                                    out var mode)
                                && mode.GetString() == "enter")
                            {
                                // The keyDown carries text "\r" so the page receives an Enter
                                // character. The keyUp carries none.
                                await core.CallDevToolsProtocolMethodAsync(
                                    "Input.dispatchKeyEvent",
                                    JsonSerializer.Serialize(new {
                                        type = "keyDown",
                                        key = "Enter",
                                        code = "Enter",
                                        windowsVirtualKeyCode = 13,
                                        text = "\r",
                                        unmodifiedText = "\r",
                                    }));
                                await core.CallDevToolsProtocolMethodAsync(
                                    "Input.dispatchKeyEvent",
                                    JsonSerializer.Serialize(new {
                                        type = "keyUp",
                                        key = "Enter",
                                        code = "Enter",
                                        windowsVirtualKeyCode = 13,
                                    }));
                                nativeSent = true;
                            }
                            else
                            {
                                var x = target.RootElement.GetProperty("x").GetDouble();
                                var y = target.RootElement.GetProperty("y").GetDouble();
                                // NaN, infinite or negative coordinates skip the click. For
                                // example, x = -1 leaves nativeSent false.
                                if (double.IsFinite(x)
                                    && double.IsFinite(y)
                                    && x >= 0
                                    && y >= 0)
                                {
                                    // ブラウザーが自身の禁止判定なしにクリックを生成する、CDPの信頼済みイベント。
                                    await core.CallDevToolsProtocolMethodAsync(
                                        "Input.dispatchMouseEvent",
                                        JsonSerializer.Serialize(new {
                                            type = "mousePressed",
                                            x,
                                            y,
                                            button = "left",
                                            buttons = 1,
                                            clickCount = 1,
                                        }));
                                    // buttons is the held-button mask. It is 1 (left) while
                                    // pressed and 0 after release.
                                    await core.CallDevToolsProtocolMethodAsync(
                                        "Input.dispatchMouseEvent",
                                        JsonSerializer.Serialize(new {
                                            type = "mouseReleased",
                                            x,
                                            y,
                                            button = "left",
                                            buttons = 0,
                                            clickCount = 1,
                                        }));
                                    nativeSent = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ネイティブ送信への接続に失敗した場合は、下の通常クリックへ戻す。
                    }
                    // navigationContinued is true only when the URL changed and the new URL is
                    // still allowed.
                    SupportLog.Current.Write(
                        "PromptNativeSend",
                        "Information",
                        windowId,
                        detail: new {
                            provider = provider.Slug,
                            sentText = sendId,
                            nativeSent,
                            navigationContinued = sourceAtRequest != core.Source
                                && CaptureProvider.AllowsPromptContinuation(
                                    sourceAtRequest,
                                    core.Source),
                        });
                    if (CaptureProvider.AllowsPromptContinuation(sourceAtRequest, core.Source))
                    {
                        await core.ExecuteScriptAsync(
                            "window.__melronexSentPrompt?.(" +
                            JsonSerializer.Serialize(sendId) +
                            $", {(nativeSent ? "true" : "false")})");
                    }
                }
                else if (json.RootElement.GetProperty("type").GetString() ==
                    "melronex-insert-prompt")
                {
                    var targetId = json.RootElement.GetProperty("id").GetString();
                    var combinedPrompt = json.RootElement.GetProperty("text").GetString();
                    var sourceAtRequest = args.Source;
                    var keyboardInput = false;
                    try
                    {
                        // The id must be 1 to 100 characters and the text at most 256,000. Empty
                        // text passes.
                        if (
                            !string.IsNullOrEmpty(targetId)
                            && targetId.Length <= 100
                            && combinedPrompt is not null
                            && combinedPrompt.Length <= 256_000
                            && CaptureProvider.AllowsPromptContinuation(
                                sourceAtRequest,
                                core.Source))
                        {
                            // Comparing with === true makes the script result exactly "true" or
                            // "false", even when the function is missing.
                            var focused = await core.ExecuteScriptAsync(
                                "window.__melronexFocusPromptEditor?.(" +
                                JsonSerializer.Serialize(targetId) +
                                ") === true");
                            // 以前の入力を残さないよう、同じコンポーザー内だけを選択する。
                            if (focused == "true"
                                && CaptureProvider.AllowsPromptContinuation(
                                    sourceAtRequest,
                                    core.Source))
                            {
                                if (provider.NativeSelectAll)
                                {
                                    // modifiers 2 is the Ctrl bit and virtual key 65 is A, so this
                                    // pair is Ctrl+A.
                                    await core.CallDevToolsProtocolMethodAsync(
                                        "Input.dispatchKeyEvent",
                                        JsonSerializer.Serialize(new {
                                            type = "keyDown",
                                            key = "a",
                                            code = "KeyA",
                                            modifiers = 2,
                                            windowsVirtualKeyCode = 65,
                                        }));
                                    await core.CallDevToolsProtocolMethodAsync(
                                        "Input.dispatchKeyEvent",
                                        JsonSerializer.Serialize(new {
                                            type = "keyUp",
                                            key = "a",
                                            code = "KeyA",
                                            modifiers = 2,
                                            windowsVirtualKeyCode = 65,
                                        }));
                                }
                                // ブラウザーが自身の禁止判定なしに入力を生成する、CDPの信頼済みイベント。
                                await core.CallDevToolsProtocolMethodAsync(
                                    "Input.insertText",
                                    JsonSerializer.Serialize(
                                        new { text = combinedPrompt }));
                                // Set only after insertText returns. An exception from any earlier
                                // call leaves it false.
                                keyboardInput = true;
                            }
                        }
                    }
                    catch
                    {
                        // 入力できない場合は、下の結果通知で送信を止める。
                    }
                    SupportLog.Current.Write(
                        "PromptNativeInput",
                        "Information",
                        windowId,
                        detail: new {
                            provider = provider.Slug,
                            keyboardInput,
                            navigationContinued = sourceAtRequest != core.Source
                                && CaptureProvider.AllowsPromptContinuation(
                                    sourceAtRequest,
                                    core.Source),
                        });
                    if (CaptureProvider.AllowsPromptContinuation(sourceAtRequest, core.Source))
                    {
                        await core.ExecuteScriptAsync(
                            "window.__melronexInsertedPrompt?.(" +
                            JsonSerializer.Serialize(targetId) +
                            $", {(keyboardInput ? "true" : "false")})");
                    }
                }
                else if (json.RootElement.GetProperty("type").GetString() ==
                    "melronex-prepare-prompt")
                {
                    // Read before the try. A missing id reaches the outer catch, so the page gets
                    // no callback at all.
                    var requestId = json.RootElement.GetProperty("id").GetString();
                    var sourceAtRequest = args.Source;
                    ServerSync.PreparedPrompt? prepared = null;
                    try
                    {
                        // A missing userPrompt, unlike a missing id, is caught locally and
                        // answered with a null result.
                        var userPrompt = json.RootElement.GetProperty("userPrompt").GetString();
                        if (
                            string.IsNullOrWhiteSpace(requestId)
                            || requestId.Length > 100
                            || string.IsNullOrWhiteSpace(userPrompt)
                            || userPrompt.Length > 64_000
                        )
                        {
                            throw new InvalidOperationException("Invalid prompt request");
                        }
                        // A template takes precedence over the server-prepared prompt and the
                        // default.
                        var template = AppliedAiTemplate(core);
                        if (template is not null)
                        {
                            // For Instruction " Be brief ", the added prompt is "Be brief\n\n---
                            // ユーザーの質問 ---\n". The submitted prompt is that text plus the user
                            // prompt, the same relation the submission check requires. Id 7,
                            // Revision 3 gives "template-7-v3".
                            var addedPrompt =
                                template.Instruction.Trim() + "\n\n--- ユーザーの質問 ---\n";
                            prepared = new ServerSync.PreparedPrompt(
                                userPrompt, addedPrompt, addedPrompt + userPrompt,
                                $"template-{template.Id}-v{template.Revision}");
                        }
                        // 契約者が有効化した場合だけ、サーバーで準備したプロンプトを使う。
                        else if (PromptInjectionEnabled.IsChecked == true)
                        {
                            // Without paid features this throws into the local catch, and the page
                            // receives null.
                            prepared = LicenseRuntime.Current.PaidFeatures
                                ? await ServerSync.Current.PreparePromptAsync(userPrompt)
                                : throw new InvalidOperationException("Paid subscription required");
                        }
                        else
                        {
                            prepared = BrowserPrompt.Prepare(userPrompt);
                        }
                    }
                    catch (Exception)
                    {
                        // 呼び出し側へは内部詳細を返さず、失敗として完了する。
                    }
                    if (CaptureProvider.AllowsPromptContinuation(
                        sourceAtRequest, core.Source))
                    {
                        // A null prepared prompt serialises to null, which the page receives in
                        // place of a prompt.
                        await core.ExecuteScriptAsync(
                            "window.__melronexPreparedPrompt?.(" +
                            JsonSerializer.Serialize(requestId) + ", " +
                            JsonSerializer.Serialize(prepared) + ")");
                    }
                }
                else if (json.RootElement.GetProperty("type").GetString() == "melronex-submission")
                {
                    // A JSON null in "data" deserialises to null, and then no record or
                    // acknowledgement follows.
                    var submission = JsonSerializer.Deserialize<PromptSubmission>(
                        json.RootElement.GetProperty("data"));
                    if (submission is not null)
                    {
                        submissionId = submission.SubmissionId;
                        // Refuses a submission whose submitted prompt is not exactly the added
                        // prompt followed by the user prompt.
                        if (
                            string.IsNullOrWhiteSpace(submissionId)
                            || submission.SubmittedPrompt !=
                                submission.AddedPrompt + submission.UserPrompt
                        )
                        {
                            throw new InvalidOperationException("Invalid submission");
                        }
                        // The record is written before the page sends, so its status says nothing
                        // about what the server received.
                        var record = new ConversationRecord {
                            Provider = provider.Name,
                            Prompt = "",
                            Url = args.Source,
                            Status = "PreparedUnconfirmed",
                            CaptureVersion = provider.Version,
                            Note = "送信操作前の記録。画面上の質問との一致・サーバー受領は未確認。",
                        };
                        record.ApplySubmission(submission, false);
                        localIdentities[core].Assign(record);
                        // Keyed by view and id. A repeated id replaces the earlier record.
                        submissionRecords[(core, submissionId)] = record;
                        // Only the visible view updates the status text. Other views still record.
                        if (ReferenceEquals(core, Web.CoreWebView2))
                        {
                            UpdateAiPromptState(
                                $"送信前の記録：{submission.PromptTemplateVersion}（画面との一致は確認中）");
                        }
                        await core.ExecuteScriptAsync(
                            "window.__melronexSubmissionAck?.(" +
                            JsonSerializer.Serialize(submissionId) + ", true)");
                        // Acknowledged, so the finally block sends no false acknowledgement.
                        submissionId = null;
                    }
                }
                else if (json.RootElement.GetProperty("type").GetString() ==
                    "melronex-prompt-test" && ReferenceEquals(core, Web.CoreWebView2))
                {
                    // An unknown state leaves the current text, and a missing "state" reaches the
                    // outer catch.
                    PromptTestStatus.Text = json.RootElement.GetProperty("state").GetString()
                        switch
                        {
                            "ready" => PromptModeDescription,
                            "preparing" => "追加プロンプトを準備しています…",
                            "awaiting-send" => "ChatGPTの送信処理を待っています…",
                            "dispatched" =>
                                "加工した入力で送信操作を実行しました。画面の質問・回答を確認してください。",
                            "failed" => PromptTestFailure(json.RootElement),
                            _ => PromptTestStatus.Text,
                        };
                }
            }
            catch (JsonException)
            {
                // ページ内の透明領域など、このアプリの通知でない入力は無視する。
            }
            catch (KeyNotFoundException)
            {
                // ページ内の透明領域など、このアプリの通知でない入力は無視する。
            }
            catch (InvalidOperationException)
            {
                // Webページ送信の受付通知はページ側に自己責任を残して続行する。
            }
            catch (System.IO.IOException)
            {
                PromptTestStatus.Text = "送信前の指示記録を保存できませんでした。";
            }
            catch (UnauthorizedAccessException)
            {
                PromptTestStatus.Text = "送信前の指示記録の保存権限がありません。";
            }
            catch (Exception error)
            {
                // Any other failure is only logged, with no window id.
                SupportLog.Current.Write("SubmissionRecordFailed", "Error", null, null, null, error);
            }
            finally
            {
                if (submissionId is not null)
                {
                    // The page may already be gone, so a failed acknowledgement is ignored.
                    try
                    {
                        await core.ExecuteScriptAsync(
                            "window.__melronexSubmissionAck?.(" +
                            JsonSerializer.Serialize(submissionId) + ", false)");
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
