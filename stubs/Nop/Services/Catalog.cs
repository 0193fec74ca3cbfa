// Stand-in for nopCommerce (the host): catalog services (products, stock, attributes, combinations,
// attribute XML parsing and formatting), over the in-memory repositories.
using System.Net;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<Product> GetProductBySkuAsync(string sku);
        Task InsertProductAsync(Product product);
        Task UpdateProductAsync(Product product);
        Task<int> GetTotalStockQuantityAsync(Product product);
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IProductAttributeService _productAttributeService;

        public ProductService(IRepository<Product> productRepository, IProductAttributeService productAttributeService)
        {
            _productRepository = productRepository;
            _productAttributeService = productAttributeService;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);
        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => _productRepository.GetByIdsAsync(productIds ?? []);
        public async Task<Product> GetProductBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            sku = sku.Trim();
            return await _productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
        }

        public Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);
        public Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);
        /// <summary>
        /// Only the product's own StockQuantity counts in this stub; nopCommerce, for a product
        /// that uses multiple warehouses, sums its warehouse inventories instead.
        /// </summary>
        public Task<int> GetTotalStockQuantityAsync(Product product)
        {
            ArgumentNullException.ThrowIfNull(product);
            return Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
        }

        /// <summary>
        /// Only the stock number changes here: the message argument is ignored, no stock-quantity
        /// history entry is written, and none of nopCommerce's low-stock actions (such as
        /// unpublishing or disabling the buy button) or warehouse reservations take place.
        /// </summary>
        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            ArgumentNullException.ThrowIfNull(product);
            if (quantityToChange == 0)
                return;

            switch (product.ManageInventoryMethod)
            {
                case ManageInventoryMethod.ManageStock:
                    product.StockQuantity += quantityToChange;
                    await UpdateProductAsync(product);
                    break;
                case ManageInventoryMethod.ManageStockByAttributes:
                    var wanted = ProductAttributeParser.ParseAttributeIds(attributesXml);
                    var combination = (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
                        .FirstOrDefault(c => ProductAttributeParser.ParseAttributeIds(c.AttributesXml).SetEquals(wanted));
                    if (combination == null)
                        return;

                    combination.StockQuantity += quantityToChange;
                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                    break;
            }
        }
    }

    public interface IProductAttributeService
    {
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
        Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeService(IRepository<Product> productRepository, IRepository<ProductAttributeCombination> combinationRepository)
        {
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
        }

        public Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            _combinationRepository.GetAllAsync(q => q.Where(c => c.ProductId == productId).OrderBy(c => c.Id));
        public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
            _combinationRepository.GetByIdAsync(productAttributeCombinationId);
        public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            sku = sku.Trim();
            var liveProducts = _productRepository.Table.Where(p => !p.Deleted).Select(p => p.Id).ToHashSet();
            return await _combinationRepository.Table.Where(c => c.Sku == sku && liveProducts.Contains(c.ProductId)).OrderBy(c => c.Id).FirstOrDefaultAsync();
        }

        public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.UpdateAsync(combination);
    }

    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
    }

    /// <summary>Parses &lt;Attributes&gt;&lt;ProductAttribute ID="m"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;v&lt;/Value&gt;...</summary>
    public class ProductAttributeParser : IProductAttributeParser
    {
        private readonly IRepository<ProductAttributeValue> _valueRepository;

        public ProductAttributeParser(IRepository<ProductAttributeValue> valueRepository)
        {
            _valueRepository = valueRepository;
        }

        /// <summary>Gets the (mapping id, value) pairs of an attributes XML</summary>
        public static IList<(int MappingId, string Value)> ParseAttributes(string attributesXml)
        {
            var result = new List<(int, string)>();
            if (string.IsNullOrWhiteSpace(attributesXml))
                return result;

            // XDocument.Parse throws on malformed XML, so a bad attributes string fails the call
            // here, whereas nopCommerce's parser catches the error instead of throwing.
            var root = XDocument.Parse(attributesXml).Root;
            foreach (var attribute in root?.Elements("ProductAttribute") ?? [])
            {
                if (!int.TryParse((string)attribute.Attribute("ID"), out var mappingId))
                    continue;

                foreach (var value in attribute.Elements("ProductAttributeValue").Elements("Value"))
                    result.Add((mappingId, value.Value.Trim()));
            }

            return result;
        }

        /// <summary>Gets the "mappingId:value" set of an attributes XML (to compare two of them)</summary>
        public static HashSet<string> ParseAttributeIds(string attributesXml) =>
            ParseAttributes(attributesXml).Select(a => $"{a.MappingId}:{a.Value}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
        {
            var result = new List<ProductAttributeValue>();
            foreach (var (mappingId, value) in ParseAttributes(attributesXml))
            {
                if (productAttributeMappingId > 0 && mappingId != productAttributeMappingId || !int.TryParse(value, out var valueId))
                    continue;

                var entity = await _valueRepository.GetByIdAsync(valueId);
                if (entity != null && entity.ProductAttributeMappingId == mappingId)
                    result.Add(entity);
            }

            return result;
        }
    }

    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
            bool allowHyperlinks = true);
    }

    /// <summary>Formats the attributes as "Name: Value" pairs (prices and gift cards are not rendered)</summary>
    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IRepository<ProductAttribute> _attributeRepository;
        private readonly IRepository<ProductAttributeMapping> _mappingRepository;
        private readonly IRepository<ProductAttributeValue> _valueRepository;

        public ProductAttributeFormatter(IRepository<ProductAttribute> attributeRepository, IRepository<ProductAttributeMapping> mappingRepository,
            IRepository<ProductAttributeValue> valueRepository)
        {
            _attributeRepository = attributeRepository;
            _mappingRepository = mappingRepository;
            _valueRepository = valueRepository;
        }

        public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
            bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true,
            bool allowHyperlinks = true)
        {
            // Customer, store, renderPrices, renderGiftCardAttributes and allowHyperlinks play no
            // part here; nopCommerce renders file-upload values as download links when
            // allowHyperlinks is set.
            if (!renderProductAttributes)
                return string.Empty;

            var parts = new List<string>();
            foreach (var (mappingId, rawValue) in ProductAttributeParser.ParseAttributes(attributesXml))
            {
                var mapping = await _mappingRepository.GetByIdAsync(mappingId);
                if (mapping == null || product != null && mapping.ProductId != product.Id)
                    continue;

                var attribute = await _attributeRepository.GetByIdAsync(mapping.ProductAttributeId);
                var name = string.IsNullOrEmpty(mapping.TextPrompt) ? attribute?.Name : mapping.TextPrompt;
                var value = int.TryParse(rawValue, out var valueId) && await _valueRepository.GetByIdAsync(valueId) is { } attributeValue
                    && attributeValue.ProductAttributeMappingId == mappingId ? attributeValue.Name : rawValue;

                var text = $"{name}: {value}";
                parts.Add(htmlEncode ? WebUtility.HtmlEncode(text) : text);
            }

            return string.Join(separator, parts);
        }
    }
}
