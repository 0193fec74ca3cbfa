using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents a schedule task that uploads the queued and changed offers to ManoMano
/// </summary>
public class UploadOffersTask : IScheduleTask
{
    #region Fields

    protected readonly ManoManoManager _manoManoManager;

    #endregion

    #region Ctor

    public UploadOffersTask(ManoManoManager manoManoManager)
    {
        _manoManoManager = manoManoManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes the task; the errors of the run reach the host as an exception
    /// </summary>
    public async Task ExecuteAsync()
    {
        var result = await _manoManoManager.UploadOffersAsync();

        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
