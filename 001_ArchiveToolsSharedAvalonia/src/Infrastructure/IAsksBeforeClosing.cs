namespace ArchiveTools.Shared.Infrastructure;

/// <summary>A window with changes it asks about before it closes: whether it may close now.</summary>
public interface IAsksBeforeClosing
{
    /// <summary>
    /// False keeps the window open, and CloseMainAsync then reports it as not closed.
    /// </summary>
    Task<bool> MayCloseAsync();
}
