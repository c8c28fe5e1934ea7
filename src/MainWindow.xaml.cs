/*
 * Manages the window's edition and licensing state, the Word export of saved conversations, and
 * the setup of each WebView2 view. Change events from LicenseRuntime, ServerSync and SupportLog
 * are moved onto the dispatcher and then rebuild the header, the paid-feature controls, input
 * protection and the prompt mode of every tracked core. EnablePaidAsync selects the paid edition,
 * asks for a login, and refreshes the license. If paid features still are not granted, its finally
 * block goes back to the free edition and saves the choice. InitializeCoreAsync prepares one core:
 * it installs the protection, prompt and capture scripts, wires its navigation events, starts the
 * capture timer and navigates. The closed flag is checked again after awaits, so no work touches
 * the window once it has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser;

public partial class MainWindow
{
    /// <summary>
    /// Raised by LicenseRuntime.Changed, which may fire off the UI thread, so the method re-posts
    /// itself to the dispatcher before touching controls. Errors are logged, not rethrown, because
    /// an async void handler would otherwise crash the app.
    /// </summary>
    private async void UpdateLicenseFeatures()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(UpdateLicenseFeatures);
            return;
        }
        // The call queued by BeginInvoke may run after the window has closed, so the closed flag
        // is checked on the UI thread before any control is touched.
        if (closed) return;
        try
        {
            UpdateEditionHeader();
            await UpdateInputProtectionAsync();
            // ToArray copies the keys first, so the loop walks a fixed set of cores even though
            // other UI work can run while each SetPromptModeAsync is awaited.
            foreach (CoreWebView2 coreWebView2 in promptModeScripts.Keys.ToArray())
                await SetPromptModeAsync(coreWebView2);
            UpdateSyncStatus();
            UpdateAiPromptState(null);
        }
        catch (Exception exception)
        {
            SupportLog.Current.Write("LicenseFeaturesUpdateFailed", "Error", windowId, exception: exception);
        }
    }

    private void RegisterClick(object sender, RoutedEventArgs e) => RegistrationDialog.Show(this);
    private void SubscriptionClick(object sender, RoutedEventArgs e)
    {
        string? url = LicenseRuntime.Current.SubscriptionUrl;
        // A null SubscriptionUrl shows a message box instead. A set URL is handed to the shell
        // with UseShellExecute, so the system's default handler opens it rather than it being run
        // as a program.
        if (url != null)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        else
        {
            MessageBox.Show(this, "契約ページが設定されていません。管理者へ確認してください。");
        }
    }
    private void UpdateSyncStatus()
    {
        // The whole update is queued with BeginInvoke, so this method is safe to call from
        // ServerSync.Changed on any thread. Even on the UI thread it runs later, not inline.
        Dispatcher.BeginInvoke(() => {
            if (closed)
                return;
            var client = ServerSync.Current;
            bool paid = LicenseRuntime.Current.PaidFeatures;
            UpdateEditionHeader();
            UpdateLicenseExpiryNotice();
            string service = client.IsAuthenticated ? "ログイン済み：" + client.DisplayName + " / " + client.Server : "未ログイン";
            // The suffix depends on the edition. A paid edition shows the sync client's Status. An
            // unpaid site build shows a site-authentication message. Otherwise it shows the
            // free-edition text about saving conversations locally.
            SyncStatus.Text = service + " / " + (paid
                ? client.Status
                : LicenseRuntime.Current.IsSite
                    ? "サイト認証を確認してください。会話履歴はPCに保存します。"
                    : "無償版：会話をPCへ自動保存します。有償機能は切り替えボタンから利用できます。");
            ServiceLoginButton.Content = client.IsAuthenticated ? "再ログイン" : "ログイン";
            ServiceLoginButton.ToolTip = service;
        });
    }
    private void UpdateEditionHeader()
    {
        bool paid = LicenseRuntime.Current.PaidFeatures;
        ApplyPaidFeatureVisibility(paid);
        // Three cases give four labels. Unpaid gives the free label. Paid on a site build gives
        // the site label. Paid with Claims.Reason equal to "subscription" gives the paid label.
        // Any other paid case, including null Claims, gives the trial label.
        EditionStatusText.Text = paid ? LicenseRuntime.Current.IsSite ? "サイト版利用中" : LicenseRuntime.Current.Claims?.Reason == "subscription" ? "有償版利用中" : "有償版評価中" : "無償版利用中";
        // The upgrade button is hidden when paid features are already active and on site builds,
        // so it appears only for a free non-site edition.
        UpgradeButton.Visibility = paid || LicenseRuntime.Current.IsSite ? Visibility.Collapsed : Visibility.Visible;
        SplitHistory.IsChecked = HistoryStorage.EffectiveSplit;
        HistoryButton.Content = paid ? "質問履歴から入力" : "質問履歴から入力（有償）";
        WordButton.Content = paid ? "Word出力" : "Word出力（有償）";
        SplitHistory.Content = paid ? "AI別に保存" : "AI別に保存（有償）";
        ReviewCapture.Content = paid ? "会話を確認・保存" : "会話を確認・保存（有償）";
        PromptInjectionEnabled.Content = paid ? "サーバープロンプトを追加する" : "サーバープロンプトを追加する（有償）";
    }
    private void ApplyPaidFeatureVisibility(bool paid)
    {
        Visibility visibility = paid ? Visibility.Visible : Visibility.Collapsed;
        // ReviewCapture is left out of the IsEnabled assignment because its enabled state also
        // depends on whether any captured conversations are displayed. That is set after the loop.
        foreach (FrameworkElement element in new FrameworkElement[] { HistoryButton, WordButton, SplitHistory, ReviewCapture, PromptInjectionEnabled, PaidAiPanel })
        {
            element.Visibility = visibility;
            if (element != ReviewCapture)
                element.IsEnabled = paid;
        }
        AiManageButton.IsEnabled = paid;
        AiInspectButton.IsEnabled = paid;
        AiPurposeChoice.IsEnabled = paid;
        // Templates need paid features and a purpose other than AiDisabledPurpose. The workspace
        // and generate buttons then copy this result on the next line.
        AiTemplateChoice.IsEnabled = paid && AiPurposeChoice.SelectedItem as string != AiDisabledPurpose;
        AiWorkspaceButton.IsEnabled = AiGenerateButton.IsEnabled = AiTemplateChoice.IsEnabled;
        AiPromptState.Visibility = visibility;
        // On losing paid features, checked options are reset and every owned window tagged
        // "MelronexPaidFeature" is closed, for example the Word export dialog. ToArray is needed
        // because closing a window changes OwnedWindows.
        if (!paid)
        {
            // Resetting PromptInjectionEnabled and the AI purpose makes sure unpaid users keep no
            // paid option switched on after losing the license.
            ReviewCapture.IsEnabled = false;
            PromptInjectionEnabled.IsChecked = false;
            if (AiPurposeChoice.SelectedItem as string != AiDisabledPurpose)
                AiPurposeChoice.SelectedItem = AiDisabledPurpose;
            foreach (Window window in OwnedWindows.Cast<Window>().Where(w => w.Tag as string == "MelronexPaidFeature").ToArray())
                window.Close();
        }
        else
        {
            // On a paid edition, review is offered only when displayedKeys holds at least one
            // captured conversation.
            ReviewCapture.IsEnabled = displayedKeys.Length != 0;
        }
    }

    private void ShowStartupChoiceClick(object sender, RoutedEventArgs e)
    {
        // A checked box gives SkipStartup false. An unchecked or indeterminate (null) box gives
        // true. The with expression saves a changed copy of the preferences read from storage.
        EditionPreferences settings = EditionPreferences.Read();
        (settings with { SkipStartup = ShowStartupChoice.IsChecked != true }).Save();
    }
    private void ServerLoginClick(object sender, RoutedEventArgs e)
    {
        if (!LicenseRuntime.Current.IsSite && !ServerSync.Current.IsAuthenticated)
        {
#pragma warning disable CS4014
            EnablePaidAsync();
#pragma warning restore CS4014
            return;
        }
        ServerLoginDialog.Show(this);
        // The license is refreshed after the login dialog returns, without awaiting, so the window
        // does not block.
        _ = LicenseRuntime.Current.RefreshAsync();
    }
    private void UpgradeClick(object sender, RoutedEventArgs e) => _ = EnablePaidAsync();
    private async System.Threading.Tasks.Task EnablePaidAsync()
    {
        // The upgrading flag is checked and set on the UI thread. This stops a second run started
        // from the button or the RequirePaid prompt while one is still in progress.
        if (upgrading)
            return;
        upgrading = true;
        UpgradeButton.IsEnabled = false;
        try
        {
            // The paid edition is selected before the refresh, so the refresh asks for paid
            // entitlements. The finally block undoes this if they are not granted.
            LicenseRuntime.Current.SelectEdition(true);
            if (!ServerSync.Current.IsAuthenticated)
                ServerLoginDialog.Show(this);
            await LicenseRuntime.Current.RefreshAsync();
            if (!LicenseRuntime.Current.PaidFeatures)
                ShowNotice("有償機能にはログインと有効な評価期間または契約が必要です。無償機能は引き続き使えます。");
        }
        catch (Exception exception) { SupportLog.Current.Write("EditionUpgradeFailed", "Warning", null, null, null, exception); ShowNotice("有償版へ切り替えられませんでした。無償機能は引き続き使えます。"); }
        finally
        {
            // This runs on success, failure or exception alike. If paid features are not active
            // after the attempt, the edition goes back to free so the app stays usable.
            if (!LicenseRuntime.Current.PaidFeatures)
                LicenseRuntime.Current.SelectEdition(false);
            PromptInjectionEnabled.IsChecked = LicenseRuntime.Current.PaidFeatures;
            (EditionPreferences.Read() with { Paid = LicenseRuntime.Current.PaidRequested }).Save();
            upgrading = false;
            UpgradeButton.IsEnabled = true;
            // All license-dependent UI is rebuilt once the attempt finishes, whatever its outcome.
            UpdateLicenseFeatures();
        }
    }

    /// <summary>
    /// Returns true at once when paid. Otherwise it asks the user, and a Yes starts the upgrade. It
    /// still returns false, so the caller stops this action and the user must try again after
    /// upgrading.
    /// </summary>
    private bool RequirePaid(string feature)
    {
        if (LicenseRuntime.Current.PaidFeatures)
            return true;
        if (MessageBox.Show(this, "「" + feature + "」は有償版の機能です。\n\nサーバープロンプト、質問履歴から入力、Word出力、AI別保存、会話確認・保存を利用できます。\n無償版でも会話はPCへ自動保存されます。\n\n有償版を試す／ログインへ進みますか？", "有償版のご案内", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            _ = EnablePaidAsync();
        return false;
    }
    private async void ExportWordClick(object sender, RoutedEventArgs e)
    {
        if (!RequirePaid("Word出力"))
            return;
        var trigger = (Button)sender;
        trigger.IsEnabled = false;
        try
        {
            (var sessions, int failed, int recovered) = await System.Threading.Tasks.Task.Run(() => WordHistoryExport.Read(ConversationRecord.Folder));
            sessions.AddRange(MuseExports.Sessions(MuseHistory.ReadVisible()));
            // The window may close during the background read, so the dialog is not built in that
            // case.
            if (closed) return;
            if (sessions.Count == 0)
            {
                ShowNotice("Wordに出力できる保存済みの会話履歴がありません。" + (failed > 0 ? $" 読み込み失敗: {failed}件" : ""));
                return;
            }
            // The Tag marks this window as a paid feature, so ApplyPaidFeatureVisibility closes it
            // if paid features are lost while it is open.
            var dialog = new Window { Owner = this, Tag = "MelronexPaidFeature", Title = "セッション単位でWordに出力", Width = 850, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var root = new DockPanel { Margin = new Thickness(16) };
            var heading = new TextBlock { Text = $"同じセッションの会話を時刻順に、1つのWordファイルにまとめます。\n読み込み失敗: {failed}件 ／ Markdownを保存データから補完: {recovered}件", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            var save = new Button { Content = "選択したセッションをWordに保存", Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(save, Dock.Bottom);
            root.Children.Add(save);
            var list = new ListBox { ItemsSource = sessions, DisplayMemberPath = "Label" };
            // The list is added last, so the DockPanel gives it the space left between the heading
            // and the bottom status and save button.
            root.Children.Add(list);
            string currentSessionId = ConversationRecord.SessionIdFromUrl(Web.CoreWebView2?.Source ?? "");
            // A Muse page builds its key with MuseExports.SessionKey. Any other page builds
            // "remote:" plus the session id taken from the URL, to match the Key of the stored
            // sessions.
            string currentKey = MuseHistory.IsMuse(Web.CoreWebView2?.Source) ? MuseExports.SessionKey(Web.CoreWebView2.Source)
                : "remote:" + currentSessionId;
            // The check above guarantees at least one session, so sessions[0] is a safe fallback
            // when the current page matches none.
            list.SelectedItem = sessions.FirstOrDefault(s => s.Key == currentKey) ?? sessions[0];
            list.SelectionChanged += delegate { status.Text = (list.SelectedItem as WordHistorySession)?.Preview ?? ""; };
            save.Click += async delegate
            {
                // The license is checked again at save time, because it may have lapsed while the
                // dialog was open.
                if (!RequirePaid("Word出力"))
                    return;
                if (list.SelectedItem is not WordHistorySession session)
                    return;
                var dialogPicker = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "会話セッションのWord保存",
                    Filter = "Word文書 (*.docx)|*.docx",
                    DefaultExt = ".docx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = session.FileName
                };
                // The file picker is owned by the export dialog. Cancelling it leaves everything
                // unchanged.
                if (dialogPicker.ShowDialog(dialog) != true) return;
                // Both controls are disabled while writing, so a second save cannot start. The
                // finally block below turns them back on.
                save.IsEnabled = list.IsEnabled = false;
                status.Text = "Wordファイルを作成しています…";
                try
                {
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // The session's Provider picks the writer. "Muse Web" sessions go through
                        // MuseExports, and all others through WordHistoryExport.
                        if (session.Provider == "Muse Web") MuseExports.WriteWord(dialogPicker.FileName, session);
                        else WordHistoryExport.Write(dialogPicker.FileName, session);
                    });
                    status.Text = $"{session.Turns.Count}件の会話を保存しました。\n{dialogPicker.FileName}";
                }
                catch (Exception exception)
                {
                    status.Text = "保存できませんでした。ファイルがWordで開かれていないか、保存先の権限を確認してください。";
                    SupportLog.Current.Write("WordExportFailed", "Error", null, null, null, exception);
                }
                finally { save.IsEnabled = list.IsEnabled = true; }
            };
            dialog.Content = root;
            // ShowDialog blocks until the dialog closes, so the outer finally turns the trigger
            // button back on only after export is finished.
            dialog.ShowDialog();
        }
        catch (Exception exception)
        {
            ShowNotice("会話履歴を読み込めませんでした。");
            SupportLog.Current.Write("WordHistoryReadFailed", "Error", null, null, null, exception);
        }
        finally { if (!closed) trigger.IsEnabled = true; }
    }

    /// <summary>
    /// CaptureTick runs every two seconds. The constructor attaches the handler, and each
    /// InitializeCoreAsync call starts the timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer captureTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    private readonly Dictionary<string, ConversationRecord> captured = [];
    private readonly Dictionary<string, int> stableCounts = [];
    private string captureStage = "idle";
    /// <summary>
    /// A non-empty displayedKeys array is what enables ReviewCapture on a paid edition.
    /// </summary>
    private string[] displayedKeys = [];

    private readonly Dictionary<string, (string Fingerprint, long Tick)> imageAttempts = [];
    private readonly Dictionary<CoreWebView2, InputGuard> inputGuards = [];
    /// <summary>
    /// A single-slot semaphore: at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim inputPolicyGate = new(1, 1);
    private readonly Dictionary<CoreWebView2, (int User, int Assistant)> museSavedCounts = [];
    private readonly Dictionary<CoreWebView2, (string Key, long Started)> museMediaAttempts = [];
    private readonly Dictionary<CoreWebView2, string> museStorageStates = [];
    private readonly Dictionary<(CoreWebView2 Core, string Conversation), ConversationRecord> submissionRecords = [];
    private readonly Dictionary<CoreWebView2, string> promptModeScripts = [];
    private readonly SemaphoreSlim promptModeGate = new(1, 1);
    /// <summary>
    /// The main view. The constructor places it in BrowserHost and registers it in llmViews under
    /// GeminiUrl. Event handlers compare against it to decide whether a core drives the window's
    /// own UI.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2 Web = new();
    private readonly Dictionary<string, Microsoft.Web.WebView2.Wpf.WebView2> llmViews = [];
    private readonly Dictionary<CoreWebView2, bool> pageLoading = [];
    private readonly Dictionary<CoreWebView2, LocalConversationIdentity> localIdentities = [];
    /// <summary>
    /// The address InitializeBrowserAsync passes to InitializeCoreAsync for the main view.
    /// </summary>
    private string requestedAddress = GeminiUrl;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. The value tags this window's log
    /// entries.
    /// </summary>
    private readonly string windowId = Guid.NewGuid().ToString("N");
    // The first view's address; BrowserFavorites.Defaults lists the same page.
    private const string GeminiUrl = "https://gemini.google.com/app";
    // Every handler runs on the UI thread, so plain fields are enough for these guards.
    private bool closed, loading, capturePolling, reviewing, threadExporting, retryRequested, retryDomImages, switchingLlm, upgrading;
    // Set by the opener of a pop-up, whose page the opener supplies.
    private bool suppliedByOpener;
    /// <summary>
    /// Holds the main view's setup task, so InitializeBrowserAsync starts it only once.
    /// </summary>
    private System.Threading.Tasks.Task? initialization;
    private long lastInputPolicyNotice, lastCopilotDiagnostic;
    private bool inputPolicyNoticeDismissed;
    private string? lastCaptureDiagnostic, lastCopilotSavedSummary;
    private List<ConversationRecord>? savedChatGptRecords;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "バージョン " + LicenseRuntime.AppVersion;
        RefreshAiTemplates();
        Title = "Melronex Browser " + LicenseRuntime.AppVersion;
        if (LicenseRuntime.Current.IsSite)
        {
            ServiceRegisterButton.Visibility = Visibility.Collapsed;
            ServiceBillingButton.Visibility = Visibility.Collapsed;
            ServiceLoginButton.Content = "サイトにログイン";
        }
        // The main view is added to the layout and to llmViews before any event can reach it.
        BrowserHost.Children.Add(Web);
        llmViews[GeminiUrl] = Web;
        SplitHistory.IsChecked = HistoryStorage.EffectiveSplit;
        PromptInjectionEnabled.IsChecked = LicenseRuntime.Current.PaidFeatures;
        ShowStartupChoice.IsChecked = !EditionPreferences.Read().SkipStartup;
        UpdateEditionHeader();
        ServerSync.Current.Changed += UpdateSyncStatus;
        LicenseRuntime.Current.Changed += UpdateLicenseFeatures;
        // Unsubscribing on close stops the shared LicenseRuntime from calling into a closed
        // window.
        Closed += delegate { LicenseRuntime.Current.Changed -= UpdateLicenseFeatures; };
        captureTimer.Tick += CaptureTick;
        SupportLog.Current.StatusChanged += UpdateLogStatus;
        SupportLog.Current.Write("WindowOpened", "Information", windowId);
    }

    /// <summary>
    /// SupportLog may raise StatusChanged off the UI thread, so the update is queued on the
    /// dispatcher. A null LastFailure clears the text.
    /// </summary>
    private void UpdateLogStatus() => Dispatcher.BeginInvoke(() =>
    {
        if (!closed)
            LogStatusText.Text = SupportLog.Current.LastFailure == null ? "" : "ログ保存に失敗しています（容量・権限を確認）";
    });

    private void OpenLogsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has an existing path to open. Nothing
            // changes if it already exists.
            Directory.CreateDirectory(SupportLog.Current.Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SupportLog.Current.Folder) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SupportLog.Current.Write("OpenLogsFailed", "Error", windowId, null, null, exception);
            ShowNotice("ログフォルダーを開けませんでした。保存先: " + SupportLog.Current.Folder);
        }
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await InitializeBrowserAsync();
        }
        catch (Exception exception)
        {
            // Any failure in browser setup, including the license check in InitializeCoreAsync,
            // ends up here rather than escaping the async void handler.
            ShowInitializationError(exception);
        }
    }

    /// <summary>
    /// The ??= starts the task on the first call. Later calls get the same task back, even if it
    /// has faulted.
    /// </summary>
    private System.Threading.Tasks.Task InitializeBrowserAsync() => initialization ??= InitializeCoreAsync(Web, requestedAddress, suppliedByOpener);
    private async void PromptInjectionEnabledClick(object sender, RoutedEventArgs e)
    {
        if (!LicenseRuntime.Current.PaidFeatures)
        {
            // For unpaid users the box is unchecked again and the upgrade prompt is shown, so the
            // option never stays on.
            PromptInjectionEnabled.IsChecked = false;
            RequirePaid("サーバープロンプト");
            return;
        }
        // Nothing is applied before the main view has a core.
        if (closed || Web.CoreWebView2 == null)
            return;
        try
        {
            foreach (CoreWebView2 core in promptModeScripts.Keys.ToArray())
                await SetPromptModeAsync(core);
        }
        catch (Exception exception)
        {
            ShowNotice("プロンプト設定を反映できませんでした: " + exception.Message);
            return;
        }
        // The description is shown only after every core has taken the new mode.
        PromptTestStatus.Text = PromptModeDescription;
    }

    private async System.Threading.Tasks.Task InitializeCoreAsync(Microsoft.Web.WebView2.Wpf.WebView2 view, string initialUrl, bool fromOpener = false)
    {
        // Setup refuses to run without local permission. The exception reaches WindowLoaded, which
        // shows it.
        if (!LicenseRuntime.Current.LocalAllowed) throw new InvalidOperationException("利用資格を確認してください。");
        CoreWebView2Environment environment = await EnvironmentTask.Value;
        // The closed flag is checked after each await, because the window may close while the
        // environment or core is being created.
        if (closed) return;
        await view.EnsureCoreWebView2Async(environment);
        if (closed) return;
        CoreWebView2 core = view.CoreWebView2;
        // Each core gets its own identity. SourceChanged feeds it every new address.
        localIdentities[core] = new LocalConversationIdentity();
        SupportLog.Current.Write("BrowserInitialized", "Information", windowId, null, new { environment.BrowserVersionString });
        core.Settings.IsStatusBarEnabled = true;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = true;
        await ApplyInputProtectionAsync(view, new Uri(initialUrl).GetLeftPart(System.UriPartial.Authority));
        await UpdateInputProtectionAsync();
        await InstallPromptTestAsync(core);
        // The page side of the prompt protocol answers through this view's own core.
        core.WebMessageReceived += (_, args) => OnWebMessageReceived(core, args);
        await InstallNetworkCaptureAsync(core);
        await EnableNetworkCaptureAsync(core);
        UpdateSyncStatus();
        // Each navigation is cancelled when local use is no longer allowed, or when BrowserAddress
        // rejects the URI. about:blank is still let through.
        core.NavigationStarting += delegate(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!LicenseRuntime.Current.LocalAllowed)
            {
                args.Cancel = true; return;
            }
            if (!BrowserAddress.TryParse(args.Uri, out _) && args.Uri != "about:blank")
            {
                args.Cancel = true;
                SupportLog.Current.Write("NavigationBlocked", "Warning", windowId);
                ShowNotice("このアプリで開けるのは HTTP / HTTPS のページです。");
                return;
            }
            // pageLoading is tracked for every core. Only the main view goes on to change the
            // reload button, the status text and the notices.
            pageLoading[core] = true;
            if (!ReferenceEquals(view, Web)) return;
            loading = true;
            SupportLog.Current.Write("NavigationStarted", "Information", windowId, args.Uri, new { args.NavigationId, args.IsRedirected });
            ReloadButton.Content = "停止";
            StatusText.Text = "読み込み中…";
            NoticePanel.Visibility = Visibility.Collapsed;
        };
        core.NavigationCompleted += delegate(object? _, CoreWebView2NavigationCompletedEventArgs args)
        {
            pageLoading[core] = false;
            if (!ReferenceEquals(view, Web)) return;
            loading = false;
            SupportLog.Current.Write("NavigationCompleted", args.IsSuccess ? "Information" : "Warning", windowId, null, new { args.NavigationId, args.IsSuccess, Status = args.WebErrorStatus.ToString(), args.HttpStatusCode });
            ReloadButton.Content = "更新";
            StatusText.Text = args.IsSuccess ? "準備完了" : $"読み込み未完了: {args.WebErrorStatus}";
            // A cancelled navigation, such as one stopped with the reload button, does not show a
            // failure notice.
            if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                ShowNotice($"ページを読み込めませんでした ({args.WebErrorStatus})。URLや接続を確認し、更新してください。");
            if (ReferenceEquals(view, Web)) UpdateNavigation();
        };
        core.SourceChanged += async delegate
        {
            if (ReferenceEquals(view, Web)) RefreshAiTemplates();
            // A failure to update the prompt mode is ignored, so the identity and address are
            // still updated.
            try { await SetPromptModeAsync(core); } catch { }
            localIdentities[core].Observe(core.Source);
            SupportLog.Current.Write("AddressChanged", "Information", windowId, core.Source);
            UpdateNavigation();
        };
        core.HistoryChanged += delegate
        {
            if (ReferenceEquals(view, Web)) UpdateNavigation();
        };
        core.DocumentTitleChanged += delegate
        {
            if (ReferenceEquals(view, Web)) Title = core.DocumentTitle + " — Melronex Browser " + LicenseRuntime.AppVersion;
        };
        core.NewWindowRequested += BrowserNewWindowRequested;
        core.WindowCloseRequested += delegate
        {
            // Only the main view's page can close the whole window.
            if (ReferenceEquals(view, Web)) Close();
        };
        core.ProcessFailed += delegate(object? _, CoreWebView2ProcessFailedEventArgs args)
        {
            SupportLog.Current.Write("BrowserProcessFailed", "Error", windowId, null, new { Kind = args.ProcessFailedKind.ToString() });
            // An unresponsive renderer may recover, so the notice asks the user to wait. Any other
            // failure kind asks for a restart.
            ShowNotice(args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                ? "ブラウザの画面が一時的に応答していません。処理の回復を待っています。"
                : $"ブラウザの処理が停止しました ({args.ProcessFailedKind})。アプリを閉じて起動し直してください。");
        };
        ReloadButton.IsEnabled = true;
        captureTimer.Start();
        // For a pop-up the opener supplies the page, so navigating here would replace it.
        if (!fromOpener) core.Navigate(initialUrl);
        // The update check runs without being awaited, so setup finishes at once.
        OfferBrowserUpdateAsync();
    }

    /// <summary>
    /// Async void because initialization starts it without awaiting. CheckAsync turns every failure
    /// into null, so no update and a failed check both show nothing.
    /// </summary>
    private async void OfferBrowserUpdateAsync()
    {
        string? latest = await BrowserUpdate.CheckAsync();
        // The window may have closed while the check was running, so the notice is shown only if
        // it is still open.
        if (latest != null && !closed)
            ShowNotice($"新しいバージョン {latest} を公開しています。次のページから更新してください: {BrowserUpdate.Page}");
    }
}
