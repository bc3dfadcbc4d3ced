/*
 * Turns an outbound order's picked lines into packed pallet records and checks the order before
 * pallets are grouped. SuccessPalletData and SuccessData add one packing container per pallet,
 * taking each SKU's picked packs from a per-pallet budget. Both call ProcessPickDetailPickedQty to
 * drain PICKED_QTY on the pick rows, then keep only rows that still hold a quantity.
 * SetSkuContainerRuleDetail matches each SKU to a "Special" container rule detail, testing rule
 * order filters against the DTO that BuildEditOrder builds. It also needs _transportContainerIds
 * from SetTransportContainer, which in turn needs _transportModeId from CheckTransportMode.
 */
using Autofac;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConCurrencyProcess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Condition;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Model.EntityModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ViewModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService : IShippingGroupSupportService
    {
        /// <summary>
        /// 组托成功后处理托盘数据(拼盘))
        /// </summary>
        /// <param name="processPick"></param>
        /// <param name="containerId"></param>
        /// <param name="palletCount"></param>
        /// <param name="palletQty"></param>
        void SuccessPalletData(List<shipping_pick_detail> processPick, string containerId, decimal palletCount, decimal palletQty)
        {
            // cartonCount never changes, so each pallet adds exactly one carton to its container's
            // CARTON_QTY.
            int cartonCount = 1;
            // First throws if containerId is not among _containers.
            var container = _containers.First(n => n.CONTAINER_ID == containerId);
            decimal reduceQty = 0;//第几次加的数量
            var haveReduceQty = palletQty;
            // palletCount is decimal and the loop runs while i is below it, so a count of 2.5
            // gives three pallets (i = 0, 1, 2).
            for (int i = 0; i < palletCount; i++)
            {
                haveReduceQty = palletQty;
                ShippingPackingDetailEditDTO cartonContainer = new ShippingPackingDetailEditDTO();
                cartonContainer.SHIPPING_ORDER_ID = _orderId;
                cartonContainer.CONTAINER_ID = containerId;
                cartonContainer.CONTAINER_TYPE = container.CONTAINER_TYPE;
                cartonContainer.packingdetaillist = new List<ShippingPackingDetailListEditDTO>();
                // Groups are rebuilt on every pallet from the same pick rows, whose PICKED_QTY the
                // previous pallet already reduced, so each pallet sees only what is left.
                foreach (var group in processPick.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    var pickFirst = group.Value.First();

                    // Sums each row's pack count and then rounds up; rows of 10 and 5 units with
                    // PACK_QTY 4 give 2.5 + 1.25 = 3.75, so 4 packs. Sum skips rows whose quotient
                    // is null.
                    var groupPickedQty = group.Value.Sum(n => n.PICKED_QTY / n.PACK_QTY);
                    reduceQty = Math.Ceiling(groupPickedQty ?? 0);
                    // A SKU already fully used by earlier pallets yields 0 and gets no detail
                    // line.
                    if (reduceQty == 0)
                    {
                        continue;
                    }
                    // haveReduceQty is reset to palletQty at the start of each pallet.
                    if (haveReduceQty > reduceQty)
                    {
                        // The budget is larger than this SKU's need, so the whole SKU is packed;
                        // with palletQty 10 and a need of 4, the budget drops to 6.
                        haveReduceQty = CommonMethod.GetDecReduce(haveReduceQty, reduceQty);

                    }
                    else
                    {
                        // An exact fit also lands here: the SKU gets only what is left of the
                        // budget and the pallet is full. With budget 6 and need 8, 6 packs go on
                        // this pallet and 2 wait for the next.
                        reduceQty = haveReduceQty;
                        haveReduceQty = 0;
                    }
                    cartonContainer.packingdetaillist.Add(new ShippingPackingDetailListEditDTO()
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        OWNER_ID = pickFirst.SKU_OWNER_ID,
                        SKU_ID = pickFirst.SKU_ID,
                        SKU_NAME = pickFirst.SKU_NAME,
                        PACK_ID = pickFirst.PACK_ID,
                        UOM_ID = pickFirst.UOM_ID,
                        EA_UOM_ID = pickFirst.EA_UOM_ID,
                        PACK_QTY = pickFirst.PACK_QTY,
                        CONTAINER_ID = cartonContainer.CONTAINER_ID,
                        CONTAINER_TYPE = cartonContainer.CONTAINER_TYPE,
                        CREATED_BY = _loginUser.UserID,
                        UPDATED_DATE = DateTime.Now,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = _loginUser.UserID,
                        PACKING_QTY = reduceQty
                    });
                    // Takes the packed amount off this SKU's pick rows, so later pallets and the
                    // final filter see the reduced quantities.
                    ProcessPickDetailPickedQty(group.Value, reduceQty);
                    // Pallet is full; the remaining SKUs are handled on the next loop pass.
                    if (haveReduceQty == 0)
                    {
                        break;
                    }
                }
                cartonContainer.CARTON_QTY = cartonContainer.CARTON_QTY + cartonCount;
                cartonContainer.CARTON_STATUS = CartonStatus.Complete;
                // A container is added for every pallet, even one whose SKUs were all at zero and
                // got no detail lines.
                _shippingPacking.packingdetail.Add(cartonContainer);
            }
            // Keeps only pick rows that still hold a positive PICKED_QTY, so later steps skip rows
            // that are fully packed.
            _pickDetails = _pickDetails.Where(n => n.PICKED_QTY > 0 && n.PICKED_QTY != null).ToList();
        }

        /// <summary>
        /// 组托成功后处理托盘数据
        /// </summary>
        /// <param name="processPick"></param>
        /// <param name="containerId"></param>
        /// <param name="palletCount"></param>
        /// <param name="palletQty"></param>
        void SuccessData(List<shipping_pick_detail> processPick, string containerId, decimal palletCount, decimal palletQty)
        {
            int cartonCount = 1;
            var container = _containers.First(n => n.CONTAINER_ID == containerId);
            // Filled only for "Special" containers and written to SPDL_UDF1 as palletQty with two
            // decimals; otherwise SPDL_UDF1 is empty.
            decimal confQty = 0; //箱规
            if (container.CONTAINER_TYPE == "Special")
            {
                confQty = palletQty;
            }
            decimal pickQty = 0;//当前余量
            decimal reduceQty = 0;//第几次加的数量
            for (int i = 0; i < palletCount; i++)
            {
                pickQty = palletQty;
                ShippingPackingDetailEditDTO cartonContainer = new ShippingPackingDetailEditDTO();
                cartonContainer.SHIPPING_ORDER_ID = _orderId;
                cartonContainer.CONTAINER_ID = containerId;
                cartonContainer.CONTAINER_TYPE = container.CONTAINER_TYPE;
                cartonContainer.packingdetaillist = new List<ShippingPackingDetailListEditDTO>();
                foreach (var group in processPick.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    var pickFirst = group.Value.First();
                    #region old
                    // Divides the summed raw units by the first row's PACK_QTY, not row by row: 10
                    // + 5 units with PACK_QTY 4 give 3.75, rounded up to 4 packs.
                    var groupPickedQty = group.Value.Sum(n => n.PICKED_QTY) / pickFirst.PACK_QTY; //下架数量
                    reduceQty = Math.Ceiling(groupPickedQty ?? 0);
                    if (reduceQty == 0)
                    {
                        continue;
                    }
                    decimal groupPackingDetailQty = 0;
                    // With >= an exact fit takes the whole group here and records the real picked
                    // units. With budget 4 and need 4 the budget becomes 0, SPDL_UDF2 gets 15, and
                    // the loop breaks below.
                    if (pickQty >= reduceQty)
                    {
                        pickQty = CommonMethod.GetDecReduce(pickQty, reduceQty);
                        groupPackingDetailQty = group.Value.Sum(n => n.PICKED_QTY) ?? 0;
                    }
                    else
                    {
                        // Partial fit: packs equal the remaining budget and units are packs ×
                        // PACK_QTY, so budget 3 with PACK_QTY 4 records 12 units.
                        reduceQty = pickQty;
                        var haveReduceQty2 = pickQty;
                        groupPackingDetailQty = (haveReduceQty2 * pickFirst.PACK_QTY) ?? 0;
                        pickQty = 0;
                    }
                    #endregion
                    // SPDL_UDF2 carries the unit quantity worked out above, while PACKING_QTY
                    // stays in packs.
                    cartonContainer.packingdetaillist.Add(new ShippingPackingDetailListEditDTO()
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        OWNER_ID = pickFirst.SKU_OWNER_ID,
                        SKU_ID = pickFirst.SKU_ID,
                        SKU_NAME = pickFirst.SKU_NAME,
                        PACK_ID = pickFirst.PACK_ID,
                        UOM_ID = pickFirst.UOM_ID,
                        EA_UOM_ID = pickFirst.EA_UOM_ID,
                        PACK_QTY = pickFirst.PACK_QTY,
                        CONTAINER_ID = cartonContainer.CONTAINER_ID,
                        CONTAINER_TYPE = cartonContainer.CONTAINER_TYPE,
                        PACKING_QTY = reduceQty,
                        CREATED_BY = _loginUser.UserID,
                        UPDATED_DATE = DateTime.Now,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = _loginUser.UserID,
                        SPDL_UDF1 = confQty == 0 ? string.Empty : confQty.ToString("F2"),
                        SPDL_UDF2 = groupPackingDetailQty.ToString("F2"),
                    });

                    // Drains the packed packs from this SKU's pick rows before the next SKU or
                    // pallet is sized.
                    ProcessPickDetailPickedQty(group.Value, reduceQty);
                    if (pickQty == 0)
                    {
                        break;
                    }
                }
                cartonContainer.CARTON_QTY = cartonContainer.CARTON_QTY + cartonCount;
                cartonContainer.CARTON_STATUS = CartonStatus.Complete;
                _shippingPacking.packingdetail.Add(cartonContainer);
            }
            // Drops pick rows left at zero or null so the next steps work only on unpacked picks.
            _pickDetails = _pickDetails.Where(n => n.PICKED_QTY > 0 && n.PICKED_QTY != null).ToList();
        }

        /// <summary>
        /// 计算参与组托的数据的数量
        /// </summary>
        /// <param name="processPick"></param>
        /// <param name="pickedQty"></param>
        void ProcessPickDetailPickedQty(List<shipping_pick_detail> processPick, decimal pickedQty)
        {
            // OrderByPickDetail decides which rows are drained first.
            foreach (var item in OrderByPickDetail(processPick))
            {

                // Works in packs; a null quotient counts as 0.
                decimal groupPickedQty = (item.PICKED_QTY / item.PACK_QTY) ?? 0;
                // The request is larger than this row, so the row is emptied and the rest carries
                // on. A request of 3 packs against a row of 10 units / PACK_QTY 4 = 2.5 packs
                // zeroes the row and leaves 0.5.
                if (pickedQty > groupPickedQty)
                {
                    pickedQty = CommonMethod.GetDecReduce(pickedQty, groupPickedQty);
                    item.PICKED_QTY = 0;
                }
                else
                {
                    // The row can cover the rest; it keeps (row packs − request) × PACK_QTY units,
                    // e.g. (2.5 − 0.5) × 4 = 8.
                    item.PICKED_QTY = CommonMethod.GetDecMultiply(CommonMethod.GetDecReduce(groupPickedQty, pickedQty), item.PACK_QTY);
                    pickedQty = 0;
                }
                // Stops as soon as the request is met; if every row is used up first, the method
                // returns with the remainder not applied.
                if (pickedQty == 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Builds _skuContainerDetail, mapping each SKU to a matching Special rule detail, and
        /// throws if any SKU has none. Needs _orderEditDto and _transportContainerIds set first.
        /// </summary>
        void SetSkuContainerRuleDetail()
        {
            // Wraps the single order DTO in a list so the filter string built from the rules can
            // be applied with Where.
            var shippingOrderEditDTOLists = new List<ShippingOrderEditDTO> { _orderEditDto };
            _skuContainerDetail = new Dictionary<string, sku_container_rule_detail>();
            var ownerId = Owner.SKU_OWNER_ID;
            var skuIds = new List<string>();
            // When _skuId is set only that SKU is checked; otherwise every distinct SKU in the
            // pick details is checked.
            if (string.IsNullOrEmpty(_skuId))
            {
                skuIds = _pickDetails.Select(n => n.SKU_ID).Distinct().ToList();
            }
            else
            {
                skuIds.Add(_skuId);
            }
            //获取规则承运商筛选货品或规则承运商，货品，订单条件
            List<sku_container_rule_sku_filter> containerRuleskuFilters = _crud.GetByQuery<sku_container_rule_sku_filter>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true);
            // Rule ids come from SKU filters for this owner and these SKUs; both later queries are
            // limited to these ids.
            var skuConTainerRuleIds = containerRuleskuFilters.Select(n => n.SKU_CONTAINER_RULE_ID).Distinct().ToList();
            //取出订单筛选规则项
            var containerRuleorderFilters = _crud.GetByQuery<sku_container_rule_order_filter>(n => skuConTainerRuleIds.Contains(n.SKU_CONTAINER_RULE_ID), true);
            //取出明细
            var containerRuleDetailList = _crud.GetByQuery<sku_container_rule_detail>(n => skuConTainerRuleIds.Contains(n.SKU_CONTAINER_RULE_ID) && _transportContainerIds.Contains(n.CONTAINER_ID) && n.CONTAINER_TYPE == "Special", true);
            // Declared outside the loops and reassigned for every group that has a rule detail.
            bool isExistSepecial = false;
            var skuNotExistSpecials = new List<string>();
            foreach (string skuId in skuIds)
            {
                // Each rule id and line pair is checked on its own; a pair with no Special detail
                // for the transport containers is skipped.
                foreach (var itemGroup in containerRuleskuFilters.ToList().Where(n => n.SKU_ID == skuId).GroupBy(n => new { n.SKU_CONTAINER_RULE_ID, n.LINE_ID }))
                {
                    var ruleDetail = containerRuleDetailList.FirstOrDefault(n => n.LINE_ID == itemGroup.Key.LINE_ID && n.SKU_CONTAINER_RULE_ID == itemGroup.Key.SKU_CONTAINER_RULE_ID);
                    if (ruleDetail != null)
                    {
                        var ruleOrderFilters = containerRuleorderFilters.Where(n => n.LINE_ID == itemGroup.Key.LINE_ID && n.SKU_CONTAINER_RULE_ID == itemGroup.Key.SKU_CONTAINER_RULE_ID).ToList();

                        if (ruleOrderFilters.Any())
                        {
                            var whereSql = GetOrderFilterSql(ruleOrderFilters);
                            // The order passes when the filter string matches the single-item
                            // list.
                            isExistSepecial = shippingOrderEditDTOLists.ToList().Where(whereSql).ToList().Any();
                        }
                        else
                        {
                            // A rule line with no order filters applies to every order.
                            isExistSepecial = true;
                        }

                        if (isExistSepecial)
                        {
                            // A later matching rule line overwrites an earlier one, so the last
                            // match wins.
                            if (_skuContainerDetail.ContainsKey(skuId))
                            {
                                _skuContainerDetail[skuId] = ruleDetail;
                            }
                            else
                            {
                                _skuContainerDetail.Add(skuId, ruleDetail);
                            }
                        }
                    }
                }
                // Missing SKUs are collected so one exception can name all of them at once.
                if (!_skuContainerDetail.ContainsKey(skuId))
                {
                    skuNotExistSpecials.Add(skuId);
                }
            }
            if (skuNotExistSpecials.Any())
            {
                throw new BusinessException(C.R("货品" + string.Join(",", skuNotExistSpecials) + ",没有设置专用托盘"));
            }
        }

        /// <summary>
        /// 生成修改出货订单的模型数据
        /// </summary>
        void BuildEditOrder()
        {
            // Starts from the order, then copies the partner, transport and UDF records looked up
            // by the same _orderId onto the same DTO, in that order; any missing record is
            // skipped.
            _orderEditDto = new ShippingOrderEditDTO();
            WmsAutoMapper.Mapper.Map(_order, _orderEditDto);
            var partner = _crud.GetByID<shipping_trade_partner>(_orderId);
            if (partner != null)
            {
                WmsAutoMapper.Mapper.Map(partner, _orderEditDto);
            }
            var transport = _crud.GetByID<shipping_transport>(_orderId);
            if (transport != null)
            {
                WmsAutoMapper.Mapper.Map(transport, _orderEditDto);
            }
            var udf = _crud.GetByID<shipping_udf>(_orderId);
            if (udf != null)
            {
                WmsAutoMapper.Mapper.Map(udf, _orderEditDto);
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it turns each filter row into
        /// a RuleSetValue, using LINE_ID as the sort position.
        /// </summary>
        string GetOrderFilterSql(List<sku_container_rule_order_filter> orderFilter)
        {
            if (orderFilter == null || orderFilter.Count == 0)
            {
                return string.Empty;
            }
            var whereSql = QtRuleSet.BuildSqlWhereByRule(orderFilter.Select(ruleItem =>
             new RuleSetValue
             {
                 FiledValue = ruleItem.FILTER_FIELD,
                 Group = ruleItem.GROUP,
                 Logic = ruleItem.LOGIC,
                 Op = ruleItem.OPERATOR,
                 Val = ruleItem.FILTER_VALUE,
                 SortId = ruleItem.LINE_ID.GetInt(),
             }).ToList());
            return whereSql.ToString();
        }

        void CheckOwner()
        {
            // An empty GROUP_SUPPORT_RULE_ID on the owner means there is no rule to load, so
            // grouping stops here.
            if (string.IsNullOrEmpty(Owner.GROUP_SUPPORT_RULE_ID))
            {
                throw new BusinessException(C.R("货主" + Owner.OWNER_ID + ",没有设置出库组托规则"));
            }
        }
        void CheckRule()
        {
            // Null means the rule lookup found nothing; a rule that exists is also rejected unless
            // IS_ACTIVE is "Y".
            if (GroupSupportRule == null)
            {
                throw new BusinessException(C.R("出库组托规则" + Owner.GROUP_SUPPORT_RULE_ID + ",数据不存在或已删除"));
            }
            if (GroupSupportRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("出库组托规则" + Owner.GROUP_SUPPORT_RULE_ID + ",未启用"));
            }
        }
        void CheckPickDetail()
        {
            // Grouping needs at least one pick detail row.
            if (!_pickDetails.Any())
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",拣货明细数据不存在或已删除"));
            }
        }
        void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",数据不存在或已删除"));
            }
        }

        void CheckStatus()
        {
            // Only orders in Picked status can be grouped.
            if (_order.ORDER_STATUS_SC != OrderStatus.Picked)
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",只有拣货状态才能操作"));
            }
        }
        /// <summary>
        /// Must be called before CheckTransportMode, which throws if no transport was set.
        /// </summary>
        public void SetTransportMode(shipping_transport transport)
        {
            _shippingTransport = transport;
        }
        void CheckTransportMode()
        {
            if (_shippingTransport == null)
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",运输方式数据为空"));
            }
            if (string.IsNullOrEmpty(_shippingTransport.TRANSPORT_MODE_ID))
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",运输方式为空"));
            }
            // Sets _transportModeId as a side effect; SetTransportContainer filters containers on
            // it, so this check must run first.
            _transportModeId = _shippingTransport.TRANSPORT_MODE_ID;
            // Only mode ids listed in _transportModeIdList are accepted.
            if (!_transportModeIdList.Contains(_transportModeId))
            {
                throw new BusinessException(C.R("出库订单" + _orderId + ",运输方式只支持空运或陆运"));
            }
        }

        void SetTransportContainer()
        {
            // A container matches when its CONTAINER_UDF1 contains the mode id as a substring, so
            // one container can serve several modes.
            _transportContainers = _crud.GetByQuery<container>(n => !string.IsNullOrEmpty(n.CONTAINER_UDF1) && n.CONTAINER_UDF1.Contains(_transportModeId), true);
            _transportContainerIds = _transportContainers.Select(n => n.CONTAINER_ID).ToList();
        }

    }
}
