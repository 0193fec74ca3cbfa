// Stands in for the ManoMano marketplace API (a server that can't be had here): the in-memory state and the seed loader.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ManoManoApi;

public class StubSeller
{
    public long SellerContractId { get; set; }
    public string ApiKey { get; set; }
}

public class PlatformProduct
{
    public string Ean { get; set; }
    public string Title { get; set; }
    public string Locale { get; set; }
    public long Mmid { get; set; }
    public bool IsPublishable { get; set; }
    public string PublishableErrorMessage { get; set; }
}

/// <summary>An order: the JSON object the client reads (status and status_updated_at inside it) plus the actions received.</summary>
public class StubOrder(JsonObject data)
{
    public JsonObject Data { get; } = data;
    public string Reference => (string)Data["order_reference"];
    public long SellerContractId => Data["seller_contract_id"]!.GetValue<long>();
    public string Status => (string)Data["status"];
    public DateTimeOffset StatusUpdatedAt => DateTimeOffset.Parse((string)Data["status_updated_at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    public List<JsonObject> Shippings { get; } = new(); // carrier, tracking_number, tracking_url, products
    public List<JsonObject> Refunds { get; } = new();   // products, refund_reason, refund_shipping_fees

    public void SetStatus(string status) =>
        (Data["status"], Data["status_updated_at"]) = (status, ManoManoApiState.FormatDate(DateTime.UtcNow));
}

/// <summary>An offer as last sent by PUT (and changed by PATCH), with what the platform derives from it.</summary>
public class StubOffer
{
    public long SellerContractId { get; set; }
    public string Sku { get; set; }
    public string Ean { get; set; }
    public int Stock { get; set; }
    public decimal Price { get; set; }
    public decimal? RetailPrice { get; set; }
    public JsonNode Shipping { get; set; }
    public JsonNode Packaging { get; set; }
    public bool IsOnline { get; set; }
    public string Status { get; set; } = "COMPLETED";
    public List<string> InactiveReasons { get; set; } = new();
    public long? IdMe { get; set; }
    public string IdMeLink { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public void Refresh()
    {
        InactiveReasons = new List<string> { Stock <= 0 ? "out_of_stock" : null, Price <= 0 ? "price_missing" : null }.OfType<string>().ToList();
        IsOnline = InactiveReasons.Count == 0;
        UpdatedAtUtc = DateTime.UtcNow;
    }
}

public class ManoManoApiState
{
    public object Sync { get; } = new();
    public List<StubSeller> Sellers { get; } = new();
    public List<StubOrder> Orders { get; } = new();
    public List<PlatformProduct> PlatformProducts { get; } = new();
    public List<StubOffer> Offers { get; } = new();

    public StubOrder FindOrder(long contract, string reference) =>
        Orders.FirstOrDefault(o => o.SellerContractId == contract && string.Equals(o.Reference, reference?.Trim(), StringComparison.OrdinalIgnoreCase));

    public StubOffer FindOffer(long contract, string sku) =>
        Offers.FirstOrDefault(o => o.SellerContractId == contract && o.Sku == sku?.Trim());

    public static string FormatDate(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Loads { "sellers", "platform_products", "orders", "offers" } (snake_case). Order dates written "now", "now-2h",
    /// "now-3d" or "now-30m" are resolved at load time, so the seed stays inside the plugin's import window.
    /// </summary>
    public static ManoManoApiState Load(string path)
    {
        var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        var root = JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!;
        var state = new ManoManoApiState();
        state.Sellers.AddRange(root["sellers"].Deserialize<List<StubSeller>>(json) ?? new());
        state.PlatformProducts.AddRange(root["platform_products"].Deserialize<List<PlatformProduct>>(json) ?? new());
        state.Offers.AddRange(root["offers"].Deserialize<List<StubOffer>>(json) ?? new());
        state.Offers.ForEach(offer => offer.Refresh());
        foreach (var order in root["orders"]?.AsArray().Select(o => o!.DeepClone().AsObject()) ?? Enumerable.Empty<JsonObject>())
        {
            foreach (var key in new[] { "created_at", "status_updated_at" })
                if (((string)order[key] ?? "now") is var value && value.StartsWith("now"))
                    order[key] = FormatDate(DateTime.UtcNow - (value.Length < 5 ? TimeSpan.Zero : TimeSpan.FromMinutes(
                        double.Parse(value[4..^1], CultureInfo.InvariantCulture) * value[^1] switch { 'd' => 1440, 'h' => 60, _ => 1 })));
            state.Orders.Add(new StubOrder(order));
        }
        return state;
    }
}
