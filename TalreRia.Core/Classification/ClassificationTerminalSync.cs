/*
 * Stores a job's final progress as a JSON sidecar file and later PUTs it to the backend's progress
 * endpoint for the job's ticket. Save overwrites the sidecar with a copy of the snapshot;
 * FlushAsync reads it back, sends it up to five times, and deletes it on the first success status.
 * A sidecar that cannot be parsed or has no ticket is deleted without sending; one that is locked,
 * whose read is cancelled, or that still fails after every attempt stays on disk for a later
 * FlushAsync call.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalreRia.Core.Classification;

/// <summary>
/// Keeps a job's final progress snapshot on disk until the backend has
/// accepted it. The sidecar is deleted after a successful response and
/// kept when the backend cannot be reached.
/// </summary>
public static class ClassificationTerminalSync
{
    /// <summary>
    /// Save and FlushAsync share these options, so the sidecar is written and read with the same
    /// camelCase names; case-insensitive reading also accepts other casings.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    static string PathFor(string jobId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalreRia", "classify-pending", jobId + ".json");

    public static void Save(string jobId, string ticket, ClassificationProgress progress)
    {
        var path = PathFor(jobId);
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
        // The style counts are copied into a new case-insensitive dictionary; keys that differ
        // only in case would make that copy throw.
        var pending = new PendingTerminal
        {
            Ticket = ticket,
            Revision = progress.Revision,
            Status = progress.Status,
            TotalImages = progress.TotalImages,
            Processed = progress.Processed,
            Transferred = progress.Transferred,
            Failed = progress.Failed,
            PerStyleCounts = new Dictionary<string, int>(progress.PerStyleCounts.ToDictionary(pair => pair.Key, pair => pair.Value), StringComparer.OrdinalIgnoreCase),
            FailureCode = progress.FailureCode,
            FailureReason = progress.FailureReason,
            AppVersion = progress.AppVersion
        };
        // Overwrites any earlier sidecar for this job, so only the latest snapshot is sent.
        File.WriteAllText(path, JsonSerializer.Serialize(pending, JsonOptions));
    }

    public static void Clear(string jobId)
    {
        var path = PathFor(jobId);
        if (File.Exists(path)) File.Delete(path);
    }

    public static async Task FlushAsync(
        HttpClient http, string apiBase, string jobId, CancellationToken cancellationToken)
    {
        var path = PathFor(jobId);
        if (!File.Exists(path)) return;
        PendingTerminal? pending;
        // A cancelled read propagates and a locked sidecar is left for a later call; any other
        // failure while reading or parsing it deletes it instead of retrying.
        try
        {
            pending = JsonSerializer.Deserialize<PendingTerminal>(
                await File.ReadAllTextAsync(path, cancellationToken), JsonOptions);
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return; }
        catch { Clear(jobId); return; }
        if (pending == null || string.IsNullOrWhiteSpace(pending.Ticket)) { Clear(jobId); return; }
        // Exceptions on successive attempts wait 1, 2, 4, 8 and 16 seconds (1 << attempt), about
        // 31 seconds in all; a non-success status code skips the wait and tries again at once.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                using var response = await http.PutAsJsonAsync(
                    apiBase.TrimEnd('/') + "/api/v1/image-classification/helper/jobs/"
                    + Uri.EscapeDataString(pending.Ticket) + "/progress",
                    new
                    {
                        revision = pending.Revision,
                        status = pending.Status,
                        totalImages = pending.TotalImages,
                        processed = pending.Processed,
                        transferred = pending.Transferred,
                        failed = pending.Failed,
                        perStyleCounts = pending.PerStyleCounts,
                        failureCode = pending.FailureCode,
                        failureReason = pending.FailureReason,
                        appVersion = pending.AppVersion
                    }, JsonOptions, cancellationToken);
                // Only a success status deletes the sidecar; failure codes leave it in place for
                // the next attempt or a later call.
                if (response.IsSuccessStatusCode) { Clear(jobId); return; }
            }
            catch (Exception ex) when (
                (ex is HttpRequestException or TaskCanceledException or JsonException)
                && !cancellationToken.IsCancellationRequested)
            {
                // The filter stops matching once cancellation is requested, so the exception
                // propagates, the flush stops, and the sidecar is kept.
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Sidecar shape: the ticket plus the progress fields sent in the PUT body.
    /// </summary>
    private sealed class PendingTerminal
    {
        public string Ticket { get; set; } = "";
        public int Revision { get; set; }
        public string Status { get; set; } = "";
        public int TotalImages { get; set; }
        public int Processed { get; set; }
        public int Transferred { get; set; }
        public int Failed { get; set; }
        public Dictionary<string, int> PerStyleCounts { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public string? FailureCode { get; set; }
        public string? FailureReason { get; set; }
        public string? AppVersion { get; set; }
    }
}
