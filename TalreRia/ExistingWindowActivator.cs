/*
 * Looks for another process with this executable's name whose main window title contains a short
 * form of the task id. It restores and foregrounds that window and reports whether it succeeded.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalreRia;

/// <summary>
/// Activates an already-open downloader instance — its window title embeds its
/// download task ID.
/// </summary>
internal static class ExistingWindowActivator {
    private const int RestoreWindow = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint windowHandle, int command);

    public static bool TryActivate(string taskId) {
        // For "ab-12_cd34ef56", the prefix is "ab12cd34". An empty prefix matches every title.
        var taskPrefix = new string(taskId.Where(char.IsLetterOrDigit).Take(8).ToArray());
        var currentProcessId = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)) {
            using (process) {
                try {
                    if (process.Id == currentProcessId) {
                        continue;
                    }

                    var handle = process.MainWindowHandle;
                    if (handle == nint.Zero || !process.MainWindowTitle.Contains(taskPrefix, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    // Returns true only if the foreground switch succeeds; otherwise it keeps
                    // checking the remaining processes.
                    ShowWindowAsync(handle, RestoreWindow);
                    if (SetForegroundWindow(handle)) {
                        return true;
                    }
                }
                catch (InvalidOperationException) {
                    // The process may have been replaced between enumeration and inspection.
                }
            }
        }

        return false;
    }
}
