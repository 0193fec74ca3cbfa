/*
 * Links the ManoMano offers already on an account to store offer rows by seller SKU. It runs under
 * the shared run lock and reads two lists: online offers first, then offline ones. A SKU that is
 * already linked only has its row refreshed. An unlinked SKU is matched to a simple product mapped
 * to the account's store and either takes over that product's existing row or gets a new one. The
 * counts, the first error and a summary log are produced even when a pass fails or an exception is
 * thrown.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Security;
using Nop.Services.Catalog;
using Nop.Services.Security;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    /// <summary>
    /// Links the account's ManoMano offers to store products by seller SKU,
    /// reading the online offers first, then the offline ones.
    /// </summary>
    public virtual async Task<(int Matched, int Created, int LinkedSkipped, string Error)> ExecuteOfferSyncAsync(
        int accountId)
    {
        // These checks return before the lock is taken, so none of them reaches the finally that
        // releases it.
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null || !ManoManoAccountService.HasCredentials(account))
            return (0, 0, 0, "ManoMano account credentials are missing");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);

        // Returning on a timeout skips the finally block, so a lock that was never acquired is
        // never released.
        if (!await _runLock.WaitAsync(ManoManoDefaults.ManualRunWait))
            return (0, 0, 0, "Another ManoMano sync is running, try again later");

        // These counts survive an exception and are returned with the error.
        var matched = 0;
        var created = 0;
        var linkedSkipped = 0;
        var skippedLinks = new List<string>();
        string error = null;
        try
        {
            //both lists: the online offers first, then the offline ones (offersType=full)
            for (var passIndex = 0; passIndex < 2; passIndex++)
            {
                // Pass 0 reads the online list and pass 1 the offline one. The log text calls them
                // recent-first and relevance-first.
                var online = passIndex == 0;

                //cap sub-pages per pass
                for (var page = 1; page <= ManoManoDefaults.MaxOfferPagesPerLink; page++)
                {
                    var response = await _manoManoHttpClient.GetOffersInfoAsync(
                        account,
                        null,
                        online,
                        page,
                        ManoManoDefaults.OfferInfoPageSize);
                    if (!response.IsSuccess)
                    {
                        // Keeps the last failure message. The outer check then also skips the
                        // offline pass.
                        error = response.Error;
                        await _logService.LogAsync(account, ManoManoLogType.Offer,
                            response.IsQuotaReached
                                ? ManoManoLogLevel.Warning
                                : ManoManoLogLevel.Error,
                            $"Offers info {(online ? "recent-first" : "relevance-first")} failed: "
                            + response.Error, response.FormatDetails());
                        break;
                    }

                    // Rows without a SKU are dropped. Null data or null content ends the pass.
                    var pageRows = response.Data?.Content?
                        .Where(item => !string.IsNullOrWhiteSpace(item.Sku)).ToList()
                        ?? new List<OfferInfo>();
                    if (!pageRows.Any())
                        break;

                    //1 query per page instead of 1 per row
                    var existingOffers = await _offerService.GetOffersByReferencesAsync(account.Id,
                        pageRows.Select(item => item.Sku.Trim()).ToList());
                    // Groups case-insensitively and keeps the first row, so duplicate references
                    // in the database collapse to one entry and the dictionary build does not
                    // throw.
                    var offersByReference = existingOffers
                        .GroupBy(row => row.Reference, StringComparer.InvariantCultureIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(),
                            StringComparer.InvariantCultureIgnoreCase);

                    foreach (var item in pageRows)
                    {
                        // The trimmed SKU is the key for every lookup and for the stored
                        // reference.
                        var sellerSku = item.Sku.Trim();
                        if (!offersByReference.TryGetValue(sellerSku, out var offer))
                        {
                            var (product, combination) = await FindProductBySellerSkuAsync(account, sellerSku);
                            // Only simple products authorized for the account's store can be
                            // linked. Any other match is treated as no match.
                            if (product != null
                                    && (product.ProductType != ProductType.SimpleProduct
                                        || !await _storeMappingService.AuthorizeAsync(product, account.StoreId)))
                                product = null;
                            if (product == null)
                            {
                                linkedSkipped++;
                                skippedLinks.Add(
                                    $"SKU {sellerSku}: matches no supported mapped product "
                                    + $"({(online ? "recent-first" : "relevance-first")}), key {account.ProductKey}");
                                continue;
                            }

                            // Combination id 0 selects the product-level row.
                            offer = await _offerService.GetOfferAsync(account.Id, product.Id,
                                    combination?.Id ?? 0);
                            if (IsSkippedProductMarker(offer))
                            {
                                // A skipped-product marker is removed so the product can be linked
                                // now.
                                await _offerService.DeleteOfferAsync(offer);
                                offer = null;
                            }
                            if (offer != null)
                            {
                                //store the ManoMano reference only if not yet submitted and not already taken
                                if (!offer.SubmittedOnUtc.HasValue
                                    && await _offerService.GetOfferByReferenceAsync(
                                        account.Id, sellerSku) == null)
                                {
                                    // Taking over an unsubmitted row keeps its EAN and only sets
                                    // the reference. A submitted row, or a SKU already held by
                                    // another row, is reported as skipped instead.
                                    offer.Reference = CommonHelper.EnsureMaximumLength(sellerSku,
                                        ManoManoDefaults.MaxReferenceLength);
                                    LinkOfferRow(offer, item, online);
                                    await _offerService.UpdateOfferAsync(offer);
                                    // Recording the link means a repeated SKU later on the same
                                    // page refreshes this row instead of creating a second one.
                                    offersByReference[sellerSku] = offer;
                                    created++;
                                }
                                else
                                {
                                    linkedSkipped++;
                                    skippedLinks.Add(
                                        $"SKU {sellerSku}: matched product {product.Id}, already linked as {offer.Reference}");
                                }
                                continue;
                            }

                            //a missing or already used EAN is replaced by a linked offer marker
                            var existingEan = _offerBuilder.GetEan(product, combination);
                            if (string.IsNullOrEmpty(existingEan) || await _offerService
                                    .GetOfferByEanAsync(account.Id, existingEan) != null)
                            {
                                // For example, SKU "A1" becomes the marker prefix followed by
                                // "A1", capped at 110 characters, so the EAN column stays unique
                                // per account.
                                existingEan = CommonHelper.EnsureMaximumLength(
                                    ManoManoDefaults.LinkedOfferMarkerPrefix + sellerSku,
                                    110);
                            }

                            var now = DateTime.UtcNow;
                            offer = new ManoManoOffer
                            {
                                AccountId = account.Id,
                                ProductId = product.Id,
                                CombinationId = combination?.Id ?? 0,
                                Ean = existingEan,
                                Reference = CommonHelper.EnsureMaximumLength(sellerSku,
                                    ManoManoDefaults.MaxReferenceLength),
                                CreatedOnUtc = now,
                                UpdatedOnUtc = now
                            };
                            LinkOfferRow(offer, item, online);
                            // The new row gets the same reference cap as an adopted row.
                            await _offerService.InsertOfferAsync(offer);
                            offersByReference[sellerSku] = offer;
                            created++;
                            continue;
                        }

                        //already-linked rows are refreshed from the info row
                        if (offer.SubmittedOnUtc.HasValue)
                            matched++;
                        else
                            created++;
                        // Counted above as matched when the row was already submitted, otherwise
                        // as created. Both cases are refreshed from the info row.
                        LinkOfferRow(offer, item, online);
                        await _offerService.UpdateOfferAsync(offer);
                    }

                    //a short page or the last reported page ends this pass
                    var totalPages = response.Data?.Pagination?.Pages;
                    // Data is non-null here because the page had rows. The unfiltered count is
                    // used, so blank-SKU rows still count toward a full page.
                    if (response.Data.Content.Count < ManoManoDefaults.OfferInfoPageSize
                        || (totalPages.HasValue && page >= totalPages.Value))
                        break;
                }

                //a failed pass ends the run
                if (!string.IsNullOrEmpty(error))
                    break;
            }
        }
        catch (Exception ex)
        {
            // Counts gathered before the exception are kept and returned with its message.
            error = ex.Message;
            await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Error,
                "Offer link failed: " + ex.Message, ex.ToString());
        }
        finally
        {
            // Reached only after the lock was acquired at the WaitAsync above.
            _runLock.Release();
        }

        // Written after the lock is released, including on error. Any skipped link raises the
        // level to Warning.
        await _logService.LogAsync(account, ManoManoLogType.Offer,
            linkedSkipped > 0 ? ManoManoLogLevel.Warning : ManoManoLogLevel.Information,
            $"Offers info processed: {matched} existing, {created} linked/created, "
            + $"{linkedSkipped} product link(s) skipped",
            //cap the stored details at 1000 lines
            skippedLinks.Any() ? string.Join(Environment.NewLine, skippedLinks.Take(1000)) : null);

        // A non-null error does not reset the counts. For example, a failure in the offline pass
        // still returns the online pass's totals.
        return (matched, created, linkedSkipped, error);
    }
}
