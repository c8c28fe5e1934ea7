using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

/// <summary>
/// The usage text the AI dialogs' guides promise while the pointer rests on a control.
/// </summary>
public static class AiHelp
{
    public static void Attach(FrameworkElement element, string text)
    {
        element.ToolTip = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        // A command button is disabled while its action runs, and its help is still wanted then.
        ToolTipService.SetShowOnDisabled(element, true);
    }
}
