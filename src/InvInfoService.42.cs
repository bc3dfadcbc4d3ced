/*
 * Builds one inventory-count detail row for an item scanned during a count and picks the stock
 * record it is matched against. GetWithoutOvergeDetailData reads the count rule and the SKU's
 * difference rule, then narrows a vinventory_location query by lot attributes, pallet and case,
 * and then by location, zone, area or whole warehouse. GetOverageInv takes the first row in lot
 * order. GetNextLineId numbers the row unless a line ID is passed in. GenerateInvCountDetail fills
 * the row from the stock record and its lot attributes or, when those are absent, from the scan,
 * while two setters store instance state for other members of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 帮助方法,校验

        /// <summary>
        /// Returns an unsaved detail row. It carries stock quantities only when a stock record was
        /// found under the match dimension; otherwise INV_QTY stays 0, or the row is built from the
        /// scan alone with IS_WITHOUT_OVERAGE "E" when no stock matches at all.
        /// </summary>
        private inv_count_detail GetWithoutOvergeDetailData(inv_count invCount, string type, string loc, InvCountScanPara scanInfo, decimal? lineId = null)
        { 
            var detailCrud = pubunity.CR<CrudRepository<inv_count_detail>>();
            var baseCrud = pubunity.Resolve<CrudRepositoryBase>();
            var skuPackSrv = pubunity.Resolve<ISkuPackService>();

            // The count rule is required, because its IS_WITHOUT_OVERAGE_NO_INV flag decides below
            // whether a scan with no matching stock may still produce a row.
            var invCountRule = baseCrud.GetByID<inv_count_rule>(invCount.INVCOUNT_RULE_ID);
            if (invCountRule == null)
            {
                throw new BusinessException(C.R("InvInfoService_000673"));
            }

            // True makes GetOverageInv sort LOT descending, so the highest lot number is taken
            // first; the difference rule can switch this to ascending.
            bool isNextLotOverage = true;//超盘下一批次
            inv_count_difference_rule? invCountDifferenceRule = null;
            if (!string.IsNullOrEmpty(scanInfo.skuid))
            {
                var baseCrudDiffer = pubunity.CR<CrudRepository<inv_count_difference_rule>>();
                var skuRuleCrud = pubunity.CR<CrudRepository<sku_rule>>();
                // The SKU rule is looked up by the count's SKU owner and the scanned SKU, and its
                // difference-rule ID links to the per-SKU overage settings.
                var skuRule = skuRuleCrud.GetByID(invCount.SKU_OWNER_ID, scanInfo.skuid);//查货权的element值或者基础规则

                if (!string.IsNullOrEmpty(skuRule.INVCOUNT_DIFFER_RULE_ID))
                {
                    invCountDifferenceRule = baseCrudDiffer.GetByID(skuRule.INVCOUNT_DIFFER_RULE_ID);//盘点差异化规则
                }
                // Only the exact value "Y" selects ascending lot order; any other value or a
                // missing rule keeps the descending default.
                if (invCountDifferenceRule != null && invCountDifferenceRule.IS_OVERAGE_EARLIEST == "Y")
                {//最早有效期下一批次
                    isNextLotOverage = false;
                }
            }

            var invLocLpnCaseCrud = pubunity.CR<CrudRepository<vinventory_location>>();
            var lotCrud = pubunity.CR<CrudRepository<lot_attribute>>();

            // Builds a lot_attribute filter from the scanned batch fields; HasExpression below
            // shows whether any of them produced a condition.
            var lotExp = new DefaultLambdaExpression<lot_attribute>();
            lotExp.Build(new lot_attribute()
            {
                SKU_ID = scanInfo.skuid,
                EXTERNAL_LOT = scanInfo.externallot,
                PRODUCE_DATE = scanInfo.producedate,
                EXPIRE_DATE = scanInfo.expiredate,
                LOT_ATTR01 = scanInfo.lotattr01,
                LOT_ATTR02 = scanInfo.lotattr02,
                LOT_ATTR03 = scanInfo.lotattr03,
                LOT_ATTR04 = scanInfo.lotattr04,
                LOT_ATTR05 = scanInfo.lotattr05,
                LOT_ATTR06 = scanInfo.lotattr06,
                LOT_ATTR07 = scanInfo.lotattr07,
                LOT_ATTR08 = scanInfo.lotattr08,
                LOT_ATTR09 = scanInfo.lotattr09,
                LOT_ATTR10 = scanInfo.lotattr10,
                LOT_ATTR11 = scanInfo.lotattr11,
                LOT_ATTR12 = scanInfo.lotattr12,
                LOT_ATTR13 = scanInfo.lotattr13,
                LOT_ATTR14 = scanInfo.lotattr14,
                LOT_ATTR15 = scanInfo.lotattr15,
                STORAGE_LOCATION = scanInfo.storagelocation,
                FACTORY_CODE = scanInfo.factorycode,
                SKU_PROPERTY = scanInfo.skuproperty
            });
            // The owner condition is added only when at least one scanned attribute produced a
            // filter, so an owner alone never triggers a lot lookup.
            if (lotExp.HasExpression())
            {
                lotExp.Append(n => n.OWNER_ID == invCount.OWNER_ID);
            }
            string[]? lots = null;
            if (lotExp.GetExpression() != null)
            {
                // Lots that match the scanned attributes; an empty result leaves an empty array,
                // and the Contains filter below then finds no stock.
                lots = lotCrud.GetByQuery(lotExp.GetExpression()).Select(n => n.LOT).ToArray();//获取指定划归规则的批次
            }

            var overageLocExpBase = new DefaultLambdaExpression<vinventory_location>();

            // With no lot filter, stock is limited by owner and, if scanned, SKU; with a lot
            // filter, the lot list already carries the owner and SKU constraints.
            if (lots == null)
            {
                overageLocExpBase = new DefaultLambdaExpression<vinventory_location>(n => n.OWNER_ID == invCount.OWNER_ID);
                if (!string.IsNullOrEmpty(scanInfo.skuid))
                {
                    overageLocExpBase.Append(n => n.SKU_ID == scanInfo.skuid);
                }
            }
            else
            {
                overageLocExpBase = new DefaultLambdaExpression<vinventory_location>(n => lots.Contains(n.LOT));
            }
            if (!string.IsNullOrEmpty(scanInfo.lpnId))
            {
                overageLocExpBase.Append(n => n.LPN_ID == scanInfo.lpnId);
            }
            // Case ID is compared against CASE_ID; when both pallet and case are scanned both
            // conditions must hold.
            if (!string.IsNullOrEmpty(scanInfo.caseid))
            {
                overageLocExpBase.Append(n => n.CASE_ID == scanInfo.caseid);
            }

            // First, broad search: it only establishes whether any matching stock exists before
            // the location dimension is applied.
            var overageInv = GetOverageInv(invLocLpnCaseCrud, isNextLotOverage, overageLocExpBase);

            var skuCrud = pubunity.CR<CrudRepository<sku>>();
            // A positive lineId is reused; null, 0 or a negative value takes the next number
            // within this count and detail type.
            var templindId = lineId != null && lineId > 0 ? lineId.GetValueOrDefault() : GetNextLineId(detailCrud, n => n.INVCOUNT_ID == invCount.INVCOUNT_ID && n.INVCOUNT_DETAIL_TYPE == type);

            vinventory_location? invInCurrentLoc = null;
            if (overageInv != null)
            {//如果找到指定范围的库存
                vinventory_location? invLocByIndicateLoc = null;
                bool isGetLocInv = false;
                bool isIndicateLoc = false;//指定库位搜索
                if (invCountDifferenceRule != null)
                {
                    // Exact match means that stock found only outside the matched scope is not
                    // used; see the replacement rule below.
                    isGetLocInv = invCountDifferenceRule.IS_OVERAGE_EXACT_MATCH == "Y";//是否取盘点库位的库存匹配
                    var overageLotMatchDimension = OverageLotMatchDimension.EachLocationMatch; // 默认每库位匹配
                    int dimension = 0;
                    // The dimension is stored as a numeric string; an empty or non-numeric value
                    // keeps per-location matching.
                    if (!string.IsNullOrEmpty(invCountDifferenceRule.OVERAGE_LOT_MATCH_DIMENSION) && int.TryParse(invCountDifferenceRule.OVERAGE_LOT_MATCH_DIMENSION, out dimension))
                    {
                        overageLotMatchDimension = (OverageLotMatchDimension)dimension;
                    }

                    var baseCr = pubunity.Resolve<CrudRepositoryBase>();

                    switch (overageLotMatchDimension)
                    {
                        case OverageLotMatchDimension.EachLocationMatch:
                            //每库位匹配
                            isIndicateLoc = true;
                            // Per-location is the only dimension that also sets isIndicateLoc, so
                            // only it can fill invInCurrentLoc and thus carry stock quantities
                            // into the row.
                            overageLocExpBase.Append(n => n.LOC == loc);
                            break;
                        case OverageLotMatchDimension.EachZoneMatch:
                            //每库区匹配
                            var zoneId = baseCr.GetQueryableByQuery<location>(n => n.LOC == loc).Select(n => n.ZONE_ID).FirstOrDefault();
                            overageLocExpBase.Append(n => n.ZONE_ID == zoneId);
                            break;
                        case OverageLotMatchDimension.EachAreaMatch:
                            //每货区匹配
                            var zoneId1 = baseCr.GetQueryableByQuery<location>(n => n.LOC == loc).Select(n => n.ZONE_ID).FirstOrDefault();
                            string? areaId = null;
                            if (!string.IsNullOrEmpty(zoneId1))
                            {
                                // Area is resolved through the location's zone; without a zone,
                                // areaId stays null.
                                areaId = baseCr.GetQueryableByQuery<v_area_detail_distinct>(n => n.ZONE_ID == zoneId1).Select(n => n.AREA_ID).FirstOrDefault();
                            }
                            overageLocExpBase.Append(n => n.AREA_ID == areaId);
                            break;
                        case OverageLotMatchDimension.EachWarehouseMatch:
                            //全仓库匹配
                            invLocByIndicateLoc = overageInv;
                            break;
                    }
                }
                else
                {
                    isIndicateLoc = true;
                    //默认每库位匹配
                    overageLocExpBase.Append(n => n.LOC == loc);
                }
               
                // The second query uses the same expression object, which now holds the earlier
                // lot, SKU, pallet and case conditions plus the dimension condition.
                if (invLocByIndicateLoc == null) 
                {
                    invLocByIndicateLoc = GetOverageInv(invLocLpnCaseCrud, isNextLotOverage, overageLocExpBase);
                }
                // A narrowed hit always replaces the broad one. Under exact match a miss also
                // replaces it with null: if stock for the SKU exists only at another location,
                // overageInv becomes null and the no-stock branch runs.
                if (invLocByIndicateLoc != null || isGetLocInv) 
                {
                    overageInv = invLocByIndicateLoc;
                }
                // When set, invInCurrentLoc is the per-location result, which equals overageInv
                // whenever it is not null.
                if (isIndicateLoc)
                {
                    invInCurrentLoc = invLocByIndicateLoc;
                }
            }

            // Reached when no stock matched, either from the broad search or after exact-match
            // narrowing.
            if (overageInv == null)
            {
                if (invCountRule.IS_WITHOUT_OVERAGE_NO_INV != "Y")
                {//是否可生成盘点明细,账上无库存【这个选项意思:如果选择Y, 在账上没有库存的, 可以生成盘点任务;选择N,在账上没有库存的,不生成盘点任务】
                    // With the rule flag not "Y", counting a location that has no book stock for
                    // the item is rejected.
                    throw new Exception(C.R("InvInfoService_000676"));
                }
                var skuInfo = skuCrud.GetByID(invCount.SKU_OWNER_ID, scanInfo.skuid);
                if (skuInfo == null)
                {
                    throw new Exception($"{C.R("SKU_OWNER_ID")},{C.R("SKU_ID")},不存在");
                }

                skuPackSrv.Init(skuInfo.PACK_ID);

                // No stock row or lot attributes are passed, so the detail takes SKU, lot fields,
                // pallet and case from the scan and is flagged "E".
                return GenerateInvCountDetail(invCount, type, loc, null, templindId, null, skuInfo, null, scanInfo, skuPackSrv.EAPack, "E");
            }

            var attrCrud = pubunity.CR<CrudRepository<lot_attribute>>();

            // SKU and lot attributes come from the matched stock row's owner and lot, not from the
            // scan.
            var skuData = skuCrud.GetByID(overageInv.SKU_OWNER_ID, overageInv.SKU_ID);
            var attr = attrCrud.GetByID(overageInv.LOT);
            skuPackSrv.Init(skuData.PACK_ID);
            return GenerateInvCountDetail(invCount, type, loc, overageInv, templindId, invInCurrentLoc, skuData, attr, scanInfo, skuPackSrv.EAPack);
        }

        /// <summary>
        /// Creates the detail in memory only; each field comes from the stock row or lot attributes
        /// when present and otherwise from the scan or the count header.
        /// </summary>
        private inv_count_detail GenerateInvCountDetail(inv_count invCount, string type, string loc, vinventory_location? inv, decimal templindId, vinventory_location? invInCurrentLoc, sku sku, lot_attribute? attr, InvCountScanPara scanInfo, pack_detail packEAData, string isWithoutOverage = "Y")
        {
            // Used when the EA pack level is missing or has no positive PACK_QTY.
            var defaultPackQty = 1;

            // IS_ADD marks the row as added at scan time, and INV_QTY starts at 0 so that stock
            // found outside the counted location contributes no book quantity.
            var invCountDetail = new inv_count_detail
            {
                INVCOUNT_ID = invCount.INVCOUNT_ID,
                LINE_ID = templindId,
                SKU_NAME = sku.SKU_NAME,
                INVCOUNT_DETAIL_TYPE = type,
                INV_QTY = 0,
                LOC = loc,
                IS_ADD = "Y",
                IS_WITHOUT_OVERAGE = isWithoutOverage,
                WH_ID = inv != null ? inv.WH_ID : invCount.WH_ID,
                SKU_ID = inv != null ? inv.SKU_ID : scanInfo.skuid,
                LOT = inv != null ? inv.LOT : null,
                LPN_ID = inv != null ? inv.LPN_ID : scanInfo.lpnId,
                CASE_ID = inv != null ? inv.CASE_ID : scanInfo.caseid,
                PACK_ID = attr != null ? attr.PACK_ID : sku.PACK_ID,
                UOM_ID = packEAData != null ? packEAData.UOM_ID : "EA",
                EA_UOM_ID = packEAData != null ? packEAData.UOM_ID : "EA",
                PACK_QTY = packEAData != null && packEAData.PACK_QTY > 0 ? packEAData.PACK_QTY.GetValueOrDefault() : defaultPackQty,
                OWNER_ID = attr != null ? attr.OWNER_ID : invCount.OWNER_ID,
                SKU_OWNER_ID = attr != null ? attr.SKU_OWNER_ID : invCount.SKU_OWNER_ID,
                PRODUCE_DATE = attr != null ? attr.PRODUCE_DATE : scanInfo.producedate,
                EXPIRE_DATE = attr != null ? attr.EXPIRE_DATE : scanInfo.expiredate,
                VENDOR_ID = attr != null ? attr.VENDOR_ID : null,
                EXTERNAL_LOT = attr != null ? attr.EXTERNAL_LOT : scanInfo.externallot,
                LOT_ATTR01 = attr != null ? attr.LOT_ATTR01 : scanInfo.lotattr01,
                LOT_ATTR02 = attr != null ? attr.LOT_ATTR02 : scanInfo.lotattr02,
                LOT_ATTR03 = attr != null ? attr.LOT_ATTR03 : scanInfo.lotattr03,
                LOT_ATTR04 = attr != null ? attr.LOT_ATTR04 : scanInfo.lotattr04,
                LOT_ATTR05 = attr != null ? attr.LOT_ATTR05 : scanInfo.lotattr05,
                LOT_ATTR06 = attr != null ? attr.LOT_ATTR06 : scanInfo.lotattr06,
                LOT_ATTR07 = attr != null ? attr.LOT_ATTR07 : scanInfo.lotattr07,
                LOT_ATTR08 = attr != null ? attr.LOT_ATTR08 : scanInfo.lotattr08,
                LOT_ATTR09 = attr != null ? attr.LOT_ATTR09 : scanInfo.lotattr09,
                LOT_ATTR10 = attr != null ? attr.LOT_ATTR10 : scanInfo.lotattr10,
                LOT_ATTR11 = attr != null ? attr.LOT_ATTR11 : scanInfo.lotattr11,
                LOT_ATTR12 = attr != null ? attr.LOT_ATTR12 : scanInfo.lotattr12,
                LOT_ATTR13 = attr != null ? attr.LOT_ATTR13 : scanInfo.lotattr13,
                LOT_ATTR14 = attr != null ? attr.LOT_ATTR14 : scanInfo.lotattr14,
                LOT_ATTR15 = attr != null ? attr.LOT_ATTR15 : scanInfo.lotattr15,
                LOT_ATTR16 = attr != null ? attr.LOT_ATTR16 : scanInfo.lotattr16,
                LOT_ATTR17 = attr != null ? attr.LOT_ATTR17 : scanInfo.lotattr17,
                LOT_ATTR18 = attr != null ? attr.LOT_ATTR18 : scanInfo.lotattr18,
                LOT_ATTR19 = attr != null ? attr.LOT_ATTR19 : scanInfo.lotattr19,
                LOT_ATTR20 = attr != null ? attr.LOT_ATTR20 : scanInfo.lotattr20,
                LOT_ATTR21 = attr != null ? attr.LOT_ATTR21 : scanInfo.lotattr21,
                LOT_ATTR22 = attr != null ? attr.LOT_ATTR22 : scanInfo.lotattr22,
                LOT_ATTR23 = attr != null ? attr.LOT_ATTR23 : scanInfo.lotattr23,
                LOT_ATTR24 = attr != null ? attr.LOT_ATTR24 : scanInfo.lotattr24,
                LOT_ATTR25 = attr != null ? attr.LOT_ATTR25 : scanInfo.lotattr25,
                LOT_ATTR26 = attr != null ? attr.LOT_ATTR26 : scanInfo.lotattr26,
                LOT_ATTR27 = attr != null ? attr.LOT_ATTR27 : scanInfo.lotattr27,
                LOT_ATTR28 = attr != null ? attr.LOT_ATTR28 : scanInfo.lotattr28,
                LOT_ATTR29 = attr != null ? attr.LOT_ATTR29 : scanInfo.lotattr29,
                LOT_ATTR30 = attr != null ? attr.LOT_ATTR30 : scanInfo.lotattr30,
                FACTORY_CODE = attr != null ? attr.FACTORY_CODE : scanInfo.factorycode,
                STORAGE_LOCATION = attr != null ? attr.STORAGE_LOCATION : scanInfo.storagelocation,
                KEY_LOT = attr != null ? attr.KEY_LOT : null,
                RECEIPT_ID = attr != null ? attr.RECEIPT_ID : null,
                RECEIPT_DATE = attr != null ? attr.RECEIPT_DATE : null,
                RECEIPT_LINE_ID = attr != null ? attr.RECEIPT_LINE_ID : 0,
                SKU_PROPERTY = attr != null ? attr.SKU_PROPERTY : string.IsNullOrEmpty(scanInfo.skuproperty) ? "OK" : scanInfo.skuproperty,
                ASSIGN_BY = invCount.ASSIGN_BY,
                ASSIGN_DATE = invCount.ASSIGN_DATE,
            };

            // Quantities are read from inv; in the one call that passes invInCurrentLoc, inv is
            // that same row.
            if (invInCurrentLoc != null) 
            {
                invCountDetail.INV_QTY = inv.INV_QTY;
                // Available is stock minus every reserved or in-flight amount, e.g. 10 - 2
                // allocated - 1 picked - 0 hold - 0 putaway - 3 takeup = 4.
                invCountDetail.AVAILABLE_QTY = inv.INV_QTY - inv.ALLOCATED_QTY - inv.PICKED_QTY - inv.HOLD_QTY - inv.PUTAWAY_QTY - inv.TAKEUP_QTY;
                invCountDetail.ORIGINAL_INV_QTY = inv.INV_QTY;
            }
            

            // Counted-by and counted-date are set after AutoFillModelData, so they hold the
            // current login user and local time regardless of what it fills.
            AutoFillModelData(invCountDetail);
            invCountDetail.COUNTED_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
            invCountDetail.COUNTED_DATE = DateTime.Now;
            return invCountDetail;
        }

        /// <summary>
        /// Stores the cache on this instance for other members of the class; each call replaces the
        /// previous value.
        /// </summary>
        public void SetCacheInvCountRelatedData(CacheInvCountRelatedData cacheInvCountRelatedData)
        {
            this.cacheInvCountRelatedData = cacheInvCountRelatedData;
        }

        /// <summary>
        /// Stores the flag on this instance; the last call wins.
        /// </summary>
        public void SetIsParseBarcode(bool isParseBarcode)
        {
            this.isParseBarcode = isParseBarcode;
        }

        /// <summary>
        /// Returns the first matching stock row ordered by LOT, descending when isDescLoc is true,
        /// or null when nothing matches.
        /// </summary>
        private vinventory_location? GetOverageInv(CrudRepository<vinventory_location> invLocLpnCaseCrud, bool isDescLoc, DefaultLambdaExpression<vinventory_location> expression3)
        {
            var query = invLocLpnCaseCrud.GetQueryableByQuery(expression3.GetExpression(), false);
            if (isDescLoc)
            {
                query = query.OrderByDescending(n => n.LOT);
            }
            else
            {
                query = query.OrderBy(n => n.LOT);
            }
            return query.FirstOrDefault();
        }

        private static decimal GetNextLineId(CrudRepository<inv_count_detail> cr, Expression<Func<inv_count_detail, bool>> exp)
        {
            var detail = cr.GetQueryableByQuery(exp, false).OrderByDescending(n => n.LINE_ID).FirstOrDefault();
            return (detail == null ? 0 : detail.LINE_ID) + 1;
        }
        #endregion 帮助方法,校验
    }
}
