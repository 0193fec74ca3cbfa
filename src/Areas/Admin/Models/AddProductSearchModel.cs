using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Represents the search model for products to add to offers
/// </summary>
public record AddProductSearchModel : BaseSearchModel
{
    #region Ctor

    public AddProductSearchModel()
    {
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the account ID
    /// </summary>
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
    public string SearchProductName { get; set; }

    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
    public int SearchCategoryId { get; set; }

    /// <summary>
    /// Gets or sets the available categories
    /// </summary>
    public IList<SelectListItem> AvailableCategories { get; set; }

    #endregion
}
