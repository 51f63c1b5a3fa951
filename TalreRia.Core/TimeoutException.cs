/*
 * Four TimeoutException subclasses name where a transfer stalled: awaiting response headers,
 * awaiting body bytes, awaiting disk writes, or awaiting completion after all bytes arrived.
 */
namespace TalreRia.Core;

/// <summary>
/// 请求 headers 已发出、上游没有返回头。
/// </summary>
public sealed class RequestHeaderTimeoutException : TimeoutException
{
    /// <summary>
    /// Message-only constructors; no inner exception is kept.
    /// </summary>
    public RequestHeaderTimeoutException(string message) : base(message)
    {
    }
}

/// <summary>
/// 已建立连接后的上游无字节超时。
/// </summary>
public sealed class DownloadReadTimeoutException : TimeoutException
{
    public DownloadReadTimeoutException(string message) : base(message)
    {
    }
}

/// <summary>
/// Worker 已有数据但磁盘写队列长时间无进度。
/// </summary>
public sealed class WriteWaitTimeoutException : TimeoutException
{
    public WriteWaitTimeoutException(string message) : base(message)
    {
    }
}

/// <summary>
/// 父级已收齐计划字节，但收尾迟迟未完成的超时。这是结构化交付超时，不是整体成功。
/// </summary>
public sealed class TailStallTimeoutException : TimeoutException
{
    public TailStallTimeoutException(string message) : base(message)
    {
    }
}
