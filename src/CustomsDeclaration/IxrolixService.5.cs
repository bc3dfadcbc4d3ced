using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFFirst;
using Quantum.FrameWorkCore.EFFirst.InfrastructureEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Events;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {

#if CANNOT_COMPILE // never called; SetStockupSearch, GetStockupTrackFields and StockupProcessor.GetInvByStockup are written nowhere in the tree
        /// <summary>
        /// 订单备货拣货
        /// </summary>
        public void StockupPick(List<string> orderIds, string loc, string toLpnId, decimal pickQty)
        {
            var para = new SearchParameters();

            // The wave is read from the first order only; the lock, the wave's order list and the
            // status refresh all assume every order given is in that wave.
            var orderId = orderIds.First();
            string waveId = _repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId).Select(x => x.WAVE_ID).FirstOrDefault();
            if (string.IsNullOrEmpty(waveId))
            {
                throw new BusinessException("没有波次信息");
            }
            // The lock is per wave, so two picks on the same wave cannot split and allocate the
            // same detail rows at once.
            var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", waveId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, _searchDto.SKU_ID);
            try
            {
                locker.SetWhId(CommonMethod.GetWhGid(_unity));
                locker.Lock();
                List<string> orderIdsForWave = _repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
                var conditionItem = new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, orderIdsForWave.ToArray());
                para.QueryModel.Items.Add(conditionItem);
                para.QueryModel.Items.Add(new ConditionItem("STOCKUP_STATUS_SC", QueryMethod.In, new int[] { 10, 20 }));
                para.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.EqualTo, loc));
                //仅查询需要拣货的
                para.QueryModel.Items.Add(new ConditionItem("SSD_UDF10", QueryMethod.NotEqualTo, "N") { OrGroup = "rep" });
                para.QueryModel.Items.Add(new ConditionItem("SSD_UDF10", QueryMethod.EqualTo, null) { OrGroup = "rep" });
                para.QueryModel.Items.Add(new ConditionItem("SSD_UDF10", QueryMethod.EqualTo, "") { OrGroup = "rep" });
                var paraSku = new SearchParameters();
                // paraSku takes the base conditions before SetStockupSearch changes para, so the
                // same-SKU search is not narrowed by the web filters.
                paraSku.QueryModel.Items.AddRange(para.QueryModel.Items);
                SetStockupSearch(ref para);//按web端数据查询逻辑
                // The quantity is converted before any compare, so every check below uses the
                // converted quantity.
                pickQty = ConvertPackQty(pickQty);//拣货数量转换
                                                  //将备货拣货了的订单剩下的货按批次移除,不考虑批次商品同时出货
                var stockupList = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => true).Where(para.QueryModel).OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
                // Stop when no row in the wave at this location has stock left to pick.
                if (!stockupList.Any(a => (a.STOCKUP_QTY - a.PICKED_QTY) > 0))
                {
                    throw new BusinessException("该批次不在波次单中");
                }
                //判断拣货数量是否大于备货数量
                var waveStockupCount = stockupList.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
                if (pickQty > waveStockupCount)
                {
                    throw new BusinessException("拣货数量大于订单数量");
                }
                //查询 订单之间相同的商品
                conditionItem.Value = orderIds;
                AddStockupSkuSearch(paraSku);
                var skuStockupList = _repo.GetQueryableByQuery<shipping_stockup_detail>(q => true).Where(paraSku.QueryModel).OrderBy(n => n.SHIPPING_ORDER_ID).ToList();

                var skuWaveStockupCount = skuStockupList.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
                if (pickQty > skuWaveStockupCount)
                {
                    throw new BusinessException("拣货数量大于订单数量");
                }
                var stockups = new List<shipping_stockup_detail>();
                //按波次订单情况来的，所以要正对每个出库单处理
                var matchlist = stockupList.GroupBy(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).OrderByDescending(n => n.Key);
                // Each entry pairs a detail row from the shared-SKU list (Item1) with the row of
                // the order it is consumed for (Item2) and the quantity moved between them; the
                // split loop below turns every entry into new rows.
                List<Tuple<shipping_stockup_detail, shipping_stockup_detail, decimal>> repstockupOffset = null;
                Dictionary<string, decimal> lineDic = null;
                List<string> remvoveKeys = new List<string>();
                string[] trackFields = null;
                foreach (var item in matchlist)
                {
                    if (item.Key)
                    {
                        foreach (var stockup in item)
                        {
                            var stockupModel = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockup);
                            // When pickQty covers the remaining quantity the whole remainder is
                            // taken; otherwise the rest of pickQty goes to this row and pickQty
                            // drops to zero.
                            if (pickQty >= CommonMethod.GetDecReduce(stockupModel.STOCKUP_QTY, stockupModel.PICKED_QTY))
                            {
                                pickQty = CommonMethod.GetDecReduce(pickQty, CommonMethod.GetDecReduce(stockupModel.STOCKUP_QTY - stockupModel.PICKED_QTY));
                                stockupModel.PICKED_QTY = CommonMethod.GetDecReduce(stockupModel.STOCKUP_QTY, stockupModel.PICKED_QTY);
                            }
                            else
                            {
                                stockupModel.PICKED_QTY = pickQty;
                                pickQty = 0;
                            }
                            // The copied row is cut to just the picked quantity, so it stands for
                            // exactly what is picked now.
                            stockupModel.STOCKUP_QTY = stockupModel.PICKED_QTY;
                            stockups.Add(stockupModel);
                            remvoveKeys.Add(CommonMethod.GenerateUniqueKey(stockup.SHIPPING_ORDER_ID, Convert.ToInt32(stockup.LINE_ID).ToString()));
                            if (pickQty == 0)
                            {
                                break;
                            }
                        }
                        if (pickQty == 0)
                        {
                            break;
                        }
                        // Keep going to the other wave orders only when quantity is still left
                        // after the given orders.
                        continue;
                    }

                    //相同商品需要拆行 对拆行后的数据再来排序
                    var stockupDic = skuStockupList.ToDictionary(n => CommonMethod.GenerateUniqueKey(n.SHIPPING_ORDER_ID, Convert.ToInt32(n.LINE_ID).ToString()), n => n);
                    var removes = new List<shipping_stockup_detail>();
                    foreach (var item2 in remvoveKeys)
                    {
                        if (stockupDic.ContainsKey(item2))
                        {
                            removes.Add(stockupDic[item2]);
                        }
                    }
                    // Rows already picked in the orders' own pass are removed first, so the
                    // shared-SKU pass only draws on what is left and does not count the same line
                    // twice.
                    skuStockupList.RemoveAll(removes);//先分配在原订单的，便于统计是否在原订单处理完

                    var keyPairs = skuStockupList.ToDictionary(n => n, n => n.PICKED_QTY);
                    //开始查询 原订单是否还有相同商品的其他批次
                    var shippingOrderIds = item.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    shippingOrderIds.AddRange(orderIds);
                    var dic = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                       .GroupBy(n => n.SHIPPING_ORDER_ID);
                    lineDic = dic.Select(n => new { SHIPPING_ORDER_ID = n.Key, LINE_ID = n.Max(m => m.LINE_ID) })
                        .ToList().ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.LINE_ID);
                    repstockupOffset = new List<Tuple<shipping_stockup_detail, shipping_stockup_detail, decimal>>();
                    int index = 0;

                    var trackFieldList = GetStockupTrackFields();

                    // LPN_ID is added so rows on different pallets never match as the same batch;
                    // when the tracked field list is empty it is left empty.
                    if (!StringHelper.IsEmpty(trackFieldList) && !trackFieldList.Contains("LPN_ID"))//强制要增加LPN_ID
                    {
                        trackFieldList.Add("LPN_ID");
                    }
                    trackFields = trackFieldList.ToArray();

                    foreach (var stockup in item)
                    {
                        // mustStock is what this line still needs, e.g. STOCKUP_QTY 10 with
                        // PICKED_QTY 4 needs 6; a null quantity counts as zero.
                        decimal mustStock = stockup.STOCKUP_QTY.GetValueOrDefault() - stockup.PICKED_QTY.GetValueOrDefault();
                        while (mustStock > 0)
                        {
                            // index moves forward only when the current shared row is fully used,
                            // so one shared row can serve several order lines before the next is
                            // taken.
                            var skuStockup = skuStockupList[index];
                            //先拆分单
                            var skuStockFirst = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(skuStockup);
                            //根据字段生成批次信息
                            skuStockFirst.Extend(stockup, includeFields: trackFields);
                            decimal skuInvQty = CommonMethod.GetDecReduce(skuStockFirst.STOCKUP_QTY, skuStockFirst.PICKED_QTY);
                            //需要出的货是这次处理的哪个订单行的多少，只能处理对应的订单行的数据
                            decimal realPickQty = Math.Min(mustStock, skuInvQty);
                            if (pickQty >= realPickQty)
                            {
                                pickQty = CommonMethod.GetDecReduce(pickQty, realPickQty);//pickQty-realPickQty
                                skuStockFirst.PICKED_QTY = realPickQty;
                            }
                            else
                            {
                                skuStockFirst.PICKED_QTY = pickQty;
                                pickQty = 0;
                            }
                            skuStockFirst.STOCKUP_QTY = skuStockFirst.PICKED_QTY;
                            skuStockup.PICKED_QTY = skuStockup.PICKED_QTY + skuStockFirst.PICKED_QTY;//订单上对应商品的记录实际上已经出了多少，
                            mustStock -= skuStockFirst.PICKED_QTY.GetValueOrDefault(); ;

                            repstockupOffset.Add(new Tuple<shipping_stockup_detail, shipping_stockup_detail, decimal>(skuStockup,
                                stockup, skuStockFirst.PICKED_QTY.GetValueOrDefault()));
                            if (pickQty == 0)
                            {
                                break;
                            }
                            if (skuStockup.STOCKUP_QTY <= skuStockup.PICKED_QTY)
                            {
                                index++;
                                // Stop once every shared row is used; mustStock can stay above
                                // zero here, and that remainder is left unpicked.
                                if (index == skuStockupList.Count)
                                {
                                    break;
                                }
                            }
                        }
                        if (pickQty == 0)
                        {
                            break;
                        }
                        if (index == skuStockupList.Count)
                        {
                            break;
                        }
                    }
                    // Restore the PICKED_QTY values captured before the loop; the loop raised them
                    // on the tracked rows only to know when a shared row was used up, and the real
                    // picked amounts go through the split rows.
                    foreach (var tItem in keyPairs)
                    {
                        tItem.Key.PICKED_QTY = tItem.Value;
                    }
                    if (pickQty == 0)
                    {
                        break;
                    }
                }

                var waveStockups = new List<shipping_stockup_detail>();
                var waveStockupChildren = new List<shipping_stockup_detail>();
                // Nothing is split when all of pickQty was covered by the given orders' own rows.
                if (repstockupOffset != null && repstockupOffset.Count > 0)
                {
                    // trackFields is set only inside the shared-SKU branch; this fills it when
                    // that branch did not run so the splits below always have the field list.
                    if (trackFields == null)
                    {
                        var trackFieldList = GetStockupTrackFields();
                        if (!StringHelper.IsEmpty(trackFieldList) && !trackFieldList.Contains("LPN_ID"))//强制要增加LPN_ID
                        {
                            trackFieldList.Add("LPN_ID");
                        }
                        trackFields = trackFieldList.ToArray();
                    }
                    var insertParents = new Dictionary<shipping_stockup_detail, shipping_stockup_detail>();

                    foreach (var stockup in repstockupOffset)
                    {
                        var stockupParent = stockup.Item1;
                        var stockupChild = stockup.Item2;
                        var offsetQty = stockup.Item3;
                        //for循环的时候，已经加载出来了数据（变成产品想要的样子），插入的时候应该以插入前对库存的判断为主，父子关系决定了相同商品的匹配
                        //只有在future环节才能判断父子的大小，再log里还是要表达当时父单拆了结果。
                        if (stockupParent.STOCKUP_QTY.GetValueOrDefault() - stockupParent.PICKED_QTY.GetValueOrDefault() > offsetQty || (stockupParent.PICKED_QTY ?? 0) > 0)
                        {
                            //先处理最开始一层的订单及商品情况
                            var parent1 = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockupParent);
                            parent1.STOCKUP_QTY = offsetQty;
                            parent1.PICKED_QTY = 0;
                            parent1.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            // New line numbers continue from the highest LINE_ID read for the
                            // order, and the dictionary is advanced at once so two splits on the
                            // same order never get the same number, e.g. max 7 gives 8, then 9.
                            parent1.LINE_ID = lineDic[parent1.SHIPPING_ORDER_ID] + 1;
                            lineDic[parent1.SHIPPING_ORDER_ID] = parent1.LINE_ID;//避免重复行号
                            // The parent keeps only what is not split off; when it was already
                            // picked and that now equals the rest, it is marked as stocked up.
                            stockupParent.STOCKUP_QTY = stockupParent.STOCKUP_QTY - offsetQty;
                            //如果之前拆过，后面这次交更新下原来的拆出来的值
                            if ((stockupParent.PICKED_QTY ?? 0) > 0)
                            {
                                if (stockupParent.STOCKUP_QTY == stockupParent.PICKED_QTY)
                                {
                                    stockupParent.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                                }
                            }
                            waveStockups.Add(parent1);
                            stockupParent = parent1;
                        }
                        //打散成具体到保存时提交的单，如果保存的时候没有一个配备操作，关联数据会出问题
                        var parent2 = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockupParent);

                        parent2.STOCKUP_QTY = offsetQty;
                        parent2.PICKED_QTY = offsetQty;
                        //插入父子表信息
                        parent2.Extend(stockupChild, includeFields: trackFields);
                        stockups.Add(parent2);
                        //这个表是控制父表和子表的关联数据，
                        if (!insertParents.ContainsKey(stockupParent))
                        {
                            var child = new shipping_stockup_detail();
                            child.Extend(stockupChild, includeFields: trackFields);//属性循环到其他属性
                            insertParents.Add(stockupParent, child);
                        }

                        if (stockupChild.STOCKUP_QTY.GetValueOrDefault() - stockupChild.PICKED_QTY.GetValueOrDefault() > offsetQty || (stockupChild.PICKED_QTY ?? 0) > 0)
                        {
                            //先处理儿子的订单及商品情况
                            var parent1 = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockupChild);
                            parent1.STOCKUP_QTY = offsetQty;
                            parent1.PICKED_QTY = 0;
                            parent1.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                            parent1.LINE_ID = lineDic[parent1.SHIPPING_ORDER_ID] + 1;
                            lineDic[parent1.SHIPPING_ORDER_ID] = parent1.LINE_ID;//避免重复行号
                            stockupChild.STOCKUP_QTY = stockupChild.STOCKUP_QTY - offsetQty;
                            if ((stockupChild.PICKED_QTY ?? 0) > 0)
                            {
                                if (stockupChild.STOCKUP_QTY == stockupChild.PICKED_QTY)
                                {
                                    stockupChild.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                                }
                            }
                            waveStockupChildren.Add(parent1);
                            stockupChild = parent1;
                        }

                        if (!insertParents.ContainsKey(stockupChild))
                        {
                            var child = new shipping_stockup_detail();
                            child.Extend(stockupParent, includeFields: trackFields);
                            insertParents.Add(stockupChild, child);
                        }
                    }
                    // The links are applied after all splits, so a row's tracked fields come from
                    // its first partner and not from the last one handled.
                    foreach (var item in insertParents)
                    {
                        item.Key.Extend(item.Value, includeFields: trackFields);
                    }

                    if (waveStockupChildren.Count > 0)
                    {
                        //开始处理在相同商品中存在其他订单在订单数量中再次循环
                        var waves = waveStockupChildren.GroupBy(
                            n => CommonMethod.GenerateUniqueKey(n, trackFields)).ToArray();
                        var removeChildList = new List<shipping_stockup_detail>();
                        foreach (var wave in waves)
                        {
                            var waveShippingList = wave.ToArray();
                            //都查出来都不太现实，那就先拆单再查询处理状态吧
                            //有多少出库单 ，一次遍历
                            var shippingChildIds = waveShippingList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                            var waveinfos = new SearchParameters();
                            waveinfos.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, shippingChildIds.ToArray()));
                            waveinfos.QueryModel.Items.Add(new ConditionItem("STOCKUP_STATUS_SC", QueryMethod.In, new int[] { 10, 20 }));
                            waveinfos.QueryModel.Items.AddRange(CommonMethod.BuildConditionItems(waveShippingList.First(), null, false, fields: trackFields).Items);
                            var todayStockupList = _repo.GetQueryableByQuery<shipping_stockup_detail>()
                                .Where(waveinfos.QueryModel).ToList().GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID });
                            foreach (var data in todayStockupList)
                            {
                                var otherOrderSameStockup = data.First();
                                var removeChildItem = waveShippingList.Where(n => n.SHIPPING_ORDER_ID == otherOrderSameStockup.SHIPPING_ORDER_ID
                                && n.ORDER_LINE_ID == otherOrderSameStockup.ORDER_LINE_ID).ToList();
                                removeChildList.AddRange(removeChildItem);
                                // When an open line with the same batch already exists for that
                                // order line, its quantities grow instead and the split row is
                                // dropped, so no extra line is inserted.
                                otherOrderSameStockup.STOCKUP_QTY = otherOrderSameStockup.STOCKUP_QTY + removeChildItem.Sum(n => n.STOCKUP_QTY);
                                otherOrderSameStockup.PICKED_QTY = otherOrderSameStockup.PICKED_QTY + removeChildItem.Sum(n => n.PICKED_QTY);
                            }
                        }
                        if (removeChildList.Count > 0)
                        {
                            waveStockupChildren.RemoveAll(removeChildList);
                        }
                        waveStockups.AddRange(waveStockupChildren);
                    }
                }

                var _webCommonMethod = _unity.Resolve<OutboundCommonMethod>();

                //开始分配和拣货
                var stockupProcessor = _unity.Resolve<StockupProcessor>();
                var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();
                // Inserts, allocation, picking and operation logs share one transaction, so a
                // failure in any order rolls back all orders.
                var tran = _unitofWork.DataContext.Database.BeginTransaction();

                try
                {
                    _repo.BatchInsert(waveStockups.ToArray());
                    // The new split lines are saved before allocation so the processors can find
                    // them.
                    _unitofWork.Commit();

                    List<StockupSearchInvDTO> invDtos = new List<StockupSearchInvDTO>();
                    foreach (var data in stockups.GroupBy(g => new { g.OWNER_ID, g.SKU_ID }))
                    {
                        invDtos.Add(new StockupSearchInvDTO()
                        {
                            OWNER_ID = data.Key.OWNER_ID,
                            SKU_ID = data.Key.SKU_ID,
                            LOC = data.Select(s => s.LOC).Distinct().ToList()
                        });
                    }
                    // Stock is read once for all owner and SKU pairs and locations, then reused
                    // for every order line.
                    var Allinventory = stockupProcessor.GetInvByStockup(invDtos, false); //查询备货的库存

                    foreach (var orderGrouping in stockups.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        decimal huasingPickQty = 0;
                        decimal planPickQty = 0;
                        // The processors are reused across orders, so their detail state is reset
                        // for each order.
                        allocationProcessor.ResetDetailInfo();
                        pickProcessor.ResetDetailInfo();
                        var allPickDetails = new List<shipping_pick_detail>();
                        foreach (var orderLineGrouping in orderGrouping.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID }))
                        {
                            var lineStockups = orderLineGrouping.ToList();
                            allocationProcessor.SetProcessData(orderLineGrouping.Key.SHIPPING_ORDER_ID, orderLineGrouping.Key.ORDER_LINE_ID.GetValueOrDefault(), null);//设置要操作的业务单据数据
                            if (allocationProcessor.Detail == null)
                            {
                                throw new BusinessException(C.R("数据不存在或已删除"));
                            }

                            stockupProcessor.SetProcessData(allocationProcessor.Detail);//设置业务单据数据
                            //获取备货的拣货信息
                            var pickInfos = stockupProcessor.GeneratePickDetailBySku(lineStockups, Allinventory);
                            if (!pickInfos.Any())
                            {
                                LogEx.LogError("GeneratePickDetailBySku--构建pickInfos为空");
                                LogEx.LogInfo("GeneratePickDetailBySku--stockupList:" + lineStockups.JsonSerializer(false));
                                LogEx.LogInfo("GeneratePickDetailBySku--Allinventory:" + Allinventory.JsonSerializer(false));
                                // A line that gets no pick info is logged and skipped; if no line
                                // of the order allocates anything, the order throws below.
                                continue;
                            }
                            if (!string.IsNullOrEmpty(toLpnId))
                            {
                                foreach (var item in pickInfos)
                                {
                                    item.TO_LPN_ID = toLpnId;
                                }
                            }
                            //按拣货信息分配 当前订单 的数据
                            allocationProcessor.ManualExceute(pickInfos);
                            //分配结束之后执行业务
                            huasingPickQty += allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY.GetValueOrDefault());


                            //备货单
                            pickProcessor.IgnoreStatus();//备货单不需要判断状态

                            pickProcessor.SetProcessData(allocationProcessor.Detail, null, true, true, true, false, false, false);
                            pickProcessor.HasStockup = false;
                            pickProcessor.ManualExceute(allocationProcessor.PickDetails, false);

                            allPickDetails.AddRange(pickProcessor.PickDetails); //订单拣货产生的数据 不向备货表同步
                            var pickedQty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY.GetValueOrDefault());
                            planPickQty += pickedQty;
                            //处理备货的拣货信息
                            stockupProcessor.SetProcessData(pickProcessor.Detail, null, true, false, false, true, true, true);
                            stockupProcessor.SetStockup(WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingWaveStockupDTO>>(lineStockups));
                            // Only the quantity actually picked goes back onto the stock-up rows,
                            // which may be less than was planned.
                            stockupProcessor.Exceute(pickedQty);//处理指定订单的备货信息

                            // The inventory cache is cleared after each line so the next line does
                            // not use stock values from before this pick.
                            stockupProcessor.ClearInventoryCache();
                        }
                        if (huasingPickQty == 0)
                        {
                            throw new BusinessException("没有需要处理的数据");
                        }
                        //一次性更新分配的状态
                        allocationProcessor.UpdateOrderInfo(huasingPickQty);

                        //一次性更新分配的库存表
                        if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);
                        }
                        if (planPickQty > 0)
                        {
                            pickProcessor.UpdateOrderInfo(planPickQty);
                            if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                            {
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                            }
                        }
                        if (allPickDetails.Any())
                        {
                            _unitofWork.DataContext.shipping_pick_detail.AddRange(allPickDetails);
                        }
                        _unitofWork.Commit();

                        allocationProcessor.UpdateOrderStatus();
                        //按业务单据记录操作记录
                        if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                        {
                            _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);//需要发送开始变更事件
                        }
                        _unitofWork.Commit();

                        allocationProcessor.SendMessageToOMS();
                    }
                    _unitofWork.Commit();
                    // The wave status is refreshed only after the transaction commits, on a
                    // separate task with its own child container, so its failure cannot undo the
                    // pick.
                    tran.Commit();
                    TaskContext task = new TaskContext();
                    var whConfigQueryDTO = _unity.Resolve<WHConfigQueryDTO>();
                    new ScopedTask(() =>
                    {
                        task.SetTaskContext();
                        using var childContainer = UnityTool.GetCreateChildContainer(whConfigQueryDTO);
                        var childIWorkContext = childContainer.WorkContext as IWmsWorkContext;

                        var outboundCommonMethod = childIWorkContext.Resolve<OutboundCommonMethod>();
                        try
                        {
                            // The wave is found from the first picked order; errors here are
                            // caught and dropped, so the wave status may stay stale.
                            outboundCommonMethod.UpdateWaveStatus(stockups.First().SHIPPING_ORDER_ID, whConfigQueryDTO: null, transitMaterialInfos: null, childIWorkContext);
                        }
                        catch (Exception)
                        {
                        }
                    }).Start();
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo("StockupPick:" + ex.JsonSerializer(false));
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    // The rollback error is only logged; the first exception is rethrown so the
                    // caller sees the real cause.
                    throw;
                }
                finally
                {
                    tran?.Dispose();
                }
            }
            finally
            {
                // The lock is released in every case, including when the wave lookup or the lock
                // itself fails after it is created.
                locker?.Dispose();
            }
        }
#endif
    }
}
