/*
 * Builds the shipping stock-up lines of a wave, owner by owner and then per SKU and customer item.
 * For each item it works out the usable pick locations, queries inventory and gives order lines
 * their stock-up quantities in up to three passes: whole pallets, then loose quantity at the pick
 * locations, then an exceed pass over further inventory. Each pass saves its lines through the
 * unit of work. All passes share three working values: the item's DISTRIBUTE_QTY, each line's
 * STOCKUP_QTY and the per-row working quantity grouped by DedInvStockup, and each pass lowers
 * them. GetIsAllocateStrategyFirst picks the inventory query option, and CheckPicLocList rejects
 * an owner before any of its items is stocked.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using System.Transactions;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Other;
using Dapper;
using SCM.WMS7.DTO.Org;
using System;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Quntity;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Reflection;
using Quantum.FrameWorkCore.Helper;
using Newtonsoft.Json;
using SCM.Contract.Common.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 备货
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        /// <summary>
        /// 保存拣选明细备货信息
        /// </summary>
        /// <param name="wavetemp"></param>
        /// <param name="orderids"></param>
        private void SavePickAndDistStockupDetail(wave_template wavetemp, List<string> orderids, List<WaveOrderStockupDetail> waveOrderStockupDetailDtos, List<sku_replenishment> skurepList, List<string> _Loction)
        {
            // The stock-up entity's properties are read once. Each new stock-up line later gets
            // the inventory fields returned by DedInvStockup, copied onto the property with the
            // same name.
            var propertyInfos = typeof(shipping_stockup_detail).GetProperties();
            // Holds every stock-up line built in this call, across owners and passes.
            // GetStockuoLineId reads it to number the next LINE_ID of an order line, so each new
            // line must be added here before the next one is numbered.
            List<shipping_stockup_detail> pickstockupdetaillist = new List<shipping_stockup_detail>();
            // Items are grouped by owner because the stock-up rule and the pick-location check
            // both belong to the owner.
            var ownerList = waveOrderStockupDetailDtos.GroupBy(n => n.OWNER_ID);
            // Collects the constraint ids of all replenishment rows. An empty list skips the
            // query, and an empty constraintslist later means no location preference can clear an
            // item's candidates.
            List<string> constrainids = skurepList.Select(s => s.CONSTRAINT_ID).Distinct().ToList();
            List<constraints_detail> constraintslist = new List<constraints_detail>();
            if (constrainids != null && constrainids.Count > 0)
            {
                constraintslist = _repo.GetByQuery<constraints_detail>(q => constrainids.Contains(q.CONSTRAINT_ID));
            }
            foreach (var ownerdata in ownerList)
            {
                string ownerId = ownerdata.Key;
                // The owner's stock-up rule decides which fields count as lot attributes for
                // stock-up. If the rule is missing from the cache, the whole call stops with the
                // Outbound_000527 message.
                string StockupRuleID = _repo.GetByID<owner>(ownerId).STOCKUP_RULE_ID;
                //判断出库备货策略是否存在
                if (CacheMethod.GetStockupRule(StockupRuleID, _unity) == null)
                    throw new BusinessException(C.R("Outbound_000527"));

                List<stockup_rule_detail> stockup_rule_detailList = CacheMethod.GetStockupRuleDetailList(StockupRuleID, _unity);

                // Shipping lines of the selected orders for this owner and its SKUs are fetched
                // once and then split per customer and SKU below.
                string[] skuIds = ownerdata.Select(n => n.SKU_ID).ToArray();
                //发货明细
                List<v_shipping_detail_list> details = _repo.GetByQuery<v_shipping_detail_list>(q => orderids.Contains(q.SHIPPING_ORDER_ID)
                                                                                           && q.OWNER_ID == ownerId && skuIds.Contains(q.SKU_ID));

                //判截拣货和配送储位
                String errorMes = this.CheckPicLocList(details, ownerdata, skurepList, constraintslist);
                // The check runs before any item of this owner is stocked. If any item has no pick
                // location, the owner fails with all item messages joined by ";", and none of its
                // lines is saved.
                if (!string.IsNullOrEmpty(errorMes))
                {
                    throw new BusinessException(errorMes);
                }

                // Each item runs location narrowing, inventory query, then the pallet, loose and
                // exceed passes. Each pass reads the DISTRIBUTE_QTY left by the one before.
                foreach (var item in ownerdata)
                {
                    //可用拣货位
                    List<string> _picLoc = skurepList.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).Select(q => q.LOC).Distinct().ToList();
                    List<shipping_stockup_detail> pickOwnerskuandcus = new List<shipping_stockup_detail>();
                    // Sorting by ORIGINAL_QTY descending lets larger lines take stock first in
                    // every pass, and makes the first line the one whose allocate rule is read
                    // below. An item with no lines for its customer is skipped silently.
                    List<v_shipping_detail_list> shippingdetailInfos = details.Where(n => n.CUSTOMER_ID == item.CUSTOMER_ID
                                                               && n.SKU_ID == item.SKU_ID).OrderByDescending(s => s.ORIGINAL_QTY).ToList();
                    if (shippingdetailInfos == null || shippingdetailInfos.Count < 1)
                        continue;

                    #region 拣货位备货
                    #region 货位优先规则
                    // When FilterPicLocation returns locations, only candidates also in that list
                    // stay: candidates A, B, C with preferred B, D leave only B. When it returns
                    // none and constraints exist, the candidates are cleared and the item fails
                    // below. With no constraints at all, the candidates are kept unchanged.
                    List<string> pickingLocationList = FilterPicLocation(shippingdetailInfos, constraintslist, skurepList);
                    if (pickingLocationList != null && pickingLocationList.Count > 0)
                    {
                        _picLoc = _picLoc.Intersect(pickingLocationList).ToList();
                    }
                    else
                    {
                        if (constraintslist.Count > 0)
                        {
                            if (pickingLocationList == null || pickingLocationList.Count < 1)//限制储位优先时 取不到储位 则退出
                                _picLoc.Clear();
                        }
                    }
                    #endregion

                    // An empty or blank first location stops the whole call with the owner and SKU
                    // in the message. CheckPicLocList applies the same narrowing before this
                    // point.
                    if (_picLoc == null || _picLoc.Count < 1 || string.IsNullOrEmpty(_picLoc.FirstOrDefault()))
                    {
                        throw new BusinessException(C.R(string.Format(C.R("Outbound_000528"), item.OWNER_ID, item.SKU_ID)));
                    }

                    // Only rule details flagged IS_STOCKUP_LOTATTR "Y" supply FIELD_IDs. These
                    // feed both the inventory filter and the fields copied from inventory onto
                    // stock-up lines.
                    List<stockup_rule_detail> stockup_rule_details_attr = stockup_rule_detailList.Where(w => !string.IsNullOrWhiteSpace(w.IS_STOCKUP_LOTATTR) && w.IS_STOCKUP_LOTATTR == "Y").ToList();
                    List<string> locattrlist = new List<string>();
                    if (stockup_rule_details_attr != null && stockup_rule_details_attr.Count > 0)
                    {
                        locattrlist = stockup_rule_details_attr.Select(s => s.FIELD_ID).ToList();
                    }

                    // The filter text built from the lines and lot-attribute fields is passed to
                    // both inventory queries of this item.
                    string invwhere = RenInventoryWhere(shippingdetailInfos, locattrlist);

                    // The allocate rule of the first line, the one with the largest ORIGINAL_QTY,
                    // stands for all lines of the item. Its flag selects the option of the first
                    // inventory query.
                    string AllocateRuleId = shippingdetailInfos[0].ALLOCATE_RULE_ID;
                    string isaszure = GetIsAllocateStrategyFirst(item.OWNER_ID, item.SKU_ID, AllocateRuleId);
                    List<vinventory> vlist = Getvinventory(item, wavetemp, isaszure, invwhere);
                    // With no inventory returned, nothing is stocked or saved for this item and no
                    // error is raised.
                    if (vlist != null && vlist.Count >= 1)
                    {
                        List<string> vlistLoc = vlist.Select(s => s.LOC).Distinct().ToList();
                        // The pallet pass only uses locations that are both in _Loction and hold
                        // inventory for this item.
                        List<string> bcloactionlist = _Loction.Intersect(vlistLoc).ToList();
                        List<string> onwerIdlist = new List<string>() { item.OWNER_ID };
                        List<string> SkuIdlist = new List<string>() { item.SKU_ID };
                        //备货单位
                        if (!string.IsNullOrEmpty(wavetemp.IS_STOCKUP_STORAGE) && wavetemp.IS_STOCKUP_STORAGE == "Y")
                        {
                            if (item.DISTRIBUTE_QTY >= item.PALLET_QTY)
                            {
                                if (item.PALLET_QTY > 0)
                                {
                                    // Only inventory rows holding exactly one pallet's quantity
                                    // are used, so each one is taken as a whole pallet.
                                    List<vinventory> palletvlist = vlist.Where(s => s.AVAILABLE_QTY == item.PALLET_QTY && bcloactionlist.Contains(s.LOC)).ToList();
                                    if (palletvlist != null && palletvlist.Count > 0)
                                    {
                                        Dictionary<string, Dictionary<vinventory, decimal>> invSkudics = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                        var _invfield = DedInvStockup<IEnumerable<PropertyInfo>>(shippingdetailInfos, stockup_rule_detailList, locattrlist, palletvlist, invSkudics, onwerIdlist, SkuIdlist, bcloactionlist, null);
                                        // The pallet quantity is rounded down to whole pallets.
                                        // With DISTRIBUTE_QTY 250 and PALLET_QTY 100, distQty is 2
                                        // and palletQty is 200. The remaining 50 is left for the
                                        // loose pass.
                                        decimal distQty = Math.Floor(CommonMethod.GetDecValue(item.DISTRIBUTE_QTY / item.PALLET_QTY));
                                        decimal palletQty = CommonMethod.GetDecValue(distQty * item.PALLET_QTY);
                                        //更新库存                            
                                        if (invSkudics != null && invSkudics.Count > 0)
                                        {
                                            // Each group holds a single inventory row, because
                                            // DedInvStockup adds one row per key. So the first key
                                            // is the row itself, and its dictionary value is the
                                            // working quantity that lines take from.
                                            foreach (var invModel in invSkudics)
                                            {
                                                Dictionary<vinventory, decimal> invqtydics = invModel.Value;
                                                decimal invqty = invqtydics[invModel.Value.FirstOrDefault().Key];
                                                if (invqty <= 0)
                                                    continue;
                                                // Once the whole-pallet quantity is used up, the
                                                // remaining inventory groups are not visited.
                                                if (palletQty <= 0)//标准数量
                                                    break;
                                                // The working quantity is read again for each line
                                                // because the previous line may have emptied the
                                                // row. An empty row moves on to the next group.
                                                foreach (v_shipping_detail_list line in shippingdetailInfos)
                                                {
                                                    Dictionary<vinventory, decimal> invqtydics2 = invModel.Value;
                                                    invqty = invqtydics2[invModel.Value.FirstOrDefault().Key];
                                                    if (invqty <= 0)
                                                        break;

                                                    vinventory _inv = invModel.Value.FirstOrDefault().Key;
                                                    //计算可备货数量
                                                    decimal canstockqty = CommonMethod.GetDecReduce(line.ORDER_QTY, line.ALLOCATED_QTY, line.PICKED_QTY, line.SHIPPED_QTY, line.STOCKUP_QTY);
                                                    if (canstockqty <= 0)
                                                    {
                                                        continue;
                                                    }
                                                    decimal linemaxlineid = GetStockuoLineId(pickstockupdetaillist, line);
                                                    //增加备货信息
                                                    shipping_stockup_detail stockupdetail = SetShippingStockUoDetail(line);
                                                    // The line takes the smallest of pallet remainder,
                                                    // row quantity and line need. With palletQty 200,
                                                    // row 100 and need 150, it takes 100: the row drops
                                                    // to 0, palletQty to 100 and need to 50.
                                                    decimal _stockqty = (new List<decimal>() { palletQty, invqty, canstockqty }).Min();
                                                    stockupdetail.STOCKUP_QTY = _stockqty;
                                                    Dictionary<vinventory, decimal> invqtydics3 = invModel.Value;
                                                    vinventory _k = invModel.Value.FirstOrDefault().Key;
                                                    //扣减库存
                                                    invqtydics3[_k] = invqtydics3[_k] - _stockqty;
                                                    if (stockupdetail.STOCKUP_QTY > 0)
                                                    {
                                                        stockupdetail.PICKED_QTY = 0;
                                                        stockupdetail.LINE_ID = linemaxlineid + 1;
                                                        // Copies LOC and the lot-attribute values from the
                                                        // inventory row onto the stock-up line by matching
                                                        // property name. Names the stock-up entity lacks are
                                                        // skipped.
                                                        foreach (PropertyInfo fielditem in _invfield)
                                                        {
                                                            PropertyInfo _steckupfitem = propertyInfos.FirstOrDefault(f => f.Name == fielditem.Name);
                                                            if (_steckupfitem != null)
                                                            {
                                                                _steckupfitem.SetValue(stockupdetail, fielditem.GetValue(invModel.Value.FirstOrDefault().Key));
                                                            }
                                                        }
                                                        canstockqty = CommonMethod.GetDecReduce(canstockqty, stockupdetail.STOCKUP_QTY);
                                                        palletQty = CommonMethod.GetDecReduce(palletQty, stockupdetail.STOCKUP_QTY);
                                                        // Every quantity taken is also removed from the
                                                        // item's DISTRIBUTE_QTY, so the loose pass below
                                                        // only covers the part not stocked as whole pallets.
                                                        item.DISTRIBUTE_QTY = CommonMethod.GetDecReduce(item.DISTRIBUTE_QTY, stockupdetail.STOCKUP_QTY);
                                                        stockupdetail.CARTON_ID = wavetemp.CARTON_ID;
                                                        stockupdetail.RELEASE_STATUS = "10";
                                                        AutoFillModelData(stockupdetail);
                                                        pickstockupdetaillist.Add(stockupdetail);
                                                        pickOwnerskuandcus.Add(stockupdetail);
                                                        linemaxlineid += 1;
                                                        //订单 展示
                                                        line.STOCKUP_QTY = CommonMethod.GetDecPlus(line.STOCKUP_QTY, stockupdetail.STOCKUP_QTY);
                                                        // When the pallet quantity runs out while the line
                                                        // still needs stock, control leaves this row. The
                                                        // check on palletQty above then ends the pass.
                                                        if (canstockqty > 0 && palletQty <= 0)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Whole-pallet lines are saved before the loose pass starts, in their own
                        // commit.
                        if (pickOwnerskuandcus.Count > 0)
                        {
                            _unitofWork.DataContext.shipping_stockup_detail.AddRange(pickOwnerskuandcus);
                            _unitofWork.Commit(true);
                        }
                        //拆分备货
                        if (item.DISTRIBUTE_QTY == null || item.DISTRIBUTE_QTY > 0)
                        {
                            List<shipping_stockup_detail> stockupdetail1 = new List<shipping_stockup_detail>();
                            if (item.DISTRIBUTE_QTY > 0)
                            {
                                Dictionary<string, Dictionary<vinventory, decimal>> invSkudics = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                // Loose stock may come from any candidate pick location with
                                // stock, not only from the _Loction locations used for pallets.
                                List<vinventory> vlistinv = vlist.Where(s => s.AVAILABLE_QTY > 0 && _picLoc.Contains(s.LOC)).ToList();
                                if (vlistinv != null && vlistinv.Count > 0)
                                {
                                    var _invfield = DedInvStockup<IEnumerable<PropertyInfo>>(shippingdetailInfos, stockup_rule_detailList, locattrlist, vlistinv, invSkudics, onwerIdlist, SkuIdlist, _picLoc, null);
                                    //更新库存                            
                                    if (invSkudics != null && invSkudics.Count > 0)
                                    {
                                        foreach (var invModel in invSkudics)
                                        {
                                            Dictionary<vinventory, decimal> invqtydics = invModel.Value;
                                            decimal invqty = invqtydics[invModel.Value.FirstOrDefault().Key];
                                            if (invqty <= 0)
                                                continue;

                                            if (item.DISTRIBUTE_QTY == null)
                                                break;
                                            if (item.DISTRIBUTE_QTY <= 0)
                                                break;

                                            foreach (v_shipping_detail_list line in shippingdetailInfos)
                                            {
                                                Dictionary<vinventory, decimal> invqtydics2 = invModel.Value;
                                                invqty = invqtydics2[invModel.Value.FirstOrDefault().Key];
                                                if (invqty <= 0)
                                                {
                                                    break;
                                                }

                                                vinventory _inv = invModel.Value.FirstOrDefault().Key;

                                                //计算可备货数量
                                                decimal canstockqty = CommonMethod.GetDecReduce(line.ORDER_QTY, line.ALLOCATED_QTY, line.PICKED_QTY, line.SHIPPED_QTY, line.STOCKUP_QTY);
                                                if (canstockqty <= 0)
                                                {
                                                    continue;
                                                }

                                                // A line never takes more than the item still has to
                                                // distribute. With DISTRIBUTE_QTY 30, need 50 and
                                                // row 20: the line takes 20, the row drops to 0 and
                                                // 10 remains, which a later row then gives to the
                                                // same line.
                                                if (item.DISTRIBUTE_QTY < canstockqty)
                                                {
                                                    canstockqty = CommonMethod.GetDecValue(item.DISTRIBUTE_QTY);
                                                }

                                                decimal linemaxlineid = GetStockuoLineId(pickstockupdetaillist, line);
                                                //增加备货信息
                                                shipping_stockup_detail stockupdetail = SetShippingStockUoDetail(line);

                                                //扣减库存
                                                if (invqty >= canstockqty)
                                                {
                                                    stockupdetail.STOCKUP_QTY = canstockqty;
                                                    Dictionary<vinventory, decimal> invqtydics3 = invModel.Value;
                                                    vinventory _k = invModel.Value.FirstOrDefault().Key;
                                                    invqtydics3[_k] = invqtydics3[_k] - canstockqty;
                                                }
                                                else
                                                {
                                                    stockupdetail.STOCKUP_QTY = invqty;
                                                    Dictionary<vinventory, decimal> invqtydics3 = invModel.Value;
                                                    invqtydics3[invModel.Value.FirstOrDefault().Key] = 0;
                                                }
                                                if (stockupdetail.STOCKUP_QTY > 0)
                                                {
                                                    stockupdetail.PICKED_QTY = 0;
                                                    stockupdetail.LINE_ID = linemaxlineid + 1;
                                                    foreach (PropertyInfo fielditem in _invfield)
                                                    {
                                                        PropertyInfo _steckupfitem = propertyInfos.FirstOrDefault(f => f.Name == fielditem.Name);
                                                        if (_steckupfitem != null)
                                                        {
                                                            _steckupfitem.SetValue(stockupdetail, fielditem.GetValue(invModel.Value.FirstOrDefault().Key));
                                                        }
                                                    }
                                                    stockupdetail.CARTON_ID = wavetemp.CARTON_ID;
                                                    stockupdetail.RELEASE_STATUS = "10";
                                                    item.DISTRIBUTE_QTY = CommonMethod.GetDecReduce(item.DISTRIBUTE_QTY, stockupdetail.STOCKUP_QTY);
                                                    AutoFillModelData(stockupdetail);
                                                    // Loose lines are collected separately so the exceed
                                                    // pass can subtract them and merge into them, and so
                                                    // they are saved together at the end.
                                                    stockupdetail1.Add(stockupdetail);
                                                    pickstockupdetaillist.Add(stockupdetail);
                                                    linemaxlineid += 1;

                                                    //订单 展示
                                                    line.STOCKUP_QTY = CommonMethod.GetDecPlus(line.STOCKUP_QTY, stockupdetail.STOCKUP_QTY);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            //超出备货数量
                            if (!string.IsNullOrEmpty(wavetemp.IS_EXCEED_STOCKUP) && wavetemp.IS_EXCEED_STOCKUP == "Y" && _picLoc.Count > 0)
                            {
                                // "N" queries inventory without the allocation-strategy-first
                                // option; an empty result saves any loose lines of this item and
                                // moves to the next item.
                                List<vinventory> vlistdic = Getvinventory(item, wavetemp, "N", invwhere);
                                if (vlistdic == null || vlistdic.Count < 1)
                                {
                                    if (stockupdetail1.Count > 0)
                                    {
                                        _unitofWork.DataContext.shipping_stockup_detail.AddRange(stockupdetail1);
                                        _unitofWork.Commit(true);
                                    }
                                    // Saving here and then skipping to the next item keeps the
                                    // loose lines from being added a second time by the save at
                                    // the end.
                                    continue;
                                }

                                Dictionary<string, Dictionary<vinventory, decimal>> invSkudics = new Dictionary<string, Dictionary<vinventory, decimal>>();
                                // No location list is passed, so inventory rows at any location of
                                // the new query become groups.
                                var _invfield = DedInvStockup<IEnumerable<PropertyInfo>>(shippingdetailInfos, stockup_rule_detailList, locattrlist, vlistdic, invSkudics, onwerIdlist, SkuIdlist, null, stockupdetail1);

                                foreach (var invModel in invSkudics)
                                {
                                    Dictionary<vinventory, decimal> invqtydics = invModel.Value;
                                    decimal invqty = invqtydics[invModel.Value.FirstOrDefault().Key];
                                    if (invqty <= 0)
                                        continue;

                                    if (item.DISTRIBUTE_QTY == null)
                                        break;
                                    if (item.DISTRIBUTE_QTY <= 0)
                                        break;

                                    foreach (v_shipping_detail_list line in shippingdetailInfos)
                                    {
                                        // The group's single row and its working quantity are read
                                        // afresh for each line. A row already at zero moves on to
                                        // the next group.
                                        KeyValuePair<vinventory, decimal> kdic = invModel.Value.FirstOrDefault();
                                        if (kdic.Value <= 0)
                                            break;

                                        vinventory _inv = invModel.Value.FirstOrDefault().Key;
                                        //计算可备货数量
                                        var stockupSumQty = stockupdetail1.Where(q => q.OWNER_ID == _inv.OWNER_ID && q.SKU_ID == _inv.SKU_ID && q.LOC == _inv.LOC).Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
                                        decimal canstockqty = CommonMethod.GetDecReduce(line.ORDER_QTY, line.ALLOCATED_QTY, line.PICKED_QTY, line.SHIPPED_QTY, line.STOCKUP_QTY);
                                        if (item.DISTRIBUTE_QTY < canstockqty)
                                        {
                                            canstockqty = CommonMethod.GetDecValue(item.DISTRIBUTE_QTY);
                                        }
                                        decimal linemaxlineid = GetStockuoLineId(pickstockupdetaillist, line);
                                        //增加备货信息
                                        shipping_stockup_detail stockupdetail = SetShippingStockUoDetail(line);
                                        //扣减库存
                                        if ((invqtydics[kdic.Key] - stockupSumQty) >= canstockqty)
                                        {
                                            stockupdetail.STOCKUP_QTY = canstockqty;
                                            invqtydics[kdic.Key] = invqtydics[kdic.Key] - canstockqty;
                                        }
                                        else
                                        {
                                            stockupdetail.STOCKUP_QTY = invqtydics[kdic.Key] - stockupSumQty;
                                            invqtydics[kdic.Key] = 0;
                                        }
                                        if (stockupdetail.STOCKUP_QTY > 0)
                                        {
                                            stockupdetail.PICKED_QTY = 0;
                                            stockupdetail.LINE_ID = linemaxlineid + 1;
                                            foreach (PropertyInfo fielditem in _invfield)
                                            {
                                                PropertyInfo _steckupfitem = propertyInfos.FirstOrDefault(f => f.Name == fielditem.Name);
                                                if (_steckupfitem != null)
                                                {
                                                    _steckupfitem.SetValue(stockupdetail, fielditem.GetValue(kdic.Key));
                                                }
                                            }
                                            //备货属性不同
                                            stockupdetail.LOC = _picLoc[0];
                                            stockupdetail.CARTON_ID = wavetemp.CARTON_ID;
                                            stockupdetail.RELEASE_STATUS = "10";
                                            AutoFillModelData(stockupdetail);
                                            // A loose or exceed line for the same order, SKU
                                            // owner, owner, SKU and LOC absorbs the new quantity
                                            // instead of adding a line. LINE_ID numbering then
                                            // does not advance.
                                            var stockupdetail2 = stockupdetail1.FirstOrDefault(s => s.SHIPPING_ORDER_ID == stockupdetail.SHIPPING_ORDER_ID
                                            && s.SKU_OWNER_ID == stockupdetail.SKU_OWNER_ID && s.OWNER_ID == stockupdetail.OWNER_ID && s.SKU_ID == stockupdetail.SKU_ID
                                            && s.LOC == stockupdetail.LOC);
                                            if (stockupdetail2 != null)
                                            {
                                                stockupdetail2.STOCKUP_QTY = CommonMethod.GetDecPlus(stockupdetail2.STOCKUP_QTY, stockupdetail.STOCKUP_QTY);
                                            }
                                            else
                                            {
                                                stockupdetail1.Add(stockupdetail);
                                                pickstockupdetaillist.Add(stockupdetail);
                                                linemaxlineid += 1;
                                            }
                                            item.DISTRIBUTE_QTY = CommonMethod.GetDecReduce(item.DISTRIBUTE_QTY, stockupdetail.STOCKUP_QTY);
                                            //订单 展示
                                            line.STOCKUP_QTY = CommonMethod.GetDecPlus(line.STOCKUP_QTY, stockupdetail.STOCKUP_QTY);
                                        }
                                    }
                                }
                            }
                            // Loose and exceed lines of the item are saved in one commit, after
                            // the pallet lines saved earlier.
                            if (stockupdetail1.Count > 0)
                            {
                                _unitofWork.DataContext.shipping_stockup_detail.AddRange(stockupdetail1);
                                _unitofWork.Commit(true);
                            }
                        }
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// 库存备货先扣筛选条件: the IS_ALLOCATE_STRATEGY_FIRST flag ("N" when unset) of the line's allocate
        /// rule, or of the SKU rule's allocate rule when the line names none.
        /// </summary>
        private string GetIsAllocateStrategyFirst(string ownerId, string skuId, string allocateRuleId)
        {
            // The line's own allocate rule wins. Without one, the owner and SKU rule's allocate
            // rule is used, and if neither exists the result is "N".
            var ruleId = string.IsNullOrEmpty(allocateRuleId) ? _repo.GetByID<sku_rule>(ownerId, skuId)?.ALLOCATE_RULE_ID : allocateRuleId;
            if (string.IsNullOrEmpty(ruleId))
            {
                return "N";
            }
            // Of the rule's details, the one with the lowest EXECUTE_SEQ_NO decides the flag. A
            // rule with no details, or an unset flag, gives "N".
            var ruleDetail = _repo.GetByQuery<allocate_rule_detail>(n => n.ALLOCATE_RULE_ID == ruleId).OrderBy(n => n.EXECUTE_SEQ_NO).FirstOrDefault();
            return ruleDetail?.IS_ALLOCATE_STRATEGY_FIRST ?? "N";
        }

        /// <summary>
        /// 判截拣货和配送储位: every SKU/customer item of the owner that has order lines needs a pick
        /// location - its replenishment locations, narrowed to the constraint-preferred ones as the
        /// stock-up below does - so that no part of the owner is stocked when one item has none.
        /// Gives the messages of the items without one (empty when all have one).
        /// </summary>
        private string CheckPicLocList(List<v_shipping_detail_list> details, IEnumerable<SCM.WMS7.DTO.Other.WaveOrderStockupDetail> ownerdata, List<sku_replenishment> skurepList, List<constraints_detail> constraintslist)
        {
            var messages = new List<string>();
            foreach (var item in ownerdata)
            {
                // Items without lines for their customer and SKU need no location and are skipped,
                // matching the skip in the stock-up loop.
                var shippingdetailInfos = details.Where(n => n.CUSTOMER_ID == item.CUSTOMER_ID && n.SKU_ID == item.SKU_ID).ToList();
                if (shippingdetailInfos.Count < 1)
                {
                    continue;
                }
                // The candidate locations are narrowed exactly as in the stock-up loop:
                // intersected with the preferred locations, or cleared when constraints exist but
                // give none.
                var picLoc = skurepList.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).Select(q => q.LOC).Distinct().ToList();
                var pickingLocationList = FilterPicLocation(shippingdetailInfos, constraintslist, skurepList);
                if (pickingLocationList != null && pickingLocationList.Count > 0)
                {
                    picLoc = picLoc.Intersect(pickingLocationList).ToList();
                }
                else if (constraintslist.Count > 0)
                {
                    picLoc.Clear();
                }
                // Each failing item adds the Outbound_000528 message with its owner and SKU.
                if (picLoc.Count < 1 || string.IsNullOrEmpty(picLoc.FirstOrDefault()))
                {
                    messages.Add(string.Format(C.R("Outbound_000528"), item.OWNER_ID, item.SKU_ID));
                }
            }
            // Repeated messages collapse to one before joining with ";". An owner whose items all
            // have a location gives an empty string, which the caller treats as success.
            return string.Join(";", messages.Distinct());
        }

        /// <summary>
        /// Readies the stock to deduct for stock-up: every inventory row of the given owners and SKUs (and of the
        /// given locations, when a list is given) with available quantity becomes one group of invSkudics, keyed
        /// by the row's key (LOT, LOC, LPN_ID, CASE_ID) and holding the row with its available quantity as the
        /// working quantity the callers decrease (they subtract what is already stocked up themselves). Returns
        /// the inventory fields the callers copy onto the stock-up lines: LOC and the rule's lot-attribute fields.
        /// </summary>
        private T DedInvStockup<T>(List<v_shipping_detail_list> lines, List<stockup_rule_detail> ruleDetails, List<string> lotAttrFields,
            List<vinventory> invs, Dictionary<string, Dictionary<vinventory, decimal>> invSkudics, List<string> ownerIds, List<string> skuIds,
            List<string> locs, List<shipping_stockup_detail> stockups) where T : IEnumerable<PropertyInfo>
        {
            // Takes only rows with positive available quantity of the listed owners and SKUs. When
            // a location list is given, the row's LOC must also be in it; null means any location.
            foreach (var inv in invs.Where(v => ownerIds.Contains(v.OWNER_ID) && skuIds.Contains(v.SKU_ID)
                && (locs == null || locs.Contains(v.LOC)) && v.AVAILABLE_QTY > 0))
            {
                // Rows sharing LOT, LOC, LPN_ID and CASE_ID form one key. Only the first such row
                // is kept, so each group holds exactly one row.
                var key = string.Join("|", inv.LOT, inv.LOC, inv.LPN_ID, inv.CASE_ID);
                if (!invSkudics.ContainsKey(key))
                {
                    // The working quantity starts at the row's available quantity. Callers lower
                    // it as they stock lines.
                    invSkudics.Add(key, new Dictionary<vinventory, decimal> { { inv, inv.AVAILABLE_QTY.Value } });
                }
            }
            // LOC is always among the copied fields, followed by the lot-attribute field ids. A
            // null list of lot-attribute fields is treated as empty.
            var fieldNames = new List<string> { nameof(vinventory.LOC) };
            fieldNames.AddRange(lotAttrFields ?? new List<string>());
            // Only names that are real inventory properties survive, so a FIELD_ID with no
            // matching property is not copied.
            IEnumerable<PropertyInfo> fields = typeof(vinventory).GetProperties().Where(p => fieldNames.Contains(p.Name)).ToList();
            // The list is returned as T. Callers ask for IEnumerable<PropertyInfo> itself, which
            // List<PropertyInfo> implements, so the cast succeeds for them.
            return (T)fields;
        }
    }
}
