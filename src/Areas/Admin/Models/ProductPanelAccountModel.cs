using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.ManoMano.Areas.Admin.Models;

/// <summary>
/// Reprezentuje model konta produktu w serwisie ManoMano.
/// </summary>
public record ProductPanelAccountModel : BaseNopModel
{
    /// <summary>
    /// Inicjalizuje instancję modelu konta produktu.
    /// </summary>
    public ProductPanelAccountModel()
    {
        Offers = [];
    }

    /// <summary>
    /// Pobiera lub ustawia identyfikator konta w serwisie ManoMano.
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Pobiera lub ustawia nazwę konta w serwisie ManoMano.
    /// </summary>
    public string AccountName { get; set; }

    /// <summary>
    /// Pobiera lub ustawia platformę sklepu, na którym sprzedawany jest produkt w serwisie ManoMano.
    /// </summary>
    public string Platform { get; set; }

    /// <summary>
    /// Pobiera lub ustawia wartość informującą, czy używany jest wirtualny tryb handlowy.
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Pobiera lub ustawia powód, dla którego produkt nie oferuje się w serwisie ManoMano.
    /// </summary>
    public string IneligibilityReason { get; set; }

    /// <summary>
    /// Pobiera lub ustawia oferty produktu w serwisie ManoMano.
    /// </summary>
    public IList<OfferModel> Offers { get; set; }
}
