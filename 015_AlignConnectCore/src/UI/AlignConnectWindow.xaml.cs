using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using AlignConnect.Core;

namespace AlignConnect.UI
{
    // Lists the session's elbow types; choosing one applies it to the preview, OK keeps what is shown.
    public partial class AlignConnectWindow : Window
    {
        private readonly PreviewSession _session;

        internal AlignConnectWindow(IntPtr owner, PreviewSession session, int selectedIndex, string error)
        {
            InitializeComponent();
            new WindowInteropHelper(this) { Owner = owner };
            _session = session;
            cbElbowType.ItemsSource = session.ElbowTypes;
            cbElbowType.SelectedIndex = selectedIndex;
            // Attached after the first selection, which the session has already applied.
            cbElbowType.SelectionChanged += ElbowType_SelectionChanged;
            ShowResult(error);
        }

        private void ElbowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowResult(_session.ApplyType((ElbowTypeOption)cbElbowType.SelectedItem));
        }

        // The info lines of the applied type, or the error when it found no working angle.
        private void ShowResult(string error)
        {
            icInfo.ItemsSource = error == null ? _session.InfoLines : new[] { error };
            btOk.IsEnabled = _session.HasResult;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
