/*
 * Checks that installing the plugin twice leaves the default settings, the four schedule tasks and
 * the locale resources, and that uninstalling removes all of them. It also checks that the schema
 * holds five prefixed tables and twelve indexes, and that migrating down and up again gives the
 * same schema. Through xUnit's async lifetime, each test gets its own host, started without
 * installing, and disposes of it afterwards. ReadIndexesAsync rebuilds each index definition from
 * SQLite's catalogue so that it can be compared with an expected map as plain strings.
 */
using ManoMano.Example;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.ManoMano.Tests;

/// <summary>
/// Install and uninstall: the schema migration on SQLite, settings, schedule tasks, locale resources
/// </summary>
public class InstallTests : IAsyncLifetime
{
    /// <summary>
    /// Table and index names carry this prefix. ReadIndexesAsync slices its length off table names,
    /// so it must match the prefix the migration uses, or the compared table names come out wrong.
    /// </summary>
    private const string Prefix = "ZENDATRA_ManoManoMarketplace_";

    private ExampleHost Host { get; set; }

    /// <summary>
    /// install: false leaves the plugin uninstalled, so the install test can call InstallAsync
    /// itself and see what it adds.
    /// </summary>
    public async Task InitializeAsync() => Host = await ExampleHost.StartAsync(install: false);

    public async Task DisposeAsync() => await Host.DisposeAsync();

