/*
 * Reads a latest-release JSON notice, optionally wrapped in a "data" object, into a version and an
 * installer path. TryParse checks the version first, then ReadInstallerPath tries the path fields
 * in a fixed order and keeps the first that passes IsSafeInstallerPath. Any failure, including
 * malformed JSON, returns false with a null release.
 */
namespace TalreRia.Core;

public sealed record DownloaderLatestRelease(string Version, string InstallerPath);

public static class DownloaderLatestReleaseParser
{
    public static bool TryParse(string json, out DownloaderLatestRelease? release)
    {
        release = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // Only an object-valued "data" replaces the root; a "data" of any other kind is
            // ignored and the fields are read from the top level.
            if (root.TryGetProperty("data", out var envelope) && envelope.ValueKind == System.Text.Json.JsonValueKind.Object) root = envelope;
            if (!root.TryGetProperty("version", out var versionValue) || versionValue.ValueKind != System.Text.Json.JsonValueKind.String) return false;
            var version = versionValue.GetString()?.Trim() ?? "";
            if (!AppVersions.IsValid(version)) return false;
            var installerPath = ReadInstallerPath(root);
            if (installerPath is null) return false;
            release = new DownloaderLatestRelease(version, installerPath);
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    private static string? ReadInstallerPath(System.Text.Json.JsonElement root)
    {
        // The order sets priority: an earlier field that is missing, not a string or unsafe is
        // skipped rather than fatal, so a later field can still supply the path.
        foreach (var name in new[] { "installerVersionedPath", "installerPath", "installerAliasPath" })
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var path = value.GetString()?.Trim() ?? "";
                if (IsSafeInstallerPath(path)) return path;
            }
        }
        return null;
    }

    /// <summary>
    /// The path must start with "/downloads/", end in .exe in any case, hold no ".." or backslash,
    /// and use only ASCII letters, digits, '-', '.', '/' and '_'; "/downloads/Setup_1.2.exe"
    /// passes, while "/downloads/a b.exe" fails on the space.
    /// </summary>
    public static bool IsSafeInstallerPath(string path) =>
        path.StartsWith("/downloads/", System.StringComparison.Ordinal) &&
        !path.Contains("..", System.StringComparison.Ordinal) && !path.Contains('\\', System.StringComparison.Ordinal) &&
        path.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase) &&
        path.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '/' or '_');
}
