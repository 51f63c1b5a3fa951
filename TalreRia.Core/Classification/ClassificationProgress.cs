using System.Net.Http.Json;
using System.Text.Json;

namespace TalreRia.Core.Classification;

/// <summary>
/// Progress snapshot of a classification job as reported to the backend.
/// </summary>
public sealed record ClassificationProgress(
    int Revision,
    string Status,
    int TotalImages,
    int Processed,
    int Transferred,
    int Failed,
    IReadOnlyDictionary<string, int> PerStyleCounts,
    string? FailureCode = null,
    string? FailureReason = null,
    string? AppVersion = null,
    int Skipped = 0);
