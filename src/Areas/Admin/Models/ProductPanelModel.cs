using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Reprezentuje model panelu produktu w serwisie ManoMano.
/// </summary>
public record ProductPanelModel : BaseNopModel
{
    /// <summary>
    /// Inicjalizuje instancję modelu panelu produktu.
    /// </summary>
    public ProductPanelModel()
    {
        Accounts = [];
    }

    /// <summary>
    /// Pobiera lub ustawia identyfikator produktu w systemie.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia nazwę produktu w systemie.
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// Pobiera lub ustawia liczbę logów w systemie.
    /// </summary>
    public int LogCount { get; set; }

    /// <summary>
    /// Pobiera lub ustawia konta produktu w serwisie ManoMano.
    /// </summary>
    public IList<ProductPanelAccountModel> Accounts { get; set; }
}
