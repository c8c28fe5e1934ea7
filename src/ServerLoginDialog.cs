/*
 * Shows a modal, fixed-width login window around a LoginForm whose authenticate callback drives
 * LicenseRuntime and closes the dialog on success.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

public static class ServerLoginDialog
{
    private static void SetDialogTitle(Window dialog) => dialog.Title = "ログイン";

    public static void Show(Window owner)
    {
        Window dialog = new()
        { Owner = owner, Width = 420, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        StackPanel root = new() { Margin = new Thickness(24) };
        root.Children.Add(new LoginForm(null,
            async (service, id, password) =>
            {
                LoginDiagnostics.Step("認証の準備");
                string selected = ServiceProfiles.Selected?.Id ?? "www";
                // Outside the startup window, another service is only remembered for the next
                // start; returning false makes the form show its restart message.
                if (owner is not StartupWindow && service != selected) { StartupMemory.SelectNext(service); return false; }
                // From the startup window, the license state is reset and the service selected
                // before logging in.
                if (owner is StartupWindow) { await LicenseRuntime.Current.ResetForStartupAsync(); await ServiceProfiles.SelectAsync(service); LicenseRuntime.Current.SelectEdition(true); }
                if (LicenseRuntime.Current.IsSite) await LicenseRuntime.Current.LoginSiteAsync(id, password);
                else await LicenseRuntime.Current.LoginGeneralAsync(id, password);
                await LicenseRuntime.Current.RefreshAsync();
                // A failed login becomes an IOException carrying the runtime's message, which
                // LoginForm shows as it is.
                if (!ServerSync.Current.IsAuthenticated) throw new IOException(LicenseRuntime.Current.Message);
                StartupMemory.Remember(); return true;
            },
            () => dialog.DialogResult = true));
        SetDialogTitle(dialog);
        dialog.Content = root;
        dialog.ShowDialog();
    }


}
