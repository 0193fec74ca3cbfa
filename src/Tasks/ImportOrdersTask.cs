using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.ManoMano;

/// <summary>
/// Represents a schedule task that imports the ManoMano orders and deletes old personal data and log records
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    #region Fields

    protected readonly ManoManoManager _manoManoManager;

    #endregion

    #region Ctor

    public ImportOrdersTask(ManoManoManager manoManoManager)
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
        var result = await _manoManoManager.ImportOrdersAsync();
        await _manoManoManager.DeletePersonalDataAsync();
        await _manoManoManager.DeleteOldLogRecordsAsync();

        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }

    #endregion
}