    [Fact]
    public async Task InstallAddsSettingsTasksAndResourcesAndUninstallRemovesThem()
    {
        var plugin = Host.Get<ManoManoPlugin>();
        var localization = Host.Get<ILocalizationService>();
        var tasks = Host.Get<IScheduleTaskService>();
        var resources = Host.Get<IRepository<LocaleStringResource>>();

        // The install runs twice so that the exact task list and the settings below would show any
        // duplicate rows a second install added.
        await plugin.InstallAsync();
        await plugin.InstallAsync();

        var settings = await Host.Get<ISettingService>().LoadSettingAsync<ManoManoMarketplaceSettings>();
        // The five defaults are compared as one tuple, so a failure shows every value at once.
        Assert.Equal((5, 500, 1000, 30, 90), (settings.MaxAttempts, settings.OffersPerRun, settings.PriceStockPerRun, settings.LogRetentionDays, settings.PiiRetentionDays));
        // Assert.Equal compares sequences item by item, so the tasks must come back in this order
        // as (name, type, seconds) tuples.
        Assert.Equal([ManoManoDefaults.ImportOrdersTask, ManoManoDefaults.SendShipmentsTask, ManoManoDefaults.UploadOffersTask, ManoManoDefaults.SyncPriceStockTask],
            (await tasks.GetAllTasksAsync()).Select(task => (task.Name, task.Type, task.Seconds)));
        Assert.Equal("Enter the account name.", await localization.GetResourceAsync(MelveVoPluginMarketplaceManomanoLocalizationDefaults.Name));
        Assert.Equal("ManoMano offers", await localization.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.ManoMano.Offer.Title"));
        Assert.Equal("Waiting For Shipment", await localization.GetLocalizedEnumAsync(ManoManoShipmentStatus.WaitingForShipment));
        // The static T must return something other than the key itself, which shows it reads a
        // resource that the install added.
        Assert.NotEqual("Plugins.MelveVo.ManoMano.Shipping.Item", ManoManoPlugin.T("Plugins.MelveVo.ManoMano.Shipping.Item"));

        await plugin.UninstallAsync();

        // showHidden: true also counts hidden tasks, so the uninstall must delete the task rows
        // and not merely hide them.
        Assert.Empty(await tasks.GetAllTasksAsync(showHidden: true));
        // The whole Setting table must be empty, not just the plugin's keys.
        Assert.Empty(Host.Get<IRepository<Setting>>().Table);
        Assert.Empty(resources.Table);
        // With no stored values, loading gives a settings object whose MaxAttempts is 0 and not
        // the installed 5.
        Assert.Equal(0, (await Host.Get<ISettingService>().LoadSettingAsync<ManoManoMarketplaceSettings>()).MaxAttempts);
    }

    [Fact]
    public async Task SchemaMigrationCreatesTheFiveTablesWithTheirIndexesAndDropsThem()
    {
        // Keys are index names without IX_ and the prefix. Values use ReadIndexesAsync's format:
        // an optional UNIQUE, the table without the prefix, then each key column with DESC where
        // it is descending.
        var indexes = new Dictionary<string, string>
        {
            ["Offer_AccountId_Ean"] = "UNIQUE Offer AccountId Ean", ["Offer_AccountId_Reference"] = "UNIQUE Offer AccountId Reference",
            ["Offer_AccountId_StatusId"] = "Offer AccountId StatusId", ["Offer_ProductId"] = "Offer ProductId",
            ["Order_OrderReference"] = "UNIQUE Order OrderReference", ["Order_OrderId"] = "Order OrderId",
            ["Order_AccountId_ShipmentStatusId"] = "Order AccountId ShipmentStatusId", ["OrderItem_ManoManoOrderId"] = "OrderItem ManoManoOrderId",
            ["OrderItem_OrderItemId"] = "OrderItem OrderItemId", ["Log_CreatedOnUtc"] = "Log CreatedOnUtc DESC", ["Log_OrderId"] = "Log OrderId",
            ["Log_ProductId"] = "Log ProductId"
        };

        var schema = await Host.GetSchemaAsync();

        // The table entries must come back in exactly this alphabetical order.
        Assert.Equal(new[] { "Account", "Log", "Offer", "Order", "OrderItem" }.Select(name => $"table {Prefix}{name}"), schema.Where(name => name.StartsWith("table")));
        Assert.Equal(indexes.ToDictionary(index => $"IX_{Prefix}{index.Key}", index => index.Value), await ReadIndexesAsync());
        // Index entries are compared with the keys sorted ordinally, so the schema listing must
        // give indexes in ordinal order.
        Assert.Equal(schema.Where(name => name.StartsWith("index")), indexes.Keys.Select(key => $"index IX_{Prefix}{key}").Order(StringComparer.Ordinal));

        // Migrating down must leave no table or index at all. Migrating up again must rebuild
        // exactly the first listing, so the down step has to mirror the up step.
        Host.Migrate(down: true);
        Assert.Empty(await Host.GetSchemaAsync());

        Host.Migrate(down: false);
        Assert.Equal(schema, await Host.GetSchemaAsync());
    }

    /// <summary>
    /// Reads each index of the plugin as "[UNIQUE] table column [DESC]..." from the database
    /// </summary>
    private async Task<Dictionary<string, string>> ReadIndexesAsync()
    {
        // A separate connection on the host's connection string reads SQLite's catalogue directly
        // rather than going through the data layer.
        await using var connection = new SqliteConnection(Host.ConnectionString);
        await connection.OpenAsync();
        var names = new List<(string Name, string Table)>();
        await using (var command = connection.CreateCommand())
        {
            // This lists the plugin's indexes by name together with their tables, ordered by name,
            // so that each index can be queried per table below.
            command.CommandText = "SELECT name, tbl_name FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_ZENDATRA%' ORDER BY name";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                names.Add((reader.GetString(0), reader.GetString(1)));
        }

        var result = new Dictionary<string, string>();
        foreach (var (name, table) in names)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT l.\"unique\", x.name, x.\"desc\" FROM pragma_index_list(@table) l, pragma_index_xinfo(l.name) x WHERE l.name = @name AND x.key = 1 ORDER BY x.seqno";
            command.Parameters.AddWithValue("@table", table);
            command.Parameters.AddWithValue("@name", name);
            var parts = new List<string>();
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The header is added once, on the first row: UNIQUE when the flag is 1, then the
                // table name with the prefix sliced off. For example, the unique Ean index on the
                // prefixed Offer table starts as "UNIQUE Offer".
                if (parts.Count == 0)
                    parts.AddRange(reader.GetInt32(0) == 1 ? ["UNIQUE", table[Prefix.Length..]] : [table[Prefix.Length..]]);
                // A column whose desc flag is 1 gets DESC appended, so the CreatedOnUtc index on
                // the Log table reads "Log CreatedOnUtc DESC".
                parts.Add(reader.GetString(1) + (reader.GetInt32(2) == 1 ? " DESC" : string.Empty));
            }

            // An index with no key rows would map to an empty string.
            result[name] = string.Join(' ', parts);
        }

        return result;
    }
}
