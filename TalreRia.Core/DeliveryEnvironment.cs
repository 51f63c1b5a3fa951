/*
 * Holds one snapshot of the delivery environment, where nullable fields stay null when their probe
 * failed; ToTelemetry flattens it into an anonymous object, keeping only each lock holder's
 * process name and count.
 */
namespace TalreRia.Core;

/// <summary>
/// 交付环境取证。采集全程不抛异常——任何一步失败都退化为 null/缺省，绝不让取证影响下载。
/// </summary>
public sealed record DeliveryEnvironment(
    string? DriveType,
    string? FileSystem,
    long? FreeBytes,
    string? SyncProvider,
    bool? ControlledFolderAccess,
    int HelperProcesses,
    IReadOnlyList<LockHolder> LockHolders)
{
    public object ToTelemetry() => new
    {
        DriveType, FileSystem, FreeBytes, SyncProvider,
        ControlledFolderAccess, HelperProcesses,
        LockHolders = LockHolders.Select(holder => new { holder.Process, holder.Count }).ToArray(),
    };
}
