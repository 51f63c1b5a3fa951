// Test helper: starts stubs/server.py on a free port with a folder of generated images.
using System.Diagnostics;
using System.Text;
using NUnit.Framework;
using SkiaSharp;

namespace TalreRia.Tests;

/// <summary>
/// As an NUnit SetUpFixture, Start runs once before all tests in this namespace and Stop runs once
/// after them.
/// </summary>
[SetUpFixture]
public sealed class StubServer
{
    static Process? _server;
    /// <summary>
    /// Filled in by Start; empty until then.
    /// </summary>
    public static string Origin = "";
    public static string Images = "";
    public static HttpClient Http = null!;

    [OneTimeSetUp]
    public void Start()
    {
        Images = NewFolder();
        WriteImage(Path.Combine(Images, "r.png"), SKColors.Red, SKEncodedImageFormat.Png);
        WriteImage(Path.Combine(Images, "g.jpg"), SKColors.Lime, SKEncodedImageFormat.Jpeg);
        WriteImage(Path.Combine(Images, "b.png"), SKColors.Blue, SKEncodedImageFormat.Png);
        WriteImage(Path.Combine(Images, "r2.png"), SKColors.Red, SKEncodedImageFormat.Png);
        // The repository root is four directory levels above the test output directory.
        var root = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));
        // Port 0 lets the server pick a free port, and -u keeps its output unbuffered so the first
        // line arrives at once.
        _server = Process.Start(new ProcessStartInfo("python3", $"-u {root}/stubs/server.py --port 0 --latest 9.9.9 --images {Images}")
        { RedirectStandardOutput = true, UseShellExecute = false })!;
        // The first output line is expected to read "listening on <origin>"; removing the prefix
        // leaves the base address.
        Origin = _server.StandardOutput.ReadLine()!.Replace("listening on ", "");
        // The rest of the output is drained in the background without awaiting, so a full pipe
        // cannot block the server.
        _server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        // Exposes the stub's origin as TALRERIA_ORIGIN to code that reads that variable.
        Environment.SetEnvironmentVariable("TALRERIA_ORIGIN", Origin);
        Http = new HttpClient { BaseAddress = new Uri(Origin) };
    }

    [OneTimeTearDown]
    public void Stop() { _server?.Kill(); Http.Dispose(); }

    public static string NewFolder()
    {
        // A new GUID in the name gives each call its own folder under the temp path.
        var path = Path.Combine(Path.GetTempPath(), "talreria-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void WriteImage(string path, SKColor color, SKEncodedImageFormat format)
    {
        // A 64x48 bitmap filled with one color, encoded at quality 90.
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(color);
        using var data = SKImage.FromBitmap(bitmap).Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
    }

    /// <summary>
    /// Blocks on the POST, throws on any non-success status, and returns the response body as text.
    /// </summary>
    public static string Admin(string path, string body = "{}")
    {
        using var response = Http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().Result;
    }

    public static string Received() => Http.GetStringAsync("/admin/received").Result;
}
