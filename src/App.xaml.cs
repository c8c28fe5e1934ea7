/*
 * Wires application startup and shutdown around license state, server sync, logging and network
 * changes. OnStartup hooks save events and logging and sets the sync delegates. It shows the
 * startup dialog modally and shuts down unless it is confirmed; it then freezes the input policy
 * and lets LicenseChanged swap between the main and license windows. A one-second timer reassesses
 * the license and refreshes expiry notices. OnExit stops the timer, unsubscribes and disposes the
 * shared services.
 */
using System.Windows;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Melronex.Browser;

public partial class App : Application
{
    readonly DispatcherTimer licenseTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    LicenseWindow? licenseWindow;
    /// <summary>
    /// changingLicense blocks re-entry and keeps ExitIfNoWindows from shutting down mid-swap;
    /// startupComplete gates cloud use.
    /// </summary>
    bool changingLicense, startupComplete;

    protected override void OnStartup(StartupEventArgs e)
    {
        ConversationRecord.Saved += ServerSync.Current.Enqueue;
        ConversationRecord.BeforeSave += r =>
        {
            // Without paid features, sync user and server are cleared before every save.
            if (!LicenseRuntime.Current.PaidFeatures) { r.SyncUserId = null; r.SyncServer = null; }
        };
        DispatcherUnhandledException += (_, args) => SupportLog.Current.Write("UnhandledUiException", "Critical", exception: args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => SupportLog.Current.Write("UnhandledException", "Critical", exception: args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => SupportLog.Current.Write("UnobservedTaskException", "Error", exception: args.Exception);
        SupportLog.Current.Write("ApplicationStarted", "Information", detail: new
        {
            version = typeof(App).Assembly.GetName().Version?.ToString(),
            os = Environment.OSVersion.VersionString,
            framework = Environment.Version.ToString(),
            arch = RuntimeInformation.ProcessArchitecture.ToString()
        });
        base.OnStartup(e);
        HistoryStorage.CanSplit = () => LicenseRuntime.Current.PaidFeatures;
        ServerSync.Current.AuthorizeRequest = (request, login) => LicenseRuntime.Current.Attach(request, login);
        // Cloud sync stays off until the startup dialog has been accepted.
        ServerSync.Current.CanUseCloud = () => startupComplete && LicenseRuntime.Current.PaidFeatures;
        ServerSync.Current.SessionEstablished = StartupMemory.SaveSession;
        // The rejection callback may run off the UI thread, so it is marshalled to the dispatcher.
        ServerSync.Current.AuthenticationRejected = () => Dispatcher.BeginInvoke(() => LicenseRuntime.Current.SiteAuthenticationRejected());
        var startup = new StartupWindow();
        MainWindow = startup;
        // Both false and null from the dialog end the application.
        if (startup.ShowDialog() != true) { Shutdown(); return; }
        LicenseRuntime.Current.FreezeInputPolicy();
        startupComplete = true;
        if (!LicenseRuntime.Current.IsSite) FreeUsage.Current.RecordStartupAsync();
        LicenseRuntime.Current.Changed += LicenseChanged;
        // Called once directly to show the first window for the current license state.
        LicenseChanged();
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        // Pending sync work is flushed once at startup without awaiting it.
        ServerSync.Current.FlushAsync();
        licenseTimer.Tick += (_, _) =>
        {
            LicenseRuntime.Current.Reassess();
            foreach (var w in Windows.OfType<MainWindow>().ToArray()) w.UpdateLicenseExpiryNotice();
        };
        licenseTimer.Start();
    }

    /// <summary>
    /// Network events arrive off the UI thread; only a change to available triggers recovery.
    /// </summary>
    void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) { if (e.IsAvailable) Dispatcher.BeginInvoke(RecoverConnection); }
    void NetworkAddressChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(RecoverConnection);
    async void RecoverConnection()
    {
        // Free-usage data is flushed before sync data, one after the other.
        await FreeUsage.Current.FlushAsync();
        await ServerSync.Current.FlushAsync();
    }

    void LicenseChanged()
    {
        // Changed may fire on any thread, so the call reruns on the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(LicenseChanged); return; }
        if (changingLicense) return;
        changingLicense = true;
        try
        {
            // The field is cleared before Close so a re-entrant call sees no license window.
            if (LicenseRuntime.Current.LocalAllowed) { if (!Windows.OfType<MainWindow>().Any()) { var window = new MainWindow(); MainWindow = window; window.Show(); } var old = licenseWindow; licenseWindow = null; old?.Close(); }
            else
            {
                if (licenseWindow == null) { licenseWindow = new(); MainWindow = licenseWindow; licenseWindow.Show(); }
                // The license window is shown before main windows close, so a window stays open
                // throughout.
                foreach (var w in Windows.OfType<MainWindow>().ToArray()) w.Close();
                licenseWindow.UpdateStatus();
            }
        }
        finally { changingLicense = false; }
    }

    public void ExitIfNoWindows()
    {
        // Skipped during a license window swap.
        if (!changingLicense && Windows.Count == 0) Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer stops first so no tick reaches the disposed license runtime.
        licenseTimer.Stop();
        LicenseRuntime.Current.Dispose();
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        FreeUsage.Current.Dispose();
        ServerSync.Current.Dispose();
        SupportLog.Current.Write("ApplicationExited", "Information", detail: new { code = e.ApplicationExitCode });
        base.OnExit(e);
    }
}
