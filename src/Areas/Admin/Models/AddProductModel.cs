using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Represents a product model for the add product list
/// </summary>
public record AddProductModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the product name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the product SKU
    /// </summary>
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the product GTIN (GlobalTradeItemNumber)
    /// </summary>
    public string Gtin { get; set; }

    /// <summary>
    /// Gets or sets whether the product is published
    /// </summary>
    public bool Published { get; set; }

    /// <summary>
    /// Gets or sets whether the product is already offered on MANO MANO
    /// </summary>
    public bool IsOffered { get; set; }

    #endregion
}
