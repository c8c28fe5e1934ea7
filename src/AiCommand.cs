using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

public partial class MainWindow
{
    /// <summary>
    /// One command button of the AI workspace (AiRequestDialog.AddCommand).
    /// </summary>
    private sealed class AiCommand
    {
        public AiRequestDialog owner = null!;
        public Func<Task> action = null!;
        public Button button = null!;

        /// <summary>
        /// The button stays disabled while its action runs, so clicks cannot overlap. Any exception
        /// becomes the status text, which is why the actions report problems by throwing.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { owner.status.Text = ex.Message; }
            finally { button.IsEnabled = true; }
        }
    }
}
