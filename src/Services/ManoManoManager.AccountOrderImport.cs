/*
 * Imports one account's changed orders page by page, accepts its pending orders when auto-accept
 * is on, reconciles order states, then moves the account's order sync cursor forward. Three local
 * flags carry the outcome between these steps: completed, keepSyncCursor and stopAccount. A quota
 * stop or a 401/403 response skips the later steps. The cursor moves only when every page was read
 * and no step asked for a retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// ManoMano manager
/// </summary>
public partial class ManoManoManager
{
    /// <summary>
    /// Inbound order import per account: fetches changed orders page by page, imports them,
    /// auto-accepts pending orders, reconciles order states and advances the sync cursor.
    /// </summary>
    private async Task ImportOrdersAsync(ManoManoAccount account, ManoManoRunResult result)
    {
        // Captured before the first request so that orders changed while this run is working fall
        // after the next run's start point and are not skipped.
        var startedUtc = DateTime.UtcNow;
        // Falls back from the last sync time to the configured import start, then to the account
        // creation time. The overlap is subtracted so orders changed just before the previous
        // cursor are read again.
        var fromUtc = (account.LastOrdersSyncUtc ?? account.ImportOrdersFromUtc ?? account.CreatedOnUtc)
            .Add(-ManoManoDefaults.OrdersOverlap);
        // Clamps the start so a long-idle account never asks for orders older than MaxOrdersAge.
        var oldestUtc = startedUtc.Add(-ManoManoDefaults.MaxOrdersAge);
        if (fromUtc < oldestUtc)
            fromUtc = oldestUtc;

        var completed = true;
        var keepSyncCursor = false;
        var stopAccount = false;

        // There is no loop condition: the page cap, a failed response, an empty page or the last
        // page ends the loop.
        for (var page = 1; ; page++)
        {
            if (page > ManoManoDefaults.MaxOrderPagesPerRun)
            {
                // Reaching the page cap leaves the cursor unchanged, so the next run starts again
                // from the same fromUtc.
                completed = false;
                break;
            }

            var response = await _manoManoHttpClient.GetOrdersAsync(account, fromUtc, null, page, ManoManoDefaults.OrdersPageSize);
            if (!response.IsSuccess)
            {
                completed = false;
                // Any failed page holds the cursor back so the same window is fetched again.
                keepSyncCursor = true;

                if (response.IsQuotaReached)
                {
                    // A quota stop also skips auto-accept and reconciliation below.
                    stopAccount = true;
                    result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.OrderImport, response.FormatDetails()));
                    break;
                }

                // Only 401 and 403 stop the account. Other failures still let auto-accept and
                // reconciliation run.
                stopAccount = response.StatusCode == 401 || response.StatusCode == 403;
                result.Errors.Add(account.Name + ": " + response.Error);
                await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                    "Order import failed: " + response.Error, response.FormatDetails());
                break;
            }

            // Rows with a blank reference are dropped. Null data or null content gives an empty
            // list, which ends the loop.
            var orders = response.Data?.Content?
                .Where(order => !string.IsNullOrWhiteSpace(order.OrderReference))
                .ToList() ?? new List<OrderDto>();
            if (!orders.Any())
                break;

            // One batched lookup per page instead of one lookup per order.
            var existing = await _manoManoOrderService.GetByOrderReferencesAsync(orders.Select(order => order.OrderReference).ToList());

            foreach (var order in orders)
            {
                existing.TryGetValue(order.OrderReference.Trim(), out var record);
                // A reference already stored for another account is left alone.
                if (record != null && record.AccountId != account.Id)
                    continue;

                // A true result holds the cursor back, so this order's window is read again on the
                // next run.
                if (await ImportOrderAsync(account, order, record, result))
                    keepSyncCursor = true;
            }

            var pages = response.Data?.Pagination?.Pages;
            if (pages.HasValue && page >= pages.Value)
                break;

            // Uses the unfiltered page count, so rows dropped for a blank reference still count
            // toward a full page. Content is non-null here because the list was not empty.
            if (response.Data.Content.Count < ManoManoDefaults.OrdersPageSize)
                break;
        }

        if (!stopAccount && account.AutoAcceptOrders)
        {
            var settings = await LoadSettingsAsync();
            // The attempt limit is at least 1 even when the setting is 0 or negative.
            var toAccept = await _manoManoOrderService.GetOrdersToAcceptAsync(account.Id, Math.Max(1, settings.MaxAttempts), ManoManoDefaults.BulkOrderBatchSize);
            if (toAccept.Any())
            {
                var acceptResult = await AcceptRecordsAsync(account, toAccept);
                // A quota hit while accepting orders skips reconciliation.
                stopAccount = acceptResult.quotaReached;
            }
        }

        if (!stopAccount)
            await ReconcileOrdersAsync(account);

        // For example, a run that fails on page 2 leaves LastOrdersSyncUtc unchanged.
        if (!keepSyncCursor && completed)
        {
            account.LastOrdersSyncUtc = startedUtc;
            await _accountService.UpdateAccountAsync(account);
        }
    }
}
