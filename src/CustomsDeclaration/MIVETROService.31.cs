/*
 * Suggests a put-away location for the pallet (LPN) being received and returns it with the
 * pallet's unreceived lines. The lines are loaded by GetRecevingDatas2, which reads _recevingType
 * to choose between receipt detail lines and palletized lines. Palletized lines also take fields
 * from receipt headers and receipt history. Inventory in eligible locations is then searched with
 * looser and looser filters: both batch attributes, then the first attribute only, then owner and
 * item. If none of these finds a location, a SKU put-away rule decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.IService;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model;
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.CRSProject;
using SCM.WMS7.DTO.Enum.CustomsDeclarationEnum;
using System.Transactions;
using SCM.WMS7.Service.Tpc;
using SCM.WMS7.DTO.Tpc;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Utility.Changelogs;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        public ReceiptSearchSuggestLoc GetDatasSuggestLoc2(string lpn)
        {
            // Runs before _recevingType is copied into the result and read by GetRecevingDatas2,
            // and before the LPN check below.
            CheckRecevingType();
            if (string.IsNullOrEmpty(lpn))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000155"));
            }
            ReceiptSearchSuggestLoc result = new ReceiptSearchSuggestLoc();
            result.LPN_ID = lpn;
            result.RECEIVING_TYPE = _recevingType;
            // Loads every line on the LPN. GetRecevingDatas2 throws a BusinessException when the
            // chosen source has no rows.
            var details = GetRecevingDatas2(new QueryModel()
            {
                Items = new List<ConditionItem>()
                    {
                        new ConditionItem
                        {
                            Field = "LPN_ID",
                            Method = QueryMethod.Equal,
                            Value = lpn
                        }
                    }
            });
            // Only unreceived lines are returned to the caller. The batch, owner and SKU searches
            // below still use all loaded lines, received ones included.
            result.DETAILS = details.Where(w => w.IS_RECEIVED != "Y").ToList();
            // Candidate locations must have one of the four usages and status OK. Their
            // PT_LOGICAL_LOC order breaks ties when several inventory locations qualify.
            List<string> locs = _repo.GetQueryableByQuery<location>(q => new string[] { "CaseLoc", "PieceLoc", "CasePieceLoc", "StorageLoc" }.Contains(q.LOC_USAGE_SC) && q.STATUS == "OK", false).OrderBy(o => o.PT_LOGICAL_LOC).Select(s => s.LOC).ToList();
            // Distinct batch values across the pallet's lines feed the In conditions below.
            var batchs1 = details.Select(s => s.LOT_ATTR01).Distinct().ToList();
            var batchs2 = details.Select(s => s.LOT_ATTR02).Distinct().ToList();
            QueryModel invQuery = new QueryModel();
            invQuery.Items.Add(new ConditionItem
            {
                Field = "LOT_ATTR01",
                Method = QueryMethod.In,
                Value = batchs1
            });
            invQuery.Items.Add(new ConditionItem
            {
                Field = "LOT_ATTR02",
                Method = QueryMethod.In,
                Value = batchs2
            });
            // The two In conditions are separate. A row matches when its two values each appear
            // somewhere in the lists, even if they come from different pallet lines.
            var invs = GetReadInvDatas(invQuery).ToList();
            if (invs != null && invs.Any() && invs.Any(w => locs.Contains(w.LOC)))
            {
                // Groups inventory in candidate locations by AVAILABLE_QTY and keeps the locations
                // of the smallest group. Example: rows at A with quantity 5, B with 2 and C with 2
                // give {B, C}.
                var invLocs = invs.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).Select(s => s.Value).First().Distinct().ToList();
                // Of the kept locations, takes the first in PT_LOGICAL_LOC order. In the example,
                // B wins if it sorts before C.
                result.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w)).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(result.SUGGEST_LOC))
            {
                // Second pass reuses invQuery without the LOT_ATTR02 condition, so only the first
                // batch attribute must match.
                invQuery.Items.RemoveAll(r => r.Field == "LOT_ATTR02");
                invs = GetReadInvDatas(invQuery).ToList();
                if (invs != null && invs.Any() && invs.Any(w => locs.Contains(w.LOC)))
                {
                    var invLocs = invs.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).Select(s => s.Value).First().Distinct().ToList();
                    result.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w)).FirstOrDefault();
                }
            }
            if (string.IsNullOrEmpty(result.SUGGEST_LOC))
            {
                // Third pass ignores batches and accepts inventory of any owner and item found on
                // the pallet.
                var owners = details.Select(s => s.OWNER_ID).Distinct().ToList();
                var skus = details.Select(s => s.SKU_ID).Distinct().ToList();
                // Clearing is needed because the LOT_ATTR01 condition is still present from the
                // second pass.
                invQuery.Items.Clear();
                invQuery.Items.Add(new ConditionItem
                {
                    Field = "OWNER_ID",
                    Method = QueryMethod.In,
                    Value = owners
                });
                invQuery.Items.Add(new ConditionItem
                {
                    Field = "SKU_ID",
                    Method = QueryMethod.In,
                    Value = skus
                });
                invs = GetReadInvDatas(invQuery).ToList();
                if (invs != null && invs.Any() && invs.Any(w => locs.Contains(w.LOC)))
                {
                    var invLocs = invs.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).Select(s => s.Value).First().Distinct().ToList();
                    result.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w)).FirstOrDefault();
                }
            }
            if (string.IsNullOrEmpty(result.SUGGEST_LOC))
            {
                // Last resort when no inventory match was found. It receives the same lines and
                // ordered candidate locations.
                result.SUGGEST_LOC = SkuPutawayRuleDetail(details, locs);
            }
            return result;
        }

        /// <summary>
        /// Maps the rows of the source chosen by _recevingType onto ReceiptUdfDetailDTO. Any other
        /// type value falls through to return null.
        /// </summary>
        private List<ReceiptUdfDetailDTO> GetRecevingDatas2(QueryModel query)
        {
            switch (_recevingType)
            {
                case "RECEIPT_DETAIL":
                    // Adds the condition to the caller's QueryModel itself, so receipts already
                    // received, cancelled or closed are excluded.
                    query.Items.Add(new ConditionItem
                    {
                        Field = "RECEIPT_STATUS_SC",
                        Method = QueryMethod.NotIn,
                        Value = new int[] { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed }
                    });
                    var receiptDetails = GetReceiptDetails(query).ToList();
                    if (receiptDetails == null || !receiptDetails.Any())
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000153"));
                    }
                    // QTY is what is still expected, with missing values counted as 0. Example:
                    // expected 10, received 3, rejected 2 gives 5. IS_RECEIVED is always "N" here,
                    // so every such line passes the filter in GetDatasSuggestLoc2.
                    return receiptDetails.Select(s => new ReceiptUdfDetailDTO
                    {
                        RECEIPT_ID = s.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = s.EXTERNAL_RECEIPT_ID,
                        OWNER_ID = s.OWNER_ID,
                        SKU_ID = s.SKU_ID,
                        SKU_NAME = s.SKU_NAME,
                        LPN_ID = s.LPN_ID,
                        LOT_ATTR01 = s.LOT_ATTR01,
                        LOT_ATTR02 = s.LOT_ATTR02,
                        QTY = s.EXPECTED_QTY.GetValueOrDefault() - s.RECEIVED_QTY.GetValueOrDefault() - s.REJECTED_QTY,
                        IS_RECEIVED = "N"
                    }).ToList();
                case "PALLETIZED_DETAIL":
                    // No status condition is added on this path; whether a line is received comes
                    // from each row's IS_RECEIVED.
                    var palletizedDetails = GetReceiptDetailLpns(query).ToList();
                    if (palletizedDetails == null || !palletizedDetails.Any())
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000154"));
                    }
                    var result = palletizedDetails.Select(s => new ReceiptUdfDetailDTO
                    {
                        RECEIPT_ID = s.RECEIPT_ID,
                        OWNER_ID = s.OWNER_ID,
                        SKU_ID = s.SKU_ID,
                        SKU_NAME = s.SKU_NAME,
                        LPN_ID = s.LPN_ID,
                        LOT_ATTR01 = s.LOT_ATTR01,
                        LOT_ATTR02 = s.LOT_ATTR02,
                        QTY = s.PALLETIZED_QTY.GetValueOrDefault(),
                        IS_RECEIVED = s.IS_RECEIVED,
                        LINE_ID = s.LINE_ID,
                        RECEIPT_LINE_ID = s.RECEIPT_LINE_ID
                    }).ToList();
                    // Headers and history rows for all receipts on the pallet are fetched in two
                    // batched queries, not one query per line.
                    var receiptIds = result.Select(s => s.RECEIPT_ID).Distinct().ToList();
                    var receiptDatas = GetReceipts(new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem{
                                Field="RECEIPT_ID",
                                Method=QueryMethod.In,
                                Value=receiptIds
                            }
                        }
                    });
                    var receiptDetailDatas = GetReceiptDetailHistorys(new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem{
                                Field="RECEIPT_ID",
                                Method=QueryMethod.In,
                                Value=receiptIds
                            }
                        }
                    });
                    // Each palletized line is enriched with its receipt header and its earliest
                    // history row for the same owner, item and batch values. If the header is
                    // missing, FirstOrDefault yields null and the property read fails; a missing
                    // history row leaves the history fields unset.
                    result.ForEach(Detail =>
                    {
                        var receipt = receiptDatas.Where(w =>
                        w.RECEIPT_ID == Detail.RECEIPT_ID
                      ).FirstOrDefault();
                        Detail.EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID;
                        //取第一次入庫作業日期，
                        var receiptDetailData = receiptDetailDatas.Where(w =>
                        w.RECEIPT_ID == Detail.RECEIPT_ID
                        && w.SKU_ID == Detail.SKU_ID
                        && w.OWNER_ID == Detail.OWNER_ID
                        && w.LOT_ATTR01 == Detail.LOT_ATTR01
                        && w.LOT_ATTR02 == Detail.LOT_ATTR02
                      ).OrderBy(o => o.HISTORY_ID).FirstOrDefault();
                        if (receiptDetailData != null)
                        {
                        // Uses RECEIVING_DATE when RECEIVING_ON is empty.
                        Detail.RECEIVING_ON = receiptDetailData.RECEIVING_ON.HasValue ? receiptDetailData.RECEIVING_ON.Value : receiptDetailData.RECEIVING_DATE;
                        Detail.DN_NO = receiptDetailData.DN_NO;
                        Detail.ORGINBOUND_ORDER_ID = receiptDetailData.ORGINBOUND_ORDER_ID;
                        Detail.REASON_ID = receiptDetailData.REASON_ID;
                        Detail.REASON_DESCR = receiptDetailData.REASON_DESCR;
                        Detail.SKU_TYPE = receiptDetailData.SKU_TYPE;
                        Detail.COMPLETE_ON = receiptDetailData.COMPLETE_ON;
                        }
                    });
                    return result;
            }
            // Reached only when _recevingType is neither "RECEIPT_DETAIL" nor "PALLETIZED_DETAIL".
            return null;
        }
    }
}
