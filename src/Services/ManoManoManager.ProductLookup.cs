/*
 * Resolves a marketplace key to a catalog product and, when the key matches an attribute
 * combination instead of the product itself, that combination too. The key kind picks the search:
 * SKU and Id go through the catalog services, while GTIN and manufacturer part number query the
 * product and combination repositories directly. Products are always tried before combinations,
 * deleted products are never returned, and a miss or a blank key gives (null, null).
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    public async Task<(Product product, ProductAttributeCombination combination)> GetProductAndCombinationByKeyAsync(string key, ProductKey productKey)
    {
        if (string.IsNullOrWhiteSpace(key))
            return (null, null);

        // Trimming lets a padded key such as " AB12 " match the stored "AB12".
        key = key.Trim();

        if (productKey == ProductKey.Sku)
        {
            var productBySku = await _productService.GetProductBySkuAsync(key);
            if (productBySku != null && !productBySku.Deleted)
                return (productBySku, null);

            var combo = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
            if (combo != null)
            {
                var byCombination = await _productService.GetProductByIdAsync(combo.ProductId);
                if (byCombination != null && !byCombination.Deleted)
                    return (byCombination, combo);
            }

            return (null, null);
        }

        if (productKey == ProductKey.Id)
        {
            // NumberStyles.None accepts digits only, so "-5", "+5" or a value past int.MaxValue
            // fails to parse and yields (null, null).
            if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var productId))
            {
                var productById = await _productService.GetProductByIdAsync(productId);
                if (productById != null && !productById.Deleted)
                    return (productById, null);
            }
            return (null, null);
        }

        // Every key kind other than Sku and Id lands here, and anything that is not Gtin is
        // matched against the manufacturer part number.
        var query = _productRepository.Table.Where(p => !p.Deleted);

        query = productKey == ProductKey.Gtin
            ? query.Where(p => p.Gtin == key)
            : query.Where(p => p.ManufacturerPartNumber == key);

        // Ordering by Id makes the lowest-id product win when several share the same GTIN or part
        // number.
        var product = await query.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (product != null)
            return (product, null);

        // Combinations are not filtered for deletion here; the owning product's Deleted flag is
        // checked after the match instead.
        var comboQuery = _productAttributeCombinationRepository.Table;
        comboQuery = productKey == ProductKey.Gtin
            ? comboQuery.Where(c => c.Gtin == key)
            : comboQuery.Where(c => c.ManufacturerPartNumber == key);

        var foundCombo = await comboQuery.OrderBy(c => c.Id).FirstOrDefaultAsync();
        if (foundCombo != null)
        {
            var byFoundCombination = await _productService.GetProductByIdAsync(foundCombo.ProductId);
            if (byFoundCombination != null && !byFoundCombination.Deleted)
                return (byFoundCombination, foundCombo);
        }

        return (null, null);
    }
}
