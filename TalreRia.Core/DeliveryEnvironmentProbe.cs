/*
 * Gathers a snapshot of where a download is delivered and computes a cached build identity.
 * Capture reads drive type, file system and free space for the output directory's root, then calls
 * DetectSyncProvider, ReadControlledFolderAccess, CountHelperProcesses and FindLockHolders in that
 * order. Each probe catches its own failures and falls back to null, an empty list or a default.
 * FindLockHolders opens one Restart Manager session per file through QueryRestartManager and only
 * reads which processes hold it. BuildId is computed once on first read and shared for the life of
 * the process.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalreRia.Core;

/// <summary>
/// 交付环境探针：卷信息、同步盘、受控文件夹访问、同名进程数与文件占用进程；
/// 构建身份在进程生命周期内缓存。
/// </summary>
public static partial class DeliveryEnvironmentProbe
{
    /// <summary>
    /// Lazy's default thread-safe mode runs ComputeBuildId at most once, so the executable is
    /// hashed on the first BuildId read, not on each Capture.
    /// </summary>
    private static readonly Lazy<string> CachedBuildId = new(ComputeBuildId);

    /// <summary>
    /// Caps how many of the caller's files are probed; each costs a separate Restart Manager
    /// session.
    /// </summary>
    private const int MaxLockSamples = 5;

    /// <summary>
    /// These three bits are OR'd into one mask in DetectSyncProvider, so any one of them set marks
    /// the directory as cloud-backed.
    /// </summary>
    private const int FileAttributePinned = 0x00080000;

    private const int FileAttributeUnpinned = 0x00100000;

    private const int FileAttributeRecallOnDataAccess = 0x00400000;

    /// <summary>
    /// 版本身份：InformationalVersion（提交哈希截到 12 位），能读到可执行文件时
    /// 再附其内容 SHA256 短码（进程生命周期内缓存）。
    /// </summary>
    public static string BuildId => CachedBuildId.Value;

    /// <summary>
    /// 采集环境快照。最贵的一步是 Restart Manager 占用进程探查（只查传入的前几个文件；
    /// 会话全程 finally 释放）。
    /// </summary>
    public static DeliveryEnvironment Capture(string outputDirectory, IEnumerable<string> lockedFiles)
    {
        string? driveType = null;
        string? fileSystem = null;
        long? freeBytes = null;
        try
        {
            // GetFullPath first so a relative directory resolves before its root is taken; the
            // blank check skips DriveInfo when no root is found.
            var root = Path.GetPathRoot(Path.GetFullPath(outputDirectory));
            if (!string.IsNullOrWhiteSpace(root))
            {
                var drive = new DriveInfo(root);
                driveType = drive.DriveType.ToString();
                // A drive that is not ready still reports its type, but format and free space stay
                // null.
                if (drive.IsReady)
                {
                    fileSystem = drive.DriveFormat;
                    freeBytes = drive.AvailableFreeSpace;
                }
            }
        }
        catch
        {
            // 取证失败就记空，绝不影响下载主流程。
        }

        // Only the first MaxLockSamples files are probed, e.g. 12 files yield at most 5 sessions;
        // the file system name is cut to 20 characters.
        return new DeliveryEnvironment(
            driveType,
            Truncate(fileSystem, 20),
            freeBytes,
            DetectSyncProvider(outputDirectory),
            ReadControlledFolderAccess(),
            CountHelperProcesses(),
            FindLockHolders(lockedFiles.Take(MaxLockSamples)));
    }

    /// <summary>
    /// 从输出目录的完整路径识别同步盘：OneDrive 环境变量所指的根、路径段里的已知标记、
    /// 云文件属性。
    /// </summary>
    public static string? DetectSyncProvider(string outputDirectory)
    {
        try
        {
            // Checks run cheapest first (environment roots, path text, then one attribute read on
            // disk) and the first hit wins.
            var full = Path.GetFullPath(outputDirectory);
            foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                var root = Environment.GetEnvironmentVariable(variable);
                // Case-insensitive prefix test on full paths, so any folder below the configured
                // root matches.
                if (!string.IsNullOrWhiteSpace(root) &&
                    full.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                {
                    return "OneDrive";
                }
            }

            // Both separators are split on, so paths written with '/' still break into segments.
            var segments = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var (marker, label) in SyncMarkers)
            {
                // Substring, not equality: a segment such as "Team-<marker>-Share" matches, and
                // because SyncMarkers is scanned in order, the earlier entry wins when a path
                // holds two markers.
                if (segments.Any(segment => segment.Contains(marker, StringComparison.OrdinalIgnoreCase)))
                {
                    return label;
                }
            }

            // 文件属性里的云文件标记作兜底。
            if (((int)File.GetAttributes(full) &
                 (FileAttributePinned | FileAttributeUnpinned | FileAttributeRecallOnDataAccess)) != 0)
            {
                return "云文件";
            }
        }
        catch
        {
        }

        return null;
    }

    private static bool? ReadControlledFolderAccess()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access");
            // A registry DWORD boxes as int: 1 gives true, any other number false; a missing key
            // or value, or a non-integer, gives null.
            return key?.GetValue("EnableControlledFolderAccess") is int raw ? raw == 1 : null;
        }
        catch
        {
            // 读取注册表可能受限（企业策略），记「无法确知」而非假阴性。
            return null;
        }
    }

    /// <summary>
    /// Counts running processes with this executable's process name, itself included, clamped to
    /// 100; on failure it reports 1, the current process alone.
    /// </summary>
    private static int CountHelperProcesses()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            var all = Process.GetProcessesByName(self.ProcessName);
            try
            {
                return Math.Clamp(all.Length, 0, 100);
            }
            finally
            {
                // Each Process from GetProcessesByName holds a handle, so all are disposed once
                // counted.
                foreach (var process in all) process.Dispose();
            }
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Restart Manager 会话：只查哪些进程占用了清单中的文件（绝不终止进程），
    /// 按进程名计数，取占用最多的前 8 个。
    /// </summary>
    public static IReadOnlyList<LockHolder> FindLockHolders(IEnumerable<string> files)
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        // Each name returned for each file adds one, so two processes of the same name on one file
        // count 2; e.g. three files, two held by a.exe and one by b.exe, give a.exe=2, b.exe=1.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            foreach (var name in QueryRestartManager(file))
            {
                counts[name] = counts.GetValueOrDefault(name) + 1;
            }
        }

        // Keeps the eight highest counts; names are cut to 80 characters.
        return counts
            .OrderByDescending(pair => pair.Value)
            .Take(8)
            .Select(pair => new LockHolder(Truncate(pair.Key, 80)!, pair.Value))
            .ToArray();
    }

    /// <summary>
    /// Field order and inline string sizes must match the native structure, because RmGetList fills
    /// an array of these in place and any mismatch shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? AppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string? ServiceShortName;

        public int ApplicationType;

        public uint AppStatus;

        public uint TSSessionId;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    private struct RmUniqueProcess
    {
        public int ProcessId;

        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(
        uint sessionHandle,
        uint fileCount,
        string[] fileNames,
        uint applicationCount,
        RmUniqueProcess[]? applications,
        uint serviceCount,
        string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(
        uint sessionHandle,
        out uint processInfoNeeded,
        ref uint processInfo,
        [In][Out] RmProcessInfo[]? affectedApps,
        ref uint rebootReasons);

    private static IEnumerable<string> QueryRestartManager(string path)
    {
        var names = new List<string>();
        uint session = 0;
        try
        {
            var key = new StringBuilder(33);
            // Any nonzero return is a Win32 error; the file then contributes no names.
            if (RmStartSession(out session, 0, key) != 0)
            {
                return names;
            }

            // Registers only this path, so the holders returned belong to this one file.
            if (RmRegisterResources(session, 1, [path], 0, null, 0, null) != 0)
            {
                return names;
            }

            uint needed = 0, available = 0, reasons = 0;
            // 先拿数量，再带数组调一次——标准两段式。
            if (RmGetList(session, out needed, ref available, null, ref reasons) != 234 /* ERROR_MORE_DATA */ || needed == 0)
            {
                return names;
            }

            var apps = new RmProcessInfo[needed];
            // available is the capacity going in and the filled count coming out; if holders grow
            // between calls, this call fails and the file yields no names.
            available = needed;
            if (RmGetList(session, out needed, ref available, apps, ref reasons) != 0)
            {
                return names;
            }

            for (var i = 0; i < available; i++)
            {
                // Fallback label when the application name is blank, e.g. "pid-4321".
                var name = string.IsNullOrWhiteSpace(apps[i].AppName)
                    ? $"pid-{apps[i].Process.ProcessId}"
                    : apps[i].AppName!;
                try
                {
                    // 进程名比 RM 的应用描述好认——有就用进程名补扩展名。
                    var process = Process.GetProcessById(apps[i].Process.ProcessId);
                    name = process.ProcessName + ".exe";
                }
                catch
                {
                }

                names.Add(name);
            }
        }
        catch
        {
            // RM API 失败不当真。
        }
        finally
        {
            // A zero handle means no session was started; this also runs on every early return
            // above.
            if (session != 0)
            {
                try { RmEndSession(session); } catch { }
            }
        }

        return names;
    }

    private static string ComputeBuildId()
    {
        // Entry assembly's informational version first, then this library's own, then "unknown".
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? typeof(DeliveryEnvironmentProbe).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        // Cuts the hash to 12 digits and drops what follows, e.g. "1.2.0+0123456789abcdef0123.x"
        // becomes "1.2.0+0123456789ab".
        var match = CommitSuffix().Match(version);
        if (match.Success)
        {
            version = version[..match.Index] + "+" + match.Groups[1].Value[..Math.Min(12, match.Groups[1].Value.Length)];
        }

        var content = "";
        try
        {
            // Hashing the executable's bytes separates builds sharing a version string; 12
            // lowercase hex digits are appended, and any failure leaves the suffix off.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                content = ".sha-" + Convert.ToHexString(SHA256.HashData(stream))[..12].ToLowerInvariant();
            }
        }
        catch
        {
        }

        // Disallowed characters, such as a space, become '-'; the result is cut to 80 characters.
        var safe = SafeBuildChars().Replace(version + content, "-");
        return safe.Length <= 80 ? safe : safe[..80];
    }

    private static string? Truncate(string? value, int max) =>
        value is null ? null : value.Length <= max ? value : value[..max];

    /// <summary>
    /// 已知同步盘目录特征：路径段标记 → 厂商名，按顺序取第一个命中。
    /// </summary>
    private static readonly (string Marker, string Label)[] SyncMarkers =
    [
        ("OneDrive", "OneDrive"),
        ("BaiduNetdiskWorkspace", "百度网盘"),
        ("BaiduSyncdisk", "百度网盘"),
        ("百度网盘", "百度网盘"),
        ("Nutstore", "坚果云"),
        ("坚果云", "坚果云"),
        ("Dropbox", "Dropbox"),
        ("Google Drive", "Google Drive"),
        ("iCloudDrive", "iCloud"),
        ("阿里云盘", "阿里云盘"),
        ("WPS云盘", "WPS 云盘"),
        ("WXWork", "企业微信"),
        ("Tencent Files", "QQ/腾讯"),
    ];


    /// <summary>
    /// '+' followed by 7 to 40 hex digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\+([0-9a-fA-F]{7,40})")]
    private static partial System.Text.RegularExpressions.Regex CommitSuffix();
    [System.Text.RegularExpressions.GeneratedRegex("[^0-9A-Za-z.+_-]")]
    private static partial System.Text.RegularExpressions.Regex SafeBuildChars();
}
