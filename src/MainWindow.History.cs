/*
 * Lets a paid user pick a saved question from history and write it into the open LLM page's input.
 * It also applies or lifts administrator input restrictions on the LLM WebViews and shows the
 * license expiry and renewal UI. HistoryClick reads records off the UI thread and shows a
 * filterable modal dialog. It then drives an inspect, write and verify exchange through
 * HistoryInsertRequest, rechecking after each await that the window is open and the same page is
 * still loaded. UpdateInputProtectionAsync sets the restriction banner and calls
 * ApplyInputProtectionAsync for every initialized view. ApplyInputProtectionAsync serializes
 * through inputPolicyGate and keeps one InputGuard per CoreWebView2 in inputGuards.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Melronex.Browser;

public partial class MainWindow
{
    /// <summary>
    /// This is an async void handler, so the catch block below is where its failures end; an
    /// exception escaping it would go to the dispatcher.
    /// </summary>
    async void HistoryClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePaid("質問履歴から入力")) return;
        var core = Web.CoreWebView2;
        if (core is null) return;

        try
        {
            // Reading the history runs on a worker thread, and the window may close during that
            // await, hence the closed check after it.
            var load = await Task.Run(() => HistoryStorage.Read(ConversationRecord.Folder));
            if (closed) return;
            var dialog = new Window { Owner = this, Tag = "MelronexPaidFeature", Title = "質問履歴 — 取得日時の古い順", Width = 800, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var root = new DockPanel { Margin = new Thickness(12) };
            var prompt = new TextBlock { Text = $"選択して「入力欄へ転記」を押してください。自動送信はしません。読み込み失敗: {load.Broken}件", TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(prompt, Dock.Top); root.Children.Add(prompt);
            var filters = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            var filterRow = new WrapPanel { };
            ComboBox providers = new() { Width = 140, Margin = new Thickness(4), ItemsSource = new[] { "すべて", "Gemini Web", "Gemini Workspace", "ChatGPT Web", "Copilot Web" }, SelectedIndex = 0 };
            // Both dates start at today, so the list first shows only records updated today until
            // the user widens or clears the range.
            DatePicker from = new() { Width = 145, Margin = new Thickness(4), SelectedDate = DateTime.Today };
            DatePicker to = new() { Width = 145, Margin = new Thickness(4), SelectedDate = DateTime.Today };
            filterRow.Children.Add(new TextBlock { Text = "生成AI", VerticalAlignment = VerticalAlignment.Center });
            filterRow.Children.Add(providers);
            filterRow.Children.Add(new TextBlock { Text = "取得日", VerticalAlignment = VerticalAlignment.Center });
            filterRow.Children.Add(from);
            filterRow.Children.Add(new TextBlock { Text = "～", VerticalAlignment = VerticalAlignment.Center });
            filterRow.Children.Add(to);
            var clearFilter = new Button { Content = "条件をクリア" };
            filterRow.Children.Add(clearFilter);
            filters.Children.Add(filterRow);
            var keywordRow = new DockPanel();
            keywordRow.Children.Add(new TextBlock { Text = "質問のキーワード", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) });
            var keyword = new TextBox { Margin = new Thickness(4), ToolTip = "質問文の部分一致。英字の大文字・小文字は区別しません。" };
            keywordRow.Children.Add(keyword);
            filters.Children.Add(keywordRow);
            var count = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
            filters.Children.Add(count);
            DockPanel.SetDock(filters, Dock.Top); root.Children.Add(filters);
            var transfer = new Button { Content = "入力欄へ転記", IsEnabled = false };
            DockPanel.SetDock(transfer, Dock.Bottom); root.Children.Add(transfer);
            var preview = new TextBox { IsReadOnly = true, Height = 140, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel.SetDock(preview, Dock.Bottom); root.Children.Add(preview);
            var list = new ListBox();
            // The transfer text is computed once per record and reused by both the preview and the
            // final insert, so they always match.
            var entries = load.Records.Select(record => (record, transfer: HistoryStorage.TransferText(record))).ToList();
            // Rebuilds the list from entries under the current filters and keeps the previous
            // selection by record Id when that record still passes.
            void Refresh()
            {
                // Captures the selected record's Id before Items.Clear drops the selection.
                var selected = list.SelectedItems.Cast<ListBoxItem>().Take(1).Select(item => item.Tag as string).FirstOrDefault();
                list.Items.Clear();
                var selectedProvider = providers.SelectedIndex <= 0 ? null : (string)providers.SelectedItem;
                foreach (var entry in entries)
                {
                    var providerMatch = selectedProvider is null || entry.record.Provider == selectedProvider;
                    // Together with the next line this makes both ends whole days: with from and
                    // to both set to day D, a record passes when D 00:00 <= UpdatedAt < D+1 00:00.
                    var afterStart = !from.SelectedDate.HasValue || entry.record.UpdatedAt >= from.SelectedDate.Value.Date;
                    var beforeEnd = !to.SelectedDate.HasValue || entry.record.UpdatedAt < to.SelectedDate.Value.Date.AddDays(1);
                    // NFKC plus invariant lowercasing on both sides lets full-width "ＡＢＣ" in
                    // either the keyword or the prompt match "abc" in the other.
                    var term = keyword.Text.Normalize(System.Text.NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture);
                    var prompt = entry.record.Prompt.Normalize(System.Text.NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture);
                    // An empty keyword matches every record.
                    var keywordMatch = term.Length == 0 || prompt.Contains(term, StringComparison.Ordinal);
                    if (!providerMatch || !afterStart || !beforeEnd || !keywordMatch) continue;
                    // The label shows at most the first 42 characters of the prompt; shorter
                    // prompts are shown whole.
                    var item = new ListBoxItem { Tag = entry.record.Id, Content = $"[{entry.record.UpdatedAt:yyyy-MM-dd HH:mm}] {entry.record.Provider} {entry.record.Prompt[..Math.Min(42, entry.record.Prompt.Length)]}" };
                    if (Equals(item.Tag, selected)) item.IsSelected = true;
                    list.Items.Add(item);
                }
                // Transfer is possible only with exactly one visible selected item; otherwise the
                // stale preview is cleared.
                transfer.IsEnabled = list.SelectedItems.Count == 1;
                if (list.SelectedItems.Count != 1) preview.Text = string.Empty;
                count.Text = $"{list.Items.Count}件 / 全{entries.Count}件";
            }
            providers.SelectionChanged += (_, _) => Refresh();
            from.SelectedDateChanged += (_, _) => Refresh();
            to.SelectedDateChanged += (_, _) => Refresh();
            keyword.TextChanged += (_, _) => Refresh();
            clearFilter.Click += (_, _) => { providers.SelectedIndex = 0; from.SelectedDate = null; to.SelectedDate = null; keyword.Text = string.Empty; Refresh(); };
            Refresh();
            // The preview looks up the record by the Id kept in Tag; with duplicate Ids, First
            // takes the earliest entry.
            list.SelectionChanged += (_, _) => { transfer.IsEnabled = list.SelectedItems.Count == 1; preview.Text = list.SelectedItems.Count == 1 ? entries.First(entry => Equals(entry.record.Id, ((ListBoxItem)list.SelectedItems[0]).Tag)).transfer : string.Empty; };
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            transfer.Click += (_, _) => dialog.DialogResult = true;
            root.Children.Add(list);
            dialog.Content = root;
            if (dialog.ShowDialog() != true || list.SelectedItem is not ListBoxItem selected) return;
            // The license is checked again because it may have changed while the modal dialog was
            // open.
            if (!RequirePaid("質問履歴から入力")) return;
            // The current URL is captured so that each later await can detect a navigation and
            // abort rather than write into a different page.
            var currentSource = core.Source;
            if (CaptureProvider.ForUrl(currentSource) is null) { ShowNotice("対応するLLMの会話ページを開いてください。"); return; }
            // The input receives the question the preview showed, not the item's key.
            var text = entries.First(entry => Equals(entry.record.Id, selected.Tag)).transfer;
            var form = new HistoryInsertRequest { core = core };
            // The inspect step returns either an error or the input's current text.
            using var inspection = await form.Run(new { action = "inspect" });
            // Aborts silently if the window closed, the CoreWebView2 was replaced, or the page
            // navigated during the await.
            if (closed || !ReferenceEquals(core, Web.CoreWebView2) || core.Source != currentSource) return;
            if (inspection.RootElement.TryGetProperty("error", out var error)) { ShowNotice(error.GetString()); return; }
            var existing = inspection.RootElement.GetProperty("text").GetString() ?? "";
            // A non-empty input is replaced only after the user confirms with Yes.
            if (existing.Length > 0 && MessageBox.Show(this, "入力欄に文章があります。選択した履歴で置き換えますか？", "履歴の転記", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Repeated because the confirmation box gave time for the page to change.
            if (closed || !ReferenceEquals(core, Web.CoreWebView2) || core.Source != currentSource) return;
            // The text seen during inspection is sent as expected, together with the new text.
            using var result = await form.Run(new { action = "write", expected = existing, text });
            if (closed) return;
            if (result.RootElement.TryGetProperty("error", out error)) { ShowNotice(error.GetString()); return; }
            // Waits 150 ms before reading the input back in the verify step.
            await Task.Delay(150);
            if (closed || !ReferenceEquals(core, Web.CoreWebView2) || core.Source != currentSource) return;
            using var verification = await form.Run(new { action = "verify", text });
            if (closed || !ReferenceEquals(core, Web.CoreWebView2) || core.Source != currentSource) return;
            if (verification.RootElement.TryGetProperty("error", out error)) { ShowNotice(error.GetString()); return; }
            // Success hides any earlier notice and leaves sending to the user.
            NoticePanel.Visibility = Visibility.Collapsed;
            StatusText.Text = "質問を入力欄に転記しました。内容を確認して送信してください。";
        }
        catch (Exception ex)
        {
            // Any failure in loading, the dialog, or the page exchange is logged; the notice is
            // skipped if the window has already closed.
            SupportLog.Current.Write("HistoryTransferFailed", "Error", windowId, exception: ex);
            if (!closed) ShowNotice("履歴を利用できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// Applies the current license's input policy to one view, or lifts restrictions when managed
    /// input is off, then sets dev tools and accelerator keys to match.
    /// </summary>
    private async Task ApplyInputProtectionAsync(WebView2 view, string origin)
    {
        // Free path: an existing guard gets the same revision with nothing blocked. Without a
        // guard, a cached microphone restriction is cleared once per profile path, because
        // HashSet.Add returns false for a path already seen. This path does not take
        // inputPolicyGate.
        if (!LicenseRuntime.Current.ManagedInputEnabled)
        {
            var freeCore = view.CoreWebView2;
            if (inputGuards.TryGetValue(freeCore, out var existingGuard)) await existingGuard.ApplyAsync(new(existingGuard.Policy.Revision, false, false), origin);
            else if (LicenseRuntime.Current.HasCachedMicrophoneRestriction && freePermissionProfiles.Add(freeCore.Profile.ProfilePath))
                await InputGuard.ClearPreviousMicrophoneRestrictionsAsync(freeCore.Profile);
            view.AllowExternalDrop = true;
            freeCore.Settings.AreDevToolsEnabled = true;
            freeCore.Settings.AreBrowserAcceleratorKeysEnabled = true;
            return;
        }
        // With no effective policy, revision 0 with nothing blocked is used.
        var policy = LicenseRuntime.Current.EffectiveInputRestrictions ?? new InputPolicy(0, false, false);
        // Serializes policy application across views; the finally releases the gate on every path,
        // including the early return when closed.
        await inputPolicyGate.WaitAsync();
        try
        {
            if (closed) return;
            var core = view.CoreWebView2;
            var isNew = !inputGuards.TryGetValue(core, out var guard);
            if (isNew)
            {
                guard = new InputGuard(view);
                inputGuards[core] = guard;
                // Blocked notices are throttled to one per 2000 ms of TickCount64, and the log
                // records the guard's policy revision at that moment.
                guard.Blocked += kind =>
                {
                    if (Environment.TickCount64 - lastInputPolicyNotice < 2000) return;
                    lastInputPolicyNotice = Environment.TickCount64;
                    ShowNotice(kind == "files" ? "管理者の設定により、ファイル・画像・音声ファイルの添付は禁止されています。" : "管理者の設定により、マイクの利用は禁止されています。");
                    SupportLog.Current.Write("ManagedInputBlocked", "Information", windowId, null, new { kind, policyRevision = guard.Policy.Revision });
                };
                await guard.InitializeAsync();
            }
            var ready = guard ?? throw new InvalidOperationException("Input guard unavailable");
            // Computed before ApplyAsync against the guard's previous policy: old BlockFiles false
            // and new true counts as tightening, and so does the same change for the microphone.
            // Relaxing a block never does.
            var tightening = policy.BlockFiles && !ready.Policy.BlockFiles || policy.BlockMicrophone && !ready.Policy.BlockMicrophone;
            // A new guard is always applied; an existing one only when its policy differs from the
            // new one.
            if (isNew || ready.Policy != policy) await ready.ApplyAsync(policy, origin);
            SupportLog.Current.Write("InputPolicyApplied", "Information", windowId, null, new
            {
                revision = policy.Revision,
                blockFiles = policy.BlockFiles,
                blockMicrophone = policy.BlockMicrophone
            });
            // The reload advice is shown only when a real page is loaded, not about:blank.
            if (tightening && core.Source != "about:blank") ShowNotice("管理者の禁止設定を適用しました。設定変更前に取り込んだ添付を破棄するには、必要な入力を保存してページを再読み込みしてください。");
            var restricted = policy.BlockFiles || policy.BlockMicrophone;
            // Dev tools and browser accelerator keys stay off while either restriction is active.
            core.Settings.AreDevToolsEnabled = !restricted;
            core.Settings.AreBrowserAcceleratorKeysEnabled = !restricted;
        }
        catch (Exception ex)
        {
            InputPolicyText.Text = "管理者設定：適用失敗。保護が有効であることを確認できません。";
            SupportLog.Current.Write("InputProtectionFailed", "Error", windowId, exception: ex);
            // A view with no page or about:blank is disposed without asking; a loaded page is
            // disposed only if the user agrees to lose its input. In both cases the exception is
            // rethrown after the notice.
            var source = view.CoreWebView2?.Source;
            if (source is null || source == "about:blank") view.Dispose();
            else if (MessageBox.Show(this,
                "管理者の禁止設定を完全に適用できませんでした。\nこの画面を閉じると、入力中の文章・添付・録音は破棄されます。\n\nこの画面を閉じますか？",
                "管理者設定の適用エラー",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) view.Dispose();
            ShowNotice("管理者設定の適用に失敗しました。保護が有効であることを確認できません。入力内容を保存し、最新版のWebView2を確認してアプリを再起動してください。");
            throw;
        }
        finally { inputPolicyGate.Release(); }
    }
    private async Task UpdateInputProtectionAsync()
    {
        // Sets the banner and status text before applying the policy to each view, and writes the
        // final summary only after all views succeed. A rethrown failure leaves the failure text
        // set in ApplyInputProtectionAsync.
        var policy = LicenseRuntime.Current.EffectiveInputRestrictions;
        var restrictions = new List<string>();
        if (policy?.BlockFiles == true) restrictions.Add("ファイル・画像の添付禁止");
        if (policy?.BlockMicrophone == true) restrictions.Add("マイク利用禁止");
        InputPolicyPanel.Visibility = restrictions.Count > 0 && !inputPolicyNoticeDismissed ? Visibility.Visible : Visibility.Collapsed;
        InputPolicyText.Text = "管理者設定：適用を確認しています…";
        // Opening pages in the external browser is disabled while any restriction exists.
        ExternalBrowserButton.IsEnabled = restrictions.Count == 0;
        // ToArray takes a snapshot because the awaits inside the loop let llmViews change.
        foreach (var view in llmViews.Values.ToArray())
        {
            if (view.CoreWebView2 is not { } core) continue;
            var origin = Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
                ? uri.GetLeftPart(UriPartial.Authority) : new Uri(GeminiUrl).GetLeftPart(UriPartial.Authority);
            await ApplyInputProtectionAsync(view, origin);
        }
        InputPolicyText.Text = restrictions.Count > 0 && policy is not null
            ? "管理者設定：" + string.Join(" ／ ", restrictions) + $"（版 {policy.Revision}）" : string.Empty;
    }

    private void DismissInputPolicyClick(object sender, RoutedEventArgs e)
    {
        // The flag keeps the banner hidden on later calls to UpdateInputProtectionAsync.
        inputPolicyNoticeDismissed = true;
        InputPolicyPanel.Visibility = Visibility.Collapsed;
    }

    public void UpdateLicenseExpiryNotice()
    {
        if (closed) return;
        var runtime = LicenseRuntime.Current;
        // A null notice means nothing to show; the text is assigned only when the message changed.
        var notice = LicenseExpiryNotice.Create(runtime.Claims, runtime.VerifiedNow, runtime.PaidRequested, runtime.IsSite);
        LicenseExpiryPanel.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        if (notice is not null && LicenseExpiryText.Text != notice.Message) LicenseExpiryText.Text = notice.Message;
    }

    void LicenseRenewalClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Window { Owner = this, Title = "有償機能の継続について", Width = 540, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = "有償機能を継続するには、有効なライセンスが必要です。\n\n現在、課金によるライセンスの継続手続きは準備中です。提供開始後にサービス・料金ページでご案内します。\n\n期限後も、無償版でLLMの利用と会話のPC保存を続けられます。保存済みの会話ファイルは削除されません。", TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        root.Children.Add(status);
        var refresh = new Button { Content = "ライセンスを再確認", Margin = new Thickness(0, 12, 0, 0) };
        // The button is disabled while the refresh runs and is re-enabled in finally even if
        // RefreshAsync throws.
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            try { await LicenseRuntime.Current.RefreshAsync(); status.Text = LicenseRuntime.Current.Message; UpdateLicenseExpiryNotice(); }
            finally { refresh.IsEnabled = true; }
        };
        root.Children.Add(refresh);
        var subscribe = new Button { Content = "サービス・料金ページを開く", Margin = new Thickness(0, 8, 0, 0) };
        // Forwards the sender and event args of the click that opened this dialog, not the
        // subscribe button's.
        subscribe.Click += (_, _) => SubscriptionClick(sender, e);
        root.Children.Add(subscribe);
        var close = new Button { Content = "閉じる", Margin = new Thickness(0, 8, 0, 0), IsCancel = true };
        root.Children.Add(close);
        dialog.Content = root;
        dialog.ShowDialog();
    }

    /// <summary>
    /// Reports the problem both in the notice panel and in a modal warning box.
    /// </summary>
    void ShowMarkdownExportProblem(string message)
    {
        ShowNotice(message);
        MessageBox.Show(this, message, "Markdown出力を中断しました", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
