/*
 * The dialog edits a shared AutoJoinState in place. The constructor copies the state into the
 * controls, and ReadState copies the controls back before every find, apply, pick or close, so the
 * caller sees the last choices however the dialog ends. Find passes the state to the injected find
 * delegate and lays its groups out in a DataTable: one main row per group, its partner rows below,
 * and a blank row between groups. It keeps the returned pairs for Apply. Apply sends those pairs
 * to the injected apply delegate with a progress window's Report as callback, then reloads the
 * grid with only the pairs that failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using AutoJoin.Core;
using RalveTor.Localization;

namespace AutoJoin.UI;

public partial class AutoJoinWindow : Window
{
    /// <summary>
    /// Names the role column. Results_LoadingRow reads rows by this name to style them, and
    /// Results_AutoGeneratingColumn matches it to set the width, so it is not localised like the
    /// other headers.
    /// </summary>
    private const string ColumnElement = "Element";

    // Role of the blank row between two groups.
    private const string Separator = "";

    /// <summary>
    /// Owned by the caller and changed in place by ReadState, never replaced.
    /// </summary>
    private readonly AutoJoinState state;
    private readonly Func<AutoJoinState, FindResult> find;
    /// <summary>
    /// Takes the pairs, the action and a progress callback; the callback returns false once the
    /// user cancels.
    /// </summary>
    private readonly Func<IList<KeyValuePair<ElementId, ElementId>>, JoinAction, Func<string, double, bool>, ApplyResult> apply;

    /// <summary>
    /// Lets Apply rebuild the grid from the last find. It is null after ShowEmpty, and then Apply
    /// leaves the grid as it is.
    /// </summary>
    private FindResult lastResult;
    /// <summary>
    /// The pairs Apply sends. Taken from the find result rather than from the grid rows; btnApply
    /// is enabled only while this list is non-empty.
    /// </summary>
    private List<KeyValuePair<ElementId, ElementId>> pairs = new List<KeyValuePair<ElementId, ElementId>>();

    internal AutoJoinWindow(nint owner, IList<CategoryChoice> categories, AutoJoinState state,
                            bool viewUsable,
                            Func<AutoJoinState, FindResult> find,
                            Func<IList<KeyValuePair<ElementId, ElementId>>, JoinAction, Func<string, double, bool>, ApplyResult> apply)
    {
        InitializeComponent();

        new WindowInteropHelper(this).Owner = owner;
        this.state = state;
        this.find = find;
        this.apply = apply;

        FillCategories(lbCategoriesA, categories, state.CategoriesA);
        FillCategories(lbCategoriesB, categories, state.CategoriesB);

        rbPickedA.Content = $"{Lang.t("UsePicked")} ({state.Picked.Count})";
        rbPickedA.IsEnabled = state.Picked.Count > 0;
        // A stored UsePicked with no picked elements falls back to the category radio on the next
        // line.
        rbPickedA.IsChecked = state.UsePicked && state.Picked.Count > 0;
        rbCategoriesA.IsChecked = !rbPickedA.IsChecked;

        rbJoined.IsChecked = state.Joined;
        rbIntersecting.IsChecked = !state.Joined;
        // Round-trips with ReadState only while the combo lists Any, ACutsB and BCutsA at the
        // indexes their enum values give, with ACutsB at 1 and BCutsA at 2.
        cbCutOrder.SelectedIndex = (int) state.CutOrder;
        // Run once by hand so the cut-order combo's enabled state matches the restored radio
        // before any event fires.
        Status_Changed(this, new RoutedEventArgs());

        rbVisible.Content = viewUsable ? Lang.t("VisibleInView") : Lang.t("VisibleInDisabledView");
        rbVisible.IsEnabled = viewUsable;
        rbVisible.IsChecked = viewUsable && state.VisibleOnly;
        rbProject.IsChecked = !rbVisible.IsChecked;

        rbJoin.IsChecked = state.Action == JoinAction.Join;
        rbUnjoin.IsChecked = state.Action == JoinAction.Unjoin;
        rbSwitch.IsChecked = state.Action == JoinAction.SwitchOrder;
    }

    // Why the dialog closed: true asks the add-in to pick and reopen.
    internal bool PickRequested { get; private set; }

    // Whether any change was applied.
    internal bool AnyChanged { get; private set; }

    /// <summary>
    /// Each checkbox carries its category Id in Tag, which ReadCategories reads back.
    /// </summary>
    private static void FillCategories(ListBox list, IList<CategoryChoice> categories, HashSet<ElementId> chosen)
    {
        foreach (var c in categories)
        {
            list.Items.Add(new CheckBox
            {
                Content = c.ToString(),
                Tag = c.Id,
                IsChecked = chosen.Contains(c.Id),
                Margin = new Thickness(2)
            });
        }
    }

    private static void ReadCategories(ListBox list, HashSet<ElementId> chosen)
    {
        // Cleared first so categories the user unchecked drop out of the caller's set.
        chosen.Clear();
        foreach (var box in list.Items.OfType<CheckBox>())
        {
            if (box.IsChecked == true && box.Tag is ElementId id)
            {
                chosen.Add(id);
            }
        }
    }

    private void ReadState()
    {
        ReadCategories(lbCategoriesA, state.CategoriesA);
        ReadCategories(lbCategoriesB, state.CategoriesB);
        state.UsePicked = rbPickedA.IsChecked == true;
        state.Joined = rbJoined.IsChecked == true;
        state.CutOrder = cbCutOrder.SelectedIndex == 1 ? CutOrder.ACutsB
                       : cbCutOrder.SelectedIndex == 2 ? CutOrder.BCutsA
                       : CutOrder.Any;
        state.VisibleOnly = rbVisible.IsChecked == true;
        state.Action = rbUnjoin.IsChecked == true ? JoinAction.Unjoin
                     : rbSwitch.IsChecked == true ? JoinAction.SwitchOrder
                     : JoinAction.Join;
    }

    private void Status_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can run before cbCutOrder is assigned, for example while InitializeComponent
        // is still building the controls.
        if (cbCutOrder != null)
        {
            cbCutOrder.IsEnabled = rbJoined.IsChecked == true;
        }
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        ReadState();

        // Side A is the picked elements or the A categories, depending on the radio. If either
        // side is empty, find is not called, and ShowEmpty clears the old pairs so Apply cannot
        // act on a stale result.
        var selectionEmpty = state.UsePicked ? state.Picked.Count == 0 : state.CategoriesA.Count == 0;
        if (selectionEmpty)
        {
            ShowEmpty(Lang.t("ChooseCategoryA"));
            return;
        }

        if (state.CategoriesB.Count == 0)
        {
            ShowEmpty(Lang.t("ChooseCategoryB"));
            return;
        }

        tbStatus.Text = string.Empty;
        RunFind();
    }

    private void RunFind()
    {
        // The cursor is reset in finally, so an exception from find does not leave the wait cursor
        // on.
        Mouse.OverrideCursor = Cursors.Wait;
        FindResult result;
        try
        {
            result = find(state);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        ShowResult(result);
    }

    private void ShowResult(FindResult result)
    {
        lastResult = result;
        var table = new DataTable();
        table.Columns.Add(ColumnElement);
        table.Columns.Add(Lang.t("TitleId"));
        table.Columns.Add(Lang.t("Category"));
        table.Columns.Add(Lang.t("Family"));
        table.Columns.Add(Lang.t("Type"));
        table.Columns.Add(Lang.t("Joined"));

        // A blank row separates the groups.
        foreach (var group in result.Groups)
        {
            // The first group gets no blank row before it.
            if (table.Rows.Count > 0)
            {
                // Role Separator (empty) marks this row as a spacer for Results_LoadingRow.
                table.Rows.Add(Separator, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }

            AddRow(table, Lang.t("ElementMain"), group.Main);
            foreach (var other in group.Others)
            {
                AddRow(table, Lang.t("ElementCuts"), other);
            }
        }

        dgResults.ItemsSource = table.DefaultView;
        pairs = result.Pairs;
        btnApply.IsEnabled = pairs.Count > 0;

        var relation = state.Joined ? Lang.t("Joined") : Lang.t("Intersecting");
        tbSummary.Text = pairs.Count == 0
            ? Lang.tf("NothingToChange", relation)
            : Plural(result.Groups.Count, Lang.t("ElementGroup")) + Lang.t("SummaryMiddle")
                + Plural(pairs.Count, relation + Lang.t("Pair")) + Lang.t("SummaryEnd");
    }

    private static void AddRow(DataTable table, string role, ElementRow row)
    {
        table.Rows.Add(role, row.Id.ToString(), row.Category, row.Family, row.Type, row.Cuts);
    }

    private void ShowEmpty(string message)
    {
        dgResults.ItemsSource = null;
        lastResult = null;
        pairs = new List<KeyValuePair<ElementId, ElementId>>();
        btnApply.IsEnabled = false;
        tbSummary.Text = message;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        ReadState();

        ApplyResult result;
        // The dialog is disabled while apply runs synchronously. The progress window's Report
        // keeps it painting, and finally restores the dialog even if apply throws.
        var progress = new ProgressWindow(this);
        IsEnabled = false;
        progress.Show();
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            result = apply(pairs, state.Action, progress.Report);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            progress.Close();
            IsEnabled = true;
        }

        // On cancel only the status changes; the grid, pairs and AnyChanged are left as they were.
        if (result.Cancelled)
        {
            tbStatus.Text = Lang.t("Cancelled");
            return;
        }

        // Uses OR so the flag stays true across several applies in one session.
        AnyChanged |= result.Changed > 0;

        var done = state.Action == JoinAction.Join ? Lang.t("Joined")
                 : state.Action == JoinAction.Unjoin ? Lang.t("Unjoined")
                 : Lang.t("OrderSwitched");
        // Unjoin and SwitchOrder both report unchanged pairs as already not joined.
        var already = state.Action == JoinAction.Join ? Lang.t("AlreadyJoined")
                    : Lang.t("AlreadyNotJoined");

        var parts = new List<string>
        {
            Plural(result.Changed, Lang.t("Pair")) + Lang.t("ApplyPart") + done + Lang.t("ApplyEnd")
        };
        if (result.Unchanged > 0)
        {
            parts.Add(Plural(result.Unchanged, Lang.t("Pair")) + Lang.t("ApplyPart") + already + Lang.t("ApplyEnd"));
        }
        if (result.Failed > 0)
        {
            parts.Add($"{Plural(result.Failed, Lang.t("Pair"))}{Lang.t("FailedPart")}{done}{Lang.t("FailedEnd")}{(result.Failed == 1 ? Lang.t("WasLower") : Lang.t("WereLower"))}{Lang.t("FailedSuffix")}");
        }
        if (result.LostJoins > 0)
        {
            parts.Add(Lang.tf("LostJoins", Plural(result.LostJoins, Lang.t("Join"))));
        }
        // ApplyPart serves as the joiner here, just as it separates number and noun in Plural.
        tbStatus.Text = string.Join(Lang.t("ApplyPart"), parts);

        // The grid keeps only the pairs that failed, so they can be tried again.
        if (lastResult != null)
        {
            // ShowResult resets pairs to the failed ones and disables Apply when none remain; the
            // summary it writes is then replaced.
            ShowResult(Only(lastResult, result.FailedPairs));
            tbSummary.Text = pairs.Count == 0
                ? Lang.tf("ApplyAllDone", done)
                : Lang.tf("ApplyRemaining", Plural(pairs.Count, Lang.t("Pair")));
        }
    }

    // A result holding only the listed pairs, dropping groups left empty.
    private static FindResult Only(FindResult source, IEnumerable<KeyValuePair<ElementId, ElementId>> kept)
    {
        // Keys are order-free, so a failed pair (a, b) still matches a group whose main element is
        // b.
        var keys = new HashSet<string>(kept.Select(pair => Key(pair.Key, pair.Value)));
        var result = new FindResult();

        foreach (var group in source.Groups)
        {
            // Groups with no partner left after filtering are dropped.
            var trimmed = new JoinGroup(group.Main);
            trimmed.Others.AddRange(group.Others
                .Where(other => keys.Contains(Key(group.Main.Id, other.Id))));
            if (trimmed.Others.Count > 0)
            {
                result.Groups.Add(trimmed);
            }
        }

        result.Pairs.AddRange(source.Pairs
            .Where(pair => keys.Contains(Key(pair.Key, pair.Value))));
        return result;
    }

    private static string Key(ElementId a, ElementId b)
    {
        var x = a.ToString();
        var y = b.ToString();
        // Compares the string forms, not the numbers. Ids 12 and 7 give "12|7", since "12" sorts
        // before "7" ordinally.
        return string.CompareOrdinal(x, y) < 0 ? x + "|" + y : y + "|" + x;
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        ReadState();
        PickRequested = true;
        // Setting DialogResult closes the dialog; PickRequested is what tells the caller it was a
        // pick and not a close.
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ReadState();
        DialogResult = false;
    }

    private void Results_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // A row that is not a DataRowView gets an empty role and is treated as a spacer.
        var role = (e.Row.Item as DataRowView)?[ColumnElement] as string ?? string.Empty;
        // Compared with the same localised text AddRow wrote into the column.
        var header = role == Lang.t("ElementMain");
        var spacer = role == Separator;

        e.Row.FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal;
        e.Row.Background = header
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEE, 0xEE, 0xEE))
            : System.Windows.Media.Brushes.White;

        // NaN gives back automatic height. Spacer rows cannot be clicked or focused.
        e.Row.Height = spacer ? 10 : double.NaN;
        e.Row.IsHitTestVisible = !spacer;
        e.Row.Focusable = !spacer;
    }

    private void Results_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Localised headers are matched by calling Lang.t again, the same call that named the
        // columns. Any other column shares the leftover width.
        e.Column.Width = e.PropertyName switch
        {
            ColumnElement => new DataGridLength(70),
            var name when name == Lang.t("TitleId") => new DataGridLength(90),
            var name when name == Lang.t("Joined") => new DataGridLength(80),
            _ => new DataGridLength(1, DataGridLengthUnitType.Star)
        };
    }

    private static string Plural(int value, string noun)
    {
        // One gives ValueOne before the noun; every other count, zero included, gives the number,
        // a separator, the noun and the plural suffix.
        return value == 1 ? Lang.t("ValueOne") + noun : value + Lang.t("ApplyPart") + noun + Lang.t("Plural");
    }
}
