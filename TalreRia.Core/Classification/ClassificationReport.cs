/*
 * Writes one CSV file per report instance, named with the local time to the second and starting
 * with a fixed header row. Each Write call appends one row under a lock, and a failed append is
 * dropped without an error.
 */
using System.Globalization;
using System.Text;
namespace TalreRia.Core.Classification;
/// <summary>Per-run CSV report with one row per classified source.</summary>
public sealed class ClassificationReport
{
    readonly string _path;
    readonly object _gate = new();

    public ClassificationReport(string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        _path = Path.Combine(outputDirectory, $"分类报告-{timestamp}.csv");
        File.WriteAllText(_path, "source,destination,style,score,second_style,second_score,status,error\n", Encoding.UTF8);
    }

    public string FilePath => _path;

    public void Write(
        string source,
        string destination,
        string style,
        double score,
        string secondStyle,
        double secondScore,
        string status,
        string error)
    {
        // Scores use the invariant culture and up to four decimals, so 0.912345 is written as
        // 0.9123 with a dot on any locale.
        var line = string.Join(',',
            Csv(source),
            Csv(destination),
            Csv(style),
            score.ToString("0.####", CultureInfo.InvariantCulture),
            Csv(secondStyle),
            secondScore.ToString("0.####", CultureInfo.InvariantCulture),
            Csv(status),
            Csv(error));
        lock (_gate)
        {
            // An I/O or access failure loses only this row.
            try { File.AppendAllText(_path, line + "\n", Encoding.UTF8); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Fields containing a quote, comma or newline are wrapped in quotes with inner quotes doubled:
    /// a,b"c becomes "a,b""c".
    /// </summary>
    static string Csv(string value)
        => value.Contains('"') || value.Contains(',') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
