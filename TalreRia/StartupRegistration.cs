/*
 * Start with Windows for the current user, through the HKCU Run key.
 */
using Microsoft.Win32;

namespace TalreRia;

internal static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "TalreRia";

    public static bool IsEnabledForCurrentUser()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a non-empty string value counts as enabled; a missing key, or a value of another
        // kind, reads as false.
        return key?.GetValue(ValueName) is string { Length: > 0 };
    }

    public static void EnableForCurrentUser(string executable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so spaces survive, and --resident makes StartupArgumentsParser set
        // Resident.
        key.SetValue(ValueName, $"\"{executable}\" --resident");
    }

    public static void DisableForCurrentUser()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error.
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
