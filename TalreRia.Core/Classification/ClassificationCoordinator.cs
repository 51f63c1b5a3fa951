/*
 * Runs one image-classification job from the site. The job names the source and output folders
 * (encrypted with the link's key), the styles with their 77 text token ids, the transfer mode and
 * the model files. Each source image is embedded, given the style whose text embedding has the
 * highest cosine similarity, and copied or moved into that style's folder under the output folder.
 * The journal makes a rerun skip finished sources, the CSV report keeps one row per source, and
 * progress is PUT to the site; the final state goes through ClassificationTerminalSync.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace TalreRia.Core.Classification;

/// <summary>The site or the user stopped the job; Reason is shown as given.</summary>
public sealed class ClassificationStoppedException(string reason) : OperationCanceledException(reason)
{
    public string Reason { get; } = reason;
}

/// <summary>
/// apiBase is prefixed to every relative path through Url, and appVersion goes into every progress
/// snapshot. The per-job state lives in locals inside RunAsync.
/// </summary>
public sealed class ClassificationCoordinator(HttpClient http, string apiBase, string appVersion)
{
    /// <summary>
    /// Lets JSON property names bind to the Job, Style and ModelInfo records whatever their letter
    /// case.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Compared ignoring case below; a source with any other extension counts as failed, not
    /// skipped.
    /// </summary>
    static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif"];

    /// <summary>
    /// Order: fetch the job, flush any final state left unsent, then send progress puts for
    /// SCANNING, PREPARING_MODEL and CLASSIFYING, plus one after each file. FinishAsync reports a
    /// final snapshot on every exit path; after cancellations and errors the exception is rethrown.
    /// </summary>
    public async Task RunAsync(string ticket, string encryptionKey, IProgress<ClassificationProgress> progress, CancellationToken cancellationToken)
    {
        var job = await GetJsonAsync<Job>("/api/v1/image-classification/helper/jobs/" + Uri.EscapeDataString(ticket), cancellationToken);
        // A final state that an earlier run could not deliver is sent first.
        await ClassificationTerminalSync.FlushAsync(http, apiBase, job.Id, cancellationToken);
        // Transferred files per style name. Keys ignore case, so two styles whose names differ
        // only in case share one count.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int revision = 0, total = 0, processed = 0, transferred = 0, failed = 0, skipped = 0;
        // Each snapshot takes the next revision (1, 2, 3, ...) and its own copy of counts, so
        // later changes do not alter a snapshot already sent.
        ClassificationProgress Snapshot(string status, string? code = null, string? reason = null) =>
            new(++revision, status, total, processed, transferred, failed, new Dictionary<string, int>(counts), code, reason, appVersion, skipped);
        // Reports locally first, then PUTs the snapshot. A non-success reply is ignored; a success
        // reply whose body sets stop to true ends the job with ClassificationStoppedException.
        async Task SendAsync(string status)
        {
            var snapshot = Snapshot(status);
            progress.Report(snapshot);
            using var response = await http.PutAsJsonAsync(Url("/api/v1/image-classification/helper/jobs/" + Uri.EscapeDataString(ticket) + "/progress"), snapshot, cancellationToken);
            if (response.IsSuccessStatusCode && StopReason(await response.Content.ReadAsStringAsync()) is { } stop)
                throw new ClassificationStoppedException(stop);
        }

        try
        {
            await SendAsync("SCANNING");
            // The folders are decrypted only after the first progress put, so a bad key or payload
            // ends as FAILED, with the exception's type name as the code.
            var source = FolderOf(FolderSelectionCipher.Decrypt(encryptionKey, job.SourcePayload));
            var output = FolderOf(FolderSelectionCipher.Decrypt(encryptionKey, job.OutputPayload));
            // Only the top level of the source folder is read, and names starting with a dot are
            // left out. The ordinal sort makes the processing order repeatable between runs.
            // Non-image files still count toward total.
            var files = Directory.EnumerateFiles(source).Where(path => !Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal)).OrderBy(path => path, StringComparer.Ordinal).ToList();
            total = files.Count;
            await SendAsync("PREPARING_MODEL");
            // Both model files are cached locally before the model is built; it is disposed when
            // control leaves the try block.
            using var model = new ClipModel(await CacheModelAsync(job.Model, job.Model.VisionUrl, cancellationToken), await CacheModelAsync(job.Model, job.Model.TextUrl, cancellationToken));
            // Style embeddings are normalized once, so each dot product below is a cosine
            // similarity.
            var styles = job.Styles.Select(style => (style.Name, Embedding: Normalize(model.EncodeText(style.TokenIds)))).ToList();
            var journal = ClassificationJournal.Open(job.Id);
            var report = new ClassificationReport(output);
            await SendAsync("CLASSIFYING");
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Sources the journal already marks as done count as both skipped and processed,
                // and they send no progress of their own; the next snapshot that is sent includes
                // them.
                if (journal.IsDone(file)) { skipped++; processed++; continue; }
                try
                {
                    if (!ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("不是图片文件");
                    var image = Normalize(model.EncodeImage(ClipPreprocessor.PreprocessFile(file)));
                    // Ranks styles by cosine similarity, highest first. For example, scores of
                    // 0.31 for A and 0.27 for B pick A, and B is reported as the runner-up.
                    var ranked = styles.Select(style => (style.Name, Score: style.Embedding.Zip(image, (a, b) => (double)a * b).Sum())).OrderByDescending(pair => pair.Score).ToList();
                    var (style, score) = ranked[0];
                    // With a single style, the runner-up is reported as an empty name with score
                    // 0.
                    var second = ranked.Count > 1 ? ranked[1] : ("", 0d);
                    // The style name is sanitized before it becomes a folder name; style is used
                    // as the fallback name.
                    var folder = Path.Combine(output, FileNames.Sanitize(style, "style"));
                    Directory.CreateDirectory(folder);
                    // Names already present in the style folder are collected, so FileNames.Unique
                    // can pick a destination that is not already taken.
                    var used = new HashSet<string>(Directory.EnumerateFiles(folder).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                    var destination = Path.Combine(folder, FileNames.Unique(Path.GetFileName(file), used));
                    // The pending transfer is logged before the file is touched, and it is logged
                    // as aborted if the copy or move throws.
                    var log = journal.CommitLogFor(file, style, job.TransferMode);
                    log.Pending(destination, new FileInfo(file).Length);
                    try
                    {
                        // Only a mode equal to move, ignoring case, moves the source; any other
                        // value copies it.
                        if (string.Equals(job.TransferMode, "move", StringComparison.OrdinalIgnoreCase)) File.Move(file, destination);
                        else File.Copy(file, destination);
                    }
                    catch { log.Aborted(destination); throw; }
                    // A source is marked done only after its transfer succeeds, so a rerun tries a
                    // failed file again.
                    journal.MarkDone(file, destination, style);
                    report.Write(file, destination, style, score, second.Item1, second.Item2, "ok", "");
                    counts[style] = counts.GetValueOrDefault(style) + 1;
                    transferred++;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    failed++;
                    report.Write(file, "", "", 0, "", 0, "failed", error.Message);
                }
                processed++;
                // A put after every file also gives the site a chance to stop the job between
                // files.
                await SendAsync("CLASSIFYING");
            }
            // COMPLETED only with no failures; otherwise PARTIAL if anything was transferred or
            // skipped, else FAILED. For example, 10 files with 2 skipped, 0 transferred and 8
            // failed give PARTIAL.
            var final = failed == 0 ? "COMPLETED" : transferred + skipped > 0 ? "PARTIAL" : "FAILED";
            await FinishAsync(Snapshot(final));
        }
        catch (OperationCanceledException stop)
        {
            // A stop from the site carries its reason, while a plain cancellation gives a null
            // reason; both use the code STOPPED.
            await FinishAsync(Snapshot("CANCELLED", "STOPPED", (stop as ClassificationStoppedException)?.Reason));
            throw;
        }
        catch (Exception error)
        {
            await FinishAsync(Snapshot("FAILED", error.GetType().Name, error.Message));
            throw;
        }

        // The snapshot is saved before it is flushed, so a final state that fails to send is
        // retried by the flush at the start of a later run of the same job. Flush errors are
        // swallowed, so callers see the original outcome.
        async Task FinishAsync(ClassificationProgress snapshot)
        {
            progress.Report(snapshot);
            ClassificationTerminalSync.Save(job.Id, ticket, snapshot);
            // CancellationToken.None lets a cancelled run still try to deliver its final state.
            try { await ClassificationTerminalSync.FlushAsync(http, apiBase, job.Id, CancellationToken.None); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns null unless the body is a JSON object whose stop is exactly true. A missing or null
    /// reason falls back to a fixed message, and a body that is not valid JSON counts as no stop.
    /// </summary>
    static string? StopReason(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("stop", out var stop) && stop.ValueKind == JsonValueKind.True
                ? document.RootElement.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "网页已停止分类任务" : "网页已停止分类任务"
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The folder payload is the JSON that the folder pick sent, or a bare path.</summary>
    static string FolderOf(string payload)
    {
        // Anything that does not start with a brace, after leading whitespace, is taken as the
        // path itself.
        if (!payload.TrimStart().StartsWith("{", StringComparison.Ordinal)) return payload;
        using var document = JsonDocument.Parse(payload);
        // GetProperty throws if folder is missing, which fails the whole job.
        return document.RootElement.GetProperty("folder").GetString() ?? throw new InvalidOperationException("目录无效");
    }

    async Task<string> CacheModelAsync(ModelInfo model, string url, CancellationToken cancellationToken)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalreRia", "models",
            FileNames.Sanitize(model.Version, "model"), FileNames.Sanitize(Path.GetFileName(new Uri(new Uri("http://x/"), url).AbsolutePath), "model.onnx"));
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole model is held in memory, written to .part and then renamed, so an interrupted
        // write never leaves a file at the cached path.
        var bytes = await http.GetByteArrayAsync(Url(url));
        File.WriteAllBytes(path + ".part", bytes);
        File.Move(path + ".part", path);
        return path;
    }

    async Task<T> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(Url(path), cancellationToken);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), Json) ?? throw new InvalidOperationException("分类任务无效");
    }

    string Url(string path) => Uri.IsWellFormedUriString(path, UriKind.Absolute) ? path : apiBase.TrimEnd('/') + path;

    static float[] Normalize(float[] vector)
    {
        // The length is computed in double. A zero vector is returned as it is, avoiding a
        // division by zero.
        var length = Math.Sqrt(vector.Sum(value => (double)value * value));
        return length == 0 ? vector : vector.Select(value => (float)(value / length)).ToArray();
    }

    private sealed record Job(string Id, string SourcePayload, string OutputPayload, string TransferMode, List<Style> Styles, ModelInfo Model);
    private sealed record Style(string Name, long[] TokenIds);
    private sealed record ModelInfo(string Version, string VisionUrl, string TextUrl);
}
