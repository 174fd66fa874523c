using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

namespace ArchiveTools.Shared.Views;

/// <summary>
/// Justified-row flow with virtualisation, sized per item by an ItemSizer callback.
/// Rows are filled greedily up to the available width.
///
/// On viewport changes the placement is rerun and only the items intersecting the
/// visible band are realised; the rest only contribute to the panel's extent.
/// </summary>
public class ThumbnailFlowPanel : VirtualizingPanel
{
    public const double Spacing = 3.0;

    public static readonly StyledProperty<double> ItemWidthProperty =
        AvaloniaProperty.Register<ThumbnailFlowPanel, double>(nameof(ItemWidth), 180.0);

    public static readonly StyledProperty<double> ItemHeightProperty =
        AvaloniaProperty.Register<ThumbnailFlowPanel, double>(nameof(ItemHeight), 240.0);

    public static readonly StyledProperty<bool> SingleColumnProperty =
        AvaloniaProperty.Register<ThumbnailFlowPanel, bool>(nameof(SingleColumn), false);

    static ThumbnailFlowPanel()
    {
        AffectsMeasure<ThumbnailFlowPanel>(ItemWidthProperty, ItemHeightProperty, SingleColumnProperty);
    }

    /// Last effective viewport reported by the layout system.
    private Rect _viewport;

    /// Width changes are deferred: a trailing timer re-measures once the resize settles.
    private readonly DispatcherTimer _reflow = new() { Interval = TimeSpan.FromMilliseconds(150) };

    /// <summary>
    /// Latest width seen while the reflow timer runs; only the tick copies it into _layoutWidth.
    /// </summary>
    private double _pendingWidth;

    /// Optional per-item measure; falls back to ItemWidth x ItemHeight.
    public Func<object, Size>? ItemSizer { get; set; }

