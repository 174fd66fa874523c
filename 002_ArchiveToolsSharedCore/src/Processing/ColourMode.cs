namespace ArchiveTools.Shared.Processing;

/// <summary>Whether a page's colour work keeps colour or makes it black and white.</summary>
public enum ColourMode
{
    Colour,
    BlackAndWhite,
}

/// <summary>What a colour reduction reduces to.</summary>
public enum ReduceTarget
{
    Colours,
    Grey,
    BlackAndWhite,
    /// <summary>
    /// With a palette set, ColourSnap.For maps this straight onto the palette's own colours.
    /// </summary>
    Palette,
}

/// <summary>How a page is made black and white: one cut for the page (Otsu), or a cut for each place (Sauvola, Wolf).</summary>
public enum BinarizationMethod
{
    Otsu,
    Sauvola,
    Wolf,
}
