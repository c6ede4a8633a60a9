using Microsoft.UI.Xaml.Controls;

namespace ZenbeRa.Windows.Pages;

public sealed partial class ChatPage : Page
{
    public ChatPage() => throw new NotImplementedException("ChatPage: issue 4");
    internal void RefreshMessageThemeBrushes() => throw new NotImplementedException("ChatPage: issue 4");
}
