/*
 * Runs batch receiving for inbound receipts and updates their receiving locations. Entry points
 * that take receipt and line ids look up the receipt's pallet (LPN) rows and pass the pallets'
 * line ids to PalletizedBatchReceiving, or fall back to a plain BatchReceiving overload when no
 * pallet rows match. The BatchPalletizedReceiving overload that takes a work context loads detail
 * lines, lots and unreceived pallets, builds one history per pallet, fills the owner and receipt
 * caches, and then calls Receiving once per receipt. UpdateReceivingLoc sets LOC on detail and
 * pallet rows and commits only when every requested line passes its checks. Outcomes come back as
 * SyncResult rows with IS_OK "Y" or "N".
 */
using Microsoft.AspNetCore.Http.Features;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.DataModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Info;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore;
using SCM.RoleManage.DTO;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库管理 服务实现服务类
    /// </summary>
    public partial class InboundInfoService
    {
        /// <summary>
        /// Receives the unreceived pallets of one or more receipts through the given work context.
        /// It returns one SyncResult per receipt, or a single failure when no detail lines are
        /// found.
        /// </summary>
        public List<SyncResult> BatchPalletizedReceiving(IWmsWorkContext unity, string ids, string rdlLineids)
        {
            var results = new List<SyncResult>();
            var details1 = new List<receipt_detail>();
            var details2 = new List<receipt_detail_lot>();
            var details3 = new List<receipt_detail_lpn>();
            var cacheReceiptInfo = unity.Resolve<CacheReceiptInfo>();
            var dal1 = unity.Resolve<CrudRepository<receipt_detail>>();
            var dal2 = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var dal3 = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Empty entries are dropped, so "A,,B" gives two receipt ids.
            var idlist = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // The whole-receipt path is taken for several receipts, or when no line filter is
            // given ("" or "0"); line ids are honoured only for a single receipt. For example, ids
            // "R1,R2" with lines "3" still loads every line of both receipts.
            if (idlist.Count > 1 || string.IsNullOrEmpty(rdlLineids) || rdlLineids == "0")
            {
                details1 = dal1.GetByQuery(n => idlist.Contains(n.RECEIPT_ID));
                details3 = dal3.GetByQuery(n => idlist.Contains(n.RECEIPT_ID) && n.IS_RECEIVED != "Y");
                details2 = dal2.GetByQuery(n => idlist.Contains(n.RECEIPT_ID));
            }
            else
            {
                // Each line id goes through Convert.ToInt32 before becoming a decimal, so "1,3"
                // gives 1m and 3m, and text that is not an integer throws a FormatException.
                var rdlLineidArr = rdlLineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new decimal(Convert.ToInt32(s))).ToArray();
                // In this branch the lines to receive are the requested ones that still have
                // unreceived pallets on this receipt; detail lines and lots are then narrowed to those lines.
                var receiptId = idlist.FirstOrDefault();
                // The receipt and the received flag are filtered in the query; the requested line
                // ids are then filtered in memory on RECEIPT_LINE_ID.
                details3 = dal3.GetByQuery(n => n.RECEIPT_ID == receiptId && n.IS_RECEIVED != "Y").Where(n => rdlLineidArr.Contains(n.RECEIPT_LINE_ID)).ToList();
                var lines = details3.Select(n => n.RECEIPT_LINE_ID).Distinct().ToArray();
                details1 = dal1.GetByQuery(d => d.RECEIPT_ID == receiptId && lines.Contains(d.LINE_ID));
                details2 = dal2.GetByQuery(d => d.RECEIPT_ID == receiptId && lines.Contains(d.LINE_ID)); ;
            }

            // In the single-receipt path, this also happens when none of the requested lines has
            // an unreceived pallet. DATA_ID is then the whole ids string, not one receipt.
            if (details1.Count == 0)
            {
                results.Add(new SyncResult { DATA_ID = ids, IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000213") });
            }
            else
            {
                var function = unity.Resolve<InboundFunction>();

                // One history entry per unreceived pallet, each paired with the detail line and
                // lot of the pallet's own line.
                var skusGroups = details3.GroupBy(n => n.RECEIPT_ID);
                var histories = new List<ReceiptDetailHistoryEditDTO>();
                foreach (var group in skusGroups)
                {
                    // FirstOrDefault can return null for the detail or the lot when no row shares
                    // the pallet's line, and that null is passed on to
                    // GenerateReceiptDetailHistory.
                    histories.AddRange(group.Select(n => function.GenerateReceiptDetailHistory(
                        details1.FirstOrDefault(d => d.RECEIPT_ID == group.Key && d.LINE_ID == n.RECEIPT_LINE_ID), n,
                        details2.FirstOrDefault(d => d.RECEIPT_ID == group.Key && d.LINE_ID == n.RECEIPT_LINE_ID))));
                }

                var receipts = details1.GroupBy(n => n.RECEIPT_ID);

                var owners = details1.GroupBy(n => n.OWNER_ID);
                var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                var _owners = new string[owners.Count()];
                var index = 0;
                var details1Skus = new List<string>(); //获取商品对应的批次模板Id集，用来查询批次模板定义(下面多处使用)
                // For each owner, SKU, location, rule, UDF, barcode and alias data for its
                // distinct SKUs is cached. GetSkus then reads the cached SKUs back to collect
                // their lot template ids.
                foreach (var item in owners)
                {
                    var skus = item.Select(n => n.SKU_ID).Distinct().ToArray();
                    cacheOwnerInfo.AddSkus(item.Key, skus);
                    cacheOwnerInfo.AddSkuLocs(item.Key, skus);
                    cacheOwnerInfo.AddSkuRules(item.Key, skus);
                    cacheOwnerInfo.AddSkuUdfs(item.Key, skus);
                    cacheOwnerInfo.AddSkuBarcodes(item.Key, skus);
                    cacheOwnerInfo.AddSkuAlias(item.Key, skus);
                    _owners[index++] = item.Key;

                    var _skus = cacheOwnerInfo.GetSkus(item.Key);
                    details1Skus.AddRange(_skus.Select(n => n.LOT_TEMPLATE_ID).Distinct());
                }
                // Template ids are deduplicated across all owners so they are loaded in one call.
                cacheOwnerInfo.AddLotTemplateDetails(details1Skus.Distinct().ToArray());
                cacheOwnerInfo.AddOwners(_owners, false);
                cacheOwnerInfo.AddOwnerAltSettings(_owners);

                // Each receipt is received on its own. A failure on one receipt adds an "N" result
                // and the loop moves on to the next.
                foreach (var group in receipts)
                {
                    cacheReceiptInfo.Set(group.Key);
                    // Every detail line is mapped to a null lot attribute. Histories and lots are
                    // narrowed to this receipt, and the cache was set for this receipt on the line
                    // above.
                    var result = this.Receiving(unity, group.Key,
                         group.ToList().ToDictionary(n => n, n => (LotAttributeEditDTO)null),
                         histories.Where(n => n.RECEIPT_ID == group.Key).ToList(), null, C.R("InboundInfoService_000214"),
                         details2.Where(n => n.RECEIPT_ID == group.Key).ToList(), cacheReceiptInfo, true);
                    // Receiving returns a null or empty string on success and error text
                    // otherwise.
                    if (string.IsNullOrEmpty(result))
                    {
                        results.Add(new SyncResult { DATA_ID = group.Key, IS_OK = "Y" });
                    }
                    else
                    {
                        results.Add(new SyncResult { DATA_ID = group.Key, IS_OK = "N", ERROR_MSG = result });
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Receives the pallets that carry one LPN on one receipt, in a child container created for
        /// this call.
        /// </summary>
        public List<SyncResult> BatchLPNReceiving(string id, string lpn)
        {
            WHConfigQueryDTO wh = null;

            // wh starts as null and is passed by ref to the container factory.
            using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = childContainer.WorkContext as IWmsWorkContext;
                var dal = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
                var search = new SearchParameters();
                // Only the first 9999 matching pallet rows are read.
                search.PageInfo.PageSize = 9999;
                search.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.EqualTo, Value = lpn });
                search.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.EqualTo, Value = id });

                var lpns = dal.GetByPage(search).ToList();
                // The query fixes RECEIPT_ID to id, so there is at most one group.
                var data = lpns.GroupBy(p => new { p.RECEIPT_ID }).ToDictionary(p => p.Key, v => v.ToList());
                var results = new List<SyncResult>();
                foreach (var item in data)
                {
                    var lineid = (string.Join(",", item.Value.Select(p => p.LINE_ID).Distinct().ToArray()));
                    // string.Join never returns null and each group has at least one row, so this
                    // check passes whenever a group exists. Count() counts characters here.
                    if (lineid != null && lineid.Count() > 0)
                    {
                        // The pallets' distinct LINE_ID values are passed comma-joined, with no
                        // warehouse config.
                        results.AddRange(this.PalletizedBatchReceiving(id, lineid, null));
                    }
                }
                return results;
            }

        }
        /// <summary>
        /// Sets the receiving location, then receives every listed receipt in full through
        /// PalletizedBatchReceiving, using the warehouse config resolved from the instance's
        /// container.
        /// </summary>
        public List<SyncResult> BatchPalletizedReceiving(List<string> receiptIds, string recevingLoc)
        {
            // Runs once, before the loop, so every receipt in the batch is handled after the
            // location is set.
            SetRecevingLoc(recevingLoc);
            var wh = unity.Resolve<WHConfigQueryDTO>();
            var results = new List<SyncResult>();
            foreach (var item in receiptIds)
            {
                results.AddRange(this.PalletizedBatchReceiving(item, string.Empty, wh));
            }
            return results;
        }
        /// <summary>
        /// Logs a begin event, then receives through the pallet path when the receipt or the
        /// requested lines have pallet rows, and through the plain BatchReceiving overload
        /// otherwise.
        /// </summary>
        public List<SyncResult> BatchReceiving(string id, string lineid, WHConfigQueryDTO wh = null)
        {
            using (var childContainer = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = childContainer.WorkContext as IWmsWorkContext;
                // The receiving type is BatchReceiving when lineid is blank and
                // BatchReceivingDetail otherwise, so "0" is logged as a detail receiving even
                // though it is not used as a filter below.
                MessageTool.SaveBeginEventLog("WMS", "批量收货", new
                {
                    WarehouseId = wh.WH_GID,
                    ReceiptId = id,
                    LineId = lineid,
                    ReceivingType = string.IsNullOrWhiteSpace(lineid) ? ReceivingType.BatchReceiving : ReceivingType.BatchReceivingDetail
                }.JsonSerializer(), UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                var dal = unity.Resolve<CrudRepository<receipt_detail_lpn>>();
                var search = new SearchParameters();
                search.PageInfo.PageSize = 9999;
                search.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.EqualTo, Value = id });
                // "" and "0" both mean the whole receipt.
                if (!string.IsNullOrEmpty(lineid) && lineid != "0")
                {
                    // Parsed with decimal.Parse, so text that is not a number throws.
                    var rdlLineidArr = lineid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToArray();
                    search.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_LINE_ID", Method = QueryMethod.In, Value = rdlLineidArr });
                }
                // The received flag is not filtered here, so pallets that are already received
                // also choose the pallet path.
                var lpns = dal.GetByPage(search).ToList();
                if (lpns.Count > 0)
                {
                    // The pallets' distinct LINE_ID values, not the requested ids, are passed on.
                    return PalletizedBatchReceiving(id, string.Join(",", lpns.Select(s => s.LINE_ID).Distinct().ToArray()));
                }

                return this.BatchReceiving(id, lineid, unity, wh);
            }

        }

        /// <summary>
        /// Sets LOC on the listed detail lines and on their pallets, then saves only if no line
        /// failed.
        /// </summary>
        public List<SyncResult> UpdateReceivingLoc(string receiptId, string lineIds, string loc, WHConfigQueryDTO wh = null)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);

            var results = new List<SyncResult>();
            var dal = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var details = dal.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(receiptId));
            var lpns = dal.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == receiptId);

            // Entries are not stripped of empties, so every entry must parse as a decimal below;
            // Convert.ToDecimal throws on an empty entry.
            foreach (var lineid in lineIds.Split(','))
            {
                var detail = details.FirstOrDefault(n => n.LINE_ID == Convert.ToDecimal(lineid));
                // A missing line records a failure and skips its pallets.
                if (detail == null) { results.Add(new SyncResult { DATA_ID = receiptId, DATA_LINE_ID = lineid.ToString(), IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000217") }); continue; }

                // Received and closed lines keep their LOC and record a failure. Their pallets are
                // still given the new LOC in memory below.
                if (detail.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Received) || detail.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed))
                {
                    var ct = detail.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Received)
                       ? C.R("BaseInfoService_000062")
                       : C.R("BaseInfoService_000065");

                    results.Add(new SyncResult { DATA_ID = receiptId, DATA_LINE_ID = detail.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000218"), ct) });
                }
                else
                {
                    detail.LOC = loc;
                }

                // Pallets are matched on RECEIPT_LINE_ID, while detail lines are matched on
                // LINE_ID.
                var _lpns = lpns.Where(n => n.RECEIPT_LINE_ID == Convert.ToDecimal(lineid)).ToList();
                if (_lpns != null && _lpns.Count() != 0)
                {
                    _lpns.ForEach(n => { n.LOC = loc; });
                }
            }

            if (!results.Any(s => s.IS_OK == "N"))
            {
                unitOfWork.Commit(true);
                results.Add(new SyncResult { DATA_ID = receiptId, IS_OK = "Y", ERROR_MSG = C.R("InboundInfoService_000219") });
            }

            return results;
        }
    }
}
