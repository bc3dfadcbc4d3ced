/*
 * Holds helper steps for the inbound putaway flow of this partial class. Putaway details are
 * matched to existing task details or turned into new ones. Inventory and putaway rows get string
 * keys for grouping, and the list of candidate locations is rotated around the next location.
 * Follow-up updates run inside scoped tasks that carry the warehouse context, and a strategy's
 * active sort fields are written to the business log.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Business.Implementation;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.CommonConst;
using Quantum.FrameWorkCore.CommonModels.Guard;
using Quantum.FrameWorkCore.CommonModels.QueryBuilder;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions.CommonExtensions;
using Quantum.FrameWorkCore.Extensions.ConfigurationExtensions;
using Quantum.FrameWorkCore.Extensions.JsonExtensions;
using Quantum.FrameWorkCore.Extensions.ListExt;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.RequestDTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound.Putaway;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        private putaway_task_detail GetPutawayTaskDetail(bool IsSameLpnToSameLoc, putaway_detail putawayDetail, List<putaway_task_detail> putawayTaskDetailList)
        {
            var samelpntasklist = putawayTaskDetailList.Where(x => x.LPN_ID == putawayDetail.LPN_ID).ToList();
            // Only task details on the same LPN are candidates. When IsSameLpnToSameLoc is false,
            // a match also needs the same owner and SKU; otherwise the first task on that LPN is
            // reused. Returns null when nothing matches.
            if (!IsSameLpnToSameLoc)
            {
                return samelpntasklist.FirstOrDefault(x => x.OWNER_ID == putawayDetail.OWNER_ID && x.SKU_ID == putawayDetail.SKU_ID);
            }
            return samelpntasklist.FirstOrDefault();
        }

        private void UpdatePutawayDetailTransactionIDAsync(PutawayTaskInfo putawayTaskInfo, putaway_detail putawayDetail, IWmsWorkContext unity, string businessId, DTO_LOGIN_USER_INFO user, string ssid)
        {
            // Only the "putaway_task_detail" generate type triggers the update; any other type
            // does nothing.
            if (putawayTaskInfo.GenerateType == "putaway_task_detail")
            {
                // The context is built from unity before the scoped task and applied inside it by
                // SetTaskContext, so the update runs under the same warehouse context.
                var task = new TaskContextWithWh(unity);
                new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    UpdatePutawayDetailTransactionID(putawayDetail.RECEIPT_ID, putawayDetail.LINE_ID, businessId, user, ssid, putawayTaskInfo.WH);
                });
            }
        }

        private void UpdateSkuLocAsync(sku_loc skuLoc, DTO_LOGIN_USER_INFO user, string ssid, IWmsWorkContext unity)
        {
            // The warehouse config is resolved outside the delegate and captured for UpdataSkuLoc.
            WHConfigQueryDTO whModel = CommonMethod.GetWh(unity);
            var task = new TaskContextWithWh(unity);
            new ScopedTask(() =>
            {
                task.SetTaskContext();
                UpdataSkuLoc(skuLoc, user, ssid, whModel);
            });
        }

        private string MergeRuleCondition(params string[] ruleconditions)
        {
            // For ("A","B") this returns " A B "; with no arguments it returns two spaces.
            return " " + string.Join(" ", ruleconditions) + " ";
        }

        private putaway_task_detail GeneratePutawayTaskDetail(putaway_detail putawaydetail, decimal availPutwayQty, string suggestLoc, PutawayTaskInfo putawayTaskInfo)
        {

            // LOC starts out equal to the suggested location, PT_LINE_ID takes the detail's
            // LINE_ID, and TO_LPN_ID comes from the task info.
            return new putaway_task_detail()
            {
                RECEIPT_ID = putawaydetail.RECEIPT_ID,
                RECEIPT_LINE_ID = putawaydetail.RECEIPT_LINE_ID,
                PT_LINE_ID = putawaydetail.LINE_ID,
                LOC = suggestLoc,
                SUGGEST_LOC = suggestLoc,
                PUTAWAY_QTY = availPutwayQty,
                LOT = putawaydetail.LOT,
                KEY_LOT = putawaydetail.KEY_LOT,
                LPN_ID = putawaydetail.LPN_ID,
                CASE_ID = putawaydetail.CASE_ID,
                OWNER_ID = putawaydetail.OWNER_ID,
                SKU_OWNER_ID = putawaydetail.SKU_OWNER_ID,
                SKU_ID = putawaydetail.SKU_ID,
                TO_LPN_ID = putawayTaskInfo.ToLpnId
            };
        }

        private string GetKey(vinventory inv, PutawayTaskInfo putawayTaskInfo)
        {
            if (!putawayTaskInfo.IsSkuCombine)
            {
                // The parts are joined with no separator, so LOT "L1", LOC "A01", LPN "P9" and
                // CASE "C2" give "L1A01P9C2". A null part adds nothing.
                return $"{inv.LOT}{inv.LOC}{inv.LPN_ID}{inv.CASE_ID}";
            }
            else
            {
                return $"{inv.SKU_ID}{inv.LOC}";
            }
        }

        /// <summary>
        /// Builds the same key shape as the vinventory overload, but the LPN comes from lpnId
        /// rather than the detail.
        /// </summary>
        private string GetKey(putaway_detail inv, PutawayTaskInfo putawayTaskInfo, string lpnId)
        {
            if (!putawayTaskInfo.IsSkuCombine)
            {
                return $"{inv.LOT}{inv.LOC}{lpnId}{inv.CASE_ID}";
            }
            else
            {
                return $"{inv.SKU_ID}{inv.LOC}";
            }
        }

        private List<string> nextPutawayLocValid(List<string> putLocValids, string nextLocId, List<string> nextSuggestLocs)
        {
            // A list whose only entry is nextLocId is returned unchanged.
            if (!StringHelper.IsEmpty(putLocValids) && putLocValids.Count == 1 && putLocValids.Contains(nextLocId)) return putLocValids;

            if (!string.IsNullOrEmpty(nextLocId))
            {
                // Rotates the list to start just after nextLocId. For [A,B,C,D] and B, the index
                // becomes 2, giving [C,D] then [A,B], so the result is [C,D,A,B]. If nextLocId is
                // absent, the order stays.
                var putLocValidIndex = putLocValids.FindIndex(n => n == nextLocId);
                if (putLocValidIndex >= 0)
                {
                    putLocValidIndex += 1;

                    var resultLocValids = new List<string>();
                    resultLocValids.AddRange(putLocValids.Skip(putLocValidIndex));
                    resultLocValids.AddRange(putLocValids.Take(putLocValidIndex));
                    putLocValids = resultLocValids;
                }

                // If nextLocId was already suggested, it is removed from the returned list, so
                // [C,D,A,B] becomes [C,D,A].
                if (!StringHelper.IsEmpty(nextSuggestLocs) && nextSuggestLocs.Contains(nextLocId))
                {
                    nextSuggestLocs = nextSuggestLocs.Distinct().ToList(); //去重

                    nextSuggestLocs.Remove(nextLocId);
                    putLocValids.Remove(nextLocId);
                }
                else
                {
                    // Otherwise nextLocId is appended to the caller's own list.
                    nextSuggestLocs.Add(nextLocId);
                }
            }

            return putLocValids;
        }

        /// <summary>
        /// 记录上架策略排序字段日志
        /// </summary>
        /// <param name="putawayStrategyId">上架策略ID</param>
        public void BuildPutawayStrategySortLog(string putawayStrategyId, string busId, CrudRepositoryBase crud, ref Dictionary<string, List<string>> dicLogBusinessList)
        {
            var putawayStrategySorts = crud.GetByQuery<putaway_strategy_sort>(n => n.PUTAWAY_STRATEGY_ID == putawayStrategyId && n.IS_ACTIVE == "Y", true, false);
            if (putawayStrategySorts.Any())
            {
                // Rows are ordered by EXECUTE_SEQ_NO. Each becomes "table.field" followed by one
                // resource text for "ASC" and another for any other mode, and the entries are
                // joined with commas.
                var sortStr = string.Join(",", putawayStrategySorts.OrderBy(o => o.EXECUTE_SEQ_NO).Select(s => $"{s.TABLE_NAME_DESC}.{s.PUTAWAY_STRATEGY_FIELD_DES} {(s.PUTAWAY_STRATEGY_SORT_MODE == "ASC" ? C.R("Inbound_000067") : C.R("Inbound_000068"))}").ToArray());
                // busId must already be a key in dicLogBusinessList, or the indexer throws.
                // Nothing is logged when there are no active sort rows.
                dicLogBusinessList[busId].Add(string.Format(C.R("Inbound_000069"), sortStr));
            }
        }
    }

}
