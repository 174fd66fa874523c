using System.Collections.Generic;
using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing.Imaging;

namespace ArchiveTools.Shared.Processing;

/// <summary>
/// Saved with System.Text.Json; the editor keeps its pens, colours and window places here.
/// </summary>
public sealed class RetouchSettings
{
    /// How many colours the recent boxes hold.
    public const int RecentCount = 12;

    /// The tool last in use.
    public RetouchTool Tool { get; set; }

    /// The tool's pen record: its Size is a diameter in pixels, its Hardness how much of it lays at full Opacity.
    public RetouchPen PenOf (RetouchTool tool) => tool switch
    {
        RetouchTool.Eraser => Eraser,
        RetouchTool.Clone => Clone,
        RetouchTool.Heal => Heal,
        _ => Brush,
    };

    /// <summary>
    /// Any tool that is not Eraser, Clone or Heal uses the Brush pen.
    /// </summary>
    public RetouchPen Brush { get; set; } = new();
    public RetouchPen Eraser { get; set; } = new () { Size = 24, Hardness = 0.75 };
    public RetouchPen Clone { get; set; } = new () { Size = 24 };
    public RetouchPen Heal { get; set; } = new () { Size = 24 };

    /// The colours the pen lays and fills with.
    public Bgr Foreground { get; set; } = Bgr.Black;
    public Bgr Background { get; set; } = Bgr.White;

    /// How each selection tool is set.
    public SelectOptions SelectOptionsOf (RetouchTool tool) => tool switch
    {
        RetouchTool.Wand => Wand,
        RetouchTool.ByColour => ByColour,
        _ => Lasso,
    };
    public SelectOptions Lasso { get; set; } = new();
    public SelectOptions Wand { get; set; } = new();
    /// <summary>
    /// This applies to every selection tool but ByColour, which has its own threshold.
    /// </summary>
    public double WandThreshold { get; set; } = 15;

    /// How similar the colours the `ByColour` tool takes must be, 0 - 255.
    public double ByColourThreshold { get; set; } = 15;
    public SelectOptions ByColour { get; set; } = new();

    /// What the bucket fills, and how.
    public FillArea FillArea { get; set; } = FillArea.Similar;
    public double FillOpacity { get; set; } = 1;
    public bool FillAntialias { get; set; } = true;
    public double FillThreshold { get; set; } = 15;
    public bool FillBackground { get; set; }

    /// The colours in the recent boxes, `null` for an empty box.
    public List<Bgr?> Recent { get; set; } = [];

    /// The tool's threshold.
    public double ThresholdOf (RetouchTool tool) => tool == RetouchTool.ByColour ? ByColourThreshold : WandThreshold;
    public void SetThreshold (RetouchTool tool, double threshold)
    {
        if (tool == RetouchTool.ByColour) ByColourThreshold = threshold; else WandThreshold = threshold;
    }

    /// Whether the foreground or the background colour clears rather than paints.
    public bool ClearOf (bool background) => background ? BackgroundClear : ForegroundClear;
    /// <summary>
    /// A false value is left out of the written settings.
    /// </summary>
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ForegroundClear { get; set; }
    [JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BackgroundClear { get; set; }

    /// How the selection tools sample the image.
    public SampleBy Sampling { get; set; }

    /// Whether a pixel touching another only at a corner is neighbour to it, or each keeps its four.
    public bool WandDiagonal { get; set; }

    /// Where the editor's and the levels windows stood, the editor's size and its zoom.
    public double EditorLeft { get; set; } = 16;
    public double EditorTop { get; set; } = 16;
    public double LevelsLeft { get; set; } = 4;
    public double LevelsTop { get; set; } = 6;
    public double EditorWidth { get; set; } = 760;
    public double EditorHeight { get; set; } = 400;
    public double EditorZoom { get; set; } = 26;

    /// Puts `colour` first among the recent colours, dropping an empty box and then whatever falls off the end.
    public void Remember (Bgr colour)
    {
        // Removing first keeps the colour only once, at the front.
        Recent.Remove (colour);
        Recent.Insert (0, colour);
        // On going over capacity, the first empty box goes before any colour does.
        if (Recent.Count > RecentCount && Recent.IndexOf (null) is var empty && empty >= 0) Recent.RemoveAt (empty);
        // The list is trimmed back to RecentCount from the end.
        if (Recent.Count > RecentCount) Recent.RemoveRange (RecentCount, Recent.Count - RecentCount);
    }

    /// Lodges `colour` in box `box`, padding the boxes before it with empty ones.
    public void SetBox (int box, Bgr colour)
    {
        // A box out of range is ignored.
        if (box < 0 || box >= RecentCount) return;

        while (Recent.Count <= box) Recent.Add (null);
        Recent[box] = colour;
    }
}
