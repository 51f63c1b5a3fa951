/*
 * Builds file names for downloads. Sanitize cleans a suggested name and can force the extension
 * from an image content type. Unique appends a " (n)" counter checked against a caller-owned set,
 * which it also updates. Both cap the length through Fit, which trims the stem but keeps the
 * extension.
 */
namespace TalreRia.Core;

public static class FileNames
{
    public const int MaximumLength = 220;
    private static readonly HashSet<char> Invalid = System.IO.Path.GetInvalidFileNameChars().ToHashSet();

    public static string Sanitize(string? value, string fallback, string? contentType = null)
    {
        var source = value ?? string.Empty;
        // Normalizes to NFC, replaces platform-invalid and control characters with '_', then trims
        // spaces and trailing dots, so "a/b.jpeg" becomes "a_b.jpeg".
        var name = new string(source.Normalize().Select(character => Invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(name)) name = fallback;
        var expected = ExtensionFor(contentType);
        if (expected is not null)
        {
            var current = System.IO.Path.GetExtension(name);
            // Replaces any existing extension, so "a_b.jpeg" with image/png gives "a_b.png"; an
            // unknown content type leaves the extension as it is.
            name = (current.Length > 0 ? name[..^current.Length] : name).TrimEnd(' ', '.') + expected;
        }
        return Fit(name, MaximumLength);
    }

    public static string Unique(string fileName, System.Collections.Generic.ISet<string> used)
    {
        fileName = Fit(fileName, MaximumLength);
        if (used.Add(fileName)) return fileName;
        var extension = System.IO.Path.GetExtension(fileName);
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        // Counting starts at 2. With "photo.png" taken, it tries "photo (2).png" and then "photo
        // (3).png", shortening the stem so the marker and extension fit within the limit.
        for (var suffix = 2; ; suffix += 1)
        {
            var marker = $" ({suffix})";
            var available = System.Math.Max(1, MaximumLength - extension.Length - marker.Length);
            var candidate = stem[..System.Math.Min(stem.Length, available)] + marker + extension;
            if (used.Add(candidate)) return candidate;
        }
    }

    private static string Fit(string fileName, int maximumLength)
    {
        if (fileName.Length <= maximumLength) return fileName;
        var extension = System.IO.Path.GetExtension(fileName);
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        // Keeps at least one stem character even when the extension takes up nearly all of the
        // limit.
        var available = System.Math.Max(1, maximumLength - extension.Length);
        return stem[..System.Math.Min(stem.Length, available)] + extension;
    }

    private static string? ExtensionFor(string? contentType) => contentType?.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/jpg" => ".jpg",
        "image/webp" => ".webp",
        _ => null
    };
}
