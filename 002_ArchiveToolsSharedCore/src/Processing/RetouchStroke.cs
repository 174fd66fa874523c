using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// One retouching stroke: the tool, the normalised points of its path — a single point for a dot or flood-fill, two for a line, many for a freehand
/// stroke, no points at all for a region fill or a whole-page clean — the brush's size in millimetres, hardness and opacity, its colour, the
/// page's resolution (so "mm" stays physical across scans), the Clone Stamp's source point, and what it may touch (left un-stored where it is
/// everything, which is nearly always the case).
/// </summary>
public readonly record struct RetouchStroke(
    RetouchTool Tool,
    IReadOnlyList<NormPoint> Points,
    double Size,
    double Hardness,
    double Opacity,
    Bgr Colour,
    double Dpi,
    NormPoint? Source = null,
    IReadOnlyList<SelectionShape>? Region = null,
    bool Clears = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Shows = false)
{
    /// <summary>Whether the stroke removes foreground rather than laying ink down.</summary>
    [JsonIgnore] public bool Clearing => Clears && Tool is RetouchTool.Eraser or RetouchTool.Fill or RetouchTool.Despeckle;

    /// <summary>The same stroke with every point and its source mapped through <paramref name="map"/>, and the region's shapes mapped too — what turns a
    /// stroke made on a screen rendering into one in the source scan's own pixel grid.</summary>
    public RetouchStroke Mapped(Func<NormPoint, NormPoint> map) =>
        this with
        {
            Points = Points.Select(map).ToList(),
            Source = Source is { } source ? map(source) : null,
            Region = Region?.Select(shape => shape.Mapped(map)).ToList()
        };
}
