/*
 * Turns one ManoMano order payload into a nopCommerce order with items, addresses, notes and a
 * linked ManoMano order record. ImportOrderAsync first maps each positive-quantity line to a
 * product, returning a Skipped record without creating anything if a line is unmatched or none
 * remain. Amounts are worked out in the marketplace currency, preferring values sent by ManoMano
 * and deriving missing ones from VAT rates, then converted to the primary currency when written.
 * After inserting the order it saves the record, adds notes, inserts items, adjusts stock for
 * non-MMF orders and publishes order events.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    private async Task<ManoManoOrder> ImportOrderAsync(ManoManoAccount account, OrderDto data, ManoManoOrder record)
    {
        // The trimmed reference is used only in notes, logs and the stock adjustment message; the
        // record itself is saved from data.
        var orderReference = data.OrderReference.Trim();
        var platform = GetPlatform(account);
        // Normalizing the status lets it be compared with the ManoManoDefaults status constants
        // below.
        var status = NormalizeStatus(data.Status);
        var isMmf = data.IsMmf;
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The primary rate is the divisor at the currency-rate step, so a missing currency or a
        // zero rate stops the import before anything is written.
        if (primaryCurrency == null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("The primary store currency could not be loaded or has a zero exchange rate.");

        // The order currency comes from TotalPrice, upper-cased, and falls back to the platform
        // currency when blank.
        var orderCurrencyCode = string.IsNullOrWhiteSpace(data.TotalPrice?.Currency) ? platform.CurrencyCode : data.TotalPrice!.Currency!.Trim().ToUpperInvariant();
        var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(orderCurrencyCode);
        // The rate is relative to the primary currency: an order rate of 1.10 over a primary rate
        // of 1.00 gives 1.10. An unknown currency or a non-positive rate gives 1.
        var currencyRate = orderCurrency != null && orderCurrency.Rate > decimal.Zero ? orderCurrency.Rate / primaryCurrency.Rate : decimal.One;

        // Converts only when the order currency is usable; otherwise amounts are kept as they are.
        // This matches the fallback rate of 1 and the note added when the currency is missing.
        async Task<decimal> ConvertToPrimaryCurrencyAsync(decimal amount) =>
            orderCurrency != null && orderCurrency.Rate > decimal.Zero
                ? await _currencyService.ConvertToPrimaryStoreCurrencyAsync(amount, orderCurrency)
                : amount;

        // Amounts here stay in the order currency. They are converted when order items are
        // written, while the ManoMano item rows keep them unconverted.
        var lines = new List<(OrderProductDto Source, Product Product, ProductAttributeCombination Combination, decimal VatRate, decimal UnitInclTax, decimal UnitExclTax, decimal LineInclTax, decimal LineExclTax)>();
        // Lines with zero or negative quantity are ignored, and a null product list behaves like
        // an empty one.
        foreach (var line in data.Products?.Where(line => line.Quantity > 0) ?? [])
        {
            var vatRate = ParseRate(line.VatRate);
            var unitInclTax = line.Price?.Amount ?? 0M;
            // Missing prices are derived: the line total defaults to unit × quantity (12.00 × 3 =
            // 36.00), and excl-tax values come from GetAmountExclTax with the line VAT rate.
            var unitExclTax = line.PriceExcludingVat?.Amount ?? GetAmountExclTax(unitInclTax, vatRate);
            var lineInclTax = line.TotalPrice?.Amount ?? unitInclTax * line.Quantity;
            var lineExclTax = line.TotalPriceExcludingVat?.Amount ?? GetAmountExclTax(lineInclTax, vatRate);
            // Product lookup receives the line and its incl-tax unit price converted to the
            // primary currency.
            var (mapped, combination) = await FindOrderItemProductAsync(account, line, await ConvertToPrimaryCurrencyAsync(unitInclTax));
            // A single unmatched line aborts the whole import. The record is saved as Skipped,
            // still waiting for shipment, with a message naming the SKU and the title.
            if (mapped is null)
            {
                return await SaveOrderRecordAsync(account, record, data, ManoManoOrderImportStatus.Skipped, 0, ManoManoShipmentStatus.WaitingForShipment,
                    $"Product SKU '{line.SellerSku}', MPN '{line.Title ?? line.ProductTitle}' was not found.");
            }

            lines.Add((line, mapped, combination!, vatRate, unitInclTax, unitExclTax, lineInclTax, lineExclTax));
        }

        if (!lines.Any())
        {
            // No usable line means nothing to ship, so the skipped record is marked NotRequired.
            return await SaveOrderRecordAsync(account, record, data, ManoManoOrderImportStatus.Skipped, 0, ManoManoShipmentStatus.NotRequired, "The order did not contain a positive quantity line.");
        }

        var addresses = data.Addresses ?? new OrderAddresses();
        var orderCustomerEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail) ? ManoManoDefaults.DefaultVirtualCustomerEmail : account.VirtualCustomerEmail.Trim();
        var buyerEmail = addresses.Shipping?.Email?.Trim();
        // The shared customer is used when the account asks for one customer for all orders, or
        // when the buyer has no shipping email.
        var useSharedCustomer = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(buyerEmail);
        // No lookup is made when the buyer email equals the shared customer email
        // (case-insensitive).
        var existingCustomer = !useSharedCustomer && !string.Equals(buyerEmail, orderCustomerEmail, StringComparison.InvariantCultureIgnoreCase)
            ? await _customerService.GetCustomerByEmailAsync(buyerEmail)
            : null;
        // A store customer found by email who is not a ManoMano customer is not reused; the order
        // falls back to the shared customer.
        if (existingCustomer != null && !await IsManoManoCustomerAsync(existingCustomer))
            useSharedCustomer = true;

        // First and last names are passed only when the customer is per-buyer.
        var customer = await GetOrCreateCustomerAsync(useSharedCustomer ? orderCustomerEmail : buyerEmail!, account.StoreId,
            useSharedCustomer ? null : data.Customer?.FirstName,
            useSharedCustomer ? null : data.Customer?.LastName);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // Product totals prefer the payload values and fall back to the sums over the imported
        // lines.
        var productsInclTax = data.ProductsPrice?.Amount ?? lines.Sum(line => line.LineInclTax);
        var productsExclTax = data.ProductsPriceExcludingVat?.Amount ?? lines.Sum(line => line.LineExclTax);
        var shippingVatRate = ParseRate(data.ShippingPriceVatRate);
        var shippingInclTax = data.ShippingPrice?.Amount ?? 0M;
        var shippingExclTax = data.ShippingPriceExcludingVat?.Amount ?? GetAmountExclTax(shippingInclTax, shippingVatRate);
        var totalInclTax = data.TotalPrice?.Amount ?? productsInclTax + shippingInclTax;
        // Without TotalPriceVat, VAT is total minus excl-tax total: 120.00 − 100.00 = 20.00.
        var totalVat = data.TotalPriceVat?.Amount ?? totalInclTax - (data.TotalPriceExcludingVat?.Amount ?? productsExclTax + shippingExclTax);
        // The discount is the gap between listed and charged amounts: 100 + 10 − 105 = 5. It is
        // clamped at zero when the total exceeds the sum.
        var orderDiscount = Math.Max(decimal.Zero, productsInclTax + shippingInclTax - totalInclTax);
        // VAT amounts are grouped by rate in ascending order and summed in the primary currency.
        // Zero rates are omitted, and shipping adds to its rate only when incl-tax exceeds
        // excl-tax.
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var line in lines.Where(line => line.VatRate > decimal.Zero))
            taxRates[line.VatRate] = taxRates.GetValueOrDefault(line.VatRate) + await ConvertToPrimaryCurrencyAsync(line.LineInclTax - line.LineExclTax);

        if (shippingVatRate > decimal.Zero && shippingInclTax > shippingExclTax)
            taxRates[shippingVatRate] = taxRates.GetValueOrDefault(shippingVatRate) + await ConvertToPrimaryCurrencyAsync(shippingInclTax - shippingExclTax);

        // The platform country is passed to address preparation, which also reports whether it
        // normalized the postal code.
        var orderCountry = await _countryService.GetCountryByTwoLetterIsoCodeAsync(platform.CountryCode);
        var (shippingAddress, shippingAddressNormalized) = await PrepareAddressAsync(addresses.Shipping, customer.Email!, addresses.Relay, orderCountry);
        await _addressService.InsertAddressAsync(shippingAddress);
        // Without billing data, a second address is built from the shipping data, so billing and
        // shipping are always separate inserted rows.
        var (billingAddress, billingAddressNormalized) = addresses.Billing != null
            ? await PrepareAddressAsync(addresses.Billing, customer.Email!, null, orderCountry)
            : await PrepareAddressAsync(addresses.Shipping, customer.Email!, addresses.Relay, orderCountry);
        await _addressService.InsertAddressAsync(billingAddress);

        var language = await GetOrderLanguageAsync(account.StoreId, platform.Culture);
        // The ManoMano creation date, or now if it cannot be parsed, becomes both CreatedOnUtc and
        // PaidDateUtc.
        var createdAt = ParseDate(data.CreatedAt) ?? DateTime.UtcNow;
        // MMF or shipped orders are imported as Complete and Shipped with no shipment expected
        // from the seller; others are Processing and wait for shipment.
        var paid = isMmf || status == ManoManoDefaults.OrderStatusShipped;
        var (orderStatus, shippingStatus, shipmentMode) = paid
            ? (OrderStatus.Complete, ShippingStatus.Shipped, ManoManoShipmentStatus.NotRequired)
            : (OrderStatus.Processing, ShippingStatus.NotYetShipped, ManoManoShipmentStatus.WaitingForShipment);
        var shippingMethod = isMmf
            ? ManoManoDefaults.MmfShippingMethod
            : string.Concat(ManoManoDefaults.ShippingMethodPrefix, " ", platform.Code, addresses.Relay != null ? ManoManoDefaults.RelayPointSuffix : string.Empty);
        // The first non-blank of the four tax numbers is used, trimmed, and later cut to 400
        // characters.
        var taxNumber = new[] { data.Vat?.InvoiceFiscalNumber, data.Vat?.IntracoVatNumber, data.Vat?.LocalVatNumber, data.BillingFiscalNumber }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        // TaxRates is serialised in invariant culture as rate:amount pairs in ascending rate
        // order, e.g. "5.5:1.04;20:16.67;". CustomerCurrencyCode keeps the marketplace code.
        var orderEntity = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = await ConvertToPrimaryCurrencyAsync(productsInclTax),
            OrderSubtotalExclTax = await ConvertToPrimaryCurrencyAsync(productsExclTax),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = await ConvertToPrimaryCurrencyAsync(shippingInclTax),
            OrderShippingExclTax = await ConvertToPrimaryCurrencyAsync(shippingExclTax),
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = taxRates.Aggregate(string.Empty, (current, next) => $"{current}{next.Key.ToString(CultureInfo.InvariantCulture)}:{next.Value.ToString(CultureInfo.InvariantCulture)};"),
            OrderTax = await ConvertToPrimaryCurrencyAsync(totalVat),
            OrderTotal = await ConvertToPrimaryCurrencyAsync(totalInclTax),
            RefundedAmount = decimal.Zero,
            OrderDiscount = await ConvertToPrimaryCurrencyAsync(orderDiscount),
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = orderCurrencyCode,
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = ManoManoDefaults.PaymentMethodSystemName,
            PaymentStatus = PaymentStatus.Paid,
            PaidDateUtc = createdAt,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = shippingMethod,
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = ManoManoDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = CommonHelper.EnsureMaximumLength(taxNumber, 400),
            CreatedOnUtc = createdAt,
            CustomOrderNumber = string.Empty
        };
        // The order is inserted first so its Id exists for the record, the notes and the items.
        await _orderService.InsertOrderAsync(orderEntity);
        record = await SaveOrderRecordAsync(account, record, data, ManoManoOrderImportStatus.Imported, orderEntity.Id, shipmentMode);
        // Setting AcceptedOnUtc here makes a later cancellation of these orders request a refund
        // rather than a refusal.
        if (status == ManoManoDefaults.OrderStatusPreparation || paid)
        {
            record.AcceptedOnUtc = DateTime.UtcNow;
            await _manoManoOrderService.UpdateAsync(record);
        }
        // The custom number is generated only after insertion and saved with a second update.
        orderEntity.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(orderEntity);
        await _orderService.UpdateOrderAsync(orderEntity);

        // The carrier shown in the note is the first non-blank carrier found across all lines.
        var carrierName = data.Products?.Select(line => line.Carrier).FirstOrDefault(carrier => !string.IsNullOrWhiteSpace(carrier))?.Trim();
        var manoManoDiscount = data.ManoManoDiscount?.Amount ?? 0M;
        await AddOrderNoteAsync(orderEntity.Id, string.Concat(
            $"ManoMano order {orderReference}; platform={platform.Code}; seller contract={data.SellerContractId ?? account.SellerContractId}",
            isMmf ? "; fulfilled by ManoMano, delivery originates from the ManoMano warehouse" : string.Empty,
            record.IsB2b ? "; B2B order" : string.Empty,
            string.IsNullOrEmpty(carrierName) ? string.Empty : "; carrier: " + carrierName,
            manoManoDiscount > decimal.Zero ? string.Format(CultureInfo.InvariantCulture, "; ManoMano discount: {0:0.00} {1}", manoManoDiscount, data.ManoManoDiscount?.Currency ?? orderCurrencyCode) : string.Empty,
            "."));
        // This matches the fallback that kept amounts unconverted with rate 1.
        if (orderCurrency == null)
            await AddOrderNoteAsync(orderEntity.Id, $"The order currency {orderCurrencyCode} is missing in nopCommerce. Exchange rate 1.0 was applied.");

        if (billingAddressNormalized || shippingAddressNormalized)
            await AddOrderNoteAsync(orderEntity.Id, $"The postal code was normalized as the ManoMano platform is configured for {platform.CountryName}.");

        if (record.IsB2b)
        {
            // The fiscal number falls back to BillingFiscalNumber. Each identifier is listed only
            // when non-blank, and the note omits the list when all are blank.
            var taxIdentification = data.Vat ?? new VatDto();
            var taxIdentificationText = string.Join("; ", new[]
            {
                string.IsNullOrWhiteSpace(taxIdentification.InvoiceFiscalNumber ?? data.BillingFiscalNumber) ? null : "SIRET/SIREN/VAT: " + (taxIdentification.InvoiceFiscalNumber ?? data.BillingFiscalNumber)!.Trim(),
                string.IsNullOrWhiteSpace(taxIdentification.IntracoVatNumber) ? null : "EU VAT: " + taxIdentification.IntracoVatNumber.Trim(),
                string.IsNullOrWhiteSpace(taxIdentification.LocalVatNumber) ? null : "Local VAT: " + taxIdentification.LocalVatNumber.Trim(),
                string.IsNullOrWhiteSpace(taxIdentification.RecipientCode) ? null : "Recipient code: " + taxIdentification.RecipientCode.Trim(),
                string.IsNullOrWhiteSpace(taxIdentification.EoriNumber) ? null : "EORI: " + taxIdentification.EoriNumber.Trim()
            }.Where(part => part != null));
            await AddOrderNoteAsync(orderEntity.Id, string.Concat("ManoMano B2B order", string.IsNullOrEmpty(taxIdentificationText) ? string.Empty : ". Tax identification: " + taxIdentificationText, "."));
        }

        foreach (var (line, product, combination, vatRate, unitInclTax, unitExclTax, lineInclTax, lineExclTax) in lines)
        {
            // A line may have no combination; attributes are formatted only when attribute XML
            // exists.
            var attributesXml = combination?.AttributesXml;
            var attributes = string.IsNullOrEmpty(attributesXml)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store, ", ", true, true, true, true, true);
            // Prices are converted to the primary currency, while cost and weight are copied from
            // the product.
            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = orderEntity.Id,
                ProductId = product.Id,
                UnitPriceInclTax = await ConvertToPrimaryCurrencyAsync(unitInclTax),
                UnitPriceExclTax = await ConvertToPrimaryCurrencyAsync(unitExclTax),
                PriceInclTax = await ConvertToPrimaryCurrencyAsync(lineInclTax),
                PriceExclTax = await ConvertToPrimaryCurrencyAsync(lineExclTax),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributes,
                AttributesXml = attributesXml,
                Quantity = line.Quantity,
                DiscountAmountInclTax = decimal.Zero,
                DiscountAmountExclTax = decimal.Zero,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            };
            await _orderService.InsertOrderItemAsync(orderItem);
            // The ManoMano item keeps SKU, title and carrier cut to 100/400/100 characters, and
            // unconverted prices. QuantitySent starts at 0 and is what cancellation checks to
            // detect shipped orders.
            await _manoManoOrderService.InsertItemAsync(new ManoManoOrderItem
            {
                ManoManoOrderId = record.Id,
                OrderItemId = orderItem.Id,
                SellerSku = CommonHelper.EnsureMaximumLength(line.SellerSku?.Trim(), 100),
                Title = CommonHelper.EnsureMaximumLength((line.Title ?? line.ProductTitle)?.Trim(), 400),
                Quantity = line.Quantity,
                QuantitySent = 0,
                Carrier = CommonHelper.EnsureMaximumLength(line.Carrier?.Trim(), 100),
                UnitPriceInclTax = unitInclTax,
                UnitPriceExclTax = unitExclTax,
                VatRate = vatRate
            });
            // Stock is decremented only for orders the seller ships; MMF orders leave inventory
            // unchanged.
            if (!isMmf)
                await _productService.AdjustInventoryAsync(product, -line.Quantity, attributesXml ?? string.Empty, "ManoMano order " + orderReference);
        }

        // Event failures are logged and swallowed because the order and its items are already
        // stored.
        try
        {
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(orderEntity));
            if (orderEntity.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(orderEntity));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{ManoManoDefaults.SystemName}: The notifications of the imported order {orderEntity.Id} could not be published: {exception.Message}", exception);
        }

        await _logService.LogAsync(account, ManoManoLogType.Orders, ManoManoLogLevel.Information,
            $"ManoMano order {orderReference}, status {status}, nopCommerce number {orderEntity.CustomOrderNumber}, {lines.Count} item(s).",
            orderId: orderEntity.Id, reference: orderReference);
        // The returned record is the one saved as Imported, including AcceptedOnUtc when it was
        // set.
        return record;
    }
}
