/*
 * Sends one account's shipment records to ManoMano in three phases: orders still pending there are
 * accepted first, then each remaining record's shipped store shipments are turned into shipping
 * requests, and those requests are posted in bulk batches whose per-order replies update the
 * records. The failedRecords set keeps a record from being counted in Failed or Skipped more than
 * once across the phases, and itemsByRecord caches loaded items for the final status update.
 * Records with at least one applied group get their shipment status recomputed and count as
 * succeeded. The returned flag is true when acceptance stopped, a quota was reached or access was
 * refused.
 */
using MelveVo.Plugin.Marketplace.ManoMano.Api;
using MelveVo.Plugin.Marketplace.ManoMano.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.ManoMano.Services
{
    public partial class ManoManoManager
    {
        public async Task<bool> ShipRecordsAsync(ManoManoAccount account, IList<ManoManoOrder> records, ManoManoRunResult result)
        {
            var failedRecords = new HashSet<int>();

            // Orders still pending at ManoMano are accepted first, because a shipment needs an accepted order.
            var pendingAcceptRecords = records
                .Where(record => !record.AcceptedOnUtc.HasValue
                    && NormalizeStatus(record.ManoManoStatus) == ManoManoDefaults.OrderStatusPending)
                .ToList();

            if (pendingAcceptRecords.Any())
            {
                // Only the stop flag is used here; whether a record was accepted is read back from
                // its AcceptedOnUtc afterwards.
                var (_, _, stopped) = await AcceptRecordsAsync(account, pendingAcceptRecords);
                if (stopped)
                {
                    // When acceptance stops, every record is counted as both processed and
                    // skipped, nothing is sent, and true tells the caller to halt.
                    result.Processed += records.Count;
                    result.Skipped += records.Count;
                    return true;
                }

                // Records still without an acceptance date are failed with their stored error or a
                // localized fallback, and are left out of the shipping phase.
                foreach (var record in pendingAcceptRecords.Where(record => !record.AcceptedOnUtc.HasValue))
                {
                    failedRecords.Add(record.Id);
                    result.Processed++;
                    result.Failed++;
                    await FailShipmentAsync(record, record.LastError ?? ManoManoPlugin.T("Plugins.MelveVo.ManoMano.Shipping.AcceptFailed"));
                }
            }

            var preparedShippings = new List<PreparedShipping>();
            var itemsByRecord = new Dictionary<int, IList<ManoManoOrderItem>>();

            foreach (var record in records.Where(record => !failedRecords.Contains(record.Id)))
            {
                // Processed is counted for each record entering preparation, including those that
                // end up skipped.
                result.Processed++;

                try
                {
                    var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                    // A missing, deleted or cancelled order has nothing to ship, so the record is
                    // closed as NotRequired instead of being retried.
                    if (order is null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
                    {
                        record.ShipmentStatus = ManoManoShipmentStatus.NotRequired;
                        await _manoManoOrderService.UpdateAsync(record);
                        result.Skipped++;
                        continue;
                    }

                    var items = await _manoManoOrderService.GetItemsAsync(record.Id);
                    // Cached so the final status update does not reload the items of sent records.
                    itemsByRecord[record.Id] = items;

                    var prepared = await PrepareShippingsAsync(account, record, order, items);
                    if (!prepared.Any())
                    {
                        // Nothing to ship on the order, so mark it handled rather than re-opening it on every run.
                        await SetShipmentStatusAsync(record, items);
                        result.Skipped++;
                        continue;
                    }

                    preparedShippings.AddRange(prepared);
                }
                catch (Exception exception)
                {
                    // A preparation error fails only this record; the loop carries on with the
                    // others.
                    failedRecords.Add(record.Id);
                    result.Failed++;
                    await FailShipmentAsync(record, exception.Message);
                    await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Error,
                $"{ManoManoPlugin.T("Plugins.MelveVo.ManoMano.Shipping.PrepareFailed")} {record.OrderReference}: {exception.Message}", exception.ToString(), record.OrderId, 0, record.OrderReference);
                }
            }

            var sentRecords = new HashSet<int>();
            var halted = false;
            // Requests from several records, and several shipments of one record, can share a
            // batch; if the batch size were 50, 120 requests would go out as 50, 50 and 20.
            var batches = preparedShippings.Chunk(ManoManoDefaults.BulkOrderBatchSize).ToList();

            for (var index = 0; index < batches.Count; index++)
            {
                var batch = batches[index];
                var reply = await _manoManoHttpClient.CreateShippingsAsync(account, batch.Select(item => item.Request).ToList());
                var details = reply.FormatDetails();

                if (!reply.IsSuccess)
                {
                    // A reached quota stops the run; this batch and all later ones are left for the next run.
                    if (reply.IsQuotaReached)
                    {
                        result.Errors.Add(await LogQuotaReachedAsync(account, ManoManoLogType.Shipment, details));

                        // Every record in this batch and the later ones is counted as skipped
                        // once; Add returning false stops a record already failed or counted from
                        // being counted again.
                        foreach (var skippedRecord in batches.Skip(index).SelectMany(item => item).Select(item => item.Record).DistinctBy(record => record.Id))
                        {
                            if (failedRecords.Add(skippedRecord.Id))
                            {
                                result.Skipped++;
                            }
                        }

                        halted = true;
                        break;
                    }
                    else
                    {
                        await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Error,
                            $"{batch.Length} {ManoManoPlugin.T("Plugins.MelveVo.ManoMano.Shipping.Recipients")}: {reply.Error}", details);
                    }

                    // Each record of a rejected batch is failed once, even when it has several
                    // shipments in the batch.
                    foreach (var failedRecord in batch.Select(item => item.Record).DistinctBy(record => record.Id))
                    {
                        if (failedRecords.Add(failedRecord.Id))
                        {
                            result.Failed++;
                            await FailShipmentAsync(failedRecord, reply.Error);
                        }
                    }

                    // Without access rights the remaining batches cannot succeed either, so the run stops here.
                    if (reply.StatusCode is 401 or 403)
                    {
                        halted = true;
                        break;
                    }

                    continue;
                }

                // A successful reply with no content is read as an empty list, so every record in
                // the batch is applied as sent.
                var entries = reply.Data?.Content ?? new List<BulkResultItem>();

                foreach (var group in batch.GroupBy(item => item.Record.Id))
                {
                    var record = group.First().Record;
                    // Entries are matched by order reference and the first one wins, so a single
                    // error sinks all of that record's shipments in this batch.
                    var error = entries.Where(entry => entry.OrderReference == record.OrderReference)
                        .Select(entry => entry.ErrorMessage)
                        .FirstOrDefault();

                    try
                    {
                        // A non-blocking warning does not sink the record.
                        var nonBlocking = error?.Contains("Non-blocking", StringComparison.InvariantCultureIgnoreCase) ?? false;
                        if (!string.IsNullOrEmpty(error) && !nonBlocking)
                        {
                            if (failedRecords.Add(record.Id))
                            {
                                result.Failed++;
                            }

                            await FailShipmentAsync(record, error);
                            await _logService.LogAsync(account, ManoManoLogType.Shipment, ManoManoLogLevel.Error, $"ManoMano {ManoManoPlugin.T("Plugins.MelveVo.ManoMano.Shipping.Item")} {record.OrderReference}: {error}", details, record.OrderId, 0, record.OrderReference);
                            continue;
                        }

                        foreach (var item in group)
                        {
                            await ApplyShippingSentAsync(account, item, details, nonBlocking);
                        }

                        // Marks the record for the final status update; a record whose shipments
                        // span batches is added once any of its groups applies.
                        sentRecords.Add(record.Id);
                    }
                    catch (Exception exception)
                    {
                        if (failedRecords.Add(record.Id))
                        {
                            result.Failed++;
                        }

                        await FailShipmentAsync(record, exception.Message);
                    }
                }
            }

            // Statuses are recomputed from the items, whose QuantitySent was raised while applying
            // the shipments.
            foreach (var record in records.Where(record => sentRecords.Contains(record.Id)))
            {
                // Sent records went through preparation, so their items are normally cached; the
                // reload covers a missing entry.
                var items = itemsByRecord.TryGetValue(record.Id, out var loaded) ? loaded : await _manoManoOrderService.GetItemsAsync(record.Id);

                await SetShipmentStatusAsync(record, items);
                result.Succeeded++;
            }

            return halted;
        }
    }
}