    public double ItemWidth
    {
        get => GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double ItemHeight
    {
        get => GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    public bool SingleColumn
    {
        get => GetValue(SingleColumnProperty);
        set => SetValue(SingleColumnProperty, value);
    }

    /// Height of the visible viewport.
    public double ViewportHeight => _viewport.Height;

    /// <summary>
    /// Negative means no width has been taken yet, so the first measure uses its width directly.
    /// </summary>
    private double _layoutWidth = -1;
    private readonly List<Rect> _rects = new();
    /// <summary>
    /// Keyed by item index; arrange visits realised containers in index order.
    /// </summary>
    private readonly SortedDictionary<int, Control> _realised = new();

    /// Force re-placement after items change size without being replaced.
    public void Relayout() => InvalidateMeasure();

    public ThumbnailFlowPanel()
    {
        // Stop first so each settled resize causes exactly one re-measure.
        _reflow.Tick += (_, _) =>
        {
            _reflow.Stop();
            _layoutWidth = _pendingWidth;
            InvalidateMeasure();
        };
        // Scroll offset is not a layout property, so re-measure when the viewport moves.
        EffectiveViewportChanged += (_, e) =>
        {
            // Equal viewports are ignored so a measure that re-raises the event does not loop.
            if (e.EffectiveViewport == _viewport) return;
            _viewport = e.EffectiveViewport;
            InvalidateMeasure();
        };
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        IReadOnlyList<object> items = Items;

        // With an unbounded width fall back to the viewport width.
        var width = double.IsInfinity(availableSize.Width) ? _viewport.Width : availableSize.Width;

        // Take the first width directly; later width changes wait for the reflow timer.
        if (_layoutWidth < 0 || _rects.Count == 0)
        {
            // Also retaken while there are no rects, so items arriving into an empty panel use the
            // current width at once.
            _layoutWidth = width;
        }
        else if (Math.Abs(width - _layoutWidth) > 0.5)
        {
            _pendingWidth = width;
            // Stop then Start restarts the interval: resizes every 50 ms keep postponing until 150
            // ms pass quietly. Until then rows stay placed at the old width.
            _reflow.Stop();
            _reflow.Start();
        }

        // Every item is sized and placed on each measure, scrolling included.
        var sizes = new Size[items.Count];
        for (var i = 0; i < sizes.Length; i++)
            sizes[i] = ItemSizer?.Invoke(items[i]) ?? new Size(ItemWidth, ItemHeight);

        _rects.Clear();
        _rects.AddRange(Place(sizes, _layoutWidth, SingleColumn));

        var (first, last) = VisibleRange();

        // Recycle rows that scrolled out, realise the ones that scrolled in.
        foreach (var index in _realised.Keys.Where(i => i < first || i > last).ToList())
            Recycle(index);

        for (var i = first; i <= last; i++)
        {
            if (!_realised.TryGetValue(i, out var c))
                c = Realise(i);

            // Measured at its placed size, not at the panel's available size.
            c.Measure(_rects[i].Size);
        }

        // Panel extent is the full virtual span; unrealised items still drive the scrollbar.
        var totalHeight = _rects.Count == 0 ? 0 : _rects.Max(r => r.Bottom) + Spacing;
        var totalWidth = _rects.Count == 0 ? 0 : Math.Max(_layoutWidth, _rects.Max(r => r.Right));
        return new Size(double.IsInfinity(availableSize.Width) ? totalWidth : availableSize.Width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Only realised children exist; arrange only what exists.
        foreach (var (index, container) in _realised)
            if (index < _rects.Count)
                container.Arrange(_rects[index]);

        return finalSize;
    }

    /// Justified-row placement.
    public static IReadOnlyList<Rect> Place(IReadOnlyList<Size> sizes, double width, bool singleColumn)
    {
        var rects = new List<Rect>(sizes.Count);
        var count = sizes.Count;
        // Rows start one Spacing below the top.
        var top = Spacing;
        var i = 0;

        while (i < count)
        {
            // How many fit in this row, and the width they need.
            var inRow = 0;
            double rowWidth = 0;

            if (singleColumn)
            {
                inRow = 1;
                rowWidth = sizes[i].Width;
            }
            else
            {
                // Leading Spacing, then each item adds its width plus a trailing Spacing. Width
                // 560 with 180-wide items: 186, 369, 552 fit, 735 does not, so 3 per row.
                var w = Spacing;

                for (var j = i; j < count; j++)
                {
                    w += sizes[j].Width + Spacing;

                    if (w > width)
                    {
                        // Always at least one per row so oversized items still take a row.
                        if (inRow == 0)
                        {
                            inRow = 1;
                            rowWidth = sizes[j].Width;
                        }

                        break;
                    }

                    inRow++;
                    rowWidth += sizes[j].Width;
                }
            }

            // Spread the spare width evenly across the gaps.
            var gap = Math.Floor((width - rowWidth) / (inRow + 1));
            var x = gap;
            double rowHeight = 0;

            for (var k = 0; k < inRow; k++)
            {
                rects.Add(new Rect(x, top, sizes[i].Width, sizes[i].Height));
                x += sizes[i].Width + gap;
                // Items are top-aligned; the row is as tall as its tallest item plus Spacing.
                rowHeight = Math.Max(rowHeight, sizes[i].Height + Spacing);
                i++;
            }

            if (i < count) // No advance past the last row.
                top += rowHeight;
        }

        return rects;
    }

    /// (first, last) item indices intersecting the viewport, found by a linear scan.
    private (int first, int last) VisibleRange()
    {
        var top = _viewport.Top;
        var bottom = _viewport.Bottom;

        var first = -1;
        var last = -2;

        // No viewport yet: realise nothing.
        if (_viewport.Height <= 0)
            return (0, -1);

        for (var i = 0; i < _rects.Count; i++)
        {
            // Edges that only touch the viewport count as visible.
            if (_rects[i].Bottom < top || _rects[i].Top > bottom) continue;
            if (first < 0) first = i;
            last = i;
        }

        return first >= 0 ? (first, last) : (0, -1);
    }

    private Control Realise(int index)
    {
        var item = Items[index]!;
        var gen = ItemContainerGenerator!;
        Control control;

        // When no container is needed the item is itself the control.
        if (gen.NeedsContainer(item, index, out var recycleKey))
        {
            control = gen.CreateContainer(item, index, recycleKey);
        }
        else
        {
            control = (Control)item;
        }

        // Prepare, add as child, then report prepared; the same sequence Avalonia's own
        // virtualising panels use.
        gen.PrepareItemContainer(control, item, index);
        AddInternalChild(control);
        gen.ItemContainerPrepared(control, item, index);
        _realised[index] = control;
        return control;
    }

    private void Recycle(int index)
    {
        // Recycled containers are detached; Realise always creates or takes a fresh one.
        if (!_realised.Remove(index, out var c)) return;
        ItemContainerGenerator?.ClearItemContainer(c);
        RemoveInternalChild(c);
    }

    protected override void OnItemsChanged(IReadOnlyList<object?> items, NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(items, e);

        // Any collection change can shift indices, so every container is dropped and the next
        // measure realises again.
        foreach (var index in _realised.Keys.ToList()) Recycle(index);

        InvalidateMeasure();
    }

    /// Layout rect of an item, or an empty rect when the index is out of range.
    public Rect RectOf(int index) => index >= 0 && index < _rects.Count ? _rects[index] : default;

    public void ScrollToIndex(int index)
    {
        if (index < 0 || index >= _rects.Count) return;
        // Inflated by Spacing so the margin around the item is shown as well.
        this.BringIntoView(_rects[index].Inflate(Spacing));
    }

    protected override Control? ScrollIntoView(int index)
    {
        if (index < 0 || index >= _rects.Count) return null;

        // Bring the computed rect into view so the container gets realised.
        ScrollToIndex(index);
        // Runs measure synchronously so the container is realised before the lookup; null if it
        // still lies outside the viewport.
        UpdateLayout();
        return ContainerFromIndex(index);
    }

    protected override Control? ContainerFromIndex(int index)
        => _realised.GetValueOrDefault(index);

    protected override int IndexFromContainer(Control container)
    {
        foreach (var (index, c) in _realised)
            if (ReferenceEquals(c, container)) return index;

        return -1;
    }

    protected override IEnumerable<Control> GetRealizedContainers() => _realised.Values;

    /// Linear for next/previous/left/right, nearest cell in the row above or below for up/down.
    protected override IInputElement? GetControl(NavigationDirection direction, IInputElement? from, bool wrap)
    {
        var count = _rects.Count;
        if (count == 0) return null;

        // A source that is not a realised container yields -1, which sends every direction but
        // First/Last to 0.
        var index = from is Control c ? IndexFromContainer(c) : -1;

        var next = direction switch
        {
            NavigationDirection.First => 0,
            NavigationDirection.Last => count - 1,
            _ when index < 0 => 0,
            NavigationDirection.Previous or NavigationDirection.Left => index - 1,
            NavigationDirection.Next or NavigationDirection.Right => index + 1,
            NavigationDirection.Up => Nearest(index, above: true),
            NavigationDirection.Down => Nearest(index, above: false),
            _ => -1
        };

        // Normalises negatives: with 10 items, -1 becomes 9 and 10 becomes 0. Up from the top row
        // (-1) therefore lands on the last item.
        if (wrap && count > 0) next = (next % count + count) % count;

        return next >= 0 && next < count ? ScrollIntoView(next) : null;
    }

    private int Nearest(int index, bool above)
    {
        var here = _rects[index];
        var centre = here.Center.X;

        // Top of the nearest row above (or below) the item.
        var row = above
            ? _rects.Select((r, i) => (r, i)).Where(p => p.r.Bottom <= here.Top).Select(p => p.r.Top)
                .DefaultIfEmpty(double.NaN).Max()
            : _rects.Select((r, i) => (r, i)).Where(p => p.r.Top >= here.Bottom).Select(p => p.r.Top)
                .DefaultIfEmpty(double.NaN).Min();

        if (double.IsNaN(row)) return -1;

        // Exact Top match is sound because Place gives a whole row the same top; ties go to the
        // first index.
        return _rects.Select((r, i) => (r, i))
            .Where(p => p.r.Top == row)
            .MinBy(p => Math.Abs(p.r.Center.X - centre))
            .i;
    }
}
