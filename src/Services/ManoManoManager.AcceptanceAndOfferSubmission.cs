/*
 * Part of ManoManoManager that records what ManoMano answered to an order acceptance or an offer
 * upload. AcceptRunContext holds one account's acceptance run: its Manager, Account and
 * MaxAttempts fields are read by MarkAcceptedAsync and MarkAcceptFailedAsync, which update the
 * order record, the run counters, order notes and the plugin log. SubmitOfferAsync turns a PUT
 * result into the offer's status, reasons and error, stores the price and stock just sent and
 * clears the retry state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

public partial class ManoManoManager
{
    #region Orders

    /// <summary>
    /// State of one acceptance run for an account: counts accepted and failed orders.
    /// </summary>
    private sealed class AcceptRunContext
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings; both methods dereference Manager
        /// and Account, so they must be set first.
        /// </summary>
        public ManoManoManager Manager = null!;
        public ManoManoAccount Account = null!;
        /// <summary>
        /// Compared by equality below, so the final note appears once, on the failure that brings
        /// the count exactly to this value.
        /// </summary>
        public int MaxAttempts;
        public int Accepted;
        public int Failed;

        /// <summary>
        /// Marks the order as accepted (preparation), adds an order note and logs the result.
        /// </summary>
        public async Task MarkAcceptedAsync(ManoManoOrder record, bool alreadyAccepted, string details)
        {
            // The status is set locally to preparation; no fresh status is read back from ManoMano
            // here.
            record.AcceptedOnUtc = DateTime.UtcNow;
            record.ManoManoStatus = ManoManoDefaults.OrderStatusPreparation;

            // Clears only errors written by MarkAcceptFailedAsync, which start with "Accept: ";
            // errors from other steps stay, and a null LastError counts as no match.
            if (record.LastError?.StartsWith("Accept:", StringComparison.Ordinal) ?? false)
                record.LastError = null;

            await Manager._manoManoOrderService.UpdateAsync(record);
            Accepted++;

            await Manager.AddOrderNoteAsync(record.OrderId,
                alreadyAccepted
                    ? "ManoMano: the order was already accepted at the marketplace."
                    : "ManoMano: the order was accepted at the marketplace.");

            await Manager._logService.LogAsync(Account, ManoManoLogType.Acceptance, ManoManoLogLevel.Success,
                string.Concat("ManoMano order ", record.OrderReference, " accepted."),
                details, record.OrderId, 0, record.OrderReference);
        }

        /// <summary>
        /// Records a failed acceptance attempt; after the last allowed attempt an order note is added.
        /// </summary>
        public async Task MarkAcceptFailedAsync(ManoManoOrder record, string error, string details)
        {
            // Incremented before logging, so the third failure with MaxAttempts 5 logs 3/5.
            record.AcceptAttempts++;
            record.LastError = CommonHelper.EnsureMaximumLength(
                string.Concat("Accept: ", error), 4000);

            await Manager._manoManoOrderService.UpdateAsync(record);
            Failed++;

            await Manager._logService.LogAsync(Account, ManoManoLogType.Acceptance, ManoManoLogLevel.Error,
                $"Accept failed for order {record.OrderReference} ({record.AcceptAttempts}/{MaxAttempts}): {error}",
                details, record.OrderId, 0, record.OrderReference);

            // With MaxAttempts 5 the manual acceptance note is written on the fifth failure only;
            // later failures add none, and with MaxAttempts 0 the count, at least 1 here, never
            // matches.
            if (record.AcceptAttempts == MaxAttempts)
            {
                await Manager.AddOrderNoteAsync(record.OrderId,
                    $"ManoMano: the order could not be accepted after {record.AcceptAttempts} attempts. Last error: {error}. Accept the order manually in the ManoMano back office.");
            }
        }
    }

    #endregion

    #region Offers

    /// <summary>
    /// Records the result of an offer PUT at ManoMano and updates the offer state:
    /// no offer state returned, online or offline.
    /// </summary>
    private async Task SubmitOfferAsync(PreparedOffer item, PutOfferResult data, ManoManoAccount account, string details)
    {
        var offer = item.Offer;

        // A result without offer data counts as not online.
        offer.IsOnline = data.Offer?.IsOnline ?? false;
        // No offer data gives Submitted; otherwise the online flag picks Online or Offline.
        offer.Status = data.Offer is null
            ? ManoManoOfferStatus.Submitted
            : offer.IsOnline ? ManoManoOfferStatus.Online : ManoManoOfferStatus.Offline;

        // Inactive reasons go under ManoManoDefaults.InactiveReasonsKey and warnings under
        // "warnings"; a null or empty list leaves its key out.
        var reasons = new JObject();

        if (data.Offer?.InactiveReasons?.Any() ?? false)
            reasons[ManoManoDefaults.InactiveReasonsKey] = JArray.FromObject(data.Offer.InactiveReasons);

        if (data.Warnings?.Any() ?? false)
            reasons["warnings"] = JArray.FromObject(data.Warnings);

        offer.LastReasons = FormatReasons(reasons);

        var warning = data.Warnings?.FirstOrDefault()?.ToString();
        var inactiveReason = GetFirstInactiveReason(reasons);

        // A warning wins over the offline text; an offline offer with inactive reason R without
        // warnings gets "Offline REPOST. R", and an online or submitted offer without warnings has
        // its error cleared.
        offer.LastError = !string.IsNullOrEmpty(warning)
            ? CommonHelper.EnsureMaximumLength(warning, 4000)
            : offer.Status == ManoManoOfferStatus.Offline
                ? string.Concat("Offline REPOST.", string.IsNullOrEmpty(inactiveReason) ? string.Empty : string.Concat(" ", inactiveReason))
                : null;
        // Stores the hash, prices and stock of the request just sent, not values read back from
        // ManoMano.
        offer.DataHash = item.Hash;
        offer.LastPrice = item.Request.Pricing.PriceVatIncluded;
        offer.LastRetailPrice = item.Request.Pricing.RetailPriceVatIncluded;
        offer.LastStock = item.Request.Stock;
        // A processed PUT ends any retry schedule, whatever the resulting status.
        offer.Attempts = 0;
        offer.NextAttemptOnUtc = null;
        offer.SubmittedOnUtc = DateTime.UtcNow;

        await _offerService.UpdateOfferAsync(offer);

        var change = item.IsNew ? "New" : "Alteration";

        if (offer.Status == ManoManoOfferStatus.Offline)
        {
            await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Warning,
                $"Offer {GetOfferText(offer)} processed. {change}, but went offline at the marketplace{(string.IsNullOrEmpty(inactiveReason) ? string.Empty : string.Concat(" ", inactiveReason))}",
                details, 0, offer.ProductId, offer.Reference);
        }
        else
        {
            // ONLINE is added only for Online, so a Submitted offer's message ends with the change
            // label and a trailing space.
            await _logService.LogAsync(account, ManoManoLogType.Offer, ManoManoLogLevel.Success,
                $"Offer {GetOfferText(offer)} processed. {change} {(offer.Status == ManoManoOfferStatus.Online ? "ONLINE" : string.Empty)}",
                details, 0, offer.ProductId, offer.Reference);
        }
    }

    #endregion
}
