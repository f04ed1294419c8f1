using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace RoundWalls.UI;

/// <summary>
/// A progress window with a cancel button.
/// </summary>
public partial class ProgressWindow : Window
{
    private readonly System.Diagnostics.Stopwatch _sinceRender = System.Diagnostics.Stopwatch.StartNew();

    internal ProgressWindow(IntPtr owner)
    {
        InitializeComponent();
        new WindowInteropHelper(this).Owner = owner;
    }

    public bool IsCancelled { get; private set; }

    /// <summary>
    /// Set the status and bar value, then let WPF render before returning.
    /// Skipped when the status is unchanged and the last render was less than
    /// 100 ms ago.
    /// </summary>
    public void Report(string status, double value)
    {
        // Both conditions must hold to skip, so a new status always renders at once, while
        // repeated calls with the same status redraw at most about every 100 ms.
        if (_sinceRender.ElapsedMilliseconds < 100 && tbStatus.Text == status) return;

        tbStatus.Text = status;
        pbProgress.Value = Math.Max(0, Math.Min(1, value));
        // Invoking an empty action at Background priority returns only after the pending layout
        // and render work has run, which keeps the window updating and the Cancel click handled
        // during a long loop on this thread.
        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
        _sinceRender.Restart();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The flag only records the request; the running loop has to poll IsCancelled and stop on
        // its own.
        IsCancelled = true;
        btCancel.IsEnabled = false;
        tbStatus.Text = Text.Cancelling;
    }
}
