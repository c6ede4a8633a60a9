/*
 * Shown for a sidebar tag that has no page of its own; MainWindow passes the tag as the navigation
 * parameter and the page names it.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace ZenbeRa.Windows.Pages;

public sealed partial class ComingSoonPage : Page
{
    public ComingSoonPage()
    {
        InitializeComponent();
        TitleText.Text = "Coming soon";
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is string { Length: > 0 } tag) TitleText.Text = tag + " is coming soon";
    }
}
