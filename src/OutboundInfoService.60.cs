/*
 * Builds the stockup detail rows for one shipping order line from a list of manually entered
 * stockup lines. Lines that agree on every field except the quantities are merged and their
 * stockup quantities summed. Each merged line is then checked against available stock less pending
 * replenishments. Piece-location overruns are either rejected or recorded, depending on the owner
 * work setting `ows`. Finally each line is mapped to a `shipping_stockup_detail` with consecutive
 * LINE_IDs, and when the setting is "Y" with a wave template, the recorded overruns are written
 * into `exceedStockupPres`, which is held outside this method.
 */
using log4net;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Service.IService;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Dapper;
using MySqlConnector;
using AutoMapper.Internal;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Interface;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using System.Data;
using SCM.WMS7.DTO.Query.Mongo;
using SCM.WMS7.Model.Migrations;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns the new entities in input order after merging. A `BusinessException` is thrown
        /// on the first quantity check that fails, so no partial list is returned. Only `ows.VALUE`
        /// "Y" or "N" selects the checks below; any other value skips the "N" check and treats
        /// replenishment as unconfirmed.
        /// </summary>
        private List<shipping_stockup_detail> GenerateManualStockups(replenishment_template wavetemp, List<ShippingStockupDetailQueryDTO> shippingstocklist, IWmsWorkContext unity, CrudRepository<owner> _ownerCrud, CrudRepository<location> _locationCrud, CrudRepository<shipping_stockup_detail> _shippingStockupCrud, CrudRepositoryBase crud, shipping_order shippingOrder, shipping_order_detail shippingOrderDetail, owner_work_setting ows)
        {
            var stockupDetails = new List<shipping_stockup_detail>();
            var groupStockupDict = new Dictionary<string, ShippingStockupDetailQueryDTO>();
            Dictionary<string, decimal> exceedStockupDict = null;
            // Read only to set CUSTOMER_ID on every created row further down.
            var shippingTradePartner = crud.Get<shipping_trade_partner>(q => q.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
            var stockupruleId = string.Empty;
            // The SKU-level stockup rule takes precedence over the owner's rule. If neither has
            // one, stockupruleId stays empty.
            var skurule = crud.GetByID<sku_rule>(shippingOrder.OWNER_ID, shippingOrderDetail.SKU_ID);
            if (!string.IsNullOrEmpty(skurule?.STOCKUP_RULE_ID))
            {
                stockupruleId = skurule?.STOCKUP_RULE_ID;
            }
            else
            {
                var owner = _ownerCrud.GetByID(shippingOrder.OWNER_ID);
                if (owner != null && !string.IsNullOrEmpty(owner.STOCKUP_RULE_ID))
                {
                    stockupruleId = owner.STOCKUP_RULE_ID;
                }
            }
            var stockupfieldList = new List<string>();
            // When no rule is found, stockupfieldList stays empty. That makes the LOC check below
            // false and causes VENDOR_NAME to be cleared from every merged line.
            var stockupRule = SCM.WMS7.Service.Common.CacheMethod.GetStockupRule(stockupruleId, unity);
            bool stockupRuleContainsLoc = false;
            if (stockupRule != null)
            {
                // Only rule details with priority 1 or higher count as stockup fields, and UOM_ID
                // is always added to them.
                var grp = SCM.WMS7.Service.Common.CacheMethod.GetStockupRuleDetailList(stockupruleId, unity).Where(p => p.STOCKUP_PRIORITY >= 1).ToList();
                stockupfieldList = grp.Select(p => p.STOCKUPFIELD).ToList();
                stockupfieldList.Add("UOM_ID");
                stockupRuleContainsLoc = stockupfieldList.Contains("LOC");
            }

            // Every DTO property except the five quantities forms the merge key. Ordering by name
            // keeps the concatenation order the same for every item.
            var removeHeadProps = typeof(ShippingStockupDetailQueryDTO).GetProperties().Where(x => !(x.Name == "AVAILABLE_QTY" || x.Name == "REQUIRED_QTY" || x.Name == "ALLOCATED_QTY" || x.Name == "STOCKUP_QTY" || x.Name == "PICKED_QTY")).OrderBy(p => p.Name);
            foreach (var item in shippingstocklist)
            {
                // 除去不参与分组的属性, 然后拼接分组
                var itemMerge = string.Empty;
                foreach (var x in removeHeadProps)
                {
                    // Null properties add nothing to the key, so a null and an empty string
                    // produce the same key.
                    if (x.GetValue(item, null) != null)
                    {
                        if (x.PropertyType == typeof(DateTime?) || x.PropertyType == typeof(DateTime))
                        {
                            // Dates are cut to the day, so two lines whose times differ on the
                            // same day merge.
                            itemMerge += Convert.ToDateTime(x.GetValue(item, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            itemMerge += x.GetValue(item, null)?.ToString();
                        }
                    }
                }
                // The first item with a key is kept as the representative, and later items only
                // add their STOCKUP_QTY. For example, stockup quantities 3 and 5 under one key
                // give a single line of 8, and its AVAILABLE_QTY and REQUIRED_QTY come from the
                // first item only.
                if (!groupStockupDict.ContainsKey(itemMerge))
                {
                    groupStockupDict.Add(itemMerge, item);
                }
                else
                {
                    // This changes the first DTO object in place, so the caller's original item
                    // also carries the summed quantity.
                    groupStockupDict[itemMerge].STOCKUP_QTY += item.STOCKUP_QTY;
                }
            }

            //如果是将备货清单合并为一个分组，则需要清空除数量外的东西
            if (groupStockupDict != null && groupStockupDict.Count > 0)
            {
                // The input list is replaced by the merged representatives, one per key. It is
                // empty only when the input was empty.
                shippingstocklist = new List<ShippingStockupDetailQueryDTO>();
                var lotprops = typeof(LotAttributeDTO).GetProperties().Select(p => p.Name);
                foreach (var stockupDetail in groupStockupDict)
                {
                    List<string> lotList = new List<string>();
                    lotList.AddRange(lotprops);
                    lotList.AddRange(new List<string> { "LPN_ID", "CASE_ID" });
                    // Vendor name is cleared unless VENDOR_ID is one of the rule's stockup fields;
                    // it is looked up again per row during mapping.
                    if (!stockupfieldList.Contains("VENDOR_ID"))
                        lotList.Add("VENDOR_NAME");
                    //AUTO_ID如果会合并多个AUTO_ID，则不需要处理
                    CommonMethod.ClearProperties(stockupDetail.Value, lotList.Where(p => p != "AUTO_ID").ToArray());
                    shippingstocklist.Add(stockupDetail.Value);
                }
            }

            // All piece-picking locations, used to find which stockup locations need the
            // piece-location checks.
            var pieceLocs = _locationCrud.GetByQuery(s => s.LOC_USAGE_SC == "PieceLoc", true, false).Select(x => x.LOC).Distinct().ToList();
            var locIds = shippingstocklist.Select(x => x.LOC).Distinct().ToList();

            var replenishmentStatus = new[]{
                ReplenishmentStatus.New.ToString(),
                ReplenishmentStatus.Get.ToString(),
                ReplenishmentStatus.Assign.ToString()
            };
           // Pending replenishments (New, Get or Assign) for this owner and SKU whose source
           // location is one of the stockup locations. These reduce what the stockup may still
           // take.
           var noExecutedReps = crud.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == shippingOrderDetail.OWNER_ID
            && n.SKU_ID == shippingOrderDetail.SKU_ID && locIds.Contains(n.FROM_LOC), true, false).ToList();
 
            if (noExecutedReps.Count > 0)//已经开始执行的补货不用进行检查
            {
                var toLocIds = noExecutedReps.Select(n => n.FROM_LOC).ToArray();
                //根据目标批次补货动态库位找到目标库位
                var toStorageLocIds = crud.GetByQuery<location>(n => toLocIds.Contains(n.LOC) && n.LOC_USAGE_SC == "StorageLoc", true, false).Select(n => n.LOC).ToList();
                // If any of those source locations are storage locations, only storage-location
                // replenishments for the order's preset lot are kept. Otherwise all the pending
                // ones stay.
                if (toStorageLocIds.Count > 0)
                {
                    noExecutedReps = noExecutedReps.Where(n => toStorageLocIds.Contains(n.FROM_LOC) && n.LOT == shippingOrder.PRESET_LOT1).ToList();
                }
            }
            
            var fromLoc = noExecutedReps.Select(x => x.FROM_LOC).Distinct().ToList();
            // Lines with no required quantity skip this availability check.
            var validStockupList = shippingstocklist.Where(p => p.REQUIRED_QTY > 0);
            foreach (var item in validStockupList)
            {
                var BalStockupQty = item.STOCKUP_QTY;
                var validRep = noExecutedReps.Where(n => n.FROM_LOC == item.LOC);
                // Example: AVAILABLE_QTY 100 and 30 pending to move from the same location give
                // 70, so a stockup of 80 throws.
                var AvaQty = item.AVAILABLE_QTY - validRep.Sum(n => n.QTY_TO_BE_MOVED);

                if (BalStockupQty > AvaQty)
                {
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000127"), item.LOC, item.AVAILABLE_QTY, item.AVAILABLE_QTY - validRep.Sum(n => n.QTY_TO_BE_MOVED), validRep.Sum(n => n.QTY_TO_BE_MOVED), item.STOCKUP_QTY));
                }
            }
            var locQty = new Dictionary<string, decimal>(); // 需要补货的库位

            //指定批次或指定生产日期，特殊处理「动态库位拣货」+「大小库位」的可用，其他可用不变
            bool CheckSUK = shippingstocklist.Count > 0 && shippingOrderDetail != null && shippingstocklist[0].SKU_ID != shippingOrderDetail.SKU_ID;
            if (stockupRuleContainsLoc && !CheckSUK)
            {
                exceedStockupDict = new Dictionary<string, decimal>();
                // "Y" allows overruns to be covered by replenishment; any other value rejects
                // them.
                var confirm_replenishment = ows != null && "Y".Equals(ows.VALUE);
                var execptionPieceLocs = pieceLocs.Intersect(locIds).ToList();

                if (execptionPieceLocs.Count > 0)
                {
                    //根据件拣货库位的可用量计算满足备货量，以最不利情景替代其他情景
                    var exceedStockupInfo = Unity.Resolve<IWaveStockupService>().GetStockupExceedInfoGroupLoc(shippingOrderDetail.SHIPPING_ORDER_ID, shippingOrderDetail.LINE_ID, execptionPieceLocs);
                    // Storage stock not yet stocked up or already claimed by other piece-location
                    // overruns, floored at zero. It is a shared pool that the loop below draws
                    // down.
                    decimal unUsedPieceExceedsQty = exceedStockupInfo.STORAGE_AVAILABLE_QTY - exceedStockupInfo.STORAGE_STOCKUP_QTY - exceedStockupInfo.PIECE_EXCEED_INFO_LIST.Sum(p => p.EXCEED_STOCKUP_QTY); //无占用的可用超备货数量
                    if (unUsedPieceExceedsQty < 0)
                        unUsedPieceExceedsQty = 0;
                    foreach (var locid in execptionPieceLocs)
                    {
                        var exceedInfo = exceedStockupInfo.PIECE_EXCEED_INFO_LIST.FirstOrDefault(p => p.LOC == locid);
                        if (exceedInfo == null)
                        {
                            throw new BusinessException(string.Format(C.R("OutboundInfoService_000128"), locid));
                        }

                        var locNotContainStockUpQty = shippingstocklist.Where(p => p.LOC == locid).Sum(p => p.STOCKUP_QTY);
                        // Example: 20 already stocked up plus 15 now, less 25 available and 5
                        // unconfirmed replenishment, gives an overrun of 5. A result of zero or
                        // less needs nothing.
                        var exceedQty = exceedInfo.STOCKUP_QTY + locNotContainStockUpQty - exceedInfo.AVAILABLE_QTY - exceedInfo.STORAGE_REPLENISHMENT_UNCONFIRM_QTY;
                        if (exceedQty <= 0) continue;

                        if (confirm_replenishment)
                        {
                            // The pool is consumed location by location in list order. With a pool
                            // of 8 and overruns of 5 then 4, the second location throws.
                            if (unUsedPieceExceedsQty < exceedQty)
                                throw new BusinessException(string.Format(C.R("OutboundInfoService_000129"),
                                    locid, exceedInfo.AVAILABLE_QTY, exceedInfo.STORAGE_REPLENISHMENT_UNCONFIRM_QTY, exceedInfo.STOCKUP_QTY, locNotContainStockUpQty, exceedQty, unUsedPieceExceedsQty));
                            unUsedPieceExceedsQty -= exceedQty.GetValueOrDefault();
                            // The intersected location list is distinct, so these Add calls never
                            // see a duplicate key.
                            locQty.Add(locid, exceedInfo.STORAGE_REPLENISHMENT_UNCONFIRM_QTY);
                        }
                        else
                        {
                            // Without replenishment confirmation, any piece-location overrun is
                            // rejected.
                            throw new BusinessException(string.Format(C.R("OutboundInfoService_000130"),
                                locid, exceedInfo.AVAILABLE_QTY, exceedInfo.STORAGE_REPLENISHMENT_UNCONFIRM_QTY, exceedInfo.STOCKUP_QTY, locNotContainStockUpQty));
                        }
                        // Recorded per location for the replenishment preview built at the end.
                        exceedStockupDict.Add(locid, exceedQty.GetValueOrDefault());
                    }
                }
            }
            else
            {
                // In this branch only the "N" setting is checked: per piece location, the summed
                // stockup must not exceed the summed available quantity of its lines.
                if (ows != null && !string.IsNullOrWhiteSpace(ows.VALUE) && ows.VALUE == "N")
                {
                    var locids = shippingstocklist.Select(p => p.LOC).Distinct().ToList();
                    var pieceIds = pieceLocs.Intersect(locids).ToList();
                    if (pieceIds != null && pieceIds.Count > 0)
                    {
                        for (int i = 0; i < pieceIds.Count; i++)
                        {
                            //计算每个库位需要总的备货量
                            var totalStockupQty = shippingstocklist.Where(p => p.LOC == pieceIds[i]).Sum(p => p.STOCKUP_QTY);
                            //计算每个库位的可用量
                            var availableQty = shippingstocklist.Where(p => p.LOC == pieceIds[i]).Sum(p => p.AVAILABLE_QTY);
                            if (totalStockupQty > availableQty)
                            {
                                throw new BusinessException(C.R($"件拣货位:{pieceIds[i]},可用库存{availableQty},备货数量{totalStockupQty}"));
                            }
                        }
                    }
                }
            }

            var insertLineId = 10000M;//只有当前订单中存在未被删除的备货明细时，才按照最大的LineId进行追加，否则按照波次明细的LineId进行生成
            // Requires at least one line. The first line's order ID and ORDER_LINE_ID drive
            // LINE_ID numbering for all rows.
            var tmpItem = shippingstocklist[0];
            // The deleted-flag filter is applied to the fetched rows in memory.
            var lastStockup = _shippingStockupCrud.GetByQuery(s => s.SHIPPING_ORDER_ID == tmpItem.SHIPPING_ORDER_ID, true, false).Where(p => p.IS_DELETED == "N");
            if (lastStockup != null && lastStockup.Count() > 0)
            {
                insertLineId = CommonMethod.GetDecValue(lastStockup.Max(p => p.LINE_ID));
                insertLineId++;
            }
            else
            {
                insertLineId = CommonMethod.GetDecValue(tmpItem.ORDER_LINE_ID) * insertLineId;
            }

            List<shipping_stockup_detail> list_shippingStockupDetail = new List<shipping_stockup_detail>();

            // Null when the order has no trade partner or its CUSTOMER_ID is empty.
            var customerId = shippingTradePartner != null && !string.IsNullOrEmpty(shippingTradePartner.CUSTOMER_ID) ?
                             shippingTradePartner.CUSTOMER_ID : null;

            foreach (var item in shippingstocklist)
            {
                // The warehouse is forced to the order's and picked quantity reset to zero before
                // mapping, so the new rows start unpicked.
                item.WH_ID = shippingOrder.WH_ID;
                item.PICKED_QTY = 0;
                var m = WmsAutoMapper.Mapper.Map<ShippingStockupDetailQueryDTO, shipping_stockup_detail>(item);
                m.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                m.LINE_ID = insertLineId;
                m.WAVE_ID = shippingOrder.WAVE_ID;
                m.CUSTOMER_ID = customerId;

                // VENDOR_ID is cleared only when the DTO type has no property of that name,
                // because every other property is in removeHeadProps.
                if (removeHeadProps.FirstOrDefault(x => x.Name == "VENDOR_ID") == null)
                {
                    m.VENDOR_ID = null;
                }
                // The vendor name is read again from the vendor record, since merging cleared it
                // unless VENDOR_ID is a rule field.
                if (!string.IsNullOrEmpty(m.VENDOR_ID))
                    m.VENDOR_NAME = crud.GetByID<vendor>(m.VENDOR_ID)?.VENDOR_NAME;
                // Each row gets the next consecutive LINE_ID.
                insertLineId++;
                AutoFillModelData(m);
                CommonMethod.ConvertNULL(m, true);
                list_shippingStockupDetail.Add(m);
            }

            // The preview is built only under the "Y" setting, which is also when overruns can
            // have been recorded above.
            if (ows != null && !string.IsNullOrWhiteSpace(ows.VALUE) && ows.VALUE == "Y")
            {
                //查询时需要将配置
                var ownerids = shippingstocklist.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuids = shippingstocklist.Select(p => p.SKU_ID).Distinct().ToList();

                var _skuRepList = crud.GetByQuery<sku_replenishment>(s => ownerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID), true, false);

                if (wavetemp != null)
                {
                    if (exceedStockupDict != null && exceedStockupDict.Count > 0)
                    {
                        // Extra replenishment lines are set up for preview only when the setting
                        // is "Y", a wave template is given, and piece-location overruns were
                        // recorded. The overrun quantity is passed in RepTaskQty.
                        exceedStockupPres = exceedStockupDict.Select(p => new ReplenishmentPreViewRequestDTO()
                            {
                                WavetempId = wavetemp.WAVETEMP_ID,
                                OwnerId = shippingOrderDetail.OWNER_ID,
                                SkuId = shippingOrderDetail.SKU_ID,
                                Sloc = p.Key,
                                RepTaskQty = p.Value,
                                ItemId = default(long),
                                BillNo = string.Empty,
                                IsExceedRepLine = true
                            }
                        ).ToList();
                    }
                }
            }
            // The entities are only built and returned; no insert call happens in this method.
            return list_shippingStockupDetail;
        }
    }
}
