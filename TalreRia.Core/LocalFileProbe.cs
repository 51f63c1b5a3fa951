/*
 * Records a file's size, last write time and, on Windows, a volume-and-index identity, then later
 * tests whether the file on disk still matches that record or passes a full check. TryFingerprint
 * supplies the record that FingerprintMatches compares against. Verify checks existence, size,
 * image structure through ImageIntegrity and an optional SHA-256, and retries once after an IO
 * error on a file that still exists. KindOf turns a Verify outcome into a delivery failure kind.
 * The identity comes from CreateFileW and GetFileInformationByHandle, and any failure there leaves
 * it null.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace TalreRia.Core;

/// <summary>
/// FileId is null where no identity could be read. TryFingerprint never sets Sha256, so it stays
/// null unless a caller supplies it.
/// </summary>
public sealed record LocalFileFingerprint(
    long Length,
    long LastWriteUtcTicks,
    string? FileId,
    string? Sha256 = null);

public static class LocalFileProbe
{
    /// <summary>
    /// Win32 values: share read, write and delete (1|2|4), open only an existing file, and backup
    /// semantics, which also allows directories to be opened.
    /// </summary>
    private const uint FileShareAll = 7u;
    private const uint OpenExisting = 3u;
    private const uint FileFlagBackupSemantics = 0x02000000u;

    /// <summary>
    /// Returns null when the file is absent or when IO or access errors occur, so callers treat an
    /// unreadable file the same as a missing one.
    /// </summary>
    public static LocalFileFingerprint? TryFingerprint(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            return new LocalFileFingerprint(info.Length, info.LastWriteTimeUtc.Ticks, TryFileId(path));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static bool FingerprintMatches(string path, long expectedBytes, LocalFileFingerprint? expected)
    {
        // A stored fingerprint whose length differs from the expected download size can never
        // match, even if the file is unchanged.
        if (expected is null || expected.Length != expectedBytes) return false;
        var current = TryFingerprint(path);
        if (current is null || current.Length != expected.Length
            || current.LastWriteUtcTicks != expected.LastWriteUtcTicks) return false;
        // Identity is compared only when both sides have one. Off Windows both are null, so size
        // and write time alone decide.
        return expected.FileId is null
               || current.FileId is null
               || string.Equals(expected.FileId, current.FileId, StringComparison.Ordinal);
    }

    /// <summary>
    /// 校验本地文件。文件正忙于一次短暂的写入是常见现象，
    /// 因此发生共享冲突时会等待并重试一次，而不是立即判为错误。
    /// </summary>
    public static LocalFileOutcome Verify(string path, long expectedBytes,
        string? contentType, string? expectedSha256, TimeSpan? lockRetryDelay = null)
    {
        // The loop runs at most twice: only attempt 0 can reach the sleeping catch, and any IO
        // error on attempt 1 returns.
        for (var attempt = 0;; attempt++)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return LocalFileOutcome.Missing;
                // Comparing the length first avoids opening and reading a file that cannot be
                // complete.
                if (info.Length != expectedBytes) return LocalFileOutcome.SizeMismatch;

                using var stream = ImageIntegrity.OpenShared(path);
                if (!ImageIntegrity.IsComplete(stream, expectedBytes, contentType))
                    return LocalFileOutcome.StructureInvalid;
                if (expectedSha256 is null) return LocalFileOutcome.Ok;

                // Rewinds so the hash covers the whole file, wherever the structure check left the
                // position.
                stream.Position = 0;
                // Convert.ToHexString yields uppercase hex, so the expected hash may be given in
                // either case.
                return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256,
                    StringComparison.OrdinalIgnoreCase)
                    ? LocalFileOutcome.Ok
                    : LocalFileOutcome.HashMismatch;
            }
            catch (FileNotFoundException) { return LocalFileOutcome.Missing; }
            catch (DirectoryNotFoundException) { return LocalFileOutcome.Missing; }
            catch (UnauthorizedAccessException) { return LocalFileOutcome.AccessDenied; }
            // 文件仍处于短暂写入时可能撞上共享冲突，这里先等待并重试一次。
            catch (IOException) when (attempt == 0 && File.Exists(path))
            {
                Thread.Sleep(lockRetryDelay ?? TimeSpan.FromMilliseconds(200));
            }
            catch (IOException error)
            {
                // A second IO failure, or a first one on a file that has vanished, is reported by
                // whether the file still exists and, if it does, whether another process holds it.
                return !File.Exists(path) ? LocalFileOutcome.Missing
                    : IsSharingViolation(error, path) ? LocalFileOutcome.Locked : LocalFileOutcome.AccessDenied;
            }
        }
    }

    /// <summary>
    /// Ok and any unlisted outcome map to Unknown.
    /// </summary>
    public static DeliveryFailureKind KindOf(LocalFileOutcome outcome) => outcome switch
    {
        LocalFileOutcome.Missing => DeliveryFailureKind.LocalFileMissing,
        LocalFileOutcome.Locked => DeliveryFailureKind.LocalFileLocked,
        LocalFileOutcome.AccessDenied => DeliveryFailureKind.LocalAccessDenied,
        LocalFileOutcome.SizeMismatch => DeliveryFailureKind.LocalSizeChanged,
        LocalFileOutcome.StructureInvalid => DeliveryFailureKind.LocalStructureInvalid,
        LocalFileOutcome.HashMismatch => DeliveryFailureKind.LocalHashMismatch,
        _ => DeliveryFailureKind.Unknown
    };

    public static bool IsSharingViolation(IOException error, string? path = null)
    {
        // Takes the low 16 bits of the HResult: for example, 0x80070020 gives 32 (sharing
        // violation), and 33 is a lock violation.
        var code = error.HResult & 0xFFFF;
        if (code is 32 or 33) return true;
        // Off Windows, any IO error on a file that still exists counts as a sharing conflict,
        // unless it is a not-found error.
        return !OperatingSystem.IsWindows()
               && path is not null
               && File.Exists(path)
               && error is not FileNotFoundException and not DirectoryNotFoundException;
    }

    private static string? TryFileId(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Desired access 0 reads metadata without asking for read or write rights.
            using var handle = CreateFileW(path, 0, FileShareAll,
                nint.Zero, OpenExisting, FileFlagBackupSemantics, nint.Zero);
            if (handle.IsInvalid) return null;
            if (!GetFileInformationByHandle(handle, out var information)) return null;
            // Volume serial 0x1A2B3C4D with index high 0 and low 5 gives
            // "1a2b3c4d-0000000000000005".
            return $"{information.VolumeSerialNumber:x8}-{information.FileIndexHigh:x8}{information.FileIndexLow:x8}";
        }
        catch
        {
            // 身份只是从候选 id 中区分同大小/同修改时间条目的软优化。
            // P/Invoke 在缺失符号或受限平台故障时，不应异常传播到 Verify /
            // 完成态扫描等必达路径。
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>
    /// Field order must match the Win32 BY_HANDLE_FILE_INFORMATION layout, because the struct is
    /// marshalled sequentially by default.
    /// </summary>
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }
}
