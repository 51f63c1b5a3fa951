/*
 * Small types the library's files name: delivery outcomes and failure kinds, the interfaces that
 * the program hands in, and the version and backoff rules.
 */
namespace TalreRia.Core;

public sealed record LockHolder(string Process, int Count);

public enum DeliveryFailureKind
{
    Unknown,
    RemoteUnavailable,
    RemoteFailed,
    LocalFileMissing,
    LocalFileLocked,
    LocalAccessDenied,
    LocalSizeChanged,
    LocalStructureInvalid,
    LocalHashMismatch,
    LocalWriteFailed
}

public enum LocalFileOutcome { Ok, Missing, Locked, AccessDenied, SizeMismatch, StructureInvalid, HashMismatch }

public interface ISecretProtector
{
    string Protect(string plaintext);
    string? TryUnprotect(string protectedText);
}

public interface IDownloadTicketSink
{
    bool TryEnqueue(string ticket);
}

/// <summary>Records a transfer before it happens and closes it when it failed.</summary>
public interface ITransferCommitLog
{
    void Pending(string destination, long bytes);
    void Aborted(string destination);
}

public static class AppVersions
{
    /// <summary>Two to four dot-separated numbers, such as "1.1.6".</summary>
    public static bool IsValid(string? version) =>
        !string.IsNullOrWhiteSpace(version) && version!.Split('.') is { Length: >= 2 and <= 4 } parts
        && parts.All(part => part.Length is > 0 and <= 9 && part.All(char.IsDigit));

    public static bool IsOutdated(string current, string latest) =>
        IsValid(current) && IsValid(latest) && Version.Parse(latest) > Version.Parse(current);
}

public static class ClaimBackoff
{
    /// <summary>1, 2, 4 … seconds by failed attempt, at most one minute.</summary>
    public static TimeSpan ForAttempt(int attempt) => TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Clamp(attempt - 1, 0, 6)));
}

public sealed class TaskAlreadyDownloadingException(string taskId)
    : InvalidOperationException("该任务正在另一个助手窗口中下载")
{
    public string TaskId { get; } = taskId;
}
