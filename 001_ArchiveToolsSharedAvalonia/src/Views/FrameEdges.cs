namespace ArchiveTools.Shared.Views;

/// <summary>The edges of a frame that a handle moves: one, two at a corner, or all four when the frame is moved whole.</summary>
[Flags]
public enum FrameEdges
{
    None = 0,
    Left = 1,
    Top = 2,
    Right = 4,
    Bottom = 8,
}
