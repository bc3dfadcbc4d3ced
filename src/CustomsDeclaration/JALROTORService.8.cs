/*
 * Validates outbound picking and stockup data and prepares per-SKU inventory allocations for a
 * shipping order. It also offers query and update helpers for inventory move records. The Check
 * methods throw BusinessException on the first rule that fails and return nothing otherwise, so
 * callers run them as guards before changing data. OrganizationStockupDictory spreads a quantity
 * per SKU across stockup detail lines. BuildSkuInvenrory resolves allocation and stockup rules for
 * each SKU, loads matching inventory and passes it to _outboundFunction.StockVinventoryNew. The
 * query helpers load entities through _repo, group them with ToGroupByFieldIds and map them to
 * DTOs.
 */
using Quantum.FrameWork.KendoUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.IService.CustomsDeclaration;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Management;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Log.AppService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.AppService;
using SCM.WMS7.Service.Parameter;
using SCM.WMS7.Service.RecheckPackage.AppService;
using SCM.WMS7.Service.Stock.AppService;
using System;
using System.Collections.Generic;
using System.Linq;
using FluentFTP;
using SCM.WMS7.Service.User.AppService;
using SCM.Contract.IService.Bill;
using SCM.Contract.DTO.BillDTO;
using SCM.Contract.Bill;
using SCM.WMS7.Service.Return.AppService;
using System.Net.Http;
using Nest;
using System.Collections.Concurrent;
using Dapper;
using Newtonsoft.Json;
using SCM.WMS7.DTO.ThirdParty.WebService;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// 处理出库单
        /// </summary>
        /// <param name="stockUpList"></param>
        /// <param name="skuQtyGrps"></param>
        /// <returns></returns>
        private Dictionary<shipping_stockup_detail, decimal> OrganizationStockupDictory(List<shipping_stockup_detail> stockUpList, Dictionary<string, decimal> skuQtyGrps)
        {
            // The result maps each stockup line to the quantity it receives. Lines of SKUs missing
            // from skuQtyGrps, and lines after a SKU's quantity is used up, are left out.
            var stockupDic = new Dictionary<shipping_stockup_detail, decimal>();
            // Lines are grouped by SKU_ID and keep their order from stockUpList, so earlier lines
            // are filled first. If the same detail instance appears twice, Dictionary.Add throws.
            foreach (var item in stockUpList.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList()))
            {
                if (skuQtyGrps.ContainsKey(item.Key))
                {
                    var skuQty = skuQtyGrps[item.Key];
                    // A zero or negative SKU quantity gives nothing to spread, so that SKU's lines
                    // are skipped.
                    if (skuQty <= 0)
                    {
                        continue;
                    }
                    foreach (var items in item.Value)
                    {
                        // checkQTy is the amount still open on the line, worked out from
                        // STOCKUP_QTY and PICKED_QTY. Example: skuQty 10 and lines open for 6 and
                        // 8. The first line gets 6 and skuQty becomes GetDecReduce(10, 6). If that
                        // gives 4, the second line, open for 8, gets only 4 and skuQty drops to 0.
                        var checkQTy = CommonMethod.GetDecReduce(items.STOCKUP_QTY, items.PICKED_QTY);
                        if (checkQTy > skuQty)
                        {
                            stockupDic.Add(items, skuQty);
                            skuQty = 0;
                        }
                        else
                        {
                            stockupDic.Add(items, checkQTy);
                            skuQty = CommonMethod.GetDecReduce(skuQty, checkQTy);
                        }
                        // Stops at once when the SKU quantity is used up, so no line is added with
                        // a zero quantity.
                        if (skuQty <= 0)
                        {
                            break;
                        }
                    }
                }
            }
            return stockupDic;
        }


        /// <summary>
        ///  检验备货集合
        /// </summary>
        /// <param name="stockUpList"></param>
        private void CheckShppingStockupDetailExists(List<shipping_stockup_detail> stockUpList)
        {
            if (stockUpList == null || !stockUpList.Any())
            {
                throw new BusinessException(C.R("没有符合条件的备货明细,请检查!"));
            }
        }


        /// <summary>
        /// 验证库存
        /// </summary>
        /// <param name="invList"></param>
        /// <returns></returns>
        private void CheckInvs(List<vinventory_std> invList, string ownerId, bool isPickByLpn)
        {
            // Every inventory row must belong to the order's owner and be wholly available. One
            // row that fails stops the whole check.
            if (invList == null || !invList.Any())
            {
                throw new BusinessException(C.R("未查询到库存,请检查!"));
            }
            if (invList.Any(p => p.OWNER_ID != ownerId))
            {
                throw new BusinessException(C.R("查询到库存货主和订单货主不一致,请检查!"));
            }
            // If any row has INV_QTY different from AVAILABLE_QTY, part of it is already
            // committed. The message depends on isPickByLpn: LPN picks are refused outright, and
            // box picks are told to split the box first.
            if (invList.Any(p => p.INV_QTY != p.AVAILABLE_QTY))
            {
                if (isPickByLpn)
                {
                    throw new BusinessException(C.R("该LPN库存发生变化,不允许拣货,请联系管理人员处理!prompt"));
                }
                else
                {
                    throw new BusinessException(C.R("箱库存发生变化,库存量不等于可用量,请先拆箱！"));
                }
            }
        }

        private void CheckShippingOrderExists(shipping_order shippingOrder)
        {
            if (shippingOrder == null)
            {
                throw new BusinessException(C.R("出库订单不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// Reads ORDER_STATUS_SC without a null check, so CheckShippingOrderExists must run first.
        /// </summary>
        private void CheckShippingOrderStatus(shipping_order shippingOrder)
        {
            if (shippingOrder.ORDER_STATUS_SC.IsIn(CommonStatus.Closed, CommonStatus.Cancelled))
            {
                throw new BusinessException(C.R("出库单" + shippingOrder.SHIPPING_ORDER_ID + "已取消或者关闭,不能操作，请检查!"));
            }
        }

        private void CheckQty(decimal pickedQty, decimal availableQty)
        {
            if (pickedQty > availableQty)
            {
                throw new BusinessException(C.R(string.Format("实际拣货数量[{0}]大于可拣货数量[{1}],请检查!", pickedQty, availableQty)));
            }
        }
        /// <summary>
        /// Outside LPN picking, the pick must take the whole box. Example: 5 picked from a box of 8
        /// passes the first check but fails the equality test.
        /// </summary>
        private void CheckQty(decimal pickedQty, decimal availableQty, bool isPickByLpn)
        {
            CheckQty(pickedQty, availableQty);
            if (!isPickByLpn && pickedQty != availableQty)
            {
                throw new BusinessException(C.R("拣货数量不等于箱号库存量,请先拆箱！"));
            }
        }

        /// <summary>
        /// 检查订单备货情况
        /// </summary>
        /// <param name="orderId"></param>
        private void CheckOrderForStockup(shipping_order order, string orderId)
        {
            // Throws in order: order missing, order already stocked up, then owner process not set
            // for stockup.
            if (order == null)
            {
                throw new BusinessException(orderId + "，数据不存在");
            }
            if (order.STOCKUP_STATUS_SC == OrderStockupStatus.Stockup)
            {
                throw new BusinessException(orderId + "，备货完成");
            }
            // A shipping_process row with the same ID as the order must exist, since
            // IS_ORDER_STOCKUP is read without a null check.
            var shippingProcess = _repo.GetByID<shipping_process>(orderId);
            if ("Y" != shippingProcess.IS_ORDER_STOCKUP)
            {
                throw new BusinessException(orderId + "，无备货流程");
            }
        }

        private Dictionary<string, Dictionary<vinventory, decimal>> BuildSkuInvenrory(shipping_order order, List<v_shipping_detail_list> orderDetails, CacheOwnerInfo ownerInfo)
        {
            // Builds a map from SKU to inventory rows and their quantities.
            var resultList = new Dictionary<string, Dictionary<vinventory, decimal>>();
            var dic = new v_shipping_detail_list();
            var invAllocateRuleId = string.Empty;
            decimal toBeAllocatedQty = 0;
            var inventoryList = new List<vinventory>();
            // Collects the inventory rows already taken for any SKU or rule in this call, so one
            // location/lot/case/LPN row is never handed out twice.
            var existsVinventoryList = new List<vinventory>();
            var ownerId = order.SKU_OWNER_ID;
            var owner = ownerInfo.GetOwner(ownerId, false);
            var skuIds = orderDetails.Select(n => n.SKU_ID).Distinct().ToList();
            var vaildStatus = new List<int>() { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Loaded once for all SKUs of the order: open stockup lines of this owner in status
            // New or PartStockup, passed to StockVinventoryNew for every SKU.
            var stockupList = _repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID) && vaildStatus.Contains(n.STOCKUP_STATUS_SC));
            var stockupRuleId = string.Empty;
            foreach (var item in orderDetails.GroupBy(n => n.SKU_ID))
            {
                inventoryList = new List<vinventory>();
                // The group's first detail line supplies the allocation rule ID and is the line
                // passed to PublicAllocateFunc.
                dic = item.First();
                invAllocateRuleId = dic.ALLOCATE_RULE_ID;
                try
                {
                    //WMS_CR001     增加库存预警，状态为预警状态，直接返回
                    if (item.ToList().Any(n => n.WARNING_STATUS == 30))
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_000159"), dic.SKU_ID));
                    }
                    // The amount to allocate is summed from ORDER_QTY minus STOCKUP_QTY across the
                    // SKU's lines. A result of 0 skips the SKU.
                    toBeAllocatedQty = CommonMethod.GetDecReduce(item.Sum(n => (n.ORDER_QTY - n.STOCKUP_QTY)));
                    if (toBeAllocatedQty == 0) continue;
                    // Allocation rule fallback: the detail's own rule, then the owner's SKU rule,
                    // then the owner default.
                    if (string.IsNullOrEmpty(invAllocateRuleId))
                    {
                        invAllocateRuleId = ownerInfo.GetSkuRule(ownerId, item.Key)?.ALLOCATE_RULE_ID;
                        if (string.IsNullOrEmpty(invAllocateRuleId))
                        {
                            invAllocateRuleId = owner.ALLOCATE_RULE_ID;
                        }
                    }
                    if (string.IsNullOrEmpty(invAllocateRuleId))
                    {
                        throw new BusinessException("货主" + ownerId + "，货品" + item.Key + "，没有设置分配规则");
                    }
                    // Stockup rule fallback: the SKU rule if it has a STOCKUP_RULE_ID, otherwise
                    // the owner's.
                    stockupRuleId = string.IsNullOrEmpty(ownerInfo.GetSkuRule(ownerId, item.Key)?.STOCKUP_RULE_ID) ? owner.STOCKUP_RULE_ID
                        : ownerInfo.GetSkuRule(ownerId, item.Key)?.STOCKUP_RULE_ID;
                    if (string.IsNullOrEmpty(stockupRuleId))
                    {
                        throw new BusinessException("货主" + ownerId + "，货品" + item.Key + "，没有设置备货规则");
                    }
                    // Only fields marked IS_STOCKUP_TRACKING "Y" are passed on as the stockup
                    // tracking fields.
                    var stockUpFiels = _repo.GetQueryableByQuery<stockup_rule_detail>(n => n.STOCKUP_RULE_ID == stockupRuleId && n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();

                    // Each value in the returned map is handed to GetDataObjectList to load
                    // vinventory rows.
                    Dictionary<allocate_rule_detail, string> orderDic = _outboundCommonMethod.PublicAllocateFunc(invAllocateRuleId, dic, toBeAllocatedQty, _unity, _unitofWork, this.LoginUser.UserID) as Dictionary<allocate_rule_detail, string>;
                    if (!orderDic.Any())
                    {
                        throw new BusinessException("货主" + ownerId + "，货品" + item.Key + ",分配规则" + invAllocateRuleId + "，没有明细");
                    }
                    foreach (var order1 in orderDic)
                    {
                        inventoryList = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, order1.Value);
                        if (existsVinventoryList.Any())
                        {
                            // Walks backwards so that removing an item does not shift the rows
                            // still to be checked.
                            for (int i = inventoryList.Count - 1; i >= 0; i--)
                            {
                                var tempInv = inventoryList[i];
                                var existsInv = existsVinventoryList.FirstOrDefault(n => n.LOC == tempInv.LOC && n.LOT == tempInv.LOT && n.CASE_ID == tempInv.CASE_ID && n.LPN_ID == tempInv.LPN_ID);
                                if (existsInv != null)
                                {
                                    inventoryList.Remove(tempInv);
                                }
                            }
                        }
                        if (inventoryList.Any())
                        {
                            existsVinventoryList.AddRange(inventoryList);
                            // Rows kept here are added to existsVinventoryList first, so later
                            // rules and SKUs skip them.
                            var tempInv = _outboundFunction.StockVinventoryNew(inventoryList, stockupList, stockUpFiels, true);
                            if (resultList.ContainsKey(item.Key))
                            {
                                foreach (var items in tempInv.SelectMany(n => n.Value))
                                {
                                    // Appends further rules' results to the SKU's map.
                                    // Dictionary.Add throws if the same vinventory key comes back
                                    // twice.
                                    resultList[item.Key].Add(items.Key, items.Value);
                                }
                            }
                            else
                            {
                                resultList.Add(item.Key, tempInv.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including the business errors above, is rethrown as a new
                    // BusinessException that keeps only the message.
                    throw new BusinessException(ex.Message);
                }
            }
            return resultList;
        }


        #region 公共查询


        /// <summary>
        /// 根据查询条件，对明细数据按字段分组统计
        /// </summary>
        /// <param name="query">查询参数</param>
        /// <param name="groupFieldIds">分组统计的字段列表</param>
        /// <returns>返回统计数量</returns>
        public List<InvMoveDetailQueryDTO> GetInvMoveDetailListByQuery(SearchParameters query, List<string> groupFieldIds = null)
        {
            var result = new List<InvMoveDetailQueryDTO>();
            // Loads one page of move detail rows. When groupFieldIds is null, it is passed to
            // ToGroupByFieldIds unchanged.
            var datas = _repo.GetByPage<inv_move_detail>(query).ToList();
            datas = this.ToGroupByFieldIds(datas, groupFieldIds);
            return AutoMapperTool.Map(datas, result);
        }

        /// <summary>
        /// 根据查询条件，对移库单数据按字段分组统计（主要返回移库单数据相关信息）
        /// </summary>
        /// <param name="query">查询参数</param>
        /// <param name="groupFieldIds">分组统计的字段列表</param>
        /// <returns>返回统计数量</returns>
        public List<InvMoveDetailQueryDTO> GetInvMoveInfoByQuery(SearchParameters query, List<string> groupFieldIds = null)
        {
            var result = new List<InvMoveDetailQueryDTO>();
            // Paging applies to the move headers. All detail rows of the headers on that page are
            // then loaded.
            var datas = _repo.GetByPage<inv_move>(query).ToList();
            var orderIds = datas.Select(n => n.MOVE_ID).ToList();
            var details = _repo.GetByQuery<inv_move_detail>(n => orderIds.Contains(n.MOVE_ID), true, true);
            if (groupFieldIds == null || !groupFieldIds.Any())
            {
                // With no grouping given, details are grouped by move ID and location.
                groupFieldIds = new List<string>() { nameof(inv_move_detail.MOVE_ID), nameof(inv_move_detail.LOC) };
            }
            details = this.ToGroupByFieldIds(details, groupFieldIds);
            return AutoMapperTool.Map(details, result);
        }


        /// <summary>
        /// 根据单号，更新移库单表的自定义字段信息
        /// </summary>
        /// <param name="moveId">单号</param>
        /// <param name="udfSetting">自定义字段</param>
        public void UpdateInvMoveUdfFields(string moveId, UDFSettingDTO udfSetting)
        {
            // Loads the move by primary key and throws a business error if it is not found.
            var order = _repo.GetByID<inv_move>(moveId);
            if (order == null)
            {
                throw new BusinessException(C.R("MOVE_ID") + moveId + ",数据不存在或已删除");
            }

            // Extend applies udfSetting to the loaded entity with the "MOVE_" prefix. Commit then
            // saves it through the shared unit of work.
            order.Extend(udfSetting, "MOVE_");
            _unitofWork.Commit();
        }



        #endregion
    }
}
