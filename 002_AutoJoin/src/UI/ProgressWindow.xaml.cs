/*
 * A progress window whose Report is passed as a callback into long work running on the UI thread.
 * It redraws at most once every 100 ms and returns false once Cancel is clicked.
 */
using System;
using System.Diagnostics;
using System.Windows;
using RalveTor.Localization;

namespace AutoJoin.UI;

public partial class ProgressWindow : Window
{
    private readonly Stopwatch _sinceRender = Stopwatch.StartNew();

    internal ProgressWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
    }

    public bool IsCancelled { get; private set; }

    public bool Report(string status, double value)
    {
        if (IsCancelled)
        {
            return false;
        }

        if (_sinceRender.ElapsedMilliseconds >= 100)
        {
            tbStatus.Text = status;
            pbProgress.Value = Math.Max(0, Math.Min(1, value));
            // Invoking an empty action at Background priority lets the dispatcher first handle
            // pending rendering and input, so the bar paints and a Cancel click registers during
            // synchronous work.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            _sinceRender.Restart();
        }

        return !IsCancelled;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsCancelled = true;
        btCancel.IsEnabled = false;
        tbStatus.Text = Lang.t("Cancelling");
    }
}
