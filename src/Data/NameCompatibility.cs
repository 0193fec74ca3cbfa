using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.ManoMano.Data;

/// <summary>
/// Represents the table names of the plugin entities
/// </summary>
public class NameCompatibility : INameCompatibility
{
    /// <summary>
    /// Gets table name for mapping with the type
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        [typeof(ManoManoAccount)] = SchemaMigration.AccountTableName,
        [typeof(ManoManoOffer)] = SchemaMigration.OfferTableName,
        [typeof(ManoManoOrder)] = SchemaMigration.OrderTableName,
        [typeof(ManoManoOrderItem)] = SchemaMigration.OrderItemTableName,
        [typeof(ManoManoLog)] = SchemaMigration.LogTableName
    };

    /// <summary>
    /// Gets column name for mapping with the entity's property and type
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
