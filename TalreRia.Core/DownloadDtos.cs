/*
 * Two immutable records map the download service's JSON to C# types for System.Text.Json, with
 * each property's wire name fixed by JsonPropertyName; a manifest carries its files as a list of
 * asset records.
 */
using System.Text.Json.Serialization;

namespace TalreRia.Core;

/// <summary>
/// Optional parameters keep their defaults when the JSON omits them, so a missing hashStatus reads
/// as "UNAVAILABLE" and a missing etag or expiresAt as null.
/// </summary>
public sealed record DownloadAsset(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("byteSize")] long ByteSize,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("etag")] string? ETag = null,
    [property: JsonPropertyName("fallbackUrl")] string? FallbackUrl = null,
    [property: JsonPropertyName("fallbackEtag")] string? FallbackETag = null,
    [property: JsonPropertyName("contentSha256")] string? ContentSha256 = null,
    [property: JsonPropertyName("hashStatus")] string HashStatus = "UNAVAILABLE",
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt = null,
    [property: JsonPropertyName("refreshUrl")] string? RefreshUrl = null);

/// <summary>
/// PollAfterMs and NextCursor are nullable, so null or absent values stay null, and
/// IsTerminalSnapshot keeps null apart from false; record equality compares Assets by list
/// reference, not by contents.
/// </summary>
public sealed record DownloadManifest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("totalCount")] int TotalCount,
    [property: JsonPropertyName("succeededCount")] int SucceededCount,
    [property: JsonPropertyName("failedCount")] int FailedCount,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("pollAfterMs")] int? PollAfterMs,
    [property: JsonPropertyName("nextCursor")] string? NextCursor,
    [property: JsonPropertyName("assets")] IReadOnlyList<DownloadAsset> Assets,
    [property: JsonPropertyName("manifestRevision")] long ManifestRevision = 0,
    [property: JsonPropertyName("expectedGenerated")] int ExpectedGenerated = 0,
    [property: JsonPropertyName("deliveryLeaseExpiresAt")] DateTimeOffset? DeliveryLeaseExpiresAt = null,
    [property: JsonPropertyName("isTerminalSnapshot")] bool? IsTerminalSnapshot = null);
