/*
 * Lets the user edit fitting options, shows throttled progress with a cancel flag, and picks
 * sample points on a surface by error-driven refinement. SurfaceWindow fills its boxes from a
 * FitOptions object, parses and validates the edited text, and writes the values back into that
 * same object only when all are valid. ProgressWindow is driven by a caller that calls Report
 * repeatedly and polls IsCancelled. AdaptiveGrid covers the bounds with cells no larger than
 * maxSpacing, then repeatedly splits the cell with the largest height error. EdgeRefinement does
 * the same along one edge by recursive bisection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using SurfaceToPointCloud.Core;

namespace SurfaceToPointCloud.UI {
public partial class ProgressWindow : Window, IProgressView {
internal ProgressWindow(IntPtr owner) {
InitializeComponent();
// Setting Owner through WindowInteropHelper attaches this WPF window to a native owner handle
// rather than to another WPF window.
new WindowInteropHelper(this) { Owner = owner };
}

public bool IsCancelled { get; private set; }

public void Report(string status, double value) {
// Repaints are throttled: an unchanged status is skipped if the last render was under 100 ms ago,
// while a changed status always renders.
if (_sinceRender.ElapsedMilliseconds < 100 && tbStatus.Text == status) {
return;
}
tbStatus.Text = status;
// The value is clamped to 0..1, so 1.3 shows as 1 and -0.2 as 0.
pbProgress.Value = System.Math.Max(0, System.Math.Min(1, value));
// An empty action invoked at Background priority returns only after queued higher-priority
// dispatcher work such as rendering and input has run, so the bar repaints and Cancel clicks get
// handled during work on the UI thread.
Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
_sinceRender.Restart();
}

void Cancel_Click(Object o, RoutedEventArgs e) {
// Only a flag is set; the work stops only when its caller polls IsCancelled. Disabling the button
// prevents repeat clicks.
IsCancelled = true;
btCancel.IsEnabled = false;
tbStatus.Text = "Cancelling…";
}
readonly System.Diagnostics.Stopwatch _sinceRender = System.Diagnostics.Stopwatch.StartNew();
}
public partial class SurfaceWindow : Window {
readonly FitOptions options;
readonly Func<string, double?> parseLength;
internal SurfaceWindow(IntPtr owner, string summary, FitOptions options,
Func<double, string> formatLength, Func<string, double?> parseLength) {
InitializeComponent();
new WindowInteropHelper(this) { Owner = owner };
// The options object is kept and changed in place on OK, so the caller sees the edited values
// without any copy being returned.
this.options = options;
this.parseLength = parseLength;
tbElements.Text = summary;
tbTolerance.Text = formatLength(options.Tolerance);
tbMinSpacing.Text = formatLength(options.MinSpacing);
tbMaxSpacing.Text = formatLength(options.MaxSpacing);
tbSearch.Text = formatLength(options.SearchDistance);
cbAddPoints.IsChecked = options.AddPointsToExisting;
}

void Ok_Click(Object o, RoutedEventArgs e) {
var tolerance = parseLength(tbTolerance.Text);
var minSpacing = parseLength(tbMinSpacing.Text);
var maxSpacing = parseLength(tbMaxSpacing.Text);
var search = parseLength(tbSearch.Text);
// All four fields are parsed before validation, so one message covers every input; the error line
// is collapsed again once input is valid.
var error = Validate(tolerance, minSpacing, maxSpacing, search);
tbError.Text = error ?? string.Empty;
tbError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
if (error != null) {
return;
}
// Validate returns null only when all four values are present, so Value cannot be reached on a
// null here.
options.Tolerance = tolerance.Value;
options.MinSpacing = minSpacing.Value;
options.MaxSpacing = maxSpacing.Value;
options.SearchDistance = search.Value;
options.AddPointsToExisting = cbAddPoints.IsChecked == true;
DialogResult = true;
}

/// <summary>
/// Returns the first failing rule as a message, checked in order: presence, positivity, min not
/// above max, then the absolute minimum; null means valid.
/// </summary>
internal static string Validate(double? tolerance, double? minSpacing, double? maxSpacing, double? search) {
if (tolerance == null || minSpacing == null || maxSpacing == null || search == null) {
return "Enter every value using numbers and units, e.g. 25 mm or 0.1 ft.";
}
if (tolerance <= 0 || minSpacing <= 0 || maxSpacing <= 0 || search <= 0) {
return "All values must be positive.";
}
if (minSpacing > maxSpacing) {
return "Minimum spacing cannot exceed maximum spacing.";
}
// The literal equals 1 mm expressed in feet (1 / 304.8), so this check assumes parsed lengths are
// in feet.
if (minSpacing < 0.0032808398950131233) {
return "Minimum spacing must be at least 1 mm.";
}
return null;
}

void Cancel_Click(Object o, RoutedEventArgs e) { DialogResult = false; }
}
}

namespace SurfaceToPointCloud.Core {
/// <summary>
/// Error-driven adaptive grid over a regular base grid. A cell is subdivided only
/// where the surface deviates from the bilinear approximation of its corners.
/// </summary>
static class AdaptiveGrid {
/// <summary>
/// Returns the inside corners of the base cells plus those of every split cell, or only the
/// split-cell corners when onlyRefined is set. limitReached is set when a split would push the
/// total past maxPoints.
/// </summary>
public static List<KeyValuePair<double, double>> Build(double minX, double minY,
double maxX, double maxY, Func<double, double, bool> inside, Func<double, double, double> height,
double maxSpacing, double minSpacing, double tolerance, int maxPoints, bool onlyRefined,
out bool limitReached) {
limitReached = false;
var heights = new Dictionary<Key, double>();
// Memoized because neighbouring cells and parent/child cells sample many of the same points.
double Height(double x, double y) {
var key = new Key(x, y);
if (!heights.TryGetValue(key, out var z)) {
z = height(x, y);
heights[key] = z;
}
return z;
}
var cells = new List<Cell>();
// Example: extent 10 with maxSpacing 3 gives ceil(3.33) = 4 cells of 2.5. The 1e-9 stops an exact
// 9/3 from rounding up to 4, and Max(1) covers a zero extent.
int nx = System.Math.Max(1, (int)System.Math.Ceiling((maxX - minX) / maxSpacing - 1e-9));
int ny = System.Math.Max(1, (int)System.Math.Ceiling((maxY - minY) / maxSpacing - 1e-9));
double cellX = (maxX - minX) / nx;
double cellY = (maxY - minY) / ny;
for (int i = 0; i < nx; i++) {
for (int k = 0; k < ny; k++) {
var cell = new Cell(minX + i * cellX, minY + k * cellY, cellX, cellY);
// A cell is kept if any of its 3x3 samples is inside, so cells only partly over the region
// survive.
if (cell.Samples().Any(p => inside(p.Key, p.Value))) {
cells.Add(cell);
}
}
}
var corners = new Dictionary<Key, KeyValuePair<double, double>>();
void AddCorners(IEnumerable<Cell> list, Dictionary<Key, KeyValuePair<double, double>> into) {
foreach (var point in list.SelectMany(cell => cell.Corners())) {
var key = new Key(point.Key, point.Value);
// The check is against the committed set, so a child corner that is already a point is not counted
// again toward maxPoints.
if (!corners.ContainsKey(key) && inside(point.Key, point.Value)) {
into[key] = point;
}
}
}
if (!onlyRefined) {
AddCorners(cells, corners);
}
var pending = cells.Select(cell => new KeyValuePair<double, Cell>(Error(cell, Height), cell))
.Where(item => item.Key > tolerance && item.Value.Size / 2 >= minSpacing - 1e-9).ToList();
while (pending.Count > 0) {
int worst = 0;
// A linear scan picks the largest error, so the worst cell overall is always split next.
for (int i = 1; i < pending.Count; i++) {
if (pending[i].Key > pending[worst].Key) {
worst = i;
}
}
var cell = pending[worst].Value;
pending.RemoveAt(worst);
var children = cell.Split().Where(child => child.Samples().Any(p => inside(p.Key, p.Value))).ToList();
var fresh = new Dictionary<Key, KeyValuePair<double, double>>();
AddCorners(children, fresh);
// The limit is checked before committing, so the last returned set never exceeds maxPoints and the
// cell that hit it stays unsplit.
if (corners.Count + fresh.Count > maxPoints) {
limitReached = true;
break;
}
foreach (var item in fresh) {
corners[item.Key] = item.Value;
}
foreach (var child in children) {
double childError = Error(child, Height);
if (childError > tolerance && child.Size / 2 >= minSpacing - 1e-9) {
pending.Add(new KeyValuePair<double, Cell>(childError, child));
}
}
}
return corners.Values.ToList();
}

/// <summary>Largest vertical deviation between a cell's height samples and a bilinear
/// interpolation of its four corners. Falls back to a least-squares plane through the
/// valid samples when a corner has no height.</summary>
internal static double Error(Cell cell, Func<double, double, double> height) {
// Samples sit on a 5x5 grid in unit cell coordinates; NaN heights, meaning no surface there, are
// dropped.
var samples = new List<(double u, double v, double z)>();
for (int i = 0; i <= 4; i++) {
for (int j = 0; j <= 4; j++) {
double u = i / 4.0, v = j / 4.0;
double z = height(cell.X + u * cell.Width, cell.Y + v * cell.Depth);
if (!double.IsNaN(z)) {
samples.Add((u, v, z));
}
}
}
double h00 = height(cell.X, cell.Y), h10 = height(cell.X + cell.Width, cell.Y);
double h01 = height(cell.X, cell.Y + cell.Depth), h11 = height(cell.X + cell.Width, cell.Y + cell.Depth);
Func<double, double, double> approximate = null;
if (!double.IsNaN(h00) && !double.IsNaN(h10) && !double.IsNaN(h01) && !double.IsNaN(h11)) {
approximate = (u, v) => h00 * (1 - u) * (1 - v) + h10 * u * (1 - v) + h01 * (1 - u) * v + h11 * u * v;
} else if (samples.Count >= 3) {
approximate = FitPlane(samples);
}
if (approximate == null) {
return 0;
}
double worst = 0;
foreach (var s in samples) {
worst = System.Math.Max(worst, System.Math.Abs(s.z - approximate(s.u, s.v)));
}
return worst;
}

static Func<double, double, double> FitPlane(List<(double u, double v, double z)> samples) {
int n = samples.Count;
double mu = samples.Average(s => s.u), mv = samples.Average(s => s.v), mz = samples.Average(s => s.z);
double suu = 0, svv = 0, suv = 0, suz = 0, svz = 0;
foreach (var s in samples) {
double du = s.u - mu, dv = s.v - mv, dz = s.z - mz;
suu += du * du;
svv += dv * dv;
suv += du * dv;
suz += du * dz;
svz += dv * dz;
}
// The determinant of the centred normal equations is near zero when the samples lie along one
// line; the mean height is then used as a flat plane.
double det = suu * svv - suv * suv;
if (System.Math.Abs(det) < 1e-12 * n) {
return (u, v) => mz;
}
// Cramer's rule solves for the u and v slopes about the sample centroid.
double a = (suz * svv - svz * suv) / det;
double b = (svz * suu - suz * suv) / det;
return (u, v) => mz + a * (u - mu) + b * (v - mv);
}

private readonly struct Key : IEquatable<Key> {
readonly long _x, _y;
public Key(double x, double y) {
// Rounding to 1e-6 makes a point reached by different arithmetic, such as X + Width versus a
// neighbour's X, map to the same key.
_x = (long)System.Math.Round(x * 1e6);
_y = (long)System.Math.Round(y * 1e6);
}
public bool Equals(Key other) { return _x == other._x && _y == other._y; }
public override bool Equals(object obj) { return obj is Key other && Equals(other); }
public override int GetHashCode() { return unchecked((int)(_x * 397) ^ (int)_y ^ (int)(_x >> 32)); }
}

internal sealed class Cell {
public Cell(double x, double y, double width, double depth) {
X = x;
Y = y;
Width = width;
Depth = depth;
}
public double X { get; }
public double Y { get; }
public double Width { get; }
public double Depth { get; }
/// <summary>
/// The smaller side decides whether a cell may still be halved.
/// </summary>
public double Size { get { return System.Math.Min(Width, Depth); } }
public IEnumerable<KeyValuePair<double, double>> Corners() {
yield return new KeyValuePair<double, double>(X, Y);
yield return new KeyValuePair<double, double>(X + Width, Y);
yield return new KeyValuePair<double, double>(X, Y + Depth);
yield return new KeyValuePair<double, double>(X + Width, Y + Depth);
}
/// <summary>
/// Nine points: the corners, edge midpoints and centre.
/// </summary>
public IEnumerable<KeyValuePair<double, double>> Samples() {
for (int i = 0; i <= 2; i++) {
for (int j = 0; j <= 2; j++) {
yield return new KeyValuePair<double, double>(X + i * Width / 2, Y + j * Depth / 2);
}
}
}
public IEnumerable<Cell> Split() {
double w = Width / 2, d = Depth / 2;
yield return new Cell(X, Y, w, d);
yield return new Cell(X + w, Y, w, d);
yield return new Cell(X, Y + d, w, d);
yield return new Cell(X + w, Y + d, w, d);
}
}
}
}
namespace SurfaceToPointCloud.Core {
/// <summary>1-D error-driven subdivision of an edge. Returns the inserted
/// parameters in ascending order.</summary>
static class EdgeRefinement {
/// <summary>
/// Parameters lie in 0..1 and length converts them to distance. In-order recursion adds each
/// midpoint between its two halves, giving ascending order. Example: length 10, maxSpacing 4,
/// minSpacing 1, flat height: 10 splits at 0.5, each 5 splits again, 2.5 passes, giving 0.25, 0.5,
/// 0.75.
/// </summary>
public static List<double> Split(double length, Func<double, double> height, double minSpacing,
double maxSpacing, double tolerance) {
var result = new List<double>();
var cache = new Dictionary<double, double>();
double H(double t) {
// An exact double key works because bisection produces the same binary fractions each time.
if (!cache.TryGetValue(t, out var z)) {
z = height(t);
cache[t] = z;
}
return z;
}
void Recurse(double t0, double t1) {
double segment = (t1 - t0) * length;
bool over = segment > maxSpacing + 1e-9;
// Splitting stops when a half would be shorter than minSpacing, even if the segment exceeds
// maxSpacing; otherwise exceeding maxSpacing forces a split regardless of error.
if (segment / 2 < minSpacing - 1e-9 || (!over && Error(t0, t1, H) <= tolerance)) {
return;
}
double mid = (t0 + t1) / 2;
Recurse(t0, mid);
result.Add(mid);
Recurse(mid, t1);
}
Recurse(0, 1);
return result;
}

static double Error(double t0, double t1, Func<double, double> height) {
var samples = new List<(double u, double z)>();
for (int i = 0; i <= 8; i++) {
double u = i / 8.0;
double z = height(t0 + u * (t1 - t0));
if (!double.IsNaN(z)) {
samples.Add((u, z));
}
}
// With fewer than two valid heights there is no line to compare against, so the segment counts as
// exact.
if (samples.Count < 2) {
return 0;
}
double z0 = height(t0), z1 = height(t1);
Func<double, double> line;
if (!double.IsNaN(z0) && !double.IsNaN(z1)) {
line = u => z0 + (z1 - z0) * u;
} else {
// An endpoint has no height: fit a line through the valid samples only.
double mu = samples.Average(s => s.u), mz = samples.Average(s => s.z);
double sum = samples.Sum(s => (s.u - mu) * (s.u - mu));
double sumZ = samples.Sum(s => (s.u - mu) * (s.z - mz));
double slope = sum < 1e-12 ? 0 : sumZ / sum;
line = u => mz + slope * (u - mu);
}
return samples.Max(s => System.Math.Abs(s.z - line(s.u)));
}
}
}
