/*
 * Imports ManoMano orders into the shop, accepts imported orders at ManoMano, rechecks imported
 * orders whose fate is still unknown, and requeues orders that were never imported. The public
 * ImportOrdersAsync takes a lock, checks the license and hands each active account with order
 * import enabled to a per-account overload, while ImportOrderAsync decides for one order whether
 * to refresh, skip or import it and tallies the outcome in a shared ManoManoRunResult.
 * AcceptOrdersNowAsync filters the chosen records, groups them by account and passes each group to
 * AcceptRecordsAsync, which sends them in batches and reports every outcome through an
 * AcceptRunContext that keeps the counts.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core;
using System.Globalization;
using System.Net;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services;

/// <summary>
/// Provides business management methods for ManoMano marketplace
/// </summary>
public partial class ManoManoManager
{
    #region Utilities

    /// <summary>
    /// Returns the accepted and failed counts plus a stop flag; the flag is true after a quota
    /// response and also after an Unauthorized or Forbidden response, and in both cases later
    /// chunks are not sent.
    /// </summary>
    protected virtual async Task<(int accepted, int failed, bool quotaReached)> AcceptRecordsAsync(ManoManoAccount account, IList<ManoManoOrder> records)
    {
        var settings = await LoadSettingsAsync();
        // A setting of zero or below still allows one attempt, e.g. MaxAttempts = 0 gives
        // maxAttempts = 1.
        var maxAttempts = Math.Max(1, settings.MaxAttempts);
        // One context serves every chunk, so its Accepted and Failed counts add up across batches.
        var context = new AcceptRunContext { Manager = this, Account = account, MaxAttempts = maxAttempts };

        // ManoMano accepts bulk operations in batches, see ManoManoDefaults.BulkOrderBatchSize
        foreach (var chunk in records.Chunk(ManoManoDefaults.BulkOrderBatchSize))
        {
            // One request carries the order references of the whole chunk.
            var response = await _manoManoHttpClient.AcceptOrdersAsync(account, chunk.Select(record => record.OrderReference).ToList());
            // The formatted response details are built once and attached to every record outcome
            // from this chunk.
            var details = response.FormatDetails();

            if (!response.IsSuccess)
            {
                if (response.IsQuotaReached)
                {
                    await LogQuotaReachedAsync(account, ManoManoLogType.Cancellation, details);
                    // The counts gathered so far are returned, and records in this and later
                    // chunks get no outcome.
                    return (context.Accepted, context.Failed, true);
                }

                // A failed request fails every record in the chunk with the same response-level
                // error.
                foreach (var record in chunk)
                    await context.MarkAcceptFailedAsync(record, response.Error, details);

                // Authentication errors will most likely repeat for the next batch as well
                if (response.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden)
                    return (context.Accepted, context.Failed, true);

                // Any other error fails only this chunk, and the next chunk is still sent.
                continue;
            }

            // Missing content becomes an empty list, so every record in the chunk finds no entry
            // and counts as accepted.
            var results = response.Data?.Content ?? [];
            foreach (var record in chunk)
            {
                // The returned reference is trimmed and compared without case, while the stored
                // reference is used as is; if several entries match, the first one wins.
                var result = results.FirstOrDefault(entry => string.Equals(entry.OrderReference?.Trim(), record.OrderReference, StringComparison.InvariantCultureIgnoreCase));
                // No entry or a successful entry counts as accepted; an error that mentions "less
                // than 2 days" also counts as accepted, with the flag set to true; any other error
                // fails the record.
                if (result == null || result.IsSuccess)
                    await context.MarkAcceptedAsync(record, false, details);
                else if (result.ErrorMessage?.Contains("less than 2 days", StringComparison.InvariantCultureIgnoreCase) ?? false)
                    await context.MarkAcceptedAsync(record, true, details);
                else
                    await context.MarkAcceptFailedAsync(record, result.ErrorMessage, details);
            }
        }

        // False means every chunk was sent.
        return (context.Accepted, context.Failed, false);
    }

    /// <summary>
    /// Asks ManoMano directly for the current status of imported orders which have no known fate after a while
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>True if the quota is reached and no more requests should be made</returns>
    protected virtual async Task<bool> ReconcileOrdersAsync(ManoManoAccount account)
    {
        // The cutoff is computed once, so every record in this run is compared against the same
        // moment.
        var trackedSince = DateTime.UtcNow.Add(-ManoManoDefaults.ReconcileAfter);

        foreach (var record in await _manoManoOrderService.GetOrdersToReconcileAsync(account.Id, trackedSince, ManoManoDefaults.ReconcilePerRun))
        {
            // Each record has its own try block, so an exception is logged and the loop goes on
            // with the next record.
            try
            {
                var response = await _manoManoHttpClient.GetOrderAsync(account, record.OrderReference);
                // NotFound is checked before the general success check because it is a definite
                // answer, not a transient error.
                if (response.StatusCode == (int)HttpStatusCode.NotFound)
                {
                    //the order no longer exists, stop tracking it
                    record.ShipmentStatus = ManoManoShipmentStatus.NotRequired;
                    record.LastSeenOnUtc = DateTime.UtcNow;
                    await _manoManoOrderService.UpdateAsync(record);

                    // The note goes on the shop order, and the warning goes into the plugin log.
                    await AddOrderNoteAsync(record.OrderId, $"ManoMano order {record.OrderReference} no longer exists at ManoMano");
                    await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Warning,
                        $"ManoMano order {record.OrderReference} no longer exists at ManoMano", response.FormatDetails(), record.OrderId, 0, record.OrderReference);

                    continue;
                }

                if (!response.IsSuccess || response.Data?.Content == null)
                {
                    // The record is saved before the quota check, so this happens on both the
                    // quota path and the error path.
                    await _manoManoOrderService.UpdateAsync(record);
                    if (response.IsQuotaReached)
                    {
                        await LogQuotaReachedAsync(account, ManoManoLogType.OrderImport, response.FormatDetails());
                        // Returning true abandons the remaining records of this run.
                        return true;
                    }

                    await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                        $"Cannot refresh ManoMano order {record.OrderReference}: {response.Error}", response.FormatDetails(), record.OrderId, 0, record.OrderReference);

                    continue;
                }

                // Passing seenInList true treats a direct lookup the same as seeing the order in a
                // listing.
                await UpdateImportedOrderAsync(account, record, response.Data.Content, seenInList: true);
            }
            catch (Exception exception)
            {
                await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                    $"Cannot refresh ManoMano order {record.OrderReference}: {exception.Message}", exception.ToString(), record.OrderId, 0, record.OrderReference);
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only when an exception was caught; every other path returns false. A blank
    /// reference returns before Processed is incremented, so it is not counted at all.
    /// </summary>
    protected virtual async Task<bool> ImportOrderAsync(ManoManoAccount account, OrderDto data, ManoManoOrder record, ManoManoRunResult result)
    {
        if (string.IsNullOrWhiteSpace(data.OrderReference))
            return false;

        var orderReference = data.OrderReference.Trim();
        // The normalized status is used for every status comparison below.
        var status = NormalizeStatus(data.Status);

        result.Processed++;

        try
        {
            // An order already created in the shop is refreshed instead of being created again,
            // and this counts as a success.
            if (record?.ImportStatus == ManoManoOrderImportStatus.Imported && record.OrderId > 0)
            {
                await UpdateImportedOrderAsync(account, record, data, seenInList: true);
                result.Succeeded++;

                return false;
            }

            // A previously skipped order is never imported here; only its status and last-seen
            // time change, with the status cut to 30 characters. RetryImportAsync deletes such
            // records so the order comes back as new.
            if (record?.ImportStatus == ManoManoOrderImportStatus.Skipped)
            {
                //keep the order known to the plugin so the ManoMano status stays up to date
                record.LastSeenOnUtc = DateTime.UtcNow;
                record.ManoManoStatus = CommonHelper.EnsureMaximumLength(status, 30);
                await _manoManoOrderService.UpdateAsync(record);

                result.Skipped++;

                return false;
            }

            // This is reached only when there is no record or an unfinished one, and nothing is
            // saved for these statuses.
            if (ManoManoDefaults.NotActionableStatuses.Contains(status))
            {
                result.Skipped++;

                return false;
            }

            IList<string> skipReasons = new List<string>();
            var createdAt = ParseDate(data.CreatedAt);

            // Cancellation is checked first, so the date and marketplace rules apply only to
            // orders that are not cancelled.
            if (IsCancelledStatus(status))
                skipReasons.Add($"canceled and therefore unsupported order status ({status})");
            else
            {
                // The date rule needs both dates, so an order whose creation date cannot be parsed
                // passes it. The message shows the account cutoff, not the order date.
                if (account.ImportOrdersFromUtc.HasValue
                    && createdAt.HasValue
                    && createdAt.Value < account.ImportOrdersFromUtc.Value)
                    skipReasons.Add($"order date {account.ImportOrdersFromUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} is out of scope");

                if (data.IsMmf && !account.ImportMmfOrders)
                    skipReasons.Add("order does not belong to ManoMano marketplace");
            }

            // Only the first reason is stored on the skipped record.
            if (skipReasons.Any())
            {
                await SaveOrderRecordAsync(account, record, data, ManoManoOrderImportStatus.Skipped, 0, ManoManoShipmentStatus.NotRequired, skipReasons.First());
                result.Skipped++;

                return false;
            }

            // The three-argument overload can still return a record marked Skipped; that case is
            // logged as a warning and counted as skipped.
            record = await ImportOrderAsync(account, data, record);
            if (record.ImportStatus == ManoManoOrderImportStatus.Skipped)
            {
                await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Warning,
                    $"Order skipped: {record.OrderReference} - {record.LastError}", orderId: 0, productId: 0, reference: record.OrderReference);
                result.Skipped++;
            }
            else
                result.Succeeded++;

            return false;
        }
        catch (Exception exception)
        {
            result.Failed++;

            // The record is read again by reference because it may have been created or changed
            // before the exception was thrown.
            var current = await _manoManoOrderService.GetByOrderReferenceAsync(orderReference);
            // When a shop order already exists, only LastError changes (cut to 4000 characters),
            // so the record keeps its import status.
            if (current?.OrderId > 0)
            {
                current.LastError = CommonHelper.EnsureMaximumLength($"Import failed: {exception.Message}", 4000);
                await _manoManoOrderService.UpdateAsync(current);

                await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                    $"Import failed: {orderReference} - {exception.Message}", exception.ToString(), current.OrderId, 0, orderReference);

                return true;
            }

            // Without a shop order, the record is saved as Failed with no order id.
            await SaveOrderRecordAsync(account, current, data, ManoManoOrderImportStatus.Failed, 0, ManoManoShipmentStatus.NotRequired, exception.Message);
            await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                $"Import failed: {orderReference} - {exception.Message}", exception.ToString(), reference: orderReference);

            return true;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Imports orders from ManoMano API
    /// </summary>
    /// <param name="accountId">Limit the run to a single account</param>
    /// <param name="waitForRun">Whether to wait for a running import to finish instead of skipping the run</param>
    /// <returns>The import result</returns>
    public virtual async Task<ManoManoRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new ManoManoRunResult();

        //the task may be triggered again while the previous run is still in progress
        if (!await _orderLock.WaitAsync(waitForRun ? ManoManoDefaults.ManualRunWait : TimeSpan.Zero))
        {
            // When not waiting, the timeout is zero, so a run that overlaps another one returns at
            // once marked busy; a manual run waits up to ManualRunWait.
            result.IsBusy = true;

            return result;
        }

        // The finally block releases the lock on every exit, including the license error return
        // and thrown exceptions.
        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);

                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.ImportOrders);
            foreach (var account in accounts)
            {
                // Each account has its own try block, so one account's failure is recorded with
                // the account name and the other accounts still run.
                try
                {
                    await ImportOrdersAsync(account, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, ManoManoLogType.OrderImport, ManoManoLogLevel.Error,
                        $"Order import failed for account '{account.Name}': {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _orderLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Accepts imported orders at ManoMano
    /// </summary>
    /// <param name="recordIds">Record identifiers</param>
    /// <returns>The operation result</returns>
    public virtual async Task<ManoManoRunResult> AcceptOrdersNowAsync(IList<int> recordIds)
    {
        // Unlike the import, acceptance takes no lock.
        var result = new ManoManoRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);

            return result;
        }

        var records = await _manoManoOrderService.GetByIdsAsync(recordIds);
        // A record qualifies if it is linked to a shop order, not yet accepted and not cancelled;
        // at most MaxRowsPerAdminRequest records go through.
        var acceptable = records
            .Where(record => record.OrderId > 0
                && !record.AcceptedOnUtc.HasValue
                && !IsCancelledStatus(record.ManoManoStatus))
            .Take(ManoManoDefaults.MaxRowsPerAdminRequest)
            .ToList();

        // Every requested id that did not qualify counts as skipped, including ids with no record
        // and rows cut by the limit; e.g. 10 ids with 7 qualifying gives 3.
        result.Skipped = recordIds.Count - acceptable.Count;

        var accounts = await GetActiveAccountsAsync();
        var accountsById = accounts.ToDictionary(account => account.Id);

        foreach (var group in acceptable.GroupBy(record => record.AccountId))
        {
            // Records whose account is not active are skipped as a whole group.
            if (!accountsById.TryGetValue(group.Key, out var account))
            {
                result.Skipped += group.Count();

                continue;
            }

            var batch = group.ToList();
            // Attempt counts restart from zero for this manual request, whatever earlier attempts
            // were made.
            foreach (var record in batch)
                record.AcceptAttempts = 0;

            result.Processed += batch.Count;

            var (accepted, failed, quotaReached) = await AcceptRecordsAsync(account, batch);
            result.Succeeded += accepted;
            result.Failed += failed;

            // A stop flag ends only this account's batch; the other account groups are still
            // processed.
            if (quotaReached)
                result.Errors.Add($"{account.Name}: request quota for acceptance changes is exhausted");
        }

        return result;
    }

    /// <summary>
    /// Schedules retrying import of orders which were not imported:
    /// records will be processed in the next task run
    /// </summary>
    /// <param name="recordIds">Record identifiers</param>
    /// <returns>Number of scheduled actions</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        // Deleting the record is the queuing step, so the count equals the number of records
        // deleted.
        var queued = 0;
        var records = await _manoManoOrderService.GetByIdsAsync(recordIds);
        foreach (var record in records)
        {
            // Records linked to a shop order or marked Imported are left alone and not counted.
            if (record.OrderId > 0 || record.ImportStatus == ManoManoOrderImportStatus.Imported)
                continue;

            //the order was not imported yet, therefore it will be retried as a fresh ManoMano order
            await _manoManoOrderService.DeleteAsync(record);
            queued++;
        }

        return queued;
    }

    #endregion
}
