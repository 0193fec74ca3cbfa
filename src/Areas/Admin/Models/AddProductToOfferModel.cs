using Nop.Web.Framework.Models;
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Represents the model for adding selected products to MANO MANO
/// </summary>
public record AddProductToOfferModel : BaseNopModel
{
    #region Ctor

    public AddProductToOfferModel()
    {
        SelectedProductIds = new List<int>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the account ID
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the selected product IDs to add
    /// </summary>
    public IList<int> SelectedProductIds { get; set; }

    #endregion
}
