using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using TalreRia.Core;

namespace TalreRia;

/// <summary>
/// 下载器自更新：拿到服务器最新版比当前新 → 静默下载官网真正 Setup 安装包（带界面进度条）
/// → /VERYSILENT 升级 → 以驻留方式重新启动并带回协议链接。
/// </summary>
internal static class SilentSelfUpdate
{
    private const long MaximumInstallerBytes = 200L * 1024L * 1024L;
    private static readonly TimeSpan InstallerHeaderTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InstallerIdleTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan InstallerTotalTimeout = TimeSpan.FromMinutes(8);
    private const string LatestPath = "/downloads/latest.json";

    public static bool TryApplyAndRelaunch(string protocolUrl, string appVersion, HttpClient httpClient)
    {
        return TryApplyAndRelaunchCore(protocolUrl, appVersion, httpClient);
    }

    public static bool TryApplyResidentAndRelaunch(string appVersion, HttpClient httpClient)
    {
        return TryApplyAndRelaunchCore(null, appVersion, httpClient);
    }

    public static string? TryDownloadResidentInstaller(string appVersion, HttpClient httpClient, CancellationToken cancellationToken)
    {
        DownloaderLatestRelease? latest = FetchLatest(httpClient);
        if (latest is null || !AppVersions.IsOutdated(appVersion, latest.Version))
        {
            return null;
        }

        return DownloadInstaller(httpClient, latest.InstallerPath, null, cancellationToken);
    }

    public static bool LaunchDownloadedResidentUpdate(string setupPath)
    {
        return LaunchUpdaterScript(setupPath, null);
    }

    public static void DiscardInstaller(string setupPath)
    {
        TryDelete(setupPath);
    }

    private static bool TryApplyAndRelaunchCore(string? protocolUrl, string appVersion, HttpClient httpClient)
    {
        try
        {
            DownloaderLatestRelease? latest = FetchLatest(httpClient);
            if (latest is null || !AppVersions.IsOutdated(appVersion, latest.Version))
            {
                return false;
            }

            Form progress = CreateProgressForm($"正在更新到 {latest.Version}…");
            string? setup;
            try
            {
                progress.Show();
                Application.DoEvents();
                setup = DownloadInstaller(httpClient, latest.InstallerPath, progress, CancellationToken.None);
                if (setup is null)
                {
                    return false;
                }

                progress.Controls[0].Text = "正在安装更新，请稍候…";
                Application.DoEvents();
                return LaunchUpdaterScript(setup, protocolUrl);
            }
            finally
            {
                progress.Dispose();
            }
        }
        catch
        {
            return false;
        }
    }

