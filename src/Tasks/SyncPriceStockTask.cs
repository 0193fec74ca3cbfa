using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents a schedule task that updates the changed prices and stocks of the ManoMano offers
/// </summary>
public class SyncPriceStockTask : IScheduleTask
{
    #region Fields

    protected readonly ManoManoManager _manoManoManager;

    #endregion

    #region Ctor

    public SyncPriceStockTask(ManoManoManager manoManoManager)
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
        var result = await _manoManoManager.SyncPriceStockAsync();

        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
