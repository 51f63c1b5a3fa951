/*
 * Records an abnormal download outcome as mutable data and carries it in an IOException, so it
 * passes through handlers catching IOException with its fields intact.
 */
namespace TalreRia.Core;

/// <summary>
/// 下载期非正常结局的结构化记录：失败种类、发生阶段、上游状态码、字节数与校验结果。
/// </summary>
public sealed class DeliveryFailure
{
    public DeliveryFailureKind Kind { get; set; }

    /// <summary>失败发生的交付阶段。</summary>
    public string Phase { get; set; } = "download";

    public string Message { get; set; } = "";

    /// <summary>上游返回的状态码。</summary>
    public int? HttpStatus { get; set; }

    public long? ExpectedBytes { get; set; }

    public long? ActualBytes { get; set; }

    /// <summary>到结构/哈希哪一步为止。</summary>
    public bool? HashMatched { get; set; }

    public bool? StructureValid { get; set; }

    public int? Win32Error { get; set; }

    /// <summary>数据出处。</summary>
    public string? Source { get; set; }

    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Shallow copy with a new phase; every field is a value or a string, so the copy is
    /// independent, and At keeps the original time.
    /// </summary>
    public DeliveryFailure WithPhase(string phase)
    {
        var copy = (DeliveryFailure)MemberwiseClone();
        copy.Phase = phase;
        return copy;
    }
}

/// <summary>带结构化失败记录的异常——继承 IOException，保留既有 catch(IOException) 语义。</summary>
public sealed class DeliveryFailureException(DeliveryFailure failure) : IOException(failure.Message)
{
    /// <summary>
    /// The exception's message is taken from failure.Message at construction, so later edits to the
    /// record do not change it.
    /// </summary>
    public DeliveryFailure Failure { get; } = failure;
}
