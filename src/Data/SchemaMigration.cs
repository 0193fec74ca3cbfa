/*
 * Installs the plugin's five tables and their indexes through FluentMigrator, and removes the
 * tables on uninstall. Up creates each table only when its Id column is absent. It then adds
 * indexes through a helper that skips any index already present, so a run over a partly built
 * schema fills in only what is missing. Table and index names are shared constants, so the
 * existence checks always look up the same names that the create calls use. Down drops whichever
 * of the tables exist.
 */
using System.Linq;
using FluentMigrator;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.ManoMano.Data;

/// <summary>
/// Represents the plugin schema migration
/// </summary>
[NopMigration("2026/10/12 14:10:00:0000000", "MelveVo.ManoManoMarketplace base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// These names are what Up and Down pass to the existence checks; the tables themselves are
    /// created from their entity types.
    /// </summary>
    public const string AccountTableName = "ZENDATRA_ManoManoMarketplace_Account";
    public const string OfferTableName = "ZENDATRA_ManoManoMarketplace_Offer";
    public const string OrderTableName = "ZENDATRA_ManoManoMarketplace_Order";
    public const string OrderItemTableName = "ZENDATRA_ManoManoMarketplace_OrderItem";
    public const string LogTableName = "ZENDATRA_ManoManoMarketplace_Log";

    /// <summary>
    /// Index names are fixed so the helper can look each one up before trying to create it again.
    /// </summary>
    private const string IX_Offer_AccountId_Ean = "IX_ZENDATRA_ManoManoMarketplace_Offer_AccountId_Ean";
    private const string IX_Offer_AccountId_Reference = "IX_ZENDATRA_ManoManoMarketplace_Offer_AccountId_Reference";
    private const string IX_Offer_AccountId_StatusId = "IX_ZENDATRA_ManoManoMarketplace_Offer_AccountId_StatusId";
    private const string IX_Offer_ProductId = "IX_ZENDATRA_ManoManoMarketplace_Offer_ProductId";
    private const string IX_Order_OrderReference = "IX_ZENDATRA_ManoManoMarketplace_Order_OrderReference";
    private const string IX_Order_OrderId = "IX_ZENDATRA_ManoManoMarketplace_Order_OrderId";
    private const string IX_Order_AccountId_ShipmentStatusId = "IX_ZENDATRA_ManoManoMarketplace_Order_AccountId_ShipmentStatusId";
    private const string IX_OrderItem_ManoManoOrderId = "IX_ZENDATRA_ManoManoMarketplace_OrderItem_ManoManoOrderId";
    private const string IX_OrderItem_OrderItemId = "IX_ZENDATRA_ManoManoMarketplace_OrderItem_OrderItemId";
    private const string IX_Log_CreatedOnUtc = "IX_ZENDATRA_ManoManoMarketplace_Log_CreatedOnUtc";
    private const string IX_Log_OrderId = "IX_ZENDATRA_ManoManoMarketplace_Log_OrderId";
    private const string IX_Log_ProductId = "IX_ZENDATRA_ManoManoMarketplace_Log_ProductId";

    /// <summary>
    /// Builds one index over the given columns, keeping the order they are passed in, with every
    /// key ascending and the index always non-clustered. Setting unique also enforces uniqueness
    /// over the combined columns.
    /// </summary>
    private void CreateManualIndexIfNotExists(string tableName, string indexName, bool unique, params string[] columns)
    {
        // Returning early turns a repeated run into a no-op for this index instead of a
        // duplicate-name failure.
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;

        var create = Create.Index(indexName).OnTable(tableName);
        // Each OnColumn call adds a key to the same index expression, so ("AccountId", "Ean")
        // yields a two-column key with AccountId first.
        foreach (var column in columns)
            create.OnColumn(column).Ascending();

        if (unique)
            create.WithOptions().Unique().WithOptions().NonClustered();
        else
            create.WithOptions().NonClustered();
    }

    public override void Up()
    {
        // A table counts as present when its Id column exists, and an existing table is kept as it
        // is, whatever its other columns.
        if (!Schema.Table(AccountTableName).Column("Id").Exists())
            Create.TableFor<ManoManoAccount>();

        if (!Schema.Table(OfferTableName).Column("Id").Exists())
            Create.TableFor<ManoManoOffer>();

        if (!Schema.Table(OrderTableName).Column("Id").Exists())
            Create.TableFor<ManoManoOrder>();

        if (!Schema.Table(OrderItemTableName).Column("Id").Exists())
            Create.TableFor<ManoManoOrderItem>();

        if (!Schema.Table(LogTableName).Column("Id").Exists())
            Create.TableFor<ManoManoLog>();

        // Offer indexes
        CreateManualIndexIfNotExists(OfferTableName, IX_Offer_AccountId_Ean, true, "AccountId", "Ean");
        // Like the EAN index above, uniqueness is scoped per account. Two offers of one account
        // cannot share a Reference, but offers of different accounts may.
        CreateManualIndexIfNotExists(OfferTableName, IX_Offer_AccountId_Reference, true, "AccountId", "Reference");
        CreateManualIndexIfNotExists(OfferTableName, IX_Offer_AccountId_StatusId, false, "AccountId", "StatusId");
        CreateManualIndexIfNotExists(OfferTableName, IX_Offer_ProductId, false, "ProductId");

        // Order indexes
        CreateManualIndexIfNotExists(OrderTableName, IX_Order_OrderReference, true, "OrderReference");
        // Unlike OrderReference, OrderId is not unique here, so several rows may carry the same
        // OrderId.
        CreateManualIndexIfNotExists(OrderTableName, IX_Order_OrderId, false, "OrderId");
        CreateManualIndexIfNotExists(OrderTableName, IX_Order_AccountId_ShipmentStatusId, false, "AccountId", "ShipmentStatusId");

        // OrderItem indexes
        CreateManualIndexIfNotExists(OrderItemTableName, IX_OrderItem_ManoManoOrderId, false, "ManoManoOrderId");
        CreateManualIndexIfNotExists(OrderItemTableName, IX_OrderItem_OrderItemId, false, "OrderItemId");

        // Log indexes
        if (!Schema.Table(LogTableName).Index(IX_Log_CreatedOnUtc).Exists())
            Create.Index(IX_Log_CreatedOnUtc).OnTable(LogTableName)
                .OnColumn("CreatedOnUtc").Descending()
                .WithOptions().NonClustered();
        // The CreatedOnUtc index above is written out by hand because the helper only builds
        // ascending keys, and that index sorts descending.
        CreateManualIndexIfNotExists(LogTableName, IX_Log_OrderId, false, "OrderId");
        CreateManualIndexIfNotExists(LogTableName, IX_Log_ProductId, false, "ProductId");
    }

    public override void Down()
    {
        // A table is dropped only if its Id column exists, so Down also completes after a partial
        // install. Drops run in the order Account, Offer, Order, OrderItem, Log.
        foreach (var tableName in new[] { AccountTableName, OfferTableName, OrderTableName, OrderItemTableName, LogTableName })
        {
            if (Schema.Table(tableName).Column("Id").Exists())
                Delete.Table(tableName);
        }
    }
}
