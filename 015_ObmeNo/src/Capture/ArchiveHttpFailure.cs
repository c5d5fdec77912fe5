namespace ObmeNo.Capture;

/// <summary>A failed archive request carrying its HTTP result.</summary>
internal sealed class ArchiveHttpFailure : Exception
{
    /// <summary>
    /// The HTTP result of the failed archive request.
    /// </summary>
    public ArchiveHttpResult Result { get; }
}
