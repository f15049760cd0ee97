using Microsoft.UI.Xaml;

namespace TextExpander.App.Native;

/// <summary>The app's icon on its windows' title bars and taskbar buttons.</summary>
internal static class WindowIcon
{
    public static void Apply(Window window)
    {
        if (File.Exists(AppInfo.IconPath))
        {
            window.AppWindow.SetIcon(AppInfo.IconPath);
        }
    }
}
