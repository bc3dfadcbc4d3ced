/*
 * Suggests a putaway location for an LPN that is being received. GetRecevingDatas reads the LPN's
 * open receipt lines from the source picked by the shared _recevingType field: receipt detail
 * lines or palletized LPN lines. GetDatasSuggestLoc then sets a pack quantity on each line and
 * loads the usable locations. It searches inventory with looser and looser filters, and in the end
 * falls back to SkuPutawayRuleDetail.
 */
using System.Linq;
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using System.Data.Common;
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using System;
using Dapper;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using System.Data;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.DataAccess;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 根据配置去获取收货单详情
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private List<ReceiptUdfDetailDTO> GetRecevingDatas(QueryModel query)
        {
            // Filled only by the PALLETIZED_DETAIL branch; any other _recevingType value skips
            // both cases and returns null.
            List<ReceiptUdfDetailDTO> renDatas = new List<ReceiptUdfDetailDTO>();
            switch (_recevingType)
            {
                case "RECEIPT_DETAIL":
                    // This adds a condition to the caller's own QueryModel, leaving out lines
                    // whose receipt is already received, cancelled or closed.
                    query.Items.Add(new ConditionItem()
                    {
                        Field = "RECEIPT_STATUS_SC",
                        Method = QueryMethod.NOTIN,
                        Value = new int[]
                         {
                         ReceiptStatus.Received,
                         CommonStatus.Cancelled,
                         CommonStatus.Closed
                         }
                    });
                    var data = GetReceiptDetails(query).ToList();
                    // An empty result throws rather than returning an empty list, so callers of
                    // this branch only get lines back.
                    if (data == null || !data.Any()) throw new BusinessException(C.R("CustomsDeclaration_000153"));
                    // QTY is the open quantity. With expected 10, received 4 (null counts as 0)
                    // and rejected 1, it is 10 - 4 - 1 = 5. The trailing ?? 0 applies to the whole
                    // difference, so a null expected or rejected quantity gives 0.
                    return data.Select(s => new ReceiptUdfDetailDTO()
                    {
                        RECEIPT_ID = s.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = s.EXTERNAL_RECEIPT_ID,
                        OWNER_ID = s.OWNER_ID,
                        SKU_ID = s.SKU_ID,
                        SKU_NAME = s.SKU_NAME,
                        LPN_ID = s.LPN_ID,
                        LOT_ATTR01 = s.LOT_ATTR01,
                        LOT_ATTR02 = s.LOT_ATTR02,
                        PACK_ID = s.PACK_ID,
                        QTY = s.EXPECTED_QTY - (s.RECEIVED_QTY ?? 0) - s.REJECTED_QTY ?? 0
                    }).ToList();
                case "PALLETIZED_DETAIL":
                    // Both IS_RECEIVED conditions carry the same OrGroup, so a line with
                    // IS_RECEIVED null and one with "N" each meet one of them.
                    query.Items.Add(new ConditionItem() { Field = "IS_RECEIVED", Method = QueryMethod.EQ, Value = null, OrGroup = "IS_RECEIVED" });
                    query.Items.Add(new ConditionItem() { Field = "IS_RECEIVED", Method = QueryMethod.EQ, Value = "N", OrGroup = "IS_RECEIVED" });
                    var data1 = GetReceiptDetailLpns(query).ToList();
                    if (data1 == null || !data1.Any()) throw new BusinessException(C.R("CustomsDeclaration_000154"));
                    data1.ForEach(s => {
                        // QTY is then overwritten with the palletized quantity, with null treated
                        // as 0.
                        ReceiptUdfDetailDTO detailDTO = SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<receipt_detail_lpn, ReceiptUdfDetailDTO>(s);
                        detailDTO.QTY = s.PALLETIZED_QTY ?? 0;
                        renDatas.Add(detailDTO);
                    });
                    // Receipt IDs are made distinct so that each receipt header is fetched only
                    // once for the lookup below.
                    var rIds = renDatas.Select(s => s.RECEIPT_ID).ToList().Distinct().ToList();
                    var receiptDatas = GetReceipts(new QueryModel()
                    {
                        Items = new List<ConditionItem>() {
                            new ConditionItem() { Field= "RECEIPT_ID", Method = QueryMethod.IN, Value = rIds }
                        }
                    });
                    renDatas.ForEach(f => {
                        // First throws if a line's RECEIPT_ID has no header among receiptDatas.
                        f.EXTERNAL_RECEIPT_ID = receiptDatas.First(f1 => f1.RECEIPT_ID == f.RECEIPT_ID).EXTERNAL_RECEIPT_ID;
                    });
                    return renDatas;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// 查询LPN建议库位
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        public ReceiptSearchSuggestLoc GetDatasSuggestLoc(string lpn)
        {
            // Runs before any query, so the receiving-type check comes before the LPN is looked
            // at.
            CheckRecevingType();
            if (string.IsNullOrEmpty(lpn)) throw new BusinessException(C.R("CustomsDeclaration_000155"));
            ReceiptSearchSuggestLoc receiptSearchSuggestLoc = new ReceiptSearchSuggestLoc();
            receiptSearchSuggestLoc.LPN_ID = lpn;
            receiptSearchSuggestLoc.RECEIVING_TYPE = _recevingType;
            // Only lines whose LPN_ID equals the scanned LPN are read, from whichever source
            // _recevingType selects.
            var detailDatas = GetRecevingDatas(new QueryModel()
            {
                Items = new List<ConditionItem>() {
                    new ConditionItem() { Field= "LPN_ID", Method = QueryMethod.EQ, Value = lpn }
                }
            });
            if (detailDatas != null && detailDatas.Any())
            {
                var packIds = detailDatas.Select(n => n.PACK_ID).ToList().RemoveNull().ToList();
                // Only pack details at PACK_LEVEL "3" are loaded, and all packs are fetched in one
                // query, not one query per line.
                var packDetails = _repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID) && n.PACK_LEVEL == "3",true,false);
                pack_detail tempDetail = null;
                detailDatas.ForEach(n => {
                    // A pack with no level "3" detail finds no match here. Lines whose PACK_ID is
                    // null were left out of packIds, so those lines find no match as well.
                    tempDetail = packDetails.FirstOrDefault(p => p.PACK_ID == n.PACK_ID);
                    // A missing detail or a PACK_QTY of 0 gives 1. A level "3" detail with
                    // PACK_QTY 12 gives 12.
                    n.PACK_QTY = (tempDetail?.PACK_QTY ?? 0) == 0 ? 1 : (tempDetail.PACK_QTY??0);
                });
            }
            receiptSearchSuggestLoc.DETAILS = detailDatas;
            // The candidate locations are case, piece, case-piece and storage locations with
            // STATUS "OK", sorted by PT_LOGICAL_LOC. This order breaks ties in every search below.
            var locs = _repo.GetQueryableByQuery<location>(q => new string[] { "CaseLoc", "PieceLoc", "CasePieceLoc", "StorageLoc" }.Contains(q.LOC_USAGE_SC) && q.STATUS == "OK",false).OrderBy(o=>o.PT_LOGICAL_LOC).Select(s => s.LOC).ToList();
            // A stage only takes effect if it finds stock at a candidate location. The first stage
            // matches stock on both lot attributes of the LPN's lines.
            var lotAttr01s = detailDatas.Select(s => s.LOT_ATTR01).ToList().Distinct().ToList();
            var lotAttr02s = detailDatas.Select(s => s.LOT_ATTR02).ToList().Distinct().ToList();
            QueryModel query = new QueryModel();
            query.Items.Add(new ConditionItem() { Field = "LOT_ATTR01", Method = QueryMethod.IN, Value = lotAttr01s });
            query.Items.Add(new ConditionItem() { Field = "LOT_ATTR02", Method = QueryMethod.IN, Value = lotAttr02s });
            var invQueryDatas = GetReadInvDatas(query)
                              .ToList();
            if (invQueryDatas != null && invQueryDatas.Any() && invQueryDatas.Any(w => locs.Contains(w.LOC)))
            {
                // Rows at candidate locations are grouped by AVAILABLE_QTY, and the group with the
                // smallest quantity wins. Example: A holds 5 while B and C hold 2 each, so B or C
                // is chosen, whichever comes first by PT_LOGICAL_LOC.
                var invLocs = invQueryDatas.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).First().Value.Distinct().ToList();
                receiptSearchSuggestLoc.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w))
                                          .FirstOrDefault();
            }
            if(string.IsNullOrEmpty(receiptSearchSuggestLoc.SUGGEST_LOC))
            {
                // The same QueryModel is reused, so this second search still filters on LOT_ATTR01
                // and only drops LOT_ATTR02.
                query.Items.RemoveAll(r => r.Field == "LOT_ATTR02");
                invQueryDatas = GetReadInvDatas(query)
                             .ToList();
                if (invQueryDatas != null && invQueryDatas.Any() && invQueryDatas.Any(w => locs.Contains(w.LOC)))
                {
                    var invLocs = invQueryDatas.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).First().Value.Distinct().ToList();
                    receiptSearchSuggestLoc.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w))
                                              .FirstOrDefault();
                }
            }
            if (string.IsNullOrEmpty(receiptSearchSuggestLoc.SUGGEST_LOC))
            {
                var ownerIds= detailDatas.Select(s => s.OWNER_ID).ToList().Distinct().ToList();
                var skuIds = detailDatas.Select(s => s.SKU_ID).ToList().Distinct().ToList();
                // The lot filters are cleared, so the third search matches any stock of the same
                // owners and SKUs.
                query.Items.Clear();
                query.Items.Add(new ConditionItem() { Field = "OWNER_ID", Method = QueryMethod.IN, Value = ownerIds });
                query.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.IN, Value = skuIds });
                invQueryDatas = GetReadInvDatas(query)
                            .ToList();
                if (invQueryDatas != null && invQueryDatas.Any() && invQueryDatas.Any(w => locs.Contains(w.LOC)))
                {
                    var invLocs = invQueryDatas.Where(w => locs.Contains(w.LOC)).GroupBy(g => g.AVAILABLE_QTY).ToDictionary(k => k.Key, v => v.Select(s => s.LOC)).OrderBy(o => o.Key).First().Value.Distinct().ToList();
                    receiptSearchSuggestLoc.SUGGEST_LOC = locs.Where(w => invLocs.Contains(w))
                                              .FirstOrDefault();
                }
            }
            if (string.IsNullOrEmpty(receiptSearchSuggestLoc.SUGGEST_LOC))
            {
                // When none of the three inventory searches gives a location, the SKU putaway
                // rules are asked, with the same lines and candidate list.
                receiptSearchSuggestLoc.SUGGEST_LOC= SkuPutawayRuleDetail(detailDatas, locs);
            }
            // SUGGEST_LOC may still be empty here. The result is returned with the details either
            // way.
            return receiptSearchSuggestLoc;
        }

    }
}
