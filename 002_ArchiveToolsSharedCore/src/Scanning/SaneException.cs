using System;

namespace ArchiveTools.Shared.Scanning;

/// <summary>
/// A SANE that did not go well, in the scanner's own words.
/// </summary>
public sealed class SaneException : Exception
{
    internal SaneException(Sane.Status status, string doing) : base(Words(status, doing))
    {
        // Kept as a plain int for the public property.
        Status = (int)status;
    }

    /// <summary>The SANE status code - staff can look it up.</summary>
    public int Status { get; }

    /// <summary>
    /// Known paper and device conditions get plain wording without SANE's text; any other status
    /// falls back to SANE's own words plus what was being done.
    /// </summary>
    private static string Words(Sane.Status status, string doing) => status switch
    {
        Sane.Status.DeviceBusy => "The scanner is busy. Scan again when it has finished.",
        Sane.Status.Jammed => "The paper jammed in the feeder.",
        Sane.Status.NoDocuments => "The feeder is empty.",
        Sane.Status.CoverOpen => "The scanner's cover is open.",
        Sane.Status.IoError => "The scanner does not answer. Is it on and connected?",
        Sane.Status.AccessDenied => "The scanner refused this user.",
        _ => $"SANE said \"{Sane.Said(status)}\", {doing}.",
    };
}