    private static DownloaderLatestRelease? FetchLatest(HttpClient httpClient)
    {
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(12));
        using HttpResponseMessage response = httpClient.GetAsync(LatestPath, cts.Token).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return DownloaderLatestReleaseParser.TryParse(body, out DownloaderLatestRelease? latest) ? latest : null;
    }

    private static string? DownloadInstaller(
        HttpClient httpClient,
        string installerPath,
        Form? progress,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource headerCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        headerCancellation.CancelAfter(InstallerHeaderTimeout);
        using HttpResponseMessage response = httpClient
            .GetAsync(installerPath, HttpCompletionOption.ResponseHeadersRead, headerCancellation.Token)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        long? total = response.Content.Headers.ContentLength;
        if (total.HasValue && total.Value > MaximumInstallerBytes)
        {
            return null;
        }

        string dir = Path.Combine(Path.GetTempPath(), "talreria-update");
        Directory.CreateDirectory(dir);
        string setupPath = Path.Combine(dir, $"TalreRiaSetup-{Guid.NewGuid():N}.exe");

        using Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using FileStream output = new(setupPath, FileMode.Create, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[256 * 1024];
        long written = 0;
        Stopwatch downloadClock = Stopwatch.StartNew();
        while (true)
        {
            if (cancellationToken.IsCancellationRequested || downloadClock.Elapsed > InstallerTotalTimeout)
            {
                output.Dispose();
                TryDelete(setupPath);
                return null;
            }

            int read;
            try
            {
                using CancellationTokenSource idleCancellation = new(InstallerIdleTimeout);
                using CancellationTokenSource readCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    idleCancellation.Token);
                read = source.ReadAsync(buffer, 0, buffer.Length, readCancellation.Token)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
            }
            catch (OperationCanceledException)
            {
                output.Dispose();
                TryDelete(setupPath);
                return null;
            }
            if (read == 0)
            {
                break;
            }

            written += read;
            if (written > MaximumInstallerBytes)
            {
                output.Dispose();
                TryDelete(setupPath);
                return null;
            }

            output.Write(buffer, 0, read);
            if (progress is not null && total.HasValue && total.Value > 0)
            {
                double mb = written / 1048576.0;
                double totalMb = total.Value / 1048576.0;
                progress.Controls[0].Text = $"正在下载更新… {mb:0.0} / {totalMb:0.0} MB";
                Application.DoEvents();
            }
        }

        if (written < 1_000_000)
        {
            output.Dispose();
            TryDelete(setupPath);
            return null;
        }

        return setupPath;
    }

    private static bool LaunchUpdaterScript(string setupPath, string? protocolUrl)
    {
        string? current = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(current) || !File.Exists(current) || !IsSignedLikeThisProgram(setupPath, current))
        {
            return false;
        }

        string script = Path.Combine(Path.GetTempPath(), "talreria-update", $"update-{Guid.NewGuid():N}.cmd");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);

        StringBuilder builder = new();
        builder.AppendLine("@echo off");
        // cmd reads the lines after this one as UTF-8, so paths keep every character.
        builder.AppendLine("chcp 65001 >NUL");
        builder.AppendLine("setlocal");
        builder.AppendLine($"set \"PID={Environment.ProcessId}\"");
        builder.AppendLine($"set \"SETUP={EscapeCmd(setupPath)}\"");
        builder.AppendLine($"set \"APP={EscapeCmd(current)}\"");
        if (!string.IsNullOrWhiteSpace(protocolUrl))
        {
            builder.AppendLine($"set \"URL={EscapeCmd(protocolUrl)}\"");
        }
        builder.AppendLine(":wait");
        builder.AppendLine("tasklist /FI \"PID eq %PID%\" 2>NUL | find \"%PID%\" >NUL");
        builder.AppendLine("if not errorlevel 1 (");
        builder.AppendLine("  timeout /t 1 /nobreak >NUL");
        builder.AppendLine("  goto wait");
        builder.AppendLine(")");
        builder.AppendLine("\"%SETUP%\" /VERYSILENT /NORESTART /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS");
        builder.AppendLine(string.IsNullOrWhiteSpace(protocolUrl)
            ? "start \"\" \"%APP%\" --skip-update --resident"
            : "start \"\" \"%APP%\" --skip-update --resident \"%URL%\"");
        builder.AppendLine("del \"%SETUP%\" >NUL 2>&1");
        builder.AppendLine($"del \"{EscapeCmd(script)}\" >NUL 2>&1");

        File.WriteAllText(script, builder.ToString(), new UTF8Encoding(false));
        Process.Start(new ProcessStartInfo
        {
            FileName = script,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        });
        return true;
    }

    /// <summary>
    /// The installer is run only when Windows trusts its Authenticode signature and that signature
    /// names the same publisher as this program's own. An unsigned file, either side, or a check
    /// that can't run here counts as untrusted.
    /// </summary>
    private static bool IsSignedLikeThisProgram(string setupPath, string current)
    {
        int size = Marshal.SizeOf<WinTrustFileInfo>();
        IntPtr file = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { Size = size, FilePath = setupPath }, file, false);
            // No UI (2), no revocation check (0), a file (1) as the subject.
            WinTrustData data = new() { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, FileInfo = file };
            try
            {
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0
                    && X509Certificate.CreateFromSignedFile(setupPath).Subject == X509Certificate.CreateFromSignedFile(current).Subject;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(file);
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
        }
    }

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode policy.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    /// <summary>Win32 WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    /// <summary>Win32 WINTRUST_DATA, field for field.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProviderFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    private static Form CreateProgressForm(string message)
    {
        Label label = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = message,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 11f)
        };
        Form form = new()
        {
            Text = "cynonex AI 极速下载助手",
            Width = 460,
            Height = 140,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 10f),
            BackColor = System.Drawing.Color.White
        };
        form.Controls.Add(label);
        return form;
    }

    private static string EscapeCmd(string value) => value.Replace("%", "%%").Replace("\"", "\"\"");

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
