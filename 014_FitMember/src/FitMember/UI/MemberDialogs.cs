/*
 * Shows a member's section points and a fitted outline in one interactive view, and asks the user
 * for a member's setup before fitting. SectionView keeps a thinned copy of the points and, once an
 * outline is set, each point's distance to it; these drive the colour of each mark and the counts
 * returned by Count. SetPoints must come before SetOutline, because the distances are worked out
 * from the points held at that moment. SetupWindow fills its fields from a MemberChoices object
 * kept by SessionChoices, checks the typed tolerances and writes them back on OK, so the next
 * dialog for the same member kind opens with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Vector = System.Windows.Vector;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Autodesk.Revit.DB;
using FitMember.Core;

namespace FitMember.UI;

internal sealed class SectionView : FrameworkElement
{
  private static readonly Brush Match = Frozen(Color.FromRgb(46, 160, 67));
  private static readonly Brush Partial = Frozen(Color.FromRgb(224, 176, 0));
  private static readonly Brush Mismatch = Frozen(Color.FromRgb(211, 47, 47));
  private static readonly Brush Plain = Frozen(Color.FromRgb(112, 112, 112));
  private static readonly Pen OutlinePen = FrozenPen();
  /// <summary>
  /// Upper bound for thinning the drawn points; because SetPoints uses integer division, up to just
  /// under twice this many can be kept.
  /// </summary>
  private const int MaxPoints = 20000;
  private const double PointSize = 1.5;
  private readonly List<SectionPoint> points = [];
  /// <summary>
  /// Distance of each kept point to the outline, in the same order as points; empty while there is
  /// no outline.
  /// </summary>
  private double[] distances = [];
  /// <summary>
  /// Marks each kept point that isForeign matched; these are drawn plain and left out of Count.
  /// </summary>
  private bool[] foreign = [];
  private List<Point2> outline = [];
  private double minX, maxX, minY, maxY;
  private Vector pan;
  /// <summary>
  /// The default bounds let every point through until SetSlice narrows them; both bounds are
  /// inclusive.
  /// </summary>
  private double sliceFrom = double.MinValue;
  private double sliceTo = double.MaxValue;
  private double zoom = 1;
  private Point? dragStart;
  private Vector panStart;

  public SectionView() => ClipToBounds = true;

  private static Brush Frozen(Color color)
  {
    SolidColorBrush brush = new(color);
    brush.Freeze();
    return brush;
  }

  private static Pen FrozenPen()
  {
    Pen pen = new(Frozen(Color.FromRgb(31, 58, 138)), PointSize);
    pen.Freeze();
    return pen;
  }

  public void SetPoints(IReadOnlyList<SectionPoint> all, Func<Point2, bool> isForeign)
  {
    points.Clear();
    // Example: 45000 points gives a stride of 2 and keeps 22500, while 39999 points gives a stride
    // of 1 and keeps all of them.
    int stride = Math.Max(1, all.Count / MaxPoints);
    for (int index = 0; index < all.Count; index += stride) points.Add(all[index]);
    foreign = [.. points.Select(point => isForeign(point.Flat))];
    ResetView();
  }

  public void SetOutline(List<Point2> value, bool keepView)
  {
    outline = value;
    distances = outline.Count == 0
      ? []
      : [.. points.Select(point => SectionOutline.Distance(outline, point.Flat))];
    if (keepView) InvalidateVisual();
    else ResetView();
  }

  public void SetSlice(double from, double to)
  {
    sliceFrom = from;
    sliceTo = to;
    InvalidateVisual();
  }

  /// <summary>
  /// Counts the kept points inside the slice that are not foreign, and splits them into those
  /// within 5 and those above 5 up to 15 of the outline; with no outline every count is zero.
  /// </summary>
  public (int Mapped, int Within5, int Within15) Count()
  {
    int mapped = 0, within5 = 0, within15 = 0;
    for (int index = 0; index < distances.Length; index++)
    {
      if (points[index].T < sliceFrom || points[index].T > sliceTo || foreign[index]) continue;
      mapped++;
      if (distances[index] <= 5) within5++;
      if (distances[index] > 5 && distances[index] <= 15) within15++;
    }
    return (mapped, within5, within15);
  }

  private void ResetView()
  {
    // Frames the outline when there is one, otherwise the points; if both are empty, the earlier
    // bounds stay.
    List<Point2> frame = outline.Count > 0
      ? outline
      : [.. points.Select(point => point.Flat)];
    if (frame.Count > 0)
    {
      minX = frame.Min(point => point.X);
      maxX = frame.Max(point => point.X);
      minY = frame.Min(point => point.Y);
      maxY = frame.Max(point => point.Y);
    }
    zoom = 1;
    pan = default;
    InvalidateVisual();
  }

  private double Scale()
  {
    // Each span is at least 1 so a single point or a flat frame cannot divide by zero.
    double spanX = Math.Max(1, maxX - minX);
    double spanY = Math.Max(1, maxY - minY);
    // The factor 0.8 leaves a margin; for a 400 by 300 view and a 200 by 100 frame, min(2, 3) ×
    // 0.8 gives a scale of 1.6 at zoom 1.
    return Math.Min(ActualWidth / spanX, ActualHeight / spanY) * 0.8 * zoom;
  }

  /// <summary>
  /// Centres the frame in the view and flips y, because screen y grows downward.
  /// </summary>
  private Point Screen(double x, double y, double scale) => new(
    ActualWidth / 2 + (x - (minX + maxX) / 2) * scale + pan.X,
    ActualHeight / 2 - (y - (minY + maxY) / 2) * scale + pan.Y);

  protected override void OnRender(DrawingContext context)
  {
    context.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
    if (ActualWidth <= 0 || ActualHeight <= 0 || points.Count == 0) return;
    double scale = Scale();
    // batch the point marks by colour category into one geometry each
    Dictionary<Brush, StreamGeometry> geometries = [];
    Dictionary<Brush, StreamGeometryContext> contexts = [];
    for (int index = 0; index < points.Count; index++)
    {
      SectionPoint point = points[index];
      if (point.T < sliceFrom || point.T > sliceTo) continue;
      Brush colour =
        distances.Length == 0 || foreign[index] ? Plain
        : distances[index] <= 5 ? Match
        : distances[index] <= 15 ? Partial : Mismatch;
      if (!contexts.TryGetValue(colour, out StreamGeometryContext? geometryContext))
      {
        StreamGeometry geometry = new();
        geometries[colour] = geometry;
        geometryContext = geometry.Open();
        contexts[colour] = geometryContext;
      }
      Point marked = Screen(point.X, point.Y, scale);
      // Each mark is a filled 1.5 by 1.5 square around the point, with unstroked edges.
      geometryContext.BeginFigure(new Point(marked.X - 0.75, marked.Y - 0.75), true, true);
      geometryContext.LineTo(new Point(marked.X + 0.75, marked.Y - 0.75), false, false);
      geometryContext.LineTo(new Point(marked.X + 0.75, marked.Y + 0.75), false, false);
      geometryContext.LineTo(new Point(marked.X - 0.75, marked.Y + 0.75), false, false);
    }
    foreach (KeyValuePair<Brush, StreamGeometryContext> entry in contexts)
    {
      entry.Value.Close();
      geometries[entry.Key].Freeze();
      context.DrawGeometry(entry.Key, null, geometries[entry.Key]);
    }
    // The outline is drawn last so it lies over the marks, as a closed, unfilled, stroked figure.
    if (outline.Count > 1)
    {
      StreamGeometry path = new();
      using (StreamGeometryContext geometryContext = path.Open())
      {
        geometryContext.BeginFigure(Screen(outline[0].X, outline[0].Y, scale), false, true);
        for (int index = 1; index < outline.Count; index++)
          geometryContext.LineTo(Screen(outline[index].X, outline[index].Y, scale), true, false);
      }
      path.Freeze();
      context.DrawGeometry(null, OutlinePen, path);
    }
  }

  protected override void OnMouseWheel(MouseWheelEventArgs e)
  {
    double factor = e.Delta > 0 ? 1.25 : 0.8;
    Vector cursor = e.GetPosition(this) - new Point(ActualWidth / 2, ActualHeight / 2);
    // Keeps the model point under the cursor in place: with cursor offset c from the centre and
    // factor f, the new pan c − (c − pan)·f maps that point back to c.
    pan = cursor - (cursor - pan) * factor;
    zoom *= factor;
    InvalidateVisual();
    e.Handled = true;
  }

  protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
  {
    dragStart = e.GetPosition(this);
    panStart = pan;
    // Capturing the mouse lets the drag go on while the pointer is outside the control.
    CaptureMouse();
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    // Moves do nothing unless a left-button drag has started.
    if (dragStart is not { } start) return;
    pan = panStart + (e.GetPosition(this) - start);
    InvalidateVisual();
  }

  protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
  {
    dragStart = null;
    ReleaseMouseCapture();
  }
}

internal sealed class MemberChoices
{
  public string? Level { get; set; }
  public bool Vertical { get; set; } = true;
  public double SnapTolerance { get; set; }
  public bool FullLength { get; set; } = true;
  public string? AlignTo { get; set; }
  public double? AlignTolerance { get; set; }
  public double Slice { get; set; } = 400;
}

internal static class SessionChoices
{
  /// <summary>
  /// One instance for each member kind, kept for the life of the process, so a choice made for
  /// beams does not change the one for columns.
  /// </summary>
  private static readonly MemberChoices Beam = new();
  private static readonly MemberChoices Column = new();
  public static MemberChoices For(bool column) => column ? Column : Beam;
}

public partial class SetupWindow : Window
{
  private readonly LengthFormat format;
  private readonly MemberChoices choices;

  internal SetupWindow(nint owner, string title, bool column, MemberChoices choices,
    List<NamedLevel> levels, LengthFormat format, List<AlignChoice> scopeBoxes, double defaultAlignTolerance)
  {
    InitializeComponent();
    // Owning the dialog by the host's window handle keeps it above that window.
    new WindowInteropHelper(this).Owner = owner;
    this.format = format;
    this.choices = choices;
    Column = column;
    Title = title;
    tbTitle.Text = title;
    Icon = ToolIcons.For(column);
    tbSnap.Text = format.Edit(choices.SnapTolerance);
    tbAlign.Text = format.Edit(choices.AlignTolerance ?? defaultAlignTolerance);
    cbAlign.ItemsSource = scopeBoxes;
    // Matches only entries that have an axis; if none match, FindIndex gives −1 and the first
    // entry is chosen.
    cbAlign.SelectedIndex = Math.Max(0, scopeBoxes.FindIndex(choice =>
      choice.Axis != null && choice.Name == choices.AlignTo));
    cbLevel.ItemsSource = levels;
    cbLevel.SelectedIndex = Math.Max(0, levels.FindIndex(level => level.Level.Name == choices.Level));
    cbVertical.IsChecked = choices.Vertical;
    // Column dialogs show only the vertical option, and beam dialogs show only the alignment
    // controls.
    Visibility beamOnly = column ? Visibility.Collapsed : Visibility.Visible;
    cbVertical.Visibility = column ? Visibility.Visible : Visibility.Collapsed;
    lbAlign.Visibility = beamOnly;
    cbAlign.Visibility = beamOnly;
    lbAlignTolerance.Visibility = beamOnly;
    spAlignTolerance.Visibility = beamOnly;
  }

  internal bool Column { get; }
  internal bool Vertical => Column && cbVertical.IsChecked == true;
  internal Level Level => ((NamedLevel)cbLevel.SelectedItem).Level;
  internal XYZ? AlignAxis => Column ? null : ((AlignChoice)cbAlign.SelectedItem).Axis;
  internal double AlignTolerance { get; private set; }
  internal double SnapTolerance { get; private set; }

  private void Ok_Click(object sender, RoutedEventArgs e)
  {
    string snapText = tbSnap.Text.Trim();
    // An empty field counts as zero, and text that fails to parse leaves the dialog open with the
    // error shown.
    double? snap = snapText.Length == 0 ? 0 : format.ParseNonNegative(snapText);
    if (snap is null)
    {
      tbSnapError.Visibility = Visibility.Visible;
      tbSnap.Focus();
      tbSnap.SelectAll();
      return;
    }
    string alignText = tbAlign.Text.Trim();
    // Columns have no alignment, so its text is not parsed.
    double? align = Column ? 0 : alignText.Length == 0 ? 0 : format.ParseNonNegative(alignText);
    if (align is null)
    {
      tbAlignError.Visibility = Visibility.Visible;
      tbAlign.Focus();
      tbAlign.SelectAll();
      return;
    }
    // The choices change only after both values are valid, so a cancelled or failed OK leaves the
    // earlier session values in place.
    SnapTolerance = snap.Value;
    AlignTolerance = align.Value;
    choices.SnapTolerance = SnapTolerance;
    if (!Column)
    {
      choices.AlignTolerance = AlignTolerance;
      // An entry without an axis is stored as no alignment.
      choices.AlignTo = ((AlignChoice)cbAlign.SelectedItem).Axis is null
        ? null
        : ((AlignChoice)cbAlign.SelectedItem).Name;
    }
    else choices.Vertical = cbVertical.IsChecked == true;
    choices.Level = Level.Name;
    DialogResult = true;
  }

  private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

internal static class ToolIcons
{
  private static readonly Dictionary<bool, ImageSource?> Cache = [];

  public static ImageSource? For(bool column)
  {
    // Failed loads are cached too, as null, so each member kind is loaded at most once.
    if (Cache.TryGetValue(column, out ImageSource? cached)) return cached;
    ImageSource? icon = null;
    try
    {
      using Stream? stream = typeof(ToolIcons).Assembly.GetManifestResourceStream(
        column ? "FitMember.Revit.UI.ToolIcons.Column.xaml" : "FitMember.Revit.UI.ToolIcons.Beam.xaml");
      if (stream is not null && XamlReader.Load(stream) is DrawingImage image)
      {
        // Freezing makes the loaded image read-only so one instance can be shared.
        image.Freeze();
        icon = image;
      }
    }
    catch (XamlParseException) { }
    Cache[column] = icon;
    return icon;
  }
}
