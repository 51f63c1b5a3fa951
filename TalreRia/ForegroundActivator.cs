/*
 * Brings windows to the foreground and shows the folder picker in front of other applications.
 */
using System.Runtime.InteropServices;

namespace TalreRia;
internal static class ForegroundActivator
{
    private const int RestoreWindow = 9;
    private const int AllowAnyProcess = -1;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint windowHandle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, nint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Restores the window, then briefly attaches this thread's input to the current foreground
    /// window's thread, so the raise and foreground calls come from the thread that owns input.
    /// </summary>
    public static void Activate(nint windowHandle)
    {
        if (windowHandle == nint.Zero)
        {
            return;
        }

        // Lets any process set the foreground window.
        AllowSetForegroundWindow(AllowAnyProcess);
        ShowWindow(windowHandle, RestoreWindow);

        var foregroundWindow = GetForegroundWindow();
        var foregroundThread = GetWindowThreadProcessId(foregroundWindow, nint.Zero);
        var currentThread = GetCurrentThreadId();
        // Attaching happens only when a foreground window exists on another thread. The finally
        // block detaches only what was attached.
        var attached = foregroundWindow != nint.Zero &&
            foregroundThread != 0 &&
            foregroundThread != currentThread &&
            AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            BringWindowToTop(windowHandle);
            SetForegroundWindow(windowHandle);
        }
        finally
        {
            if (attached)
            {
                AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
    }

    /// <summary>
    /// A current .NET process can be non-foreground for its first launched dialog. An empty
    /// off-screen owner, activated with its Win32 handle, temporarily supplies a native
    /// foreground token without creating another visible window.
    /// </summary>
    public static DialogResult ShowFolderBrowserDialog(
        FolderBrowserDialog dialog,
        IWin32Window? preferredOwner = null)
    {
        // A live owner control is activated and used directly.
        if (preferredOwner is Control { IsHandleCreated: true, IsDisposed: false } control)
        {
            Activate(control.Handle);
            return dialog.ShowDialog(preferredOwner);
        }

        // A transparent, topmost 1×1 form placed off screen at -32000 serves as a temporary owner.
        using var owner = new Form
        {
            Text = "云图极速下载助手",
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1, 1),
            Opacity = 0,
            TopMost = true,
        };

        owner.Show();
        owner.BringToFront();
        Activate(owner.Handle);
        // Pending messages are processed so the activation takes effect before the modal dialog
        // opens.
        Application.DoEvents();
        try
        {
            return dialog.ShowDialog(owner);
        }
        finally
        {
            // TopMost is cleared before closing the owner.
            owner.TopMost = false;
            owner.Close();
        }
    }
}
