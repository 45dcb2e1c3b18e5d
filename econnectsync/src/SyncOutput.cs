/*
 * Pulls each output item's data from the API and hands it to the item's processor, one item at a
 * time in config order. Each API call is waited on with .Result, so the loop blocks on every
 * request. General production is paged by EndDate, and each run gets its own stops request before
 * anything is written. A failed request drops the whole item for this run and leaves its
 * LastModified as it was. The config is saved after each item that was written, not once at the
 * end.
 */
using econnect.sync.Api.Response;
using System;
using System.Collections.Generic;
using System.Linq;

namespace econnect.sync
{
    /// <summary>
    /// Writes the API's data to the output items' targets, item by item in their order.
    /// </summary>
    public class SyncOutput
    {
        /// <summary>
        /// An item's LastModified moves on, and the config is saved, only when its output was
        /// written.
        /// </summary>
        public void Execute(SyncHelper helper)
        {
            foreach (var item in helper.Config.Data.Output)
            {
                var processor = helper.FindProcessor(item.DataSourceId);
                if (processor == null)
                {
                    helper.Delegate?.OnError($"Output item '{item.Name}' skipped: data source {item.DataSourceId} is not available");
                    continue;
                }

                IRemoteData data = null;
                // An item type with no case here leaves data null, and the item is skipped without
                // a message.
                switch (item.DataType)
                {
                    case SyncDataTypeOutput.GeneralProduction:
                        data = GetGeneralProduction(helper, item);
                        break;
                    case SyncDataTypeOutput.Users:
                        var users = helper.ApiClient.GetUsers(item.Expression, item.LastModified).Result;
                        if (CheckResponse(helper, item, users))
                        {
                            data = new RemoteDataUsers(users.Data.Data);
                        }
                        break;
                    case SyncDataTypeOutput.Machines:
                        var machines = helper.ApiClient.GetMachines(item.LastModified).Result;
                        if (CheckResponse(helper, item, machines))
                        {
                            data = new RemoteDataMachines(machines.Data.Data);
                        }
                        break;
                }

                // A copy is passed by ref so that a failed write cannot move the item's
                // LastModified.
                DateTime? last = item.LastModified;
                if (data != null && data.HasData && processor.ExecuteOutput(item.DataType, data, ref last))
                {
                    item.LastModified = last;
                    helper.Config.Save();
                }
            }
        }

        /// <summary>
        /// The production runs and then the preparation runs that ended after the item's
        /// LastModified, each with the time of its machine's stops, ordered by EndDate. Null when
        /// a request failed.
        /// </summary>
        private RemoteDataGeneralProduction GetGeneralProduction(SyncHelper helper, SyncItemOutput item)
        {
            var runs = new List<MachineGeneralProduction>();
            // Two passes, production first and preparation second, each starting again from the
            // item's LastModified.
            foreach (var preparation in new[] { false, true })
            {
                var afterEndDate = item.LastModified ?? SyncItem.DefaultLastModified;
                List<MachineGeneralProduction> page;
                do
                {
                    var response = preparation
                        ? helper.ApiClient.GetGeneralPreparation(afterEndDate).Result
                        : helper.ApiClient.GetGeneralProduction(afterEndDate).Result;
                    if (!CheckResponse(helper, item, response))
                    {
                        return null;
                    }

                    page = response.Data.Data;
                    foreach (var gp in page)
                    {
                        // For a run without an EndDate, the stops are asked for from StartDate to
                        // StartDate.
                        var stops = helper.ApiClient.GetMachineStops(gp.MachineId, gp.StartDate, gp.EndDate ?? gp.StartDate).Result;
                        if (!CheckResponse(helper, item, stops))
                        {
                            return null;
                        }
                        gp.StopsTime = stops.Data.Data.Sum(s => s.Duration);
                    }
                    runs.AddRange(page);

                    // A page as long as ApiConstants.GeneralProductionPageSize triggers another
                    // request for the runs ending after this page's last one; a shorter page ends
                    // the pass.
                    if (page.Count > 0)
                    {
                        afterEndDate = page.Last().EndDate.Value;
                    }
                }
                while (page.Count >= ApiConstants.GeneralProductionPageSize);
            }

            // Sorting merges both passes so that ExecuteOutputGeneralProduction's last record has
            // the newest EndDate; runs with a null EndDate sort first.
            return new RemoteDataGeneralProduction(runs.OrderBy(x => x.EndDate).ToList());
        }

        /// <summary>
        /// Reports a failed answer, or one without data, and returns false for it.
        /// </summary>
        private bool CheckResponse<T>(SyncHelper helper, SyncItemOutput item, Response<ResponseListData<T>> response)
        {
            // A success whose body lacks the list counts as a failure, so callers can read
            // Data.Data without further checks.
            if (response.Success && response.Data?.Data != null)
            {
                return true;
            }

            helper.Delegate?.OnError($"Could not get the data of output item '{item.Name}' ({response.StatusCode}) => {response.ErrorDescription}");
            return false;
        }
    }
}
