namespace BranoMex.Services;

/// <summary>
/// State of one transfer, as needed to draw its progress bar.
/// </summary>
public sealed class TransferProgress
{
    /// <summary>Zero when unknown.</summary>
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }

    /// <summary>
    /// Megabits, not megabytes: 1 MB/s shows as 8.
    /// </summary>
    public double MegabitsPerSecond { get; init; }

    /// <summary>True when sending, false when receiving.</summary>
    public bool IsSend { get; init; }

    /// <summary>Set once the transfer's final status is known.</summary>
    public bool IsComplete { get; init; }

    /// <summary>
    /// Empty rather than null when not set.
    /// </summary>
    public string TransferId { get; init; } = "";

    /// <summary>Plain filename for display only.</summary>
    public string FileName { get; init; } = "";
}
