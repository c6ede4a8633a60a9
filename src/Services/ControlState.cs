/*
 * Enables or disables a UI subtree. A Control is toggled directly; Panels and Borders are walked
 * recursively down to their descendant Controls, and any other element is left unchanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Services;

internal static class ControlState
{
    public static void SetEnabled(UIElement element, bool enabled)
    {
        if (element is Control control)
        {
            control.IsEnabled = enabled;
            return;
        }

        if (element is Panel panel)
        {
            foreach (UIElement child in panel.Children)
                SetEnabled(child, enabled);
            return;
        }

        if (element is Border border && border.Child is UIElement inner)
            SetEnabled(inner, enabled);
    }
}
