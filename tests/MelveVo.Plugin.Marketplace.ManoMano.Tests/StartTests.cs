/*
 * Runs the plugin's registered schedule tasks and its connection test through the started example
 * host, checking the licence refusal each task reports and the seller, order and success-log
 * details the connection test produces.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using MelveVo.Plugin.Marketplace.ManoMano.Services;
using Nop.Data;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// The plugin as the host starts it: registration and schedule tasks (the events and widgets are tested with their jobs)
/// </summary>
public class StartTests : PluginTest
{
    [Fact]
    public async Task EachScheduleTaskRunsAndReportsTheLicenceRefusalToTheHost()
    {
        var runner = Host.Get<IScheduleTaskRunner>();
        var tasks = await Host.Get<IScheduleTaskService>().GetAllTasksAsync();

        Assert.Equal(4, tasks.Count);
        foreach (var task in tasks)
        {
            // The checks follow each run, so the runner's LastError and the task's LastStartUtc
            // describe that task rather than an earlier one.
            await runner.ExecuteAsync(task, forceRun: true);
            Assert.Contains("licence", runner.LastError);
            Assert.NotNull(task.LastStartUtc);
        }
    }

    [Fact]
    public async Task TestConnectionReadsTheSellersOffersAndOrders()
    {
        var (message, error, _) = await Manager.TestConnectionAsync(await GetAccountAsync());

        Assert.Null(error);
        Assert.Contains("seller 1000123", message);
        Assert.Contains("orders 5", message);
        // Besides the message, the connection test must leave a successful connection entry in the
        // plugin's log table.
        Assert.Contains(Host.Get<IRepository<ManoManoLog>>().Table, log => log.LogType == ManoManoLogType.Connection && log.LogLevel == ManoManoLogLevel.Success);
    }
}
