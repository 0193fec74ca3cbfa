using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Represents offer synchronization counters
/// </summary>
public class ManoManoRunResult
{
    /// <summary>
    /// Gets or sets a value indicating whether another synchronization was already running
    /// </summary>
    public bool IsBusy { get; set; }

    /// <summary>
    /// Gets or sets the processed offer count
    /// </summary>
    public int Processed { get; set; }

    /// <summary>
    /// Gets or sets the acknowledged success count
    /// </summary>
    public int Succeeded { get; set; }

    /// <summary>
    /// Gets or sets the failed offer count
    /// </summary>
    public int Failed { get; set; }

    /// <summary>
    /// Gets the user-facing errors
    /// </summary>
    public IList<string> Errors { get; } = new List<string>();

    /// <summary>
    /// Gets or sets the skipped offer count
    /// </summary>
    public int Skipped { get; set; }
}
