/*
 * Runs one classification pass as soon as the window is first shown. It hands the constructor
 * arguments to the coordinator and turns each progress report into a headline, a status line and
 * per-style counts. A shared cancellation source and the _running flag tie the button and any
 * close attempt to the pass. While the pass runs, both only request a stop. After the pass ends,
 * the button closes the form.
 */
namespace TalreRia;

/// <summary>
/// Minimal progress UI for classification launches. Drives
/// <see cref="TalreRia.Core.Classification.ClassificationCoordinator"/>.
/// </summary>
public sealed class ClassificationForm : Form
{
    /// <summary>
    /// Replaced on every progress report by the text mapped from the report's status code.
    /// </summary>
    private readonly Label _headline = new()
    {
        AutoSize = true,
        Text = "图片分类",
        Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
    };
    private readonly Label _status = new()
    {
        AutoSize = true,
        Text = "正在准备…",
        ForeColor = Color.FromArgb(82, 82, 82),
    };
    /// <summary>
    /// Filled with one line per style, ordered by count with the highest first.
    /// </summary>
    private readonly Label _counts = new()
    {
        AutoSize = true,
        Text = "",
        ForeColor = Color.FromArgb(62, 62, 62),
    };
    private readonly Button _close = new() { AutoSize = true, Text = "隐藏到托盘" };
    /// <summary>
    /// Its token goes to the coordinator. It is cancelled by the button or by a close attempt while
    /// _running is true.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Set when RunAsync starts and cleared in its finally block. It decides whether the button and
    /// closing stop the pass or close the form.
    /// </summary>
    private bool _running;

    public ClassificationForm(
        HttpClient httpClient,
        string apiBase,
        string appVersion,
        string ticket,
        string encryptionKey)
    {
        Text = "云图 AI 图片分类";
        Width = 720;
        Height = 280;
        MinimumSize = new Size(560, 240);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10f);
        BackColor = Color.White;
        MaximizeBox = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 24, 28, 20),
            RowCount = 4,
            ColumnCount = 1,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The percent row takes the leftover height, which keeps the button row at the bottom.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(_headline, 0, 0);
        layout.Controls.Add(_status, 0, 1);
        layout.Controls.Add(_counts, 0, 2);
        layout.Controls.Add(_close, 0, 3);
        Controls.Add(layout);

        // While running, a click only requests cancellation. The button is relabelled only after
        // RunAsync's finally block runs, and only then does a click close the form.
        _close.Click += (_, _) =>
        {
            if (_running)
            {
                _shutdown.Cancel();
                _status.Text = "正在停止…";
                return;
            }

            Close();
        };

        // Starting on Shown lets the window appear before work begins. RunAsync catches its own
        // exceptions, so the event handler does not fault.
        Shown += async (_, _) => await RunAsync(httpClient, apiBase, appVersion, ticket, encryptionKey);
        // A close attempt during a run is refused and turned into a stop request, so the user has
        // to close again once the pass has ended.
        FormClosing += (_, eventArgs) =>
        {
            if (_running)
            {
                eventArgs.Cancel = true;
                _shutdown.Cancel();
                _status.Text = "正在停止…";
            }
        };
    }

    private async Task RunAsync(
        HttpClient httpClient,
        string apiBase,
        string appVersion,
        string ticket,
        string encryptionKey)
    {
        _running = true;
        _close.Text = "停止";

        var coordinator = new TalreRia.Core.Classification.ClassificationCoordinator(
            httpClient,
            apiBase,
            appVersion);
        // Progress reports can still arrive after the form is gone, so the IsDisposed check skips
        // them instead of calling Invoke on a disposed form. Invoke applies a report before the
        // pass's own end, so the final texts set below are never overwritten by a stale report.
        var progress = new Progress<TalreRia.Core.Classification.ClassificationProgress>(update =>
        {
            if (IsDisposed)
            {
                return;
            }

            Invoke(() =>
            {
                // A status code not in this list falls back to the generic title.
                _headline.Text = update.Status switch
                {
                    "SCANNING" => "正在扫描图片",
                    "PREPARING_MODEL" => "正在准备识别模型",
                    "CLASSIFYING" => "正在识别并归类",
                    "COMPLETED" => "分类完成",
                    "PARTIAL" => "部分完成",
                    "FAILED" => "分类失败",
                    "CANCELLED" => "已停止",
                    _ => "图片分类",
                };
                var skippedSuffix = update.Skipped > 0 ? $"，跳过 {update.Skipped}" : "";
                // A failure reason takes priority. Otherwise the counts are shown once the total
                // is known: with TotalImages 10, Processed 4, Transferred 3, Failed 1 and Skipped
                // 2, the line reads 4 / 10, 3, 1 and then the skipped suffix with 2.
                _status.Text = update.FailureReason ??
                    (update.TotalImages > 0
                        ? $"已处理 {update.Processed} / {update.TotalImages}，已归类 {update.Transferred}，失败 {update.Failed}{skippedSuffix}"
                        : update.Skipped > 0 ? $"处理中…（已跳过 {update.Skipped} 张）" : "处理中…");
                // For counts {A: 3, B: 7}, line B appears before line A. An empty dictionary
                // clears the label.
                _counts.Text = string.Join(
                    Environment.NewLine,
                    update.PerStyleCounts
                        .OrderByDescending(pair => pair.Value)
                        .Select(pair => $"{pair.Key}：{pair.Value}"));
            });
        });

        try
        {
            await coordinator.RunAsync(ticket, encryptionKey, progress, _shutdown.Token);
        }
        catch (OperationCanceledException cancellation)
        {
            _headline.Text = "已停止";
            // Only a ClassificationStoppedException carries a reason to display; any other
            // cancellation shows the fixed cancelled text.
            _status.Text = (cancellation as TalreRia.Core.Classification.ClassificationStoppedException)?.Reason ?? "分类已取消";
        }
        catch (Exception exception)
        {
            _headline.Text = "分类失败";
            // A fixed hint is appended to the exception message.
            _status.Text = exception.Message + "（若网页仍显示处理中，请保持网络畅通；助手会在下次唤起时补同步终态）";
        }
        finally
        {
            // This always runs, so the button returns to close mode after success, failure or a
            // stop.
            _running = false;
            _close.Text = "关闭";
        }
    }
}
