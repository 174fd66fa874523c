using ArchiveTools.Shared.Processing.Stitching;

namespace ArchiveTools.Shared.Dialogs;

/// <summary>Where the stitch window takes its parts from, and how it saves the sheet: the path it was saved to.</summary>
public interface IStitchHost
{
    string Folder { get; }

    string Save(StitchResult result, string firstPart);
}
