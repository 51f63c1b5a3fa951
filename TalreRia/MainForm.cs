/*
 * Runs the assistant's one window. Tickets arrive from launch requests or from the ticket sink and
 * go into a launch queue. One ticket runs in the foreground and its progress drives the headline,
 * status line, progress bar and counts, while up to three more run in the background and are
 * summed up in one label. Methods that may be called from other threads check InvokeRequired and
 * re-post themselves through BeginInvoke. The flags _running, _stickyStatus and _allowExit decide
 * whether the idle view, the silent update check and window closing may proceed, and settings are
 * reread from FolderSettings at each use rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalreRia.Core;

namespace TalreRia;

public sealed class MainForm : Form, IDownloadTicketSink
{
    /// <summary>
    /// Counts the foreground download together with the background ones. PumpDownloadQueue allows
    /// MaxConcurrentTasks - 1 = 3 background tasks beside the single foreground run.
    /// </summary>
    const int MaxConcurrentTasks = 4;

    readonly DownloadCoordinator _coordinator;
    /// <summary>
    /// Holds pending tickets and tracks active ones through MarkActive and Complete. Every dequeued
    /// ticket has to reach Complete when its run ends; the finally blocks of StartDownloadAsync and
    /// RunBackgroundDownloadAsync handle that.
    /// </summary>
    readonly DownloadLaunchQueue _queue = new();
    /// <summary>
    /// Falls back to a no-op so the call sites never need a null check.
    /// </summary>
    readonly Action<LaunchRequest> _auxiliaryRequestHandler;
    readonly FolderSettings _folderSettings;
    /// <summary>
    /// One token shared by the foreground run and every background run. It is cancelled only when
    /// the user confirms exit while downloads are active.
    /// </summary>
    readonly CancellationTokenSource _shutdown = new();
    Func<string, Task>? _pair;
    /// <summary>
    /// While a pairing runs, neither StartNextQueuedDownloadAsync nor PumpDownloadQueue takes
    /// tickets from the queue.
    /// </summary>
    bool _pairing;
    /// <summary>
    /// The foreground ticket. It is kept after its run ends, so the retry button reruns
    /// StartDownloadAsync with the same ticket.
    /// </summary>
    string _ticket = "";
    readonly Label _headline;
    readonly Label _status;
    readonly ActivityProgressBar _progress;
    readonly Label _counts;
    readonly Label _folder;
    readonly Label _otherTasks;
    readonly TableLayoutPanel _layout;
    readonly FlowLayoutPanel _actions;
    readonly Button _openFolder;
    readonly Button _retryFailed;
    readonly Button _close;
    readonly NotifyIcon _notifyIcon;
    readonly ToolStripMenuItem _autoReceiveItem;
    readonly ToolStripMenuItem _startupItem;
    /// <summary>
    /// Time since the displayed progress number last changed. The animation timer switches the
    /// activity indicator on after 10 seconds without change.
    /// </summary>
    readonly Stopwatch _unchangedFor = new();
    readonly System.Windows.Forms.Timer _animationTimer;
    /// <summary>
    /// Starts at -1 so the first progress report, even one showing 0, counts as a change and
    /// restarts the stopwatch.
    /// </summary>
    int _lastDisplayProgress = -1;
    bool _terminalProgress;
    /// <summary>
    /// True only between the start of StartDownloadAsync's foreground run and its finally block.
    /// </summary>
    bool _running;
    /// <summary>
    /// Keyed by ticket. The count limits background slots and also blocks update checks and plain
    /// exits.
    /// </summary>
    readonly Dictionary<string, Task> _backgroundDownloads = new(StringComparer.Ordinal);
    /// <summary>
    /// One display line per background ticket. Entries are removed in the run's finally block, and
    /// progress callbacks that arrive after removal are dropped by a ContainsKey check.
    /// </summary>
    readonly Dictionary<string, string> _backgroundProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// While false, closing the window only hides it to the tray. Once true, progress updates and
    /// queue pumping stop.
    /// </summary>
    bool _allowExit;
    string? _outputDirectory;
    /// <summary>
    /// Keeps the last foreground result on screen: ShowPresence returns early while this is set. A
    /// new download, pairing success, the rebind prompt or an auto-receive toggle clears it.
    /// </summary>
    bool _stickyStatus;
    bool _checkingUpdate;
    /// <summary>
    /// Re-entrancy guard. Setting Height raises SizeChanged, which calls FitWindowToContent again.
    /// </summary>
    bool _fittingWindow;
    /// <summary>
    /// Cancelled when a foreground download starts or another check begins. CompleteResidentUpdate
    /// then discards the installer instead of launching it.
    /// </summary>
    CancellationTokenSource? _residentUpdate;

    /// <summary>
    /// Raised after a non-download launch request is forwarded and after auto-receive is toggled.
    /// </summary>
    public event Action? InputsChanged;

    /// <summary>
    /// Single-ticket launch. The ticket is queued and started when the form is first shown. If
    /// TryEnqueue rejects it, no Shown handler is attached and the window opens idle.
    /// </summary>
    public MainForm(
        string ticket,
        DownloadCoordinator coordinator,
        Action<LaunchRequest>? auxiliaryRequestHandler = null)
        : this(coordinator, auxiliaryRequestHandler, new FolderSettings(), false)
    {
        if (_queue.TryEnqueue(ticket))
        {
            Shown += async (_, _) =>
            {
                // A download may already have started between the enqueue and Shown, for example
                // from a dispatched launch request. This check avoids a second foreground start.
                if (!_running)
                {
                    await StartNextQueuedDownloadAsync();
                }
            };
        }
    }

    /// <summary>
    /// Builds the controls, tray icon and event wiring. The window height is later adjusted to its
    /// content by FitWindowToContent within the minimum and maximum sizes set here.
    /// </summary>
    internal MainForm(
        DownloadCoordinator coordinator,
        Action<LaunchRequest>? auxiliaryRequestHandler,
        FolderSettings folderSettings,
        bool startInTray)
    {
        _coordinator = coordinator;
        _auxiliaryRequestHandler = auxiliaryRequestHandler ?? (_ => { });
        _folderSettings = folderSettings;
        Text = "cynonex AI 极速下载助手";
        Width = 720;
        Height = 320;
        MinimumSize = new Size(560, 300);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;
        MaximizeBox = false;
        // Uses a 1280×720 area when no screen is reported.
        var workingArea = (Screen.PrimaryScreen ?? Screen.AllScreens.FirstOrDefault())?.WorkingArea
                          ?? new Rectangle(0, 0, 1280, 720);
        // The width never drops below MinimumSize. A 500-pixel-wide working area still gives a
        // 560-pixel maximum width.
        MaximumSize = new Size(Math.Max(MinimumSize.Width, workingArea.Width), workingArea.Height);
        _headline = new Label { AutoSize = true, Text = "在线，等待任务", Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold) };
        _status = new Label { AutoSize = true, Text = "正在连接助手…", ForeColor = Color.FromArgb(82, 82, 82) };
        _progress = new ActivityProgressBar { Dock = DockStyle.Top, Height = 18, Margin = new Padding(0, 8, 0, 8) };
        _counts = new Label { AutoSize = true, Text = "", ForeColor = Color.FromArgb(62, 62, 62) };
        _folder = new Label { AutoSize = true, AutoEllipsis = true, ForeColor = Color.FromArgb(112, 112, 112) };
        _otherTasks = new Label { AutoSize = true, Visible = false, ForeColor = Color.FromArgb(82, 82, 82) };
        // Six rows, in order: headline, status, progress bar, counts, folder and background tasks.
        // Only the progress row has a fixed height, 34 pixels.
        _layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(28, 24, 28, 8), RowCount = 6, ColumnCount = 1 };
        _actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(28, 4, 28, 16) };
        _openFolder = new Button { AutoSize = true, Text = "打开保存目录", Visible = false };
        _retryFailed = new Button { AutoSize = true, Text = "重新下载失败图片", Visible = false };
        _close = new Button { AutoSize = true, Text = "隐藏到托盘", Visible = true };
        // The order of these Add calls sets the left-to-right order of the buttons.
        _actions.Controls.Add(_retryFailed);
        _actions.Controls.Add(_openFolder);
        _actions.Controls.Add(_close);
        _autoReceiveItem = new ToolStripMenuItem();
        _startupItem = new ToolStripMenuItem { Text = "开机自启动" };
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.Controls.Add(_headline, 0, 0);
        _layout.Controls.Add(_status, 0, 1);
        _layout.Controls.Add(_progress, 0, 2);
        _layout.Controls.Add(_counts, 0, 3);
        _layout.Controls.Add(_folder, 0, 4);
        _layout.Controls.Add(_otherTasks, 0, 5);
        Controls.Add(_layout);
        Controls.Add(_actions);
        // Either size change refits the window height. The _fittingWindow guard stops the resize
        // this causes from looping.
        _layout.SizeChanged += (_, _) => FitWindowToContent();
        SizeChanged += (_, _) => FitWindowToContent();
        // After the handle exists, fits the window, aligns the startup menu check with the
        // registry, then shows the idle view.
        Load += (_, _) =>
        {
            FitWindowToContent();
            SyncStartupFromRegistry();
            ShowPresence(_folderSettings.LoadData());
        };
        _openFolder.Click += (_, _) => OpenOutputDirectory();
        // Reruns the last foreground ticket. The coordinator gets the same ticket and folder
        // setting again.
        _retryFailed.Click += async (_, _) => await StartDownloadAsync();
        _close.Click += (_, _) => HideToTray();
        // Runs every 60 ms, and only while a foreground download is active.
        _animationTimer = new System.Windows.Forms.Timer { Interval = 60 };
        _animationTimer.Tick += (_, _) =>
        {
            // For example, progress stuck at 7 for 12 seconds turns the indicator on. The next
            // changed value restarts the stopwatch in UpdateProgress and turns it off again.
            _progress.IsActive = _running && !_terminalProgress && _unchangedFor.Elapsed >= TimeSpan.FromSeconds(10);
            _progress.AdvanceAnimation();
        };
        // Reports may come from another thread and are marshalled to the UI thread. They are
        // ignored once the form is disposed or exit has been decided.
        _coordinator.ProgressChanged += progress =>
        {
            if (IsDisposed || _allowExit)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(progress)));
                return;
            }
            UpdateProgress(progress);
        };
        _notifyIcon = BuildTrayIcon();
        // Hides and disposes the tray icon with the form so the icon does not remain in the tray
        // after exit.
        FormClosed += (_, _) =>
        {
            _animationTimer.Dispose();
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        };
        FormClosing += OnFormClosing;
        // Starts minimized and off the taskbar, then hides to the tray on Shown. Restoring
        // ShowInTaskbar afterwards lets the window appear normally when it is brought back.
        if (startInTray)
        {
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Shown += (_, _) =>
            {
                HideToTray();
                ShowInTaskbar = true;
            };
        }
    }

    /// <summary>
    /// While this callback runs, queued tickets wait (see PumpDownloadQueue).
    /// </summary>
    public void BindPairing(Func<string, Task> pair)
    {
        _pair = pair;
    }

    /// <summary>
    /// Entry point for any thread. The dispatch task is not awaited, so the caller returns at once.
    /// </summary>
    public void EnqueueLaunchRequest(LaunchRequest request)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => EnqueueLaunchRequest(request)));
            return;
        }
        _ = DispatchLaunchRequestAsync(request);
    }

    /// <summary>
    /// Routes by mode. A share request needs both a ticket and a key and goes to the auxiliary
    /// handler without showing the window. Other modes, or a download ticket that is blank, bring
    /// the window up and then pair or forward. A valid download ticket is queued with window
    /// activation.
    /// </summary>
    public async Task DispatchLaunchRequestAsync(LaunchRequest request)
    {
        if (IsDisposed)
        {
            return;
        }

        if (request.Mode == LaunchMode.DownloadShare)
        {
            if (string.IsNullOrWhiteSpace(request.Ticket) || string.IsNullOrWhiteSpace(request.EncryptionKey))
            {
                return;
            }
            _auxiliaryRequestHandler(request);
            return;
        }

        if (request.Mode != LaunchMode.DownloadTicket || string.IsNullOrWhiteSpace(request.Ticket))
        {
            BringPrimaryWindowToFront();
            if (request.Mode == LaunchMode.PairService)
            {
                // A pairing request with no bound callback or a blank ticket does nothing beyond
                // showing the window.
                if (_pair is not null && !string.IsNullOrWhiteSpace(request.Ticket))
                {
                    _pairing = true;
                    try { await _pair(request.Ticket); }
                    finally { _pairing = false; PumpDownloadQueue(); }
                }
                return;
            }

            // After forwarding, the idle view is redrawn from freshly loaded settings, because the
            // handler may have changed them.
            _auxiliaryRequestHandler(request);
            ShowPresence(_folderSettings.LoadData());
            InputsChanged?.Invoke();
            return;
        }

        TryEnqueueDownload(request.Ticket, activate: true);
    }

    /// <summary>
    /// Tickets from the sink are queued without bringing the window forward.
    /// </summary>
    bool IDownloadTicketSink.TryEnqueue(string ticket)
    {
        return TryEnqueueDownload(ticket, activate: false);
    }

    /// <summary>
    /// Enqueues on the calling thread and posts the UI work. The result tells whether the queue
    /// accepted the ticket. Called off the UI thread before the handle exists, the ticket stays
    /// queued and nothing is pumped, because BeginInvoke cannot post yet.
    /// </summary>
    bool TryEnqueueDownload(string ticket, bool activate)
    {
        var added = _queue.TryEnqueue(ticket);
        if (InvokeRequired)
        {
            if (!IsHandleCreated)
            {
                return added;
            }
            BeginInvoke(new Action(ApplyQueuedDownload));
        }
        else
        {
            ApplyQueuedDownload();
        }

        return added;

        void ApplyQueuedDownload()
        {
            if (IsDisposed)
            {
                return;
            }
            // The window is activated even when the ticket was not added, so a repeated launch
            // still brings the window forward.
            if (activate)
            {
                BringPrimaryWindowToFront();
            }
            if (added)
            {
                PumpDownloadQueue();
            }
        }
    }

    /// <summary>
    /// Draws the idle view. It does nothing during a foreground run or while a sticky result is
    /// shown, so it never overwrites live progress or a finished summary.
    /// </summary>
    public void ShowPresence(AssistantSettingsData data, string? statusOverride = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowPresence(data, statusOverride)));
            return;
        }
        if (IsDisposed || _running || _stickyStatus)
        {
            return;
        }
        _headline.Text = "下载助手";
        _status.Text = statusOverride ?? DescribePresence(data);
        _folder.Text = string.IsNullOrWhiteSpace(data.Folder) ? "尚未设置保存目录" : "保存到：" + data.Folder;
        // A settings object without a folder leaves the remembered output directory untouched.
        if (!string.IsNullOrWhiteSpace(data.Folder))
        {
            _outputDirectory = data.Folder;
        }

        // The open-folder button appears only when the folder currently exists on disk.
        _openFolder.Visible = !string.IsNullOrWhiteSpace(data.Folder) && Directory.Exists(data.Folder);
        _close.Visible = true;
        UpdateAutoReceiveMenu(data.AutoReceive);
        FitWindowToContent();
    }

    /// <summary>Checks for a newer resident installer while the user is not actively downloading.</summary>
    public void CheckForResidentUpdate(HttpClient httpClient, string appVersion)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => CheckForResidentUpdate(httpClient, appVersion)));
            return;
        }
        // The check is skipped while anything is running, queued or already being checked, so an
        // installer is never fetched during work.
        if (IsDisposed || _allowExit || _running || _backgroundDownloads.Count > 0 || _queue.PendingCount > 0 ||
            _checkingUpdate)
        {
            return;
        }
        _checkingUpdate = true;
        _residentUpdate?.Cancel();
        var update = new CancellationTokenSource();
        _residentUpdate = update;
        // Downloads the installer on the thread pool. The decision to launch it is posted back to
        // the UI thread, where the download state can be rechecked.
        _ = Task.Run(() =>
        {
            string? setupPath = null;
            try
            {
                setupPath = SilentSelfUpdate.TryDownloadResidentInstaller(appVersion, httpClient, update.Token);
            }
            catch
            {
                setupPath = null;
            }
            try
            {
                // If posting fails, for example because the handle is gone, the fetched installer
                // is discarded and the flag is cleared here instead.
                BeginInvoke(new Action(() => CompleteResidentUpdate(setupPath, update)));
            }
            catch
            {
                if (!string.IsNullOrWhiteSpace(setupPath))
                {
                    SilentSelfUpdate.DiscardInstaller(setupPath);
                }
                _checkingUpdate = false;
            }
        });
    }

    /// <summary>
    /// Rechecks every condition, because a download may have started while the installer was being
    /// fetched. Any reason to stop discards the installer, and the finally block always clears
    /// _checkingUpdate.
    /// </summary>
    void CompleteResidentUpdate(string? setupPath, CancellationTokenSource update)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(setupPath) || IsDisposed || _allowExit || _running ||
                _backgroundDownloads.Count > 0 || _queue.PendingCount > 0 || update.IsCancellationRequested)
            {
                if (!string.IsNullOrWhiteSpace(setupPath))
                {
                    SilentSelfUpdate.DiscardInstaller(setupPath);
                }
                return;
            }
            // If the launch fails, the assistant keeps running normally.
            if (!SilentSelfUpdate.LaunchDownloadedResidentUpdate(setupPath))
            {
                return;
            }

            // Set before Application.Exit so OnFormClosing lets the close through instead of
            // hiding to the tray.
            _allowExit = true;
            Application.Exit();
        }
        finally
        {
            _checkingUpdate = false;
        }
    }

    public void ShowPairingSuccess()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ShowPairingSuccess));
            return;
        }
        if (IsDisposed || _allowExit)
        {
            return;
        }

        // Clears a sticky result so the idle view can replace it.
        _stickyStatus = false;
        ShowPresence(_folderSettings.LoadData());
        BringPrimaryWindowToFront();
    }

    public void ShowPairingError(string message)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ShowPairingError(message)));
            return;
        }
        if (IsDisposed || _allowExit)
        {
            return;
        }
        BringPrimaryWindowToFront();
        MessageBox
            .Show(this, message, "cynonex AI 极速下载助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public void ShowRebindPrompt()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(ShowRebindPrompt));
            return;
        }
        if (IsDisposed || _allowExit)
        {
            return;
        }

        // Same reset as pairing success: a sticky result is dropped so the user sees the unbound
        // state before the message box.
        _stickyStatus = false;
        ShowPresence(_folderSettings.LoadData());
        BringPrimaryWindowToFront();
        MessageBox.Show(this, "这台电脑的绑定已失效，请回到绘界 AI 网页重新配对。", "cynonex AI 极速下载助手",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The auto-receive and startup items are fields so their text and check state can be
    /// refreshed. Each time the menu opens it rereads the settings and the registry.
    /// </summary>
    NotifyIcon BuildTrayIcon()
    {
        var openItem = new ToolStripMenuItem("打开助手", null, (_, _) => BringPrimaryWindowToFront());
        var exitItem = new ToolStripMenuItem("退出", null, (_, _) => RequestExit());
        _autoReceiveItem.Click += (_, _) => ToggleAutoReceive();
        _startupItem.Click += (_, _) => ToggleStartup();
        var menu = new ContextMenuStrip();
        menu.Items.Add(openItem);
        menu.Items.Add(_autoReceiveItem);
        menu.Items.Add(_startupItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        menu.Opening += (_, _) => RefreshTrayMenu();
        UpdateAutoReceiveMenu(_folderSettings.LoadData().AutoReceive);

        var icon = new NotifyIcon
        {
            Icon = (Icon)SystemIcons.Application.Clone(),
            Visible = true,
            Text = "cynonex AI 极速下载助手",
            ContextMenuStrip = menu
        };
        icon.DoubleClick += (_, _) => BringPrimaryWindowToFront();
        return icon;
    }

    /// <summary>
    /// Treats the startup registration as the source of truth and writes the setting back only when
    /// the two differ.
    /// </summary>
    void RefreshTrayMenu()
    {
        var data = _folderSettings.LoadData();
        UpdateAutoReceiveMenu(data.AutoReceive);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        var enabled = StartupRegistration.IsEnabledForCurrentUser();
        _startupItem.Checked = enabled;
        // Keep the visible setting equal to the current registration.
        if (data.LaunchAtStartup != enabled)
        {
            _folderSettings.Update(current => current.LaunchAtStartup = enabled);
        }
    }

    void SyncStartupFromRegistry()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        var enabled = StartupRegistration.IsEnabledForCurrentUser();
        _startupItem.Checked = enabled;
        if (_folderSettings.LoadData().LaunchAtStartup != enabled)
        {
            _folderSettings.Update(current => current.LaunchAtStartup = enabled);
        }
    }

    /// <summary>
    /// The new value comes from the settings read before the update, and the menu and idle view use
    /// a fresh reload afterwards.
    /// </summary>
    void ToggleAutoReceive()
    {
        var data = _folderSettings.LoadData();
        _folderSettings.Update(current => current.AutoReceive = !data.AutoReceive);
        var updated = _folderSettings.LoadData();
        UpdateAutoReceiveMenu(updated.AutoReceive);
        _stickyStatus = false;
        ShowPresence(updated);
        InputsChanged?.Invoke();
    }

    /// <summary>
    /// The target state is the opposite of the current check mark. Settings and the check mark
    /// change only after the registry call succeeds; on failure a warning is shown and nothing
    /// changes.
    /// </summary>
    void ToggleStartup()
    {
        var enable = !_startupItem.Checked;
        try
        {
            // Falls back to Application.ExecutablePath when the process path is unavailable.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executable))
            {
                executable = Application.ExecutablePath;
            }
            if (enable)
            {
                StartupRegistration.EnableForCurrentUser(executable);
            }
            else
            {
                StartupRegistration.DisableForCurrentUser();
            }

            _folderSettings.Update(current => current.LaunchAtStartup = enable);
            _startupItem.Checked = enable;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "无法更新开机自启动：" + ex.Message, "cynonex AI 极速下载助手", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    void UpdateAutoReceiveMenu(bool autoReceive)
    {
        _autoReceiveItem.Text = autoReceive ? "暂停自动接收" : "继续自动接收";
    }

    /// <summary>
    /// With downloads active, the window is shown first so the confirmation dialog in OnFormClosing
    /// appears in front of the user.
    /// </summary>
    void RequestExit()
    {
        if (_running || _backgroundDownloads.Count > 0)
        {
            BringPrimaryWindowToFront();
        }
        _allowExit = true;
        Close();
    }

    /// <summary>
    /// System shutdown, an application exit call and Task Manager always close. A user close also
    /// closes when the executable file no longer exists on disk. Any other close is cancelled and
    /// the window hides to the tray.
    /// </summary>
    void OnFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        if (eventArgs.CloseReason is CloseReason.WindowsShutDown or CloseReason.ApplicationExitCall or CloseReason.TaskManagerClosing)
        {
            _allowExit = true;
        }
        if (!_allowExit && eventArgs.CloseReason == CloseReason.UserClosing &&
            !File.Exists(Application.ExecutablePath))
        {
            _allowExit = true;
        }
        if (!_allowExit)
        {
            eventArgs.Cancel = true;
            HideToTray();
            return;
        }
        // Answering No resets _allowExit, so a later title-bar close hides to the tray again
        // instead of exiting. Yes cancels the shared token for every running download.
        if (_running || _backgroundDownloads.Count > 0)
        {
            var confirm = MessageBox.Show(
                this,
                "退出助手会停止当前下载，确定要退出吗？",
                "cynonex AI 极速下载助手",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                _allowExit = false;
                eventArgs.Cancel = true;
                return;
            }
            _shutdown.Cancel();
        }

        _notifyIcon.Visible = false;
    }

    /// <summary>
    /// The tray balloon appears only once. Its flag is saved in settings, so it also stays silent
    /// across restarts.
    /// </summary>
    void HideToTray()
    {
        if (_allowExit)
        {
            return;
        }
        Hide();
        if (_folderSettings.LoadData().TrayNoticeShown)
        {
            return;
        }
        _notifyIcon.BalloonTipTitle = "cynonex AI 极速下载助手";
        _notifyIcon.BalloonTipText = "助手仍在后台运行。需要退出时，请使用托盘图标中的「退出」。";
        _notifyIcon.ShowBalloonTip(4000);
        _folderSettings.Update(current => current.TrayNoticeShown = true);
    }

    /// <summary>
    /// Restores from minimized, shows and activates the window, then passes its handle to
    /// ForegroundActivator as well.
    /// </summary>
    void BringPrimaryWindowToFront()
    {
        if (IsDisposed)
        {
            return;
        }
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Show();
        Activate();
        ForegroundActivator.Activate(Handle);
    }

    /// <summary>
    /// Starts only when no foreground run is active and no pairing is running. The dequeued
    /// ticket becomes _ticket for StartDownloadAsync.
    /// </summary>
    async Task StartNextQueuedDownloadAsync()
    {
        if (_running || _pairing || !_queue.TryDequeue(out var ticket) || string.IsNullOrWhiteSpace(ticket))
        {
            return;
        }
        _ticket = ticket;
        await StartDownloadAsync();
    }

    /// <summary>
    /// First starts a foreground run if idle, then fills background slots. For example, five queued
    /// tickets while idle: the first becomes foreground, StartDownloadAsync sets _running and pumps
    /// three into the background, and the fifth waits for a slot to free.
    /// </summary>
    void PumpDownloadQueue()
    {
        if (IsDisposed || _allowExit)
        {
            return;
        }
        // Pairing uses the same HTTP endpoint, but it must never consume image tickets.
        if (!_running && !_pairing && _queue.PendingCount > 0)
        {
            _ = StartNextQueuedDownloadAsync();
        }
        while (_running && !_pairing && _backgroundDownloads.Count < MaxConcurrentTasks - 1 &&
               _queue.TryDequeue(out var ticket) && !string.IsNullOrWhiteSpace(ticket))
        {
            // The folder is read for each ticket. Without one, the ticket is completed with no
            // download and the status line asks for a folder.
            var folder = _folderSettings.Load();
            if (string.IsNullOrWhiteSpace(folder))
            {
                _queue.Complete(ticket);
                _status.Text = "尚未设置保存目录，请设置后重新领取任务。";
                continue;
            }

            _queue.MarkActive(ticket);
            // Each background run gets its own sibling coordinator, so its events do not reach the
            // foreground handler wired in the constructor.
            var backgroundCoordinator = _coordinator.CreateConcurrentSibling();
            _backgroundProgress[ticket] = "正在准备保存";
            RefreshBackgroundProgress();
            backgroundCoordinator.ProgressChanged += progress =>
            {
                if (IsDisposed || _allowExit)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!_backgroundProgress.ContainsKey(ticket))
                        {
                            return;
                        }
                        // The label keeps the first eight letters or digits of the task id. For
                        // example, "ab-12_cd34ef9" becomes "ab12cd34".
                        var taskLabel = new string(progress.TaskId.Where(char.IsLetterOrDigit).Take(8).ToArray());
                        _backgroundProgress[ticket] =
                            $"任务 {taskLabel}：已保存 {progress.Saved} 张，生成中 {progress.Generating} 张";
                        RefreshBackgroundProgress();
                    }));
                    return;
                }
                if (!_backgroundProgress.ContainsKey(ticket))
                {
                    return;
                }
                var taskLabel = new string(progress.TaskId.Where(char.IsLetterOrDigit).Take(8).ToArray());
                _backgroundProgress[ticket] =
                    $"任务 {taskLabel}：已保存 {progress.Saved} 张，生成中 {progress.Generating} 张";
                RefreshBackgroundProgress();
            };
            // The task is stored after it is created. The Task.Yield at the start of
            // RunBackgroundDownloadAsync makes sure the store happens before its finally block can
            // remove the entry.
            var task = RunBackgroundDownloadAsync(ticket, folder, backgroundCoordinator);
            _backgroundDownloads[ticket] = task;
        }
    }

    void RefreshBackgroundProgress()
    {
        // Hidden when no background task remains. Otherwise it shows a heading and one line per
        // task.
        _otherTasks.Visible = _backgroundProgress.Count > 0;
        _otherTasks.Text = _backgroundProgress.Count == 0
            ? ""
            : "其他正在保存的任务：\n" + string.Join("\n", _backgroundProgress.Values);
        FitWindowToContent();
    }

    /// <summary>
    /// Reports results only through tray balloons. When both issues are present, pending recovery
    /// takes precedence over expired images in the message.
    /// </summary>
    async Task RunBackgroundDownloadAsync(string ticket, string folder, DownloadCoordinator coordinator)
    {
        // Give the caller a chance to register the task before cleanup can run synchronously.
        await Task.Yield();
        try
        {
            var result = await coordinator.RunAsync(ticket, folder, _shutdown.Token);
            if (result.PendingRecovery > 0 || result.UnavailableRemote > 0)
            {
                var body = result.PendingRecovery > 0
                    ? "请在网页任务记录中查看并继续保存。"
                    : "远端图片已过期，如仍需要，请在网页重新生成。";
                _notifyIcon.ShowBalloonTip(
                    5000,
                    "部分图片需要处理",
                    body, ToolTipIcon.Warning);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (TaskAlreadyDownloadingException)
        {
            // Another window owns this ticket.
        }
        catch
        {
            if (!IsDisposed && !_allowExit)
            {
                _notifyIcon.ShowBalloonTip(5000, "下载任务中断", "请在网页任务记录中继续保存。", ToolTipIcon.Warning);
            }
        }
        finally
        {
            _queue.Complete(ticket);
            _backgroundDownloads.Remove(ticket);
            _backgroundProgress.Remove(ticket);
            if (!IsDisposed && !_allowExit)
            {
                RefreshBackgroundProgress();
                PumpDownloadQueue();
            }
        }
    }

    /// <summary>
    /// Runs the foreground ticket in _ticket and turns its result into the sticky summary. A
    /// missing folder returns before the try block, which is why that branch completes the ticket
    /// itself.
    /// </summary>
    async Task StartDownloadAsync()
    {
        if (_running || string.IsNullOrWhiteSpace(_ticket))
        {
            return;
        }
        _queue.MarkActive(_ticket);
        _stickyStatus = false;

        _outputDirectory = _folderSettings.Load();
        if (string.IsNullOrWhiteSpace(_outputDirectory))
        {
            _queue.Complete(_ticket);
            BringPrimaryWindowToFront();
            MessageBox.Show(
                this,
                "尚未设置保存目录。请返回绘界 AI 网页，点击“选择或更换”设置目录后，再提交生成任务。",
                "需要设置保存目录",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            ShowPresence(_folderSettings.LoadData());
            // The next queued ticket is tried right away, which leads to the same prompt again if
            // the folder is still unset.
            await StartNextQueuedDownloadAsync();
            return;
        }
        _folder.Text = "保存到：" + _outputDirectory;
        // This warning lasts only until the first progress report replaces the status line.
        if (LooksLikeSyncFolder(_outputDirectory))
        {
            _status.Text = "当前目录位于同步盘或聊天软件目录，保存可能明显变慢；建议改到本地非同步文件夹。";
        }
        _headline.Text = "正在准备下载…";
        _retryFailed.Visible = false;
        _openFolder.Visible = false;
        _close.Visible = false;
        _terminalProgress = false;
        _lastDisplayProgress = -1;
        // Cancel a pending background update check.
        _residentUpdate?.Cancel();
        _running = true;
        // _running is already true here, so the pump fills background slots instead of starting a
        // second foreground run.
        PumpDownloadQueue();
        _unchangedFor.Restart();
        _animationTimer.Start();
        try
        {
            var result = await _coordinator.RunAsync(_ticket, _outputDirectory, _shutdown.Token);
            // The coordinator may save somewhere other than the requested folder. The open-folder
            // button uses the returned path.
            _outputDirectory = result.OutputDirectory;
            _folder.Text = "保存到：" + _outputDirectory;
            // Expired remote images take the summary over, and any pending recoveries are appended
            // to the same status line.
            if (result.UnavailableRemote > 0)
            {
                _headline.Text = "部分远端图片已过期";
                _status.Text =
                    $"生成成功 {result.ExpectedGenerated} 张｜本地已验证 {result.VerifiedSaved} 张｜远端已过期、无法恢复 {result.UnavailableRemote} 张。" +
                    (result.PendingRecovery > 0
                        ? $"另有 {result.PendingRecovery} 张待恢复：{result.PendingSummary}"
                        : "如仍需过期图片，请在网页重新生成。");
                _counts.Text = FormatCountsLine(
                    $"生成成功 {result.ExpectedGenerated} 张 · 本地已验证 {result.VerifiedSaved} 张",
                    $"远端已过期、无法恢复 {result.UnavailableRemote} 张 · 生成失败 {result.GenerationFailed} 张");
            }
            else
            {
                // For example, Completed with 2 generation failures says the generated images are
                // saved and the failures can be regenerated. Any other phase with 3 pending
                // recoveries and an empty summary says 3 remain and can continue into the original
                // folder.
                _status.Text = result.Phase == DeliveryPhase.Completed
                    ? result.GenerationFailed > 0
                        ? "已生成的图片均已保存，可在网页重新生成失败图片"
                        : "全部图片已验证保存到本地"
                    : $"仍有 {result.PendingRecovery} 张待恢复" + (string.IsNullOrWhiteSpace(result.PendingSummary)
                          ? "，可继续保存到原文件夹"
                          : "：" + result.PendingSummary);
                _counts.Text = FormatCountsLine(
                    $"已保存 {result.VerifiedSaved} 张",
                    $"保存待恢复 {result.PendingRecovery} 张",
                    $"生成失败 {result.GenerationFailed} 张");
            }
            // The retry button appears only when recoveries are pending. It reruns the same ticket
            // through StartDownloadAsync.
            _retryFailed.Text = $"继续保存未完成的 {result.PendingRecovery} 张";
            _retryFailed.Visible = result.PendingRecovery > 0;
            _openFolder.Visible = true;
            _close.Visible = true;
            _stickyStatus = true;
            FitWindowToContent();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (TaskAlreadyDownloadingException busyTask)
        {
            _stickyStatus = true;
            ExistingWindowActivator.TryActivate(busyTask.TaskId);
            _headline.Text = "该任务正在下载";
            _status.Text = "请回到已经打开的极速助手窗口查看进度";
            _counts.Text = "系统已阻止重复窗口同时写入同一批图片";
            _progress.IsActive = false;
            _progress.Value = 0;
            _close.Visible = true;
            FitWindowToContent();
        }
        catch (Exception ex)
        {
            // Do not drop back to a waiting state and look like a silent refresh.
            _stickyStatus = true;
            _headline.Text = "下载任务中断";
            _status.Text = "请在网页任务记录中重新下载";
            _counts.Text = ex.Message;
            _progress.IsActive = false;
            _progress.Value = 0;
            _close.Visible = true;
            FitWindowToContent();
        }
        finally
        {
            // Resets the running state on every exit path and completes the ticket. The next
            // queued ticket is pumped unless the app is shutting down, and the idle view returns
            // only if nothing new started.
            _animationTimer.Stop();
            _unchangedFor.Stop();
            _progress.IsActive = false;
            _running = false;
            _queue.Complete(_ticket);
            if (!IsDisposed && !_allowExit && !_shutdown.IsCancellationRequested)
            {
                PumpDownloadQueue();
                if (!_running && _backgroundDownloads.Count == 0)
                {
                    ShowPresence(_folderSettings.LoadData());
                }
            }
        }
    }

    /// <summary>
    /// Turns one foreground progress report into the title, bar, headline, status and counts. It
    /// runs only on the UI thread.
    /// </summary>
    void UpdateProgress(DownloadProgress progress)
    {
        if (_allowExit)
        {
            return;
        }
        var friendlyTask = new string(progress.TaskId.Where(char.IsLetterOrDigit).Take(8).ToArray());
        Text = string.IsNullOrWhiteSpace(friendlyTask)
            ? "cynonex AI 极速下载助手"
            : "cynonex AI 极速下载助手 - " + friendlyTask;
        // The bar shows the larger of the accounted and generated counts. For example, Accounted 3
        // and Generated 5 display 5.
        var displayProgress = Math.Max(progress.Accounted, progress.Generated);
        if (displayProgress != _lastDisplayProgress)
        {
            _lastDisplayProgress = displayProgress;
            _unchangedFor.Restart();
            _progress.IsActive = false;
        }
        _terminalProgress = progress.IsTerminal;
        if (progress.IsTerminal)
        {
            _progress.IsActive = false;
        }
        // A Maximum of at least 1 avoids a zero range when Total is 0, and Value is clamped so it
        // never exceeds Maximum.
        _progress.Maximum = Math.Max(1, progress.Total);
        _progress.Value = Math.Min(_progress.Maximum, displayProgress);
        var generating = progress.Generating;
        var downloading = progress.Downloading;
        // Named phases are matched first. The remaining phases fall through to guards on
        // generation and download counts, in order.
        _headline.Text = progress.Phase switch
        {
            DeliveryPhase.Verifying => "正在等待图片校验",
            DeliveryPhase.ReconciliationRequired => "正在核对本地文件",
            DeliveryPhase.Recovering => "正在补救保存失败的图片",
            DeliveryPhase.Completed => progress.UnavailableRemote > 0
                ? "部分远端图片已过期"
                : progress.GenerationFailed > 0 ? "部分图片生成失败" : "下载完成",
            DeliveryPhase.PartiallyCompleted => "部分图片待恢复",
            _ when progress.Generated == 0 => $"正在生成 {generating} 张图片",
            _ when generating > 0 => $"已生成 {progress.Generated} 张，继续处理 {generating} 张",
            _ when downloading > 0 => $"正在保存剩余 {downloading} 张",
            _ => "正在保存图片…"
        };
        // Write queues of 48 MiB (50,331,648 bytes) or more during Downloading replace the message
        // with a slow-disk notice. A null Io makes the comparison false, so the report's own
        // message is kept.
        var message = progress.Io?.QueueBytes >= 48L * 1024 * 1024 && progress.Phase == DeliveryPhase.Downloading
            ? "磁盘写入较慢，已自动降低下载速度，避免文件损坏。"
            : progress.Message;
        // For example, 7 displayed out of a total of 20 gives 35%. With a total of 0, the divisor
        // becomes 1 and the value is clamped to 0..1.
        var percent = (int)Math.Round(
            100.0 * Math.Clamp(displayProgress, 0, Math.Max(1, progress.Total)) / Math.Max(1, progress.Total));
        _status.Text = $"{message} · 已完成 {percent}%";
        // Outside the Downloading phase this is the pending-save count: a total of 10 with 8 saved
        // gives 2, and it never goes below 0.
        var pendingSaves = Math.Max(0, progress.Total - progress.Saved);
        _counts.Text = progress.Phase == DeliveryPhase.Downloading
            ? FormatCountsLine(
                $"总计 {progress.Total} 张 · 生成中 {generating} 张 · 下载中 {downloading} 张",
                $"已保存 {progress.Saved} 张 · 保存失败 {progress.DownloadFailed} 张 · 生成失败 {progress.GenerationFailed} 张")
            : progress.UnavailableRemote > 0
                ? FormatCountsLine(
                    $"生成成功 {progress.GeneratedSucceeded} 张 · 本地已验证 {progress.Saved} 张",
                    $"远端已过期、无法恢复 {progress.UnavailableRemote} 张 · 生成失败 {progress.GenerationFailed} 张")
                : FormatCountsLine(
                    $"生成成功 {progress.GeneratedSucceeded} 张 · 本地已验证 {progress.Saved} 张",
                    $"保存待恢复 {pendingSaves} 张 · 生成失败 {progress.GenerationFailed} 张");
        FitWindowToContent();
    }

    /// <summary>
    /// The headline, status and counts wrap at the client width minus padding, with a 160-pixel
    /// minimum. The folder label is fixed to one line and ends in an ellipsis when the path is too
    /// long.
    /// </summary>
    void ConstrainLabelWidths()
    {
        var labelWidth = Math.Max(160, ClientSize.Width - _layout.Padding.Horizontal);
        foreach (var label in new[] { _headline, _status, _counts })
        {
            label.MaximumSize = new Size(labelWidth, 0);
            label.AutoSize = true;
        }

        // One text line plus 4 pixels, whichever of the font height or the measured sample text is
        // taller.
        var folderHeight = Math.Max(Font.Height + 4,
            TextRenderer.MeasureText("路径", Font).Height + 4);
        _folder.AutoSize = false;
        _folder.AutoEllipsis = true;
        _folder.MaximumSize = new Size(labelWidth, folderHeight);
        _folder.Size = new Size(labelWidth, folderHeight);
    }

    /// <summary>
    /// Sets only the height. The chrome (title bar and borders) is added to the preferred heights
    /// of both panels, and the result is clamped to the window's limits.
    /// </summary>
    void FitWindowToContent()
    {
        if (_fittingWindow || IsDisposed || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        _fittingWindow = true;
        try
        {
            ConstrainLabelWidths();
            _layout.PerformLayout();
            _actions.PerformLayout();
            var chrome = Height - ClientSize.Height;
            var preferred = _layout.PreferredSize.Height + _actions.PreferredSize.Height;
            // For example, a preferred height of 240 plus 39 of chrome gives 279, which is raised
            // to the 300 minimum.
            var maximum = MaximumSize.Height > 0 ? MaximumSize.Height : preferred + chrome;
            var target = Math.Clamp(preferred + chrome, MinimumSize.Height, maximum);
            if (Height != target)
            {
                Height = target;
            }
        }
        finally
        {
            _fittingWindow = false;
        }
    }

    /// <summary>
    /// Blank parts are dropped, so no empty lines appear between the count lines.
    /// </summary>
    static string FormatCountsLine(params string[] parts)
    {
        return string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Checks in priority order: unbound, then no folder, then paused, then waiting. Only the first
    /// match is reported.
    /// </summary>
    static string DescribePresence(AssistantSettingsData data)
    {
        if (!data.IsBound)
        {
            return "尚未绑定这台电脑。请在绘界 AI 网页发起配对；网页直接发起的下载仍可保存。";
        }
        if (string.IsNullOrWhiteSpace(data.Folder))
        {
            return "尚未设置保存目录，已暂停领取任务。";
        }
        if (!data.AutoReceive)
        {
            return "已暂停自动接收。";
        }

        return "正在等待新的下载任务。";
    }

    /// <summary>
    /// Opens the folder through the shell. A missing or unset folder is ignored silently.
    /// </summary>
    void OpenOutputDirectory()
    {
        if (string.IsNullOrWhiteSpace(_outputDirectory) || !Directory.Exists(_outputDirectory))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(_outputDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "无法打开保存目录：" + ex.Message,
                "cynonex AI 极速下载助手",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Lowercases the path and looks for any marker of a sync-drive or chat-app folder as a
    /// substring anywhere in it, so a marker inside a longer folder name also matches.
    /// </summary>
    static bool LooksLikeSyncFolder(string path)
    {
        var normalized = path.Replace('\\', '/').ToLowerInvariant();
        return new[] { "xwechat_files", "wechat files", "weixin", "onedrive", "dropbox", "坚果云", "百度网盘", "icloud", "google drive" }
            .Any(marker => normalized.Contains(marker, StringComparison.Ordinal));
    }
}
