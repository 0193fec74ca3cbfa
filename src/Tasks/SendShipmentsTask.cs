using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents a schedule task that sends the shipped store shipments to ManoMano
/// </summary>
public class SendShipmentsTask : IScheduleTask
{
    #region Fields

    protected readonly ManoManoManager _manoManoManager;

    #endregion

    #region Ctor

    public SendShipmentsTask(ManoManoManager manoManoManager)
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
        var result = await _manoManoManager.SendShipmentsAsync();

        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
