// Rules the jobs rest on: encryption, file checks, versions, settings and link parsing.
using System.Security.Cryptography;
using NUnit.Framework;
using SkiaSharp;
using TalreRia.Core;

namespace TalreRia.Tests;

public class RuleTests
{
    /// <summary>
    /// A fixed 32-byte key, encoded with the same Base64UrlEncode the cipher uses, shared by the
    /// cipher test below.
    /// </summary>
    static readonly string Key = FolderSelectionCipher.Base64UrlEncode(new byte[32]);

    [Test]
    public void FolderCipherRoundTripsAndRejectsAnotherKey()
    {
        // The path contains non-ASCII characters, so the round trip also checks that text survives
        // encryption and decryption unchanged.
        var payload = FolderSelectionCipher.Encrypt(Key, "D:\\图片");
        Assert.That(FolderSelectionCipher.Decrypt(Key, payload), Is.EqualTo("D:\\图片"));
        // A second 32-byte key that differs from Key; decrypting with it must throw
        // CryptographicException rather than return wrong text.
        var other = FolderSelectionCipher.Base64UrlEncode(Enumerable.Repeat((byte)7, 32).ToArray());
        Assert.Throws<CryptographicException>(() => FolderSelectionCipher.Decrypt(other, payload));
    }

    [TestCase(SKEncodedImageFormat.Png, "image/png")]
    [TestCase(SKEncodedImageFormat.Jpeg, "image/jpeg")]
    [TestCase(SKEncodedImageFormat.Webp, "image/webp")]
    public void ImageIsCompleteOnlyWithAllItsBytes(SKEncodedImageFormat format, string contentType)
    {
        // Each case writes into its own new temp folder, so the three formats never share a file.
        var path = Path.Combine(StubServer.NewFolder(), "image");
        StubServer.WriteImage(path, SKColors.Red, format);
        var bytes = File.ReadAllBytes(path);
        Assert.That(ImageIntegrity.IsComplete(new MemoryStream(bytes), bytes.Length, contentType), Is.True);
        // Dropping only the final byte must be enough for IsComplete to report the image as
        // incomplete.
        var cut = bytes.Take(bytes.Length - 1).ToArray();
        Assert.That(ImageIntegrity.IsComplete(new MemoryStream(cut), cut.Length, contentType), Is.False);
        // The size and content type match, so only the expected hash can fail here: a string of 64
        // zeros that the file's hash should not equal gives HashMismatch.
        Assert.That(LocalFileProbe.Verify(path, bytes.Length, contentType, new string('0', 64)), Is.EqualTo(LocalFileOutcome.HashMismatch));
        // An expected size one byte larger than the file gives SizeMismatch, with no hash passed.
        Assert.That(LocalFileProbe.Verify(path, bytes.Length + 1, contentType, null), Is.EqualTo(LocalFileOutcome.SizeMismatch));
        // Opening the file with FileShare.None while Verify runs makes Verify report Locked;
        // TimeSpan.Zero is passed as its last argument.
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.That(LocalFileProbe.Verify(path, bytes.Length, contentType, null, TimeSpan.Zero), Is.EqualTo(LocalFileOutcome.Locked));
    }

    [Test]
    public void VersionsCompareNumericallyAndTheReleaseNoticeNeedsOne()
    {
        // The parts compare as numbers: 10 beats 9, so 1.9.9 is outdated next to 1.10.0, although
        // a plain string comparison would order them the other way.
        Assert.That(AppVersions.IsOutdated("1.9.9", "1.10.0"), Is.True);
        Assert.That(AppVersions.IsOutdated("1.1.6", "1.1.6"), Is.False);
        // A latest version that is not purely numeric, such as 2.0-beta, does not mark the current
        // one as outdated.
        Assert.That(AppVersions.IsOutdated("1.1.6", "2.0-beta"), Is.False);
        Assert.That(DownloaderLatestReleaseParser.TryParse("{\"data\":{\"version\":\"1.2\",\"installerPath\":\"/downloads/a.exe\"}}", out var release), Is.True);
        Assert.That(release!.InstallerPath, Is.EqualTo("/downloads/a.exe"));
        // Without the data wrapper and with a non-numeric version, TryParse returns false.
        Assert.That(DownloaderLatestReleaseParser.TryParse("{\"version\":\"next\",\"installerPath\":\"/downloads/a.exe\"}", out _), Is.False);
    }

    [Test]
    public void SettingsKeepTheRefreshTokenProtectedAndReadBrokenFilesAsDefaults()
    {
        var path = Path.Combine(StubServer.NewFolder(), "settings.json");
        var file = new AssistantSettingsFile(path, new DpapiSecretProtector());
        file.Update(data => { data.Folder = "/pics"; data.DeviceId = "dev"; data.RefreshToken = "secret-refresh"; });
        // The token has to be stored protected by DpapiSecretProtector, so the plain text must not
        // appear anywhere in the file.
        Assert.That(File.ReadAllText(path), Does.Not.Contain("secret-refresh"));
        Assert.That(file.Load().RefreshToken, Is.EqualTo("secret-refresh"));
        // Clearing the device binding must leave IsBound false while the chosen folder is kept.
        file.ClearDeviceBinding();
        Assert.That((file.Load().IsBound, file.Load().Folder), Is.EqualTo((false, "/pics")));
        // Two calls must return the same id, so the first call has to store the id it creates.
        Assert.That(file.GetOrCreateMachineId(), Is.EqualTo(file.GetOrCreateMachineId()));
        // A file that is not valid JSON makes Load return defaults, here a null Folder, rather
        // than throw.
        File.WriteAllText(path, "{broken");
        Assert.That(file.Load().Folder, Is.Null);
    }

    [Test]
    public void LinksNameTheirModeAndStartFlagsDecideResidence()
    {
        // The ticket value is percent-decoded, so t%201 becomes "t 1", and the host
        // classify-folder selects LaunchMode.ClassifyFolder.
        Assert.That(LaunchRequestParser.TryParse(["talreria://classify-folder?ticket=t%201&key=k&purpose=output"], out var request), Is.True);
        Assert.That(request, Is.EqualTo(new LaunchRequest(LaunchMode.ClassifyFolder, "t 1", "k", "output")));
        // Both an unknown host and a scheme other than talreria are rejected.
        Assert.That(LaunchRequestParser.TryParse(["talreria://unknown?ticket=t"], out _), Is.False);
        Assert.That(LaunchRequestParser.TryParse(["https://site.example/folder?ticket=t"], out _), Is.False);
        var bare = StartupArgumentsParser.Parse([]);
        Assert.That(StartupArgumentsParser.ShouldEnterResident(bare, null), Is.False);
        // The --resident flag turns on both resident mode and starting in the tray, even together
        // with --skip-update.
        var resident = StartupArgumentsParser.Parse(["--skip-update", "--resident"]);
        Assert.That((StartupArgumentsParser.ShouldEnterResident(resident, null), StartupArgumentsParser.ShouldStartInTray(resident, null)), Is.EqualTo((true, true)));
        // A folder link is not resident, yet a silent update is still attempted.
        var folder = StartupArgumentsParser.Parse(["talreria://folder?ticket=t"]);
        LaunchRequestParser.TryParse(folder.ProtocolArgs, out var folderRequest);
        Assert.That((StartupArgumentsParser.ShouldEnterResident(folder, folderRequest), StartupArgumentsParser.ShouldAttemptSilentUpdate(folder, folderRequest)), Is.EqualTo((false, true)));
    }
}
