using System;

namespace SurfaceToPointCloud;

/// <summary>
/// Turns how far the whole run has got into what the status says: which spot is
/// being read, and how far along the reading of it is.
/// </summary>
internal sealed class Progress
{
    private readonly IProgressView? _window;
    private readonly int _count;
    private int _index;
    private string _name = string.Empty;

    public Progress(IProgressView? window, int count)
    {
        _window = window;
        // Kept at least 1 so that the overall share is never divided by zero.
        _count = System.Math.Max(1, count);
    }

    /// <summary>A new spot, and nothing of it has been read yet.</summary>
    public void Element(int index, string name)
    {
        _index = index;
        _name = name;
        Report("Reading the points", 0);
    }

    /// <summary>The same spot, a step further along.</summary>
    public void Report(string step, double done)
    {
        if (_window is null) return;
        // Cancelling shows up as an exception at the next report, which ends the run at any step
        // that reports.
        if (_window.IsCancelled) throw new OperationCanceledException();

        // The spot's number is shown only when there is more than one spot.
        string spot = _count > 1
            ? $"{_name} ({_index + 1}/{_count})"
            : _name;

        // Finished spots count whole and the current one counts by its share, clamped to 0..1:
        // spot 2 of 4 at half is (1 + 0.5) / 4 = 0.375.
        double overall = (_index + System.Math.Max(0, System.Math.Min(1, done))) / _count;
        _window.Report($"{spot}: {step}", overall);
    }

    /// <summary>A step that covers the part from <paramref name="from"/> to <paramref name="to"/> of the spot.</summary>
    public Action<double> Range(string step, double from, double to)
        => done => Report(step, from + (to - from) * done);
}

/// <summary>
/// What <see cref="Progress"/> needs of its window, so that it holds no WPF type.
/// </summary>
internal interface IProgressView
{
    bool IsCancelled { get; }

    void Report(string status, double value);
}
