using Microsoft.Win32;
using Windows.ApplicationModel;

namespace TextExpander.App.Services;

/// <summary>The "Run TextExpander at login" preference, in whichever form this build can use.</summary>
/// <remarks>
/// A packaged build goes through StartupTask, which is what puts TextExpander in Settings > Apps >
/// Startup and gives Task Manager its enable/disable switch. The registry Run key is the
/// unpackaged fallback.
/// </remarks>
static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string RunValueName = "TextExpander";

    /// <summary>
    /// What the switch should show: whether login-time start is on, and whether it can be changed
    /// from here at all. The second is false when a policy decides it.
    /// </summary>
    public static async Task<(bool Enabled, bool Available)> GetAsync()
    {
        if (AppInfo.IsPackaged)
        {
            var task = await StartupTask.GetAsync(AppInfo.StartupTaskId);

            var enabled = task.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;

            // A policy decides the switch either way.
            var available = task.State is not (StartupTaskState.DisabledByPolicy or StartupTaskState.EnabledByPolicy);

            return (enabled, available);
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return (key?.GetValue(RunValueName) is string && !TurnedOffInSettings(), Available: true);
    }

    /// <summary>Returns false when the user has turned it off in Settings and Windows won't turn it back on.</summary>
    public static async Task<bool> SetAsync(bool enabled)
    {
        if (AppInfo.IsPackaged)
        {
            var task = await StartupTask.GetAsync(AppInfo.StartupTaskId);

            if (!enabled)
            {
                task.Disable();
                return true;
            }

            return await task.RequestEnableAsync() is not StartupTaskState.DisabledByUser;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (!enabled)
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
            return true;
        }

        if (TurnedOffInSettings())
        {
            return false;
        }

        key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\" --background");
        return true;
    }

    /// <summary>
    /// Windows' own record of the switch in Settings > Apps > Startup. Its first byte is what it
    /// counts: an odd value means the entry was turned off.
    /// </summary>
    private static bool TurnedOffInSettings()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath);
        return key?.GetValue(RunValueName) is byte[] { Length: > 0 } value && (value[0] & 1) == 1;
    }
}
