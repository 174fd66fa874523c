/*
 * Gathers overlapping scans as parts, lays them on a StitchView canvas to be placed by hand or by
 * Aligner, composes them with Compositor into one sheet, and saves that sheet through the host.
 * AddPartsAsync reads each file once into _scans and keeps small display copies in a Part. Edits
 * on the canvas come back through View events, which update the part's crop or place and call
 * Forget to drop any result that no longer matches. Line up and Stitch both run inside Run, where
 * a non-null _cancel marks the window as busy. A sheet must be stitched before Save is enabled,
 * and any later edit disables it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ArchiveTools.Shared.Processing.Imaging;
using ArchiveTools.Shared.Processing.Stitching;
using ArchiveTools.Shared.Views;
using Serilog;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>Stitch: the overlapping scans of one sheet, laid out on a canvas, placed by hand or by matching, stitched into one sheet and saved.</summary>
public class StitchWindow : Window
{
    /// <summary>Where parts are picked from and where the stitched sheet is saved.</summary>
    private readonly IStitchHost _host;

    /// <summary>
    /// One scan in the sheet. Crop and Placed are in the pixels of the full scan, not of the
    /// smaller Picture.
    /// </summary>
    public sealed class Part
    {
        /// <summary>
        /// The full file path: it is the key into _scans and is compared without case to refuse
        /// duplicates.
        /// </summary>
        public required string Path { get; init; }
        public string Name => System.IO.Path.GetFileName(Path);
        /// <summary>
        /// A copy at most 160 pixels on a side, shown in the parts list.
        /// </summary>
        public required IImage Thumb { get; init; }

        /// <summary>The picture at a size for showing, so the canvas is drawn without going back to the file.</summary>
        public required IImage Picture { get; init; }

        /// <summary>
        /// The full scan's width and height in pixels, taken before any shrinking, so it stays
        /// consistent with Crop and Placed.
        /// </summary>
        public required Size Size { get; init; }

        /// <summary>The crop box in the picture's own pixels; null for the whole picture.</summary>
        public Rect? Crop { get; set; }

        /// <summary>The crop box, or the whole picture's rectangle when there is none.</summary>
        public Rect CropOrWhole => Crop ?? new Rect(0, 0, Size.Width, Size.Height);

        /// <summary>The strips of the picture the crop box leaves outside it, which the stitch leaves out.</summary>
        public List<IReadOnlyList<PointD>> CutOff()
        {
            // Splits the area outside the box into up to four rectangles: full-height strips left
            // and right, then top and bottom strips only between the box's left and right, so no
            // corner is counted twice. For a 1000×800 picture cropped to (100,50)-(900,800), this
            // gives 0..100 and 900..1000 at full height, plus 100..900 × 0..50; the bottom strip
            // has zero height and is skipped.
            var whole = CropOrWhole;
            double width = Size.Width, height = Size.Height;
            var cut = new List<IReadOnlyList<PointD>>();
            // Adds one rectangle as its four corners, in order around it; an empty or inverted
            // span adds nothing, so a crop edge lying on the picture's edge leaves no strip there.
            static void Strip(double x0, double y0, double x1, double y1, ref List<IReadOnlyList<PointD>> cut)
            { if (x1 - x0 > 0 && y1 - y0 > 0) cut.Add(new[] { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) }); }
            Strip(0, 0, whole.Left, height, ref cut); Strip(whole.Right, 0, width, height, ref cut);
            Strip(whole.Left, 0, whole.Right, whole.Top, ref cut); Strip(whole.Left, whole.Bottom, whole.Right, height, ref cut);
            // With no crop every strip is empty, so the list comes back empty.
            return cut;
        }

        /// <summary>Where the part sits on the canvas; null until it is placed.</summary>
        public Similarity? Placed { get; set; }
    }

    /// <summary>
    /// The order here is the list order, the index that View events report, and the index Aligner's
    /// results refer to.
    /// </summary>
    private readonly ObservableCollection<Part> _parts = new();
    /// <summary>
    /// Full-size scans by path, read once and reused by every Line up and Stitch. Remove, New and
    /// closing the window drop them.
    /// </summary>
    private readonly Dictionary<string, Raster> _scans = new();

    /// <summary>The paths the stitched sheets were saved to in this run.</summary>
    public List<string> Saved { get; } = new();

    /// <summary>Cancels the work under way; set only while there is some.</summary>
    private CancellationTokenSource? _cancel;

    /// <summary>
    /// The alignment behind the current result. ShowResult and SaveAsync read its unmatched and
    /// as-put indexes against _stitched.
    /// </summary>
    private Alignment? _alignment;
    private StitchResult? _result;

    /// <summary>The parts the sheet was stitched from, in order; the first one names the saved sheet.</summary>
    private List<Part> _stitched = new();
    /// <summary>
    /// Whether the current result has been saved; ShowResult sets it back to false for each new
    /// sheet.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// True once any part has a place from a drag, Line up or a stitch, so the next Stitch passes
    /// the places to Aligner. Only NewAsync clears it.
    /// </summary>
    private bool _arranged;

    /// <summary>The sheet tab&apos;s picture, made once a sheet is stitched.</summary>
    private IImage? _sheetPicture;

    /// <summary>Where a press on the parts list began, and which part lay under it; a drag past a short distance is a move of that part, an ordinary click a take.</summary>
    private Point _dragFrom;
    private Part? _dragged;
    /// <summary>
    /// Set once the pointer has gone 6 units from _dragFrom with the left button held; only then
    /// does a release reorder the list.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// The whole left column, disabled as one while work runs.
    /// </summary>
    internal readonly Grid SettingsColumn = new() { RowDefinitions = new RowDefinitions("*,Auto") };
    internal readonly ListBox PartList = new();
    internal readonly Button RemoveButton = new() { Content = "Remove" };
    internal readonly Button NewButton = new() { Content = "New" };
    internal readonly CheckBox ShowSeamsCheck = new() { Content = "Show seams", IsChecked = true };
    internal readonly CheckBox StitchEdges = new() { Content = "Blend the edges" };
    internal readonly Button StitchButton = new() { Content = "Stitch" };
    internal readonly Button AsPlacedButton = new() { Content = "Use as placed" };
    internal readonly Button SaveButton = new() { Content = "Save" };
    internal readonly TextBlock ViewTitle = new();
    internal readonly HintMark ViewHint = new();
    internal readonly RadioButton CanvasTab = new() { Content = "Canvas" };
    internal readonly RadioButton SheetTab = new() { Content = "Sheet" };
    internal readonly WrapPanel CanvasBar = new();
    internal readonly Button LineUpButton = new() { Content = "Line up" };
    /// <summary>
    /// Limits the typed turn to one full revolution either way, with two decimals.
    /// </summary>
    internal readonly SpinBox AngleBox = new() { Minimum = -360, Maximum = 360, Decimals = 2 };
    internal readonly Button StraightButton = new() { Content = "0°" };
    internal readonly Slider TransparencySlider = new() { Width = 120 };
    internal readonly TextBlock TransparencyText = new();
    internal readonly CheckBox DifferenceCheck = new() { Content = "Difference" };
    internal readonly StitchView View = new();
    internal readonly TextBlock StatusText = new();
    internal readonly ProgressBar Bar = new();
    internal readonly Button StopButton = new() { Content = "Stop" };

    /// <summary>Asked before a stitched sheet that has not been saved is dropped for a new one.</summary>
    public Func<Window, Task<bool>> AskStartNew { get; init; } = async owner =>
        await MessageDialog.AskAsync(owner, "Stitch", "Start a new sheet?", "The sheet stitched has not been saved.", "Start new", null, "Cancel", false, null, null) == Answer.Confirm;

    /// <summary>Asked when the stitch leaves some parts out, naming them: the sheet is saved only on a yes.</summary>
    public Func<Window, string, Task<bool>> AskSaveWithout { get; init; } = async (owner, left) =>
        await MessageDialog.AskAsync(owner, "Stitch", "Some parts are not in the sheet", left + " matched nothing and is left out. Save the sheet without it?", "Save", null, "Cancel", false, null, null) == Answer.Confirm;

    public IReadOnlyList<Part> Parts => _parts;

    /// <summary>The sheet made when the parts were stitched, null until then.</summary>
    public StitchResult? Result => _result;

    private const string CanvasHint =
        "Every part on one canvas, like pieces of paper on a table. Click a part to take it: it comes to the top, see-through, so what lies under it shows; Page Up and Down, Home and End take them in turn. Drag it to move it; drag the sphere above it to turn it, with Shift in steps of 15°, or Alt and the wheel, or , and . — a tenth of a degree. Angle shows its turn; 0° puts it straight. The arrow keys move it a pixel, with Shift ten.\n\nThe part taken shows its crop box, a blue box: drag an edge or a corner to cut off paper that lifted off the glass, Shift and a drag inside to move it; right-click for Reset Crop Box. What is cut off shows faintly and is never stitched.\n\nLine up places them all by matching, to move from there. Stitch makes the sheet from where they lie, matching the overlaps to a fraction of a pixel; Use as placed takes them exactly so. The wheel or a pinch zooms, + and − too, Ctrl+0 fits and Ctrl+1 shows 100%; a drag on empty room, or with the middle button, moves the view.";

    /// <summary>
    /// Build creates and wires every control before the list is bound to _parts. The View events
    /// then keep each part's crop and place in step with the canvas.
    /// </summary>
    public StitchWindow(IStitchHost host)
    {
        _host = host;
        Title = "Stitch";
        Width = 1180;
        Height = 780;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Build();
        PartList.ItemsSource = _parts;
        Closing += OnClosing;
        Closed += OnClosed;
        View.AngleChanged += OnTakenAngleChanged;
        View.CropBoxChanged += OnCropBoxChanged;
        View.PartTaken += OnPartTaken;
        View.PartMoved += OnPartMoved;
    }

    /// <summary>Lets go of the scans read for the parts.</summary>
    private void OnClosed(object? sender, EventArgs e)
        => _scans.Clear();

    /// <summary>
    /// _cancel doubles as the busy flag: Run and SaveAsync set it for the length of their work and
    /// clear it in finally.
    /// </summary>
    private bool Working => _cancel != null;

    /// <summary>
    /// Closing is refused while work runs, so the window stays open until the work ends or is
    /// stopped.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (Working)
            e.Cancel = true;
    }

    /// <summary>
    /// The View reports the part by index. An index past the list is ignored, and a box equal to
    /// the whole picture is stored as null, so CutOff finds nothing to leave out.
    /// </summary>
    private void OnCropBoxChanged(object? sender, (int Part, Rect Box) cropped)
    {
        if (cropped.Part >= _parts.Count)
            return;
        var part = _parts[cropped.Part];
        part.Crop = cropped.Box == new Rect(0, 0, part.Size.Width, part.Size.Height) ? null : cropped.Box;
        Forget();
    }

    /// <summary>
    /// Mirrors a take on the canvas in the list; OnPartChosen then runs for the new selection.
    /// </summary>
    private void OnPartTaken(object? sender, int part)
    {
        if (part < _parts.Count)
            PartList.SelectedIndex = part;
    }

    /// <summary>
    /// A drag on the canvas writes the new place into the part and marks the layout as arranged, so
    /// Stitch uses it as the starting place.
    /// </summary>
    private void OnPartMoved(object? sender, (int Part, Similarity Place) moved)
    {
        if (moved.Part >= _parts.Count)
            return;
        _parts[moved.Part].Placed = moved.Place;
        _arranged = true;
        Forget();
        StatusText.Text = "Stitch makes the sheet from where the parts lie now, matching the overlaps; Use as placed takes them exactly so.";
    }

    private void OnTakenAngleChanged(object? sender, EventArgs e) => ShowAngle();

    /// <summary>
    /// Line up and both kinds of stitch need at least two parts. Save needs a result not yet saved.
    /// The Sheet tab stays usable during work as long as a result exists.
    /// </summary>
    private void UpdateButtons()
    {
        StitchButton.IsEnabled = !Working && _parts.Count >= 2;
        AsPlacedButton.IsEnabled = !Working && _parts.Count >= 2;
        LineUpButton.IsEnabled = !Working && _parts.Count >= 2;
        NewButton.IsEnabled = !Working && _parts.Count > 0;
        SheetTab.IsEnabled = _result != null;
        SaveButton.IsEnabled = !Working && _result != null && !_saved;
        RemoveButton.IsEnabled = !Working && PartList.SelectedItem != null;
        StopButton.IsEnabled = Working;
        SettingsColumn.IsEnabled = !Working;
    }

    /// <summary>
    /// Only picked files that have a local path are kept. The picker opens in the host's folder
    /// only when that folder exists.
    /// </summary>
    private async void OnAddParts(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add parts",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Scans") { Patterns = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" } }
            },
            SuggestedStartLocation = Directory.Exists(_host.Folder)
                ? await StorageProvider.TryGetFolderFromPathAsync(_host.Folder)
                : null
        });
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0)
            return;
        await AddPartsAsync(paths);
    }

    /// <summary>Adds scans as parts of the sheet being stitched; paths already in it are skipped.</summary>
    public async Task AddPartsAsync(IEnumerable<string> paths)
    {
        StatusText.Text = "Reading the parts…";
        foreach (var path in paths)
        {
            // The comparison ignores case, so the same file picked again with different letter
            // case is still skipped.
            if (_parts.Any(p => p.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                continue;                                     // already in the sheet
            try
            {
                var (picture, thumb, display) = await Task.Run(() =>
                {
                    var scan = PictureFile.Read(path, true);
                    return (scan, Small(scan, 160), Small(scan, 3000));
                });
                _scans[path] = picture;
                _parts.Add(new Part
                {
                    Path = path,
                    Thumb = PictureBitmap.From(thumb),
                    Picture = PictureBitmap.From(display),
                    Size = new Size(picture.Width, picture.Height)
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "{Path} could not be read as a part", path);
                await MessageDialog.ShowAsync(this, "Stitch", "A part could not be read", path + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }
        // A new part invalidates any stitched sheet, so the result is dropped once, after all
        // files are read.
        Forget();
        if (PartList.SelectedItem == null && _parts.Count > 0)
            PartList.SelectedIndex = 0;
        CanvasTab.IsChecked = true;
        // Fitting after an add brings the newly placed parts into view.
        ShowCanvas(fit: true);
        StatusText.Text = _parts.Count < 2 ? "Add the other parts of the sheet." : $"{_parts.Count} parts on the canvas. Line them up, by hand or with Line up, then Stitch.";
        UpdateButtons();
    }

    /// <summary>A copy at most <paramref name="longest"/> pixels on a side, for showing only; the picture itself when it is that small already.</summary>
    private static Raster Small(Raster picture, int longest)
    {
        if (picture.Width <= longest && picture.Height <= longest) return picture;
        var small = picture.Clone();
        small.ShrinkToFit(longest);
        return small;
    }

    /// <summary>
    /// Removes the part together with its cached scan, selects the first remaining part, and drops
    /// any result, since the sheet no longer matches the list.
    /// </summary>
    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (PartList.SelectedItem is not Part part)
            return;
        _parts.Remove(part);
        _scans.Remove(part.Path);
        Forget();
        if (_parts.Count > 0)
            PartList.SelectedIndex = 0;
        CanvasTab.IsChecked = true;
        ShowCanvas(fit: true);
        UpdateButtons();
    }

    /// <summary>Choosing a part in the list shows the canvas and takes that part there.</summary>
    private void OnPartChosen(object? sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        if (PartList.SelectedItem == null)
            return;
        if (CanvasTab.IsChecked != true)
            CanvasTab.IsChecked = true;
        // SelectedIndex matches the layer index given to the View, because both follow _parts.
        View.Take(PartList.SelectedIndex);
    }

    /// <summary>
    /// IsCheckedChanged fires for both radio buttons when the tab changes. The one being unchecked
    /// returns at once, so only the newly checked tab redraws.
    /// </summary>
    private void OnTab(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { IsChecked: true }) return;
        CanvasBar.IsVisible = sender == CanvasTab;
        if (sender == CanvasTab)
            ShowCanvas();
        else
            ShowSheet();
    }

    /// <summary>Shows the parts on the canvas, every one of them, the chosen one at the top and see-through.</summary>
    private void ShowCanvas(bool fit = false)
    {
        ViewTitle.Text = "Canvas";
        ViewHint.Text = CanvasHint;
        ViewHint.IsVisible = true;
        if (_parts.Count == 0)
        {
            View.Clear();
            return;
        }
        // Parts not yet placed go in a row to the right of those that are.
        var matched = _parts.Where(p => p.Placed != null).ToList();
        // The right edge of the placed parts is the largest x among their four corners after
        // applying each place, so a turned part is measured by its true extent.
        var right = matched.Count == 0 ? 0d : matched.SelectMany(p => new[]
        {
            new PointD(0, 0), new PointD(p.Size.Width, 0), new PointD(0, p.Size.Height), new PointD(p.Size.Width, p.Size.Height)
        }.Select(c => p.Placed!.Value.Apply(c))).Max(c => c.X);
        foreach (var p in _parts.Where(p => p.Placed == null))
        {
            // A gap of 5% of the part's width goes before each new part, except the first when
            // nothing is placed. For widths 1000 and 1200 with nothing placed: the first goes at
            // 0, right becomes 1000; the second gets a gap of 60, goes at 1060, and right becomes
            // 2260.
            right += matched.Count == 0 && right == 0 ? 0 : p.Size.Width * 0.05;
            p.Placed = new Similarity(1, 0, right, 0);
            right += p.Size.Width;
        }
        // Layer n is _parts[n], which is how View events map back to parts.
        var layers = _parts.Select((p, n) => new StitchView.Layer(n, p.Picture, p.Size, p.Placed!.Value, p.CropOrWhole)).ToList();
        // SelectedIndex is -1 with nothing chosen; that case takes the first part.
        View.ShowCanvas(layers, Math.Max(0, PartList.SelectedIndex), fit);
    }

    /// <summary>Shows the stitched sheet with its seams, the places where lines do not meet, and the holes no part covers.</summary>
    private void ShowSheet()
    {
        if (_result == null) return;
        var sheet = _result.Sheet;
        ViewTitle.Text = "Sheet";
        ViewHint.IsVisible = false;
        // _sheetPicture is the display-size image from SheetPicture; the size passed is the full
        // sheet's, so seams, breaks and holes stay in sheet pixels.
        View.ShowSheet(_sheetPicture, new Size(sheet.Width, sheet.Height), _result.Seams, _result.Breaks, _result.Holes);
    }

    /// <summary>Shows the taken part's turn in the angle box; the box and the straight button are disabled while no part is taken.</summary>
    private void ShowAngle()
    {
        // TakenAngle is null when no part is taken, which disables both the box and the straight
        // button.
        var angle = View.TakenAngle;
        AngleBox.IsEnabled = StraightButton.IsEnabled = angle != null;
        // A turn under 0.005° shows as 0.
        AngleBox.Value = angle is { } a && Math.Abs(a) >= 0.005 ? a : 0;
    }

    private void OnAngleTyped(object? sender, EventArgs e) => View.SetTakenAngle(AngleBox.Value);

    private void OnStraight(object? sender, RoutedEventArgs e) => View.SetTakenAngle(0);

    private void OnTurnLeft(object? sender, RoutedEventArgs e) => View.Turn(-90);
    private void OnTurnRight(object? sender, RoutedEventArgs e) => View.Turn(90);

    /// <summary>
    /// The slider runs 0 to 100 and maps to the View's 0 to 1; a value of 35 sets 0.35 and shows
    /// "35%".
    /// </summary>
    private void OnTransparency(object? sender, RangeBaseValueChangedEventArgs e)
    {
        View.Transparency = e.NewValue / 100.0;
        TransparencyText.Text = $"{e.NewValue:0}%";
    }

    private void OnDifference(object? sender, RoutedEventArgs e) => View.Difference = DifferenceCheck.IsChecked == true;

    private async void OnNew(object? sender, RoutedEventArgs e) => await NewAsync();

    /// <summary>Starts over with no parts, asking first when a stitched sheet has not been saved.</summary>
    internal async Task NewAsync()
    {
        if (_result != null && !_saved && !await AskStartNew(this))
            return;
        _parts.Clear();
        _scans.Clear();
        _stitched = new List<Part>();
        _alignment = null;
        _result = null;
        _sheetPicture = null;
        _arranged = false;
        CanvasTab.IsChecked = true;
        View.Clear();
        ShowCanvas();
        StatusText.Text = "Add the parts of the sheet.";
        UpdateButtons();
    }

    /// <summary>
    /// _stitched and _sheetPicture stay behind, but with _result null the Sheet tab and Save are
    /// disabled, and SaveAsync returns early.
    /// </summary>
    private void Forget()
    {
        _alignment = null;
        _result = null;                   // placements are changed; the picture may not match them now
        UpdateButtons();
    }

    /// <summary>A press begins a move only once the pointer has gone far enough, so a plain click still takes the part.</summary>
    private void OnPartPress(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PartList).Properties.IsLeftButtonPressed) return;
        _dragFrom = e.GetPosition(PartList);
        _dragged = PartAt(_dragFrom);
        _dragging = false;
    }

    private void OnPartDrag(object? sender, PointerEventArgs e)
    {
        if (_dragged == null || !e.GetCurrentPoint(PartList).Properties.IsLeftButtonPressed) return;
        // Movement under 6 units keeps a press as a plain click, so choosing a part does not start
        // a reorder.
        if (!_dragging && Point.Distance(e.GetPosition(PartList), _dragFrom) < 6) return;
        _dragging = true;
        PartList.Cursor = ZoneCursors.DragMove;
    }

    /// <summary>
    /// The drag state is cleared before any early return, so the next press starts fresh.
    /// </summary>
    private void OnPartDrop(object? sender, PointerReleasedEventArgs e)
    {
        var part = _dragged;
        bool moved = _dragging;
        _dragged = null;
        _dragging = false;
        PartList.Cursor = null;
        if (part == null || !moved) return;
        var at = e.GetPosition(PartList);
        if (!new Rect(PartList.Bounds.Size).Contains(at)) return;       // up off the list: put back where it is
        MovePart(part, PartAt(at));
    }

    /// <summary>The part whose item lies under the point in the list, or null.</summary>
    private Part? PartAt(Point at)
        => (PartList.InputHitTest(at) as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as Part;

    /// <summary>Moves a part to where another stands in the order; onto nothing, to the end.</summary>
    public void MovePart(Part part, Part? onto)
    {
        // An empty list gives -1 here, and the guard below returns.
        int to = onto == null ? _parts.Count - 1 : _parts.IndexOf(onto);
        int from = _parts.IndexOf(part);
        if (from < 0 || to < 0 || from == to) return;
        _parts.Move(from, to);
        PartList.SelectedItem = part;
        Forget();
    }

    private void OnShowSeams(object? sender, RoutedEventArgs e)
        => View.ShowSeams = ShowSeamsCheck.IsChecked == true;

    private void OnStitch(object? sender, RoutedEventArgs e) => StitchAsync(asPlaced: false);

    private void OnLineUp(object? sender, RoutedEventArgs e) => LineUpAsync();

    /// <summary>Matches the parts against one another and places them on the canvas where that says they go, to be checked and moved before stitching.</summary>
    public async Task LineUpAsync()
    {
        if (_parts.Count < 2 || Working) return;
        var parts = _parts.ToList();
        await Run(async (progress, token) =>
        {
            var inputs = await Inputs(parts, placed: false, token, progress);
            if (inputs == null)
                return;
            // The two false arguments ask for matching rather than keeping places; the inputs
            // carry no places here anyway.
            var alignment = await Task.Run(() => Aligner.Align(inputs, progress, token, false, false), token);
            foreach (var part in parts) part.Placed = null;     // set by the ones that match, against those that do not
            foreach (var (i, similarity) in alignment.Places) parts[i].Placed = similarity;
            _arranged = true;
            Forget();
            CanvasTab.IsChecked = true;
            ShowCanvas(fit: true);
            StatusText.Text = alignment.Unmatched.Count == 0
                ? $"Lined up {parts.Count} parts. Move any of them if you like, then Stitch."
                : $"Lined up {alignment.Places.Count} parts. Matched nothing: {string.Join(", ", alignment.Unmatched.Select(n => parts[n].Name))} — beside the others; move it where it belongs, then Stitch.";
        });
    }

    /// <summary>The stitch inputs: each part's picture, read when not yet held, its cut-off strips and, when asked, its place; null when the parts were scanned at different resolutions.</summary>
    private async Task<List<StitchInput>?> Inputs(List<Part> parts, bool placed, CancellationToken token, IProgress<(string Phase, double Progress)> progress)
    {
        progress.Report(("Reading the parts", 0));
        var inputs = new List<StitchInput>();
        foreach (var part in parts)
        {
            if (!_scans.TryGetValue(part.Path, out var picture))
                _scans[part.Path] = picture = await Task.Run(() => PictureFile.Read(part.Path, true), token);
            inputs.Add(new StitchInput { Image = picture, CutAways = part.CutOff(), Placed = placed ? part.Placed : null });
        }
        if (inputs.Select(i => Math.Round(i.Image.Dpi)).Distinct().Count() > 1)
        {
            StatusText.Text = "The parts were scanned at different resolutions, and cannot be stitched.";
            return null;
        }
        return inputs;
    }

    /// <summary>
    /// Any part still without a place gets one from ShowCanvas first, so every input carries a
    /// place.
    /// </summary>
    private void OnAsPlaced(object? sender, RoutedEventArgs e)
    {
        if (_parts.Any(p => p.Placed == null))
            ShowCanvas();       // places the parts not placed yet
        StitchAsync(asPlaced: true);
    }

    /// <summary>Stitches the sheet from where the parts lie, matching the overlaps or, asked for, exactly where they were placed.</summary>
    public async Task StitchAsync(bool asPlaced)
    {
        if (_parts.Count < 2 || Working) return;
        var parts = _parts.ToList();
        await Run(async (progress, token) =>
        {
            var inputs = await Inputs(parts, asPlaced || _arranged, token, progress);
            if (inputs == null)
                return;

            var alignment = await Task.Run(() => Aligner.Align(inputs, progress, token, asPlaced, false), token);
            // Fewer than two placed parts means nothing can be joined, so the run stops before
            // composing.
            if (alignment.Places.Count < 2)
            {
                StatusText.Text = "No two parts were found to overlap. Are they parts of one sheet, with overlaps that share something drawn?";
                return;
            }

            var edges = StitchEdges.IsChecked == true;
            var result = await Task.Run(() => Compositor.Compose(alignment, edges, progress, token), token);

            // _stitched keeps the order used for this sheet, so the indexes in _alignment keep
            // naming the right parts even if the list is reordered later.
            _stitched = parts;
            _alignment = alignment;
            _arranged = true;
            foreach (var (i, similarity) in result.Places)
                parts[i].Placed = similarity;
            ShowResult(result);
        });
    }

    /// <summary>
    /// Builds the display picture before switching tabs, because checking the Sheet tab runs OnTab,
    /// which calls ShowSheet and reads _sheetPicture.
    /// </summary>
    private void ShowResult(StitchResult result)
    {
        _result = result;
        _saved = false;
        var sheet = result.Sheet;
        _sheetPicture = SheetPicture(sheet, result.Covered);
        UpdateButtons();
        if (SheetTab.IsChecked == true)
            ShowSheet();
        else
            SheetTab.IsChecked = true;                          // which re-enters the view

        // Pixels to millimetres: at 300 DPI one pixel is 25.4 / 300 mm, so a sheet 3508 pixels
        // wide reads as 297 mm.
        double mm = 25.4 / sheet.Dpi;
        var status = $"Stitched {_alignment!.Places.Count} parts: {sheet.Width * mm:0} × {sheet.Height * mm:0} mm.";
        if (result.Breaks.Count > 0)
            status += $" {result.Breaks.Count} place{(result.Breaks.Count == 1 ? "" : "s")} where a line does not meet within a pixel, circled in red.";
        if (result.Holes.Count > 0)
            status += $" {result.Holes.Count} hole{(result.Holes.Count == 1 ? "" : "s")} no part covers, marked in red.";
        if (_alignment.Unmatched.Count > 0)
            status += " Matched nothing, and left out: " + string.Join(", ", _alignment.Unmatched.Select(n => _stitched[n].Name)) + ". Put it where it belongs on the canvas, then Stitch.";
        if (_alignment.AsPut.Count > 0)
            status += " Matched nothing, and stitched where it was put: " + string.Join(", ", _alignment.AsPut.Select(n => _stitched[n].Name)) + ".";
        StatusText.Text = status;
    }

    /// <summary>The stitched sheet at a size for showing, what no part covers made transparent.</summary>
    private static IImage SheetPicture(Raster sheet, bool[] covered)
    {
        var scaled = sheet.Clone();
        scaled.ShrinkToFit(4000);
        if (Array.TrueForAll(covered, c => c))
            return PictureBitmap.From(scaled);

        // one alpha mask in the sheet's coordinate space, then scaled the way the sheet itself was
        var full = new Raster(sheet.Width, sheet.Height, 1, covered.Select(c => (byte)(c ? 255 : 0)).ToArray(), sheet.DpiX, sheet.DpiY);
        full.ShrinkToFit(4000);
        int w = scaled.Width, h = scaled.Height;
        var pixels = new byte[w * h * 4];
        // Each pixel becomes four bytes. A one-channel grey is repeated into the three colour
        // bytes; three channels are copied as they stand. The mask byte becomes alpha.
        for (int i = 0; i < w * h; i++)
        {
            if (scaled.Channels == 1)
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = scaled.Pixels[i];
            else
                Buffer.BlockCopy(scaled.Pixels, i * 3, pixels, i * 4, 3);
            pixels[i * 4 + 3] = full.Pixels[i];
        }
        var bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        // Copies row by row, because the locked frame's RowBytes can be larger than w × 4.
        using (var frame = bitmap.Lock())
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * w * 4, frame.Address + y * frame.RowBytes, w * 4);
        return bitmap;
    }

    /// <summary>
    /// Setting _cancel before the work makes Working true and disables the controls. Progress is
    /// created on the UI thread, so its reports update the status and bar there; a progress of 0.4
    /// sets the bar to 40. A stop shows "Stopped." without a dialog. Any other failure is logged
    /// and shown only after finally has cleared the busy state, so the controls are usable again
    /// under the dialog.
    /// </summary>
    private async Task Run(Func<IProgress<(string Phase, double Progress)>, CancellationToken, Task> work)
    {
        _cancel = new CancellationTokenSource();
        UpdateButtons();
        var progress = new Progress<(string Phase, double Progress)>(p =>
        {
            StatusText.Text = p.Phase + "…";
            Bar.Value = p.Progress * 100;
        });
        Exception? failed = null;
        try
        {
            await work(progress, _cancel.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Stitching failed");
            StatusText.Text = "The parts could not be stitched.";
            failed = ex;
        }
        finally
        {
            _cancel.Dispose();
            _cancel = null;
            Bar.Value = 0;
            UpdateButtons();
        }
        if (failed != null)
            await MessageDialog.ShowAsync(this, "Stitch", "The parts could not be stitched", failed.Message);
    }

    /// <summary>
    /// Does nothing when no work runs; otherwise the token passed to Inputs, Aligner and Compositor
    /// is cancelled.
    /// </summary>
    private void OnStop(object? sender, RoutedEventArgs e) => _cancel?.Cancel();

    /// <summary>Saves the sheet, asking first when some parts matched nothing and were left out.</summary>
    private void OnSave(object? sender, RoutedEventArgs e) => SaveAsync();

    /// <summary>
    /// Refuses while busy, when there is no result, or when the result is already saved. If parts
    /// matched nothing, the user is asked first with their names. The path returned by the host is
    /// added to Saved, and _saved is set only after that call succeeds, so a failed save leaves
    /// Save enabled for another try.
    /// </summary>
    public async Task SaveAsync()
    {
        if (_result == null || _stitched.Count == 0 || _saved || Working) return;
        if (_alignment!.Unmatched.Count > 0 && !await AskSaveWithout(this, string.Join(", ", _alignment.Unmatched.Select(n => _stitched[n].Name))))
            return;

        var result = _result;
        string first = _stitched[0].Path;       // the sheet is found under the name of its first part
        _cancel = new CancellationTokenSource();    // the buttons read this; the saving is neither interrupted nor tied to it
        // Stop is disabled straight after, because the token is never passed to the save.
        StopButton.IsEnabled = false;
        SettingsColumn.IsEnabled = false;
        StatusText.Text = "Saving…";
        Exception? failed = null;
        try
        {
            var saved = await Task.Run(() => _host.Save(result, first));
            Saved.Add(saved);
            _saved = true;
            StatusText.Text = "Saved " + Path.GetFileName(saved) + ".";
            Log.Information("Stitched sheet saved to {Path}", saved);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The stitched sheet could not be saved");
            StatusText.Text = "The sheet could not be saved.";
            failed = ex;
        }
        finally
        {
            _cancel.Dispose();
            _cancel = null;
            UpdateButtons();
        }
        // The error dialog waits until finally has re-enabled the controls.
        if (failed != null)
            await MessageDialog.ShowAsync(this, "Stitch", "The sheet could not be saved", failed.Message);
    }

    // --- layout ---

    private void Build()
    {
        // Parts list: each part's picture small on its line, its name beside it.
        PartList.ItemTemplate = new FuncDataTemplate<Part>((part, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2),
            Children =
            {
                new Image { Source = part?.Thumb, Width = 48, Height = 48, Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock { Text = part?.Name, VerticalAlignment = VerticalAlignment.Center }
            }
        });
        PartList.SelectionChanged += OnPartChosen;
        // The press, move and release handlers together make the drag-to-reorder in OnPartPress,
        // OnPartDrag and OnPartDrop.
        PartList.AddHandler(PointerPressedEvent, OnPartPress, RoutingStrategies.Tunnel, true);
        PartList.AddHandler(PointerMovedEvent, OnPartDrag, RoutingStrategies.Tunnel, true);
        PartList.AddHandler(PointerReleasedEvent, OnPartDrop, RoutingStrategies.Tunnel, true);
        Grid.SetRow(PartList, 1);

        var addButton = Look(new Button { Content = "Add parts…", Padding = new Thickness(8, 4) }, "secondary");
        addButton.Click += OnAddParts;
        RemoveButton.Click += OnRemove;
        NewButton.Click += OnNew;
        // The add button takes the stretching column, and Remove and New keep their natural width.
        var actions = Columns("*,Auto,Auto", addButton, RemoveButton, NewButton);
        Grid.SetRow(actions, 2);

        var partsCard = Card(new Thickness(0));
        partsCard.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                Row(CardTitle("Parts"), new HintMark { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4, 1, 0, 0),
                    Text = "The overlapping scans of one sheet. Where each lies is found from what their overlaps share; their order is only a hint. Drag to put them in order: the sheet is named after the first part." }),
                PartList,
                actions
            }
        };

        // Settings
        ShowSeamsCheck.IsCheckedChanged += OnShowSeams;
        StitchButton.Click += OnStitch;
        AsPlacedButton.Click += OnAsPlaced;
        ToolTip.SetTip(AsPlacedButton, "Stitch the parts exactly where they lie on the canvas, without matching");
        SaveButton.Click += OnSave;
        var interfaceCard = Card(new Thickness(0, 12, 0, 0));
        interfaceCard.Child = new StackPanel
        {
            Children =
            {
                CardTitle("Sheet"),
                ShowSeamsCheck,
                Row(StitchEdges, new HintMark { Text = "Blends the parts into each other along each seam, so their edges do not show." }),
                Row(StitchButton, AsPlacedButton, SaveButton)
            }
        };
        Grid.SetRow(interfaceCard, 1);
        SettingsColumn.Children.Add(partsCard);
        SettingsColumn.Children.Add(interfaceCard);

        // Viewing pane
        ViewTitle.VerticalAlignment = VerticalAlignment.Center;
        CanvasTab.IsCheckedChanged += OnTab;
        SheetTab.IsCheckedChanged += OnTab;
        var tabs = Row(CanvasTab, SheetTab);
        Grid.SetColumn(tabs, 1);

        LineUpButton.Click += OnLineUp;
        ToolTip.SetTip(LineUpButton, "Put the parts where they belong on the canvas by matching what their overlaps share; move any of them after");
        var turnLeft = Look(new Button { Content = "↺ 90°", Margin = new Thickness(0, 0, 6, 0) }, "secondary");
        var turnRight = Look(new Button { Content = "↻ 90°" }, "secondary");
        turnLeft.Click += OnTurnLeft;
        turnRight.Click += OnTurnRight;
        AngleBox.ValueChanged += OnAngleTyped;
        StraightButton.Click += OnStraight;
        TransparencySlider.ValueChanged += OnTransparency;
        // The slider starts at the View's own transparency, so the first ValueChanged keeps the
        // two in step.
        TransparencySlider.Value = View.Transparency * 100;
        Themed.Use(TransparencyText, TextBlock.ForegroundProperty, "MutedTextBrush");
        DifferenceCheck.IsCheckedChanged += OnDifference;
        CanvasBar.Children.Add(LineUpButton);
        CanvasBar.Children.Add(Row(new Thickness(0, 0, 16, 6), turnLeft, turnRight));
        CanvasBar.Children.Add(Row(new Thickness(0, 0, 16, 6),
            BarLabel("Angle"), AngleBox, StraightButton,
            Hint("The part taken's turn in degrees, anticlockwise positive; typed, or 0° to put it straight. Turn it by the round handle above it — with Shift in steps of 15° — Alt and the wheel, a tenth of a degree a notch, Alt+Shift a twentieth, or , and . a tenth either way.")));
        CanvasBar.Children.Add(Row(new Thickness(0, 0, 16, 6), BarLabel("Transparency"), TransparencySlider, TransparencyText));
        CanvasBar.Children.Add(Row(new Thickness(0, 0, 0, 6), DifferenceCheck,
            Hint("The part taken is shown as its difference from what lies under it, as an image editor's difference blend: where they agree it goes black. Move it until the overlap is as dark as it gets.")));
        Grid.SetRow(CanvasBar, 1);
        Grid.SetColumnSpan(CanvasBar, 2);
        Grid.SetRow(View, 2);
        Grid.SetColumnSpan(View, 2);

        var viewCard = Card(new Thickness(12, 0, 0, 0));
        viewCard.Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                Row(ViewTitle, ViewHint),
                tabs,
                CanvasBar,
                View
            }
        };

        // Status and stitching.
        var body = Columns("290,*", SettingsColumn, viewCard);
        Themed.Use(StatusText, TextBlock.ForegroundProperty, "MutedTextBrush");
        StopButton.Click += OnStop;
        var progressRow = Columns("*,Auto", new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { StatusText, Bar }
        }, StopButton);
        progressRow.Margin = new Thickness(0, 16, 0, 0);

        var title = Look(new TextBlock { Text = "Stitch", Margin = new Thickness(0, 0, 0, 12) }, "pageHeader");
        Grid.SetRow(body, 1);
        Grid.SetRow(progressRow, 2);

        Content = new Grid
        {
            Margin = new Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { title, body, progressRow }
        };
    }

    // --- build helpers ---

    private static T Look<T>(T control, string look) where T : Control
    { control.Classes.Add(look); return control; }

    private static Border Card(Thickness margin)
        => Look(new Border { Margin = margin }, "card");

    private static TextBlock CardTitle(string text)
        => Look(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, "fieldLabel");

    /// <summary>A caption before a control in a settings bar.</summary>
    private static TextBlock BarLabel(string text)
        => Look(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, "fieldLabel");

    private static HintMark Hint(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };

    /// <summary>A grid with the given columns, one child in each.</summary>
    private static Grid Columns(string columns, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        for (int i = 0; i < children.Length; i++)
        {
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }

    private static StackPanel Row(params Control[] children) => Row(new Thickness(0), children);

    /// <summary>
    /// Lays the children out left to right with the given outer margin.
    /// </summary>
    private static StackPanel Row(Thickness margin, params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin };
        row.Children.AddRange(children);
        return row;
    }
}
