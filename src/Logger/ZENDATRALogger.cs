using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.ManoMano.Logger;

/// <summary>
/// Writes the plugin's debug messages to the store log
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    protected readonly ILogger _logger;

    #endregion

    #region Ctor

    public ZENDATRALogger(ILogger logger)
    {
        _logger = logger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes a debug message
    /// </summary>
    /// <param name="message">Message</param>
    public virtual async Task LogMessageAsync(string message)
    {
        await _logger.InformationAsync($"{ManoManoDefaults.SystemName}: {message}");
    }

    #endregion
}
