/*
 * Reads the command line: the flags the program passes itself and the site's link. A link has the
 * form talreria://MODE?ticket=T&key=K&purpose=P, where MODE is one of the names in Modes.
 */
namespace TalreRia;

public enum LaunchMode { Normal, ImageClassification, Folder, Installation, ClassifyFolder, DownloadShare, DownloadTicket, PairService }

public sealed record LaunchRequest(LaunchMode Mode, string? Ticket, string? EncryptionKey, string? Purpose);

public static class LaunchRequestParser
{
    public const string Scheme = "talreria";

    /// <summary>
    /// Keys are matched ignoring case, so "Download" and "download" both give
    /// LaunchMode.DownloadTicket; a name not listed here makes TryParse return false.
    /// </summary>
    static readonly Dictionary<string, LaunchMode> Modes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["open"] = LaunchMode.Normal, ["classify"] = LaunchMode.ImageClassification, ["folder"] = LaunchMode.Folder,
        ["install"] = LaunchMode.Installation, ["classify-folder"] = LaunchMode.ClassifyFolder, ["share"] = LaunchMode.DownloadShare,
        ["download"] = LaunchMode.DownloadTicket, ["pair"] = LaunchMode.PairService,
    };

    /// <summary>
    /// Only the first argument that starts with "talreria:" (any case) is read. The method returns
    /// false, with request left null, when there is no such argument, when it isn't an absolute
    /// URI, or when its mode name is unknown.
    /// </summary>
    public static bool TryParse(string[] args, out LaunchRequest? request)
    {
        request = null;
        var link = args.FirstOrDefault(arg => arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));
        if (link is null || !Uri.TryCreate(link, UriKind.Absolute, out var uri)) return false;
        var name = string.IsNullOrEmpty(uri.Host) ? uri.AbsolutePath.Trim('/') : uri.Host;
        if (!Modes.TryGetValue(name, out var mode)) return false;
        // Each pair is split at its first '=' only, so a value may contain '='. Keys are unescaped
        // and grouped ignoring case, and the first of any duplicates wins. A key with no '=' maps
        // to "". '+' becomes a space only in values. For example, "?ticket=a%3Db&Ticket=c" gives
        // ticket "a=b".
        var query = uri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(['='], 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Length > 1 ? Uri.UnescapeDataString(group.First()[1].Replace('+', ' ')) : "", StringComparer.OrdinalIgnoreCase);
        // Missing, empty or blank values all come back as null, so "key=" leaves EncryptionKey
        // null.
        string? Value(string key) => query.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        request = new LaunchRequest(mode, Value("ticket"), Value("key"), Value("purpose"));
        return true;
    }
}

public sealed record StartupArguments(string[] ProtocolArgs, string? ProtocolUrl, bool Installed, bool SkipUpdate, bool Resident);

public static class StartupArgumentsParser
{
    /// <summary>
    /// Every argument not starting with "--" counts as a link argument. ProtocolUrl is the first of
    /// these that contains "://". Flags must match exactly, including case.
    /// </summary>
    public static StartupArguments Parse(string[] args)
    {
        var links = args.Where(arg => !arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
        return new StartupArguments(links, links.FirstOrDefault(arg => arg.Contains("://", StringComparison.Ordinal)),
            args.Contains("--installed"), args.Contains("--skip-update"), args.Contains("--resident"));
    }

    /// <summary>Folder-type links are answered without a window unless the start asked to stay resident.</summary>
    public static bool ShouldEnterResident(StartupArguments startup, LaunchRequest? request) =>
        startup.Resident || request is not null && request.Mode is not (LaunchMode.Folder or LaunchMode.Installation or LaunchMode.ClassifyFolder);

    /// <summary>
    /// A silent update is tried only when a link was parsed and --skip-update is absent.
    /// </summary>
    public static bool ShouldAttemptSilentUpdate(StartupArguments startup, LaunchRequest? request) =>
        !startup.SkipUpdate && request is not null;

    /// <summary>
    /// A resident start that carries a link enters resident mode but does not start in the tray.
    /// </summary>
    public static bool ShouldStartInTray(StartupArguments startup, LaunchRequest? request) =>
        startup.Resident && request is null;
}
