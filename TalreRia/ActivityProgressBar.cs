/*
 * A progress bar that switches to a moving marquee while IsActive, to show the work is alive
 * while the count stands still.
 */
namespace TalreRia;

internal sealed class ActivityProgressBar : ProgressBar
{
    public bool IsActive
    {
        get => Style == ProgressBarStyle.Marquee;
        set => Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
    }

    /// <summary>The marquee moves by itself; each tick only repaints it.</summary>
    public void AdvanceAnimation()
    {
        if (IsActive) Invalidate();
    }
}
