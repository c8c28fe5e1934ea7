/*
 * Exports an open chat thread to Markdown, stores snapshots of Muse pages (as MuseHistory.IsMuse
 * decides) together with their media, shows the stored history in a dialog, and installs
 * prompt-mode and network-capture scripts into WebView2 pages. Export runs one composed script
 * through the DevTools Runtime.evaluate method and shows its progress from web messages while it
 * runs. Its finally block restores the button, the capture timer and the page globals whatever the
 * outcome. Async paths compare the saved view, core and Source before and after each await, so
 * results from a page that has since changed are dropped. Prompt-mode updates are serialized by
 * promptModeGate, and each core keeps one document-created prompt-mode script.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text.Json;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser;

public partial class MainWindow
{
    /// <summary>
    /// Async void click handler, so every failure must be caught inside; the catch below logs it
    /// and, if the window is still open, shows a generic problem notice.
    /// </summary>
    private async void ExportMarkdownClick(object sender, System.Windows.RoutedEventArgs e)
    {
        SupportLog.Current.Write("ThreadMarkdownClicked", "Information", windowId);
        // Refuses to start while capture polling, a review or another export is running.
        // threadExporting also blocks a second click until the finally block clears it.
        if (capturePolling || reviewing || threadExporting)
        {
            ShowNotice("会話の取得処理中です。処理が終わってから会話エクスポートを押してください。");
            return;
        }

        var core = Web.CoreWebView2;
        // A null result from ForExportUrl means the current URL is not a supported conversation
        // page, so nothing is changed before returning.
        if (core is null || CaptureProvider.ForExportUrl(core.Source) is not { } provider)
        {
            SupportLog.Current.Write("ThreadMarkdownUnavailable", "Warning", windowId);
            ShowMarkdownExportProblem("出力するGemini・ChatGPT・Copilot・Museの会話スレッドを開いてください。");
            return;
        }
        // The source URL, the view and the core are saved here so later checks can tell whether
        // the page navigated or the Web control was replaced during the long await.
        var source = core.Source;
        var view = Web;
        var trigger = (System.Windows.Controls.Button)sender;
        trigger.IsEnabled = false;
        var originalContent = trigger.Content;
        trigger.Content = "MD出力：会話を取得中…";
        // Stops the capture timer for the length of the export and remembers whether it was
        // running, so finally restarts it only in that case.
        var timerWasEnabled = captureTimer.IsEnabled;
        captureTimer.Stop();
        threadExporting = true;
        // Progress messages are accepted only from this core while it is still the active one and
        // still on the same URL. They must have the export-progress type and an integer count from
        // 0 to 10000. For example, a count of 42 sets the button to "MD出力：42件取得". Malformed JSON
        // or a wrong value kind is silently ignored.
        void Progress(object? _, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (closed || !ReferenceEquals(core, Web.CoreWebView2) || args.Source != source)
            {
                return;
            }
            try
            {
                using var progress = JsonDocument.Parse(args.WebMessageAsJson);
                if (!progress.RootElement.TryGetProperty("type", out var type)
                    || type.GetString() != "melronex-thread-export-progress")
                {
                    return;
                }
                if (!progress.RootElement.TryGetProperty("count", out var countElement)
                    || !countElement.TryGetInt32(out var count)
                    || count is < 0 or > 10000)
                {
                    return;
                }
                trigger.Content = $"MD出力：{count}件取得";
                ShowNotice($"会話を取得中：{count}件。長いスレッドは時間がかかります。完了まで送信・スクロールをしないでください。");
            }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
        }
        // Subscribed before the evaluate call so that progress posted during the scan is seen. The
        // finally block unsubscribes it.
        core.WebMessageReceived += Progress;
        try
        {
            ShowNotice("現在の位置から最新までの会話を取得しています。完了するまで送信・ページ移動・スクロールをしないでください。");
            // The file capture object lives until the end of the try block, which spans the scan
            // and the write of attachments.
            using var files = new BrowserFileCapture(core, GeneratedFileCache.Current, "thread-export");
            // Builds one expression: the media helper scripts from MediaScripts, then
            // ThreadExport.js wrapped as a function expression and called with a callback whose
            // body is the provider's capture script.
            var script = MediaScripts(files) + ";\n(" + BrowserScripts.ReadText("Llm/Common/ThreadExport.js") + ")(() => {" + ReadCaptureScript(provider.Script) + "})";
            // awaitPromise makes the DevTools call wait for the script's promise, and
            // returnByValue returns its result as JSON. WaitAsync throws TimeoutException after
            // 615 seconds, which the outer catch handles.
            var raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new
            {
                expression = script,
                awaitPromise = true,
                returnByValue = true
            })).WaitAsync(TimeSpan.FromSeconds(615));
            // Re-checks after the long await. If the window closed, the view was swapped or the
            // URL changed, the result is discarded and logged with the reason flags. A notice is
            // shown only if the window is still open.
            if (closed || !ReferenceEquals(view, Web) || source != core.Source)
            {
                SupportLog.Current.Write("ThreadMarkdownCancelled", "Warning", windowId, detail: new
                {
                    closed,
                    viewChanged = !ReferenceEquals(view, Web),
                    urlChanged = source != core.Source
                });
                if (!closed)
                {
                    ShowMarkdownExportProblem("会話画面が変わったため出力を中止しました。");
                }
                return;
            }
            // A DevTools evaluate response carries exceptionDetails when the script threw.
            // Otherwise result.value holds the returned object, which is deserialized with
            // CaptureJson.
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty("exceptionDetails", out _))
            {
                throw new InvalidOperationException("Conversation scan failed");
            }
            var value = document.RootElement.GetProperty("result").GetProperty("value");
            var result = JsonSerializer.Deserialize<ThreadExportResult>(value, CaptureJson)
                ?? throw new InvalidOperationException();
            // The scan summary is logged before any of the checks below, so failed or incomplete
            // scans still leave diagnostics.
            SupportLog.Current.Write("ThreadMarkdownScan", result.RangeComplete ? "Information" : "Warning", detail: new
            {
                provider = provider.Slug,
                complete = result.RangeComplete,
                turns = result.Turns?.Length ?? 0,
                diagnostics = result.Diagnostics
            });
            // The checks run in this order: script-reported error, then no turns, then an
            // incomplete range. Each shows a problem and stops before the save dialog opens.
            if (result.Error is not null)
            {
                ShowMarkdownExportProblem(result.Error);
                return;
            }
            var turns = result.Turns;
            if (turns is not { Length: > 0 })
            {
                ShowMarkdownExportProblem(result.Issue ?? "出力できる会話を取得できませんでした。");
                return;
            }
            if (!result.RangeComplete)
            {
                ShowMarkdownExportProblem(result.Issue
                    ?? "指定位置から最新までの連続した取得を確認できないため、保存を中止しました。");
                return;
            }
            // The default file name is the provider slug, "-会話-", a local timestamp in
            // yyyyMMdd-HHmmss format, and ".md".
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                Title = $"この位置から最新まで（{turns.Length}件）をMarkdownに保存",
                Filter = "Markdown (*.md)|*.md",
                DefaultExt = ".md",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = provider.Slug + "-会話-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".md"
            };
            SupportLog.Current.Write("ThreadMarkdownSaveDialogOpening", "Information", windowId);
            // ShowDialog returns a nullable bool, and only an explicit true continues. Cancelling
            // just logs and returns, and finally still restores the UI.
            if (picker.ShowDialog(this) != true)
            {
                SupportLog.Current.Write("ThreadMarkdownSaveDialogCancelled", "Information", windowId);
                return;
            }
            // For each turn, ResponseMarkdown is used when present and the plain Response
            // otherwise.
            var markdown = ThreadMarkdownExport.Render(
                provider.Name,
                result.Title ?? provider.Name,
                source,
                turns.Select(t => new ThreadMarkdownTurn(t.Prompt, t.ResponseMarkdown ?? t.Response, t.Role)).ToArray(),
                true);
            // The shared WebView2 environment task is awaited first, then the images reported by
            // the scan are rendered. A null image list becomes an empty one.
            var images = await ThreadTableImages.RenderAsync(
                await EnvironmentTask.Value,
                result.Images ?? Array.Empty<ThreadMarkdownImage>());
            // The Markdown, images and attachments are written on a thread-pool thread so the UI
            // thread is not blocked during file I/O.
            await Task.Run(() => ThreadAttachmentExport.Write(
                picker.FileName,
                markdown,
                images,
                result.Attachments ?? Array.Empty<ThreadAttachment>(),
                GeneratedFileCache.Current));
            // Images with Error set are counted as failed, and their failures are grouped by
            // ErrorCode, with "unknown" used when the code is null.
            var failedImages = images.Count(i => i.Error);
            SupportLog.Current.Write("ThreadMarkdownImages", failedImages > 0 ? "Warning" : "Information", detail: new
            {
                total = images.Length,
                saved = images.Length - failedImages,
                failures = images.Where(i => i.Error).GroupBy(i => i.ErrorCode ?? "unknown").ToDictionary(g => g.Key, g => g.Count())
            });
            // An attachment counts as failed when it has an Error or no Key. The failure
            // dictionary below groups only those with an Error, so its counts can add up to less
            // than this total.
            var failedAttachments = result.Attachments?.Count(f => f.Error is not null || f.Key is null) ?? 0;
            if (result.Attachments is { Length: > 0 } saved)
            {
                SupportLog.Current.Write("ThreadAttachmentsSaved", failedAttachments > 0 ? "Warning" : "Information", detail: new
                {
                    total = saved.Length,
                    saved = saved.Length - failedAttachments,
                    failures = saved.Where(a => a.Error is not null).GroupBy(a => a.Error!).ToDictionary(g => g.Key, g => g.Count())
                });
            }
            // The failure sentences for images and attachments are added to the notice only when
            // their counts are above zero.
            ShowNotice($"指定位置から最新までの{turns.Length}件の会話をMarkdownに保存しました。"
                + (failedImages > 0 ? $" 取得できなかった図・画像が{failedImages}件あります。MD内の該当箇所に明記しました。" : "")
                + (failedAttachments > 0 ? $" 添付ファイル{failedAttachments}件を取得できませんでした。MD内に明記しました。" : ""));
        }
        catch (Exception error)
        {
            SupportLog.Current.Write("ThreadMarkdownExportFailed", "Error", exception: error);
            if (!closed)
            {
                ShowMarkdownExportProblem("スレッドを出力できませんでした。会話の読み込み状態と保存先を確認してください。");
            }
        }
        finally
        {
            // Cleanup order: stop listening for progress, clear the page globals, clear the export
            // flag, then restore the UI only if the window is still open.
            core.WebMessageReceived -= Progress;
            if (!closed)
            {
                try
                {
                    // Removes the globals that the export scripts left on the page. Errors are
                    // swallowed because the page may have navigated or closed.
                    await core.ExecuteScriptAsync("window.__melronexExportGeometry=false;delete window.__melronexImageTurnKeys;delete window.__melronexExportImage;delete window.__melronexExportSvgSource;delete window.__melronexThreadImages;delete window.__melronexExportAttachment;delete window.__melronexThreadAttachments;delete window.__melronexFileNonce;delete window.__melronexAttachmentTurnKeys;");
                }
                catch { }
            }
            threadExporting = false;
            SupportLog.Current.Write("ThreadMarkdownFinished", "Information", windowId);
            if (!closed)
            {
                trigger.Content = originalContent;
                trigger.IsEnabled = true;
                if (timerWasEnabled)
                {
                    captureTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Reads each Muse page through Capture.js, saves the snapshot, logs changes in storage state
    /// and message counts for each core, and for the active view also captures media. Each core has
    /// its own retry gate for media.
    /// </summary>
    private async Task ReadMuseViewsAsync()
    {
        // Distinct makes a view reachable through several keys be read only once. ToArray takes a
        // copy of the collection before any await.
        foreach (var view in llmViews.Values.Distinct().ToArray())
        {
            var core = view.CoreWebView2;
            if (core is null || !MuseHistory.IsMuse(core.Source))
            {
                continue;
            }
            try
            {
                var source = core.Source;
                var raw = await core.ExecuteScriptAsync(BrowserScripts.ReadText("Llm/Muse/Capture.js"))
                    .WaitAsync(TimeSpan.FromSeconds(10));
                // A URL change during the 10-second capture means the snapshot may belong to a
                // different page, so it is skipped.
                if (source != core.Source)
                {
                    continue;
                }
                var snapshot = JsonSerializer.Deserialize<MuseSnapshot>(raw);
                if (snapshot is null)
                {
                    continue;
                }
                MuseHistory.Save(snapshot);
                var sync = ServerSync.Current;
                // The state string joins three values, for example "True:True:<status>". It is
                // logged only the first time for a core or when it differs from the last value
                // stored for that core.
                var storageState = $"{sync.IsAuthenticated}:{sync.CanUseCloud()}:{MuseHistory.SyncStatus}";
                if (!museStorageStates.TryGetValue(core, out var lastState) || lastState != storageState)
                {
                    museStorageStates[core] = storageState;
                    SupportLog.Current.Write("MuseStorageState", "Information", windowId, detail: new
                    {
                        sync.IsAuthenticated,
                        CanUseCloud = sync.CanUseCloud(),
                        canSend = !string.IsNullOrWhiteSpace(sync.UserId) && !string.IsNullOrWhiteSpace(sync.Server),
                        status = MuseHistory.SyncStatus
                    });
                }
                // The user and assistant message counts are logged only when they change for this
                // core, but they are stored every time.
                var saved = (User: snapshot.Messages.Count(m => m.Role == "user"), Assistant: snapshot.Messages.Count(m => m.Role == "assistant"));
                if (!museSavedCounts.TryGetValue(core, out var previous) || previous != saved)
                {
                    SupportLog.Current.Write("MuseCaptureSaved", "Information", windowId, detail: new { user = saved.User, assistant = saved.Assistant });
                }
                museSavedCounts[core] = saved;
                // Media is captured only for the active view, and only when at least one assistant
                // message has Markdown, text or HistoryMedia.
                if (core == Web.CoreWebView2
                    && snapshot.Messages.Any(m => m.Role == "assistant"
                        && (!string.IsNullOrWhiteSpace(m.ResponseMarkdown)
                            || !string.IsNullOrWhiteSpace(m.Response)
                            || m.HistoryMedia is not null)))
                {
                    if (CaptureProvider.ForExportUrl(source) is { } provider)
                    {
                        // The fingerprint of the serialized snapshot is the key for retries. A new
                        // attempt starts when there is no earlier attempt, the key differs, or
                        // more than 60000 ms have passed. So an identical snapshot is skipped at
                        // 30 s and retried at 61 s.
                        var key = SupportLog.Fingerprint(JsonSerializer.Serialize(snapshot));
                        if (!museMediaAttempts.TryGetValue(core, out var attempt)
                            || attempt.Key != key
                            || Environment.TickCount64 - attempt.Started > 60_000)
                        {
                            // The attempt is recorded before the awaits, so a tick that overlaps
                            // does not start a second capture of the same snapshot.
                            museMediaAttempts[core] = (key, Environment.TickCount64);
                            var media = await TakeDomImagesAsync(core, provider,
                                snapshot.Messages.Where(m => m.Role == "assistant" && !string.IsNullOrEmpty(m.Response))
                                    .Select(m => m.Response).ToArray());
                            // If the DOM capture reports Busy, or the page changed or the window
                            // closed, nothing is saved. The stored attempt still delays a retry of
                            // the same snapshot for 60 s.
                            if (source != core.Source || closed || media.Busy)
                            {
                                continue;
                            }
                            var images = await ThreadTableImages.RenderAsync(
                                await EnvironmentTask.Value, media.Images ?? Array.Empty<ThreadMarkdownImage>());
                            if (source != core.Source || closed)
                            {
                                continue;
                            }
                            // Keeps only assistant messages that have HistoryMedia, replaces each
                            // Response with the media-assigned text, and drops those that end up
                            // empty.
                            var assigned = snapshot.Messages
                                .Where(m => m.Role == "assistant" && !string.IsNullOrEmpty(m.HistoryMedia))
                                .Select(m => m with { Response = media.AssignResponse(m.HistoryMedia!, m.Response) })
                                .Where(m => !string.IsNullOrEmpty(m.Response)).ToArray();
                            MuseHistory.SaveMedia(
                                snapshot with { Messages = assigned },
                                images, media.Attachments ?? Array.Empty<ThreadAttachment>(), GeneratedFileCache.Current);
                            SupportLog.Current.Write("MuseMediaSaved", detail: new
                            {
                                generations = assigned.Length,
                                images = images.Length,
                                files = media.Attachments?.Length ?? 0,
                                failedImages = images.Count(i => i.Error)
                            });
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // A failure is logged per view and the loop moves on to the remaining views.
                SupportLog.Current.Write("MuseCaptureFailed", "Warning", exception: error);
            }
        }
        // Runs once after every view has been processed and is not awaited.
        MuseHistory.FlushAsync();
    }

    /// <summary>
    /// Builds a modal history window. Records are read once here, and the reload button reads them
    /// again. Refresh rebuilds the message list for the selected URL.
    /// </summary>
    private void MuseHistoryClick(object sender, RoutedEventArgs e)
    {
        var records = MuseHistory.ReadVisible();
        var window = new Window { Owner = this, Title = "Muse 会話履歴", Width = 850, Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = "表示順の発言を個別に記録。質問と回答の対応は推定しません。\nPC保存先："
                + MuseHistory.Root + "\n" + MuseHistory.SyncStatus + "（同期はログイン先で記録した対象分のみ）",
            TextWrapping = TextWrapping.Wrap
        });
        // The URL list is computed from the records read at open time, so reload refreshes the
        // messages but not this list.
        var select = new ComboBox
        {
            ItemsSource = records.Select(r => r.Url).Distinct().ToArray(),
            Margin = new Thickness(0, 8, 0, 8)
        };
        top.Children.Add(select);
        var reload = new Button { Content = "再読み込み" };
        top.Children.Add(reload);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var messages = new StackPanel();
        var scroll = new ScrollViewer { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        void Refresh()
        {
            messages.Children.Clear();
            var selected = select.SelectedItem as string;
            // Messages longer than 100000 characters are left out of the list.
            foreach (var message in records.Where(r => r.Url == selected && r.Text.Length <= 100_000))
            {
                messages.Children.Add(new TextBlock { Text = $"[{message.Role}] {message.CreatedAt}", FontWeight = FontWeights.Bold });
                if (!string.IsNullOrWhiteSpace(message.ResponseMarkdown))
                {
                    var label = message.Role == "user" ? "質問" : "回答";
                    messages.Children.Add(new TextBlock { Text = $"{label}（Markdown）", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 0) });
                    var rendered = MarkdownRenderer.Render(message.ResponseMarkdown);
                    rendered.Margin = new Thickness(12, 3, 0, 0);
                    messages.Children.Add(rendered);
                }
                messages.Children.Add(new TextBox { Text = message.Text, TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true, IsReadOnly = true });
                messages.Children.Add(new Separator());
            }
        }
        select.SelectionChanged += (_, _) => Refresh();
        reload.Click += (_, _) =>
        {
            records = MuseHistory.ReadVisible();
            Refresh();
        };
        // Preselects the current page's URL, cut to scheme, host and path with any trailing slash
        // removed, so it can equal a stored Url. A value that is not in the list leaves the index
        // at -1, so the first item is chosen below.
        select.SelectedItem = MuseHistory.IsMuse(Web.CoreWebView2?.Source) ? new Uri(Web.CoreWebView2.Source).GetLeftPart(UriPartial.Path).TrimEnd('/') : null;
        if (select.SelectedIndex < 0 && select.Items.Count > 0)
        {
            select.SelectedIndex = 0;
        }
        window.Content = root;
        window.ShowDialog();
    }

    /// <summary>
    /// Creates the Network folder first so that opening it through the shell does not fail when it
    /// does not exist yet.
    /// </summary>
    private void OpenNetworkConversationsClick(object sender, RoutedEventArgs e)
    {
        var folder = Path.Combine(ConversationRecord.Folder, "Network");
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Registers the script for every future document, then runs it once on the document already
    /// loaded.
    /// </summary>
    private async Task InstallNetworkCaptureAsync(CoreWebView2 core)
    {
        var script = ReadEmbeddedText("NetworkCapture.js");
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        await core.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// promptModeGate serializes calls, so removing and re-adding the script for each core cannot
    /// interleave.
    /// </summary>
    private async Task SetPromptModeAsync(CoreWebView2 core)
    {
        await promptModeGate.WaitAsync();
        try
        {
            var paid = LicenseRuntime.Current.PaidFeatures;
            PromptInjectionEnabled.IsEnabled = true;
            // When paid features are not available, the injection checkbox is forced off.
            if (!paid)
            {
                PromptInjectionEnabled.IsChecked = false;
            }
            var template = AppliedAiTemplate(core);
            // A template produces its trimmed instruction followed by a separator line. Without
            // one, the added prompt comes from BrowserPrompt.Prepare(""), which may be null.
            var localAdded = template is null ? BrowserPrompt.Prepare("")?.AddedPrompt : template.Instruction.Trim() + "\n\n--- ユーザーの質問 ---\n";
            // Mode is "inject" when the checkbox is checked or there is a non-blank local added
            // prompt, and "normal" otherwise.
            var mode = PromptInjectionEnabled.IsChecked == true || !string.IsNullOrWhiteSpace(localAdded) ? "inject" : "normal";
            var script = $"window.__melronexPromptMode = '{mode}';";
            HistoryStorage.RegisterAddedPrompt(localAdded);
            // The string values are JSON-serialized so quotes and newlines become valid JavaScript
            // literals. Source is "template", else "server" when checked, else "local".
            script += $"window.__melronexLocalAddedPrompt = {JsonSerializer.Serialize(localAdded)};";
            script += $"window.__melronexPromptSource = {JsonSerializer.Serialize(template is not null ? "template" : PromptInjectionEnabled.IsChecked == true ? "server" : "local")};";
            // Removes the earlier registration for this core so documents created later get only
            // the newest mode.
            if (promptModeScripts.TryGetValue(core, out var previous))
            {
                core.RemoveScriptToExecuteOnDocumentCreated(previous);
            }
            // The registration id is stored for the next call to remove, and the script also runs
            // now on the current page.
            promptModeScripts[core] = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            await core.ExecuteScriptAsync(script);
        }
        finally
        {
            promptModeGate.Release();
        }
    }
    private static string ReadEmbeddedText(string name)
    {
        return BrowserScripts.ReadText(name);
    }
    /// <summary>
    /// Shows a notice for send-failed messages posted by the page and ignores all other messages or
    /// bad JSON. It then applies the prompt mode and registers the prompt runtime with the test
    /// prompt embedded as a JSON string literal. The runtime is added only for documents created
    /// later and is not run on the current one.
    /// </summary>
    private async Task InstallPromptTestAsync(CoreWebView2 core)
    {
        core.WebMessageReceived += (_, args) =>
        {
            try
            {
                using var message = JsonDocument.Parse(args.WebMessageAsJson);
                var e = message.RootElement;
                if (e.TryGetProperty("type", out var type)
                    && type.GetString() == "melronex-prompt-send-failed")
                {
                    ShowNotice(PromptTestFailure(e));
                }
            }
            catch (JsonException) { }
        };
        await SetPromptModeAsync(core);
        var script = BrowserScripts.PromptRuntime()
            .Replace("__MELRONEX_PROMPT_JSON__", JsonSerializer.Serialize(ReadEmbeddedText("TestPrompt.txt")));
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    /// <summary>
    /// Turns a failure message into user-facing text and logs its numeric diagnostics, each read as
    /// -1 when missing or not an int. For example, code "editor-count" with editorCount 2,
    /// buttonCount 1 and retryable false gives "送信中断：入力欄を1つに特定できません（入力欄:2／送信ボタン:1）。" followed by
    /// the advice to retry with only the original question.
    /// </summary>
    private string PromptTestFailure(JsonElement message)
    {
        string Message(string code) => code switch
        {
            "editor-count" => "入力欄を1つに特定できません",
            "button-count" => "送信ボタンを1つに特定できません",
            "empty" => "入力が空です",
            "already-prepared" => "追加指示付きの入力です。元の質問だけに戻してください",
            "input-failed" => "入力欄の書き換えを確認できません",
            "input-changed" => "処理中に入力内容が変わりました",
            "page-changed" => "処理中にページまたは入力欄が変わりました",
            "send-unavailable" => "送信ボタンが有効になりませんでした",
            "send-unconfirmed" => "ChatGPTの送信処理を確認できませんでした。画面と入力欄を確認してください",
            "server-failed" => "サーバーからプロンプトを取得できません。ログイン状態と接続を確認してください",
            "record-failed" => "追加指示を会話履歴に保存できませんでした",
            _ => "画面操作で予期しないエラーが発生しました"
        };
        // A missing code, or a JSON null, falls back to "unexpected", which maps to the default
        // message.
        var code = message.TryGetProperty("code", out var value) ? value.GetString() : "unexpected";
        var detail = Message(code ?? "unexpected");
        var editorCount = message.TryGetProperty("editorCount", out var editors) && editors.TryGetInt32(out var editorValue)
            ? editorValue : -1;
        var buttonCount = message.TryGetProperty("buttonCount", out var buttons) && buttons.TryGetInt32(out var buttonValue)
            ? buttonValue : -1;
        // Only a JSON true literal counts as retryable. A string "true" or a number does not.
        var retryable = message.TryGetProperty("retryable", out var retry) && retry.ValueKind == JsonValueKind.True;
        var inputLength = message.TryGetProperty("inputLength", out var inputLengthValue)
            && inputLengthValue.TryGetInt32(out var inputLengthCount)
            ? inputLengthCount : -1;
        var expectedLength = message.TryGetProperty("expectedLength", out var expectedLengthValue)
            && expectedLengthValue.TryGetInt32(out var expectedLengthCount)
            ? expectedLengthCount : -1;
        int DiagnosticMetric(string key) => message.TryGetProperty(key, out var metric)
            && metric.TryGetInt32(out var value) ? value : -1;
        SupportLog.Current.Write("PromptTestFailed", "Warning", windowId, detail: new
        {
            reason = detail,
            editorCount,
            buttonCount,
            retryable,
            inputLength,
            expectedLength,
            boundaryMarkerCount = DiagnosticMetric("boundaryMarkerCount"),
            comparisonLength = DiagnosticMetric("comparisonLength"),
            expectedComparisonLength = DiagnosticMetric("expectedComparisonLength"),
            mismatchOffset = DiagnosticMetric("mismatchOffset"),
            actualDifferenceLength = DiagnosticMetric("actualDifferenceLength"),
            expectedDifferenceLength = DiagnosticMetric("expectedDifferenceLength"),
            differenceFormatCount = DiagnosticMetric("differenceFormatCount"),
            differencePunctuationCount = DiagnosticMetric("differencePunctuationCount"),
            valueLength = DiagnosticMetric("valueLength"),
            textContentLength = DiagnosticMetric("textContentLength"),
            nonEditableChildren = DiagnosticMetric("nonEditableChildren")
        });
        return $"送信中断：{detail}（入力欄:{editorCount}／送信ボタン:{buttonCount}）。"
            + (retryable
                ? "追加指示を含む入力は確認済みです。入力を変えずにもう一度送信できます。"
                : "再試行時は元の質問だけを入力してください。");
    }
}
