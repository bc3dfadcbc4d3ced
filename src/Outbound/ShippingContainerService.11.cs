/*
 * Packs picked stock into a shipping container (a box) and keeps the box, its shipping orders and
 * their serial records consistent. Pick first makes sure a box exists, then checks the customer,
 * order status, SKU and quantity. It builds container lines from the matched pick details and
 * enforces the box's constraint rules and its single binding type. In full mode it runs pick and
 * stock-up processing per shipping order, committing each order on its own; in attach-only mode it
 * just flags the pick details. It then stores the container lines and binds serials. ExceutePick
 * moves a whole New box, and the Attached overloads add existing pick details to a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tools;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Messages;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Comparer;
using SCM.WMS7.Service.Common.Processor.Interface;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage;
using Quantum.FrameWorkCore.Store;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.EFEx.Model;
using AutoMapper;
using Quantum.FrameWorkCore;
using static SCM.WMS7.Service.Outbound.OrderAssignUtils;
using SCM.WMS7.Service.Wm;
using Quantum.Framework;
using Quantum.Framework.Utils;
using SCM.WMS7.Service.Common.Merge;
using SCM.WMS7.Service.Common.Cost;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.Service.Common.Messages.Model;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 箱号服务
    /// </summary>
    public partial class ShippingContainerService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IShippingContainerService
    {
        /// <summary>
        /// Returns nothing; every rejection is a BusinessException. When BuildPickDetail finds
        /// nothing to pick, it throws too. Work is committed in several steps: once per shipping
        /// order in full mode, then for the container lines, then for the order totals. A failure
        /// late in the method therefore leaves the earlier commits in place.
        /// </summary>
        public void Pick(ShippingContainerPickSkuDTO pickSku, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPickPostAction = null, IValidation customizedValidation = null)
        {
            // Reset on every call; it collects each distinct shipping order the pick processor
            // touched during this pick.
            _pickUsedShippingOrders = new List<shipping_order>();

            // Attach-only mode accepts only lines that are already picked (detail status Picked or
            // PartShipped). Later it skips the pick processor, so no stock is picked by this call.
            if (_onlyAttachContainer)
            {
                _pickStatus = new int[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
                _pickDetailStatus = new int[] { OrderStatus.Picked, OrderStatus.PartShipped };
            }
            else
            {
                _pickStatus = new int[] { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
                _pickDetailStatus = new int[] { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked,OrderStatus.PartShipped };
            }
            _status = ShippingContainerStatus.New;

            // With no loaded box, a new one is created from BuildPickOrder, but only when
            // auto-create is enabled.
            if (_order == null)
            {
                if (!_isAutoCreate)
                {
                    throw new BusinessException(C.R("Outbound_000351").Fmt(_shippingContainerId));
                }

                Create(BuildPickOrder(), true, true);
            }
            CheckCustomer();
            CheckOrderStatus();

            // One-element list because CheckSkuExist and CheckSkuQuantity work on lists. An empty
            // SkuOwnerID falls back to the owner.
            List<ShippingContainerMoveSkuDTO> skus = new List<ShippingContainerMoveSkuDTO>()
            {
                new ShippingContainerMoveSkuDTO()
                {
                    SkuId = pickSku.SkuId,
                    OwnerID = pickSku.OwnerID,
                    SkuOwnerID = (string.IsNullOrEmpty(pickSku.SkuOwnerID)? pickSku.OwnerID: pickSku.SkuOwnerID),
                    Qty = pickSku.Qty,
                    IsPLU = pickSku.IsPLU,
                    IsPLUSku = pickSku.IsPLUSku
                }
            };
            // 检查拣货的SKU是否满足当前订单
            CheckSkuExist(skus.Where(w=> !string.IsNullOrEmpty(w.SkuOwnerID)).Select(s => s.SkuOwnerID).Distinct().ToList(),
                                     skus.Select(n => n.SkuId).Distinct().ToList());

            // A PackLevel means Qty was given in pack units and is turned into base units. For
            // example, 3 at a case level with PACK_QTY 12 becomes 36.
            if (!string.IsNullOrEmpty(pickSku.PackLevel))
            {
                sku skuInfo = _repo.Get<sku>(n => n.SKU_ID == pickSku.SkuId, false);
                SkuPackService packService = new SkuPackService(_unity);
                packService.Init(skuInfo.PACK_ID);
                var sku_pack = packService.GetPack(pickSku.PackLevel, true);
                pickSku.Qty = pickSku.Qty * sku_pack.PACK_QTY.GetValueOrDefault();
                // The list entry was built before the conversion, so it is updated too;
                // CheckSkuQuantity must see base units.
                skus[0].Qty = pickSku.Qty;
            }

            // 检查分配数量是否小于已分配数量
            CheckSkuQuantity(skus, false);

            // 有指定拣货明细情况下进行预处理拣货数据，如指定明细的拣货数据小于需求拣货数据，不在分配数量进行拣货，直接拣货指定拣货明细
            if (pickSku.PickIds != null && pickSku.PickIds.Count > 0)
            {
                // Specified pick ids are loaded and handed to SetPickData before BuildPickDetail,
                // so the pick is taken from those details.
                SetPickData(GetPickDetails(pickSku.PickIds));
            }
            _currentSku = pickSku.SkuId;

            // 媒体集装箱处理拣货明细
            if (BuildPickDetail(pickSku))
            {
                // The caller's validation sees the chosen pick details before any container line
                // or processing is written.
                if (customizedValidation != null)
                {
                    customizedValidation.Valid(UsedPickDetails);
                }

                // 生成包装明细
                List<shipping_container_detail> containerDetails = GenerateContainerDetails(pickSku, UsedPickDetails);
                
                // 校验装箱约束
                CheckConstraint(containerDetails);

                // 检查装箱条码绑定类型是否满足
                IEnumerable<string> shipping_order_ids = containerDetails.Select(r => r.SHIPPING_ORDER_ID).Distinct();
                // Distinct non-empty binding types of the shipping orders in the new lines. Two or
                // more is an error. Exactly one must match the box's type; a blank box type takes
                // it. Orders typed X and X give one type X: a blank box becomes X, and a box typed
                // Y throws.
                var bindingTypes = _repo.GetByQuery<shipping_order>(r => shipping_order_ids.Contains(r.SHIPPING_ORDER_ID), true, false)
                                        .Where(q => !string.IsNullOrEmpty(q.CONTAINER_BINDING_TYPE))
                                        .Select(r => r.CONTAINER_BINDING_TYPE)
                                        .Distinct();
                if (bindingTypes.Count() > 1)
                {
                    throw new BusinessException(C.R("Outbound_000352").Fmt(string.Join(",", bindingTypes)));
                }
                else if (bindingTypes.Count() > 0)
                {
                    string bindingType = bindingTypes.FirstOrDefault();
                    shipping_container_detail containerDetail = containerDetails.FirstOrDefault();
                    if (containerDetail != null)
                    {
                        // The box is looked up by the first new line's container id; every line
                        // from GenerateContainerDetails is checked against that box.
                        shipping_container container = _repo.Get<shipping_container>(r => r.SHIPPING_CONTAINER_ID == containerDetail.SHIPPING_CONTAINER_ID, false);
                        if (container != null)
                        {
                            if (string.IsNullOrWhiteSpace(container.CONTAINER_BINDING_TYPE))
                            {
                                container.UPDATED_DATE = DateTime.Now;
                                container.UPDATED_BY = User.UserID;
                                container.CONTAINER_BINDING_TYPE = bindingType;
                                _repo.Update(container);
                            }
                            else
                            {
                                if (container.CONTAINER_BINDING_TYPE != bindingType)
                                {
                                    throw new BusinessException(C.R("Outbound_000353").Fmt(bindingType, container.CONTAINER_BINDING_TYPE));
                                }
                            }
                        }
                    }
                }

                // Full mode. Pick details are grouped by shipping order and then by order line.
                // Each order's totals, status, log and OMS message are settled after all of its
                // lines are processed.
                if (!_onlyAttachContainer)
                {
                    // 按单据对明细进行分组
                    var usedPickDetailGroups = UsedPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
                    // One processor serves all orders. ResetDetailInfo clears it once here, and
                    // each line's data is set again before it runs.
                    PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
                    pickProcessor.ResetDetailInfo();
                    StockupProcessor stockupProcessor = _unity.Resolve<StockupProcessor>();
                    List<shipping_stockup_detail> autoStockups = new List<shipping_stockup_detail>();
                    foreach (var usedPickDetailGroup in usedPickDetailGroups)
                    {
                        // 按单据行分组
                        var usedPickDetailGroupDetails = usedPickDetailGroup.GroupBy(n => new ds<string,decimal?>(n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID));
                        // Running total of container quantity for the current shipping order,
                        // passed to UpdateOrderInfo once its lines are done.
                        decimal pickedQty = 0;
                        foreach (var usedPickDetailGroupDetail in usedPickDetailGroupDetails)
                        {
                            foreach (var pickDetail in usedPickDetailGroupDetail)
                            {
                                // 配货单更新需求生成方式
                                AttachPickFlag(pickDetail);
                            }
                            string[] pickIds = usedPickDetailGroupDetail.Select(n => n.PICK_ID).ToArray();

                            // 找到该拣货明细对应的装箱包装明细（分类聚合的值，只是一个）
                            var containerDetailGroups = containerDetails.Where(n => pickIds.Contains(n.PICK_ID)).ToDictionary(n => n.PICK_ID, n => n.SCONTAINER_QTY.GetValueOrDefault());
                            // Maps each pick detail to its container quantity by PICK_ID.
                            // ToDictionary at 185 needs PICK_IDs to be unique, and the indexer
                            // needs each pick detail to have a container line; otherwise these
                            // lines throw.
                            var pickDetails = usedPickDetailGroupDetail.ToDictionary(n => n, n => containerDetailGroups[n.PICK_ID]);

                            //需求：解决VAS出库取消时需要通过RRDeatilID去关联发货信息，之前的方法没办法，只能声明额外数据类来储存申请记录信息。
                            ShippingOrderRelatedData item = null;
                            var shippingOrderId = usedPickDetailGroupDetail.Key.SHIPPING_ORDER_ID;
                            var lineId = usedPickDetailGroupDetail.Key.ORDER_LINE_ID;
                            // If the order is registered in relatedDatas, the processor takes that
                            // record's matching line and its owner, SKU and rule data. Otherwise
                            // it loads the order line by id, and a null line id becomes 0.
                            if (relatedDatas != null)
                            {
                                item = relatedDatas.FirstOrDefault(n => n.IsRegisteredOrder(shippingOrderId));
                            }
                            if (item != null)
                            {
                                // The pick details in one line group differ only in quantity, so
                                // the first one supplies owner and SKU for the lookups.
                                shipping_pick_detail pick = usedPickDetailGroupDetail.First();// Pick内容完全相同，只是数量不同，取第一行进行设置数据
                                pickProcessor.SetProcessData(item.GetDetails().FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == lineId.GetValueOrDefault() && lineId.HasValue), null);
                                owner account = null;
                                sku accountDetail = null;
                                sku_rule rule = null;
                                if (cacheOwnerInfo != null)
                                {
                                    account = cacheOwnerInfo.GetOwner(pick.OWNER_ID, false);
                                    // The SKU owner, falling back to the owner, keys the SKU and
                                    // SKU-rule lookups; the owner record itself uses OWNER_ID.
                                    var account_id = !string.IsNullOrEmpty(pick.SKU_OWNER_ID) ? pick.SKU_OWNER_ID : pick.OWNER_ID;

                                    accountDetail = cacheOwnerInfo.GetSku(account_id, pick.SKU_ID, false);
                                    rule = cacheOwnerInfo.GetSkuRule(account_id, pick.SKU_ID);
                                }
                                pickProcessor.SetProcessRelatedData(null, null, null, null, account, accountDetail, rule, item.GetDetails(), item.GetOrderProcess(),  item.GetAllProcess());
                            }
                            else
                            {
                                pickProcessor.SetProcessData(usedPickDetailGroupDetail.Key.SHIPPING_ORDER_ID, usedPickDetailGroupDetail.Key.ORDER_LINE_ID.GetValueOrDefault());
                            }

                            pickProcessor.SetOptions(options);
                            pickProcessor.SetPickDetails(pickDetails);
                            pickProcessor.SetStockup(_stockups);
                            // 配货计划不控制状态
                            if (_pickDistributed)
                            {
                                pickProcessor.IgnoreStatus();
                            }
                            // TO_LPN_ID is written onto the pick details before ManualExceute, so
                            // the processor works with the target LPN.
                            if (!string.IsNullOrEmpty(pickSku.ToLPN))
                            {
                                foreach (var pick in usedPickDetailGroupDetail)
                                {
                                    pick.TO_LPN_ID = pickSku.ToLPN;
                                }
                            }
                            // 是媒体箱出库的不进行波次汇总计算
                            pickProcessor.UpdateWave = false;
                            // 移箱拣货不需要备货
                            pickProcessor.HasStockup = false;
                           
                            // Picked quantity is what goes into the box, not what the pick details
                            // ask for. Container quantities 4 and 6 give actualQty 10, which is
                            // added to pickedQty and passed to the stock-up processor.
                            pickProcessor.ManualExceute(usedPickDetailGroupDetail.ToList(), isSplitSurplusPickDetail, splitPickPostAction);
                            // 获取实际拣货数量
                            decimal actualQty = pickDetails.Values.Sum();
                            pickedQty = pickedQty + actualQty;

                            // Stock-up runs on the detail the pick processor just handled. Its
                            // generated stock-ups are gathered for UpdateStockupContainer after
                            // all orders are done.
                            stockupProcessor.SetProcessData(pickProcessor.Detail);
                            stockupProcessor.SetStockup(_stockups);
                            stockupProcessor.Exceute(actualQty);
                            autoStockups.AddRange(stockupProcessor.Stockups);
                        }
                        pickProcessor.UpdateOrderInfo(pickedQty);

                        // Raw SQL built up by the processor for this order runs on the same data
                        // context before the commit.
                        if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                        }

                        // 先提交一次
                        _unitofWork.Commit();
                        // 更新订单信息
                        pickProcessor.UpdateOrderStatus();
                        // Each shipping operation log is rewritten through the Outbound_000354
                        // message with the box id before being added.
                        if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                        {
                            foreach (var operation in pickProcessor.ShppingOperations)
                            {
                                operation.OPERATION_LOG = C.R("Outbound_000354").Fmt(operation.OPERATION_LOG, _order.SHIPPING_CONTAINER_ID);
                            }
                            _unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                        }
                        // 确认订单完成扣减库存
                        _unitofWork.Commit();
                        pickProcessor.SendMessageToOMS();

                        // A processor order is added only if it is not already in the list.
                        if (!_pickUsedShippingOrders.Contains(pickProcessor.Order))
                        {
                            _pickUsedShippingOrders.Add(pickProcessor.Order);
                        }
                    }

                    // All stock-ups gathered across orders are linked to this box in one call,
                    // with "N".
                    UpdateStockupContainer(autoStockups,_order, "N");
                }
                else
                {
                    // Attach-only mode just flags the pick details and commits; no pick or
                    // stock-up processing and no order status update.
                    foreach (var pickDetail in UsedPickDetails)
                    {
                        // 配货单更新需求生成方式
                        AttachPickFlag(pickDetail);
                    }
                    _unitofWork.Commit();
                }


                #region 包装

                // With merging on, a new line whose PICK_ID already has a line in the box adds its
                // quantity to that line. For example, 5 plus 3 gives 8, and no new row is
                // inserted; otherwise the new line is filled and inserted.
                foreach (var containerDetail in containerDetails)
                {
                    if (_isMergeDetail)
                    {
                        var info = Details.FirstOrDefault(n => n.PICK_ID == containerDetail.PICK_ID);
                        if(info != null)
                        {
                            info.SCONTAINER_QTY = info.SCONTAINER_QTY + containerDetail.SCONTAINER_QTY;
                            CommonMethod.AutoFillModelData(info, _unity);
                            continue;
                        }
                    }
                    CommonMethod.AutoFillModelData(containerDetail, _unity);
                    _repo.Insert(containerDetail);
                }

                // A serial is recorded only when a serial number was given and at least one pick
                // detail was used. AddInvSerial relies on that first pick detail.
                if(UsedPickDetails.Count > 0 && !string.IsNullOrEmpty(_serialNo))
                {
                    AddInvSerial();
                }

                _unitofWork.Commit();

                #endregion
                // Runs after the container lines are committed: order totals, extended info, then
                // serial binding. BindingSerials can then match the history row AddInvSerial
                // stored in the commit at 313.
                UpdateOrderByNewDetails(containerDetails);
                UpdateOrderTotalQty(new List<string> { _order.SHIPPING_CONTAINER_ID });
                UpdateOrderByExtendInfo();
                BindingSerials(containerDetails);
                _unitofWork.Commit();
            }
            else
            {
                // Nothing could be picked. The LPN is appended to the message when one was given.
                string msg = C.R("Outbound_000355");
                if (!string.IsNullOrEmpty(pickSku.LPN))
                    msg = msg + ",LPN:" + pickSku.LPN;
                throw new BusinessException(msg);
            }
        }

        /// <summary>
        /// 绑定序列号: the serials scanned for the new container lines (New shipping serial histories of the same order, SKU
        /// and lot that are in no container yet) are bound to the container - CARTON_NO takes the container id.
        /// </summary>
        private void BindingSerials(List<shipping_container_detail> containerDetails)
        {
            foreach (var detail in containerDetails)
            {
                // Matches New-status histories (status 10) of the line's order, SKU and lot whose
                // CARTON_NO is null or empty. Histories already in a box are left alone.
                var histories = _repo.GetByQuery<shipping_serial_detail_history>(h => h.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && h.SKU_ID == detail.SKU_ID
                    && h.LOT == detail.LOT && h.SHIPPING_SERIAL_STATUS == 10 && (h.CARTON_NO == null || h.CARTON_NO == ""));
                foreach (var history in histories)
                {
                    history.CARTON_NO = detail.SHIPPING_CONTAINER_ID;
                    AutoFillModelData(history);
                    _repo.Update(history);
                }
            }
        }

        /// <summary>
        /// The serial must exist and have status 10, else a BusinessException is thrown. It is then
        /// set to WaitingShipping, and a history copy with status 10 is added for the shipping
        /// order of the first used pick detail.
        /// </summary>
        private void AddInvSerial()
        {
            inv_serial invSerial = _repo.Get<inv_serial>(g => g.SERIAL_NO == _serialNo, false);
            shipping_pick_detail pick = UsedPickDetails.FirstOrDefault();
            if(invSerial != null)
            {
                if(invSerial.SERIAL_STATUS != 10)
                {
                    throw new BusinessException("序列号："+_serialNo+"不是正常状态!");
                }
                // The serial takes data from the pick detail it ships with before its status
                // changes.
                invSerial.Extend(pick);
                invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                AutoFillModelData(invSerial);
                _repo.Update(invSerial);
                var lot = pick.LOT;
                lot_attribute attrModel = _repo.Get<lot_attribute>(q=>q.LOT == lot, false);
                shipping_serial_detail_history invSerialHistory = new shipping_serial_detail_history();
                // The history starts as an AutoMapper copy of the updated serial. Its order id, a
                // new 32-hex-digit GUID ("N" format) and the lot's SKU_PROPERTY (null when the lot
                // has no attribute row) are then set on top.
                AutoMapperTool.Map<inv_serial, shipping_serial_detail_history>(invSerial, invSerialHistory);

                invSerialHistory.SHIPPING_ORDER_ID = pick.SHIPPING_ORDER_ID;
                invSerialHistory.SERIAL_GUID = Guid.NewGuid().ToString("N");
                invSerialHistory.SKU_PROPERTY = attrModel?.SKU_PROPERTY;
                invSerialHistory.SHIPPING_SERIAL_STATUS  = 10;
                AutoFillModelData(invSerialHistory);
                _repo.Insert(invSerialHistory);
            }
            else
            {
                throw new BusinessException("未查询到符合条件的序列号：" + _serialNo + "信息!");
            }
        }

        /// <summary>
        /// 执行移箱方法
        /// </summary>
        public void ExceutePick()
        {
            // Whole-box move. The box must exist and be New; it then takes the Pick status and is
            // committed at once.
            Status = SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick;
            CheckExist();
            // 整箱移动的装箱单只能是新建状态,其他状态的箱子拆解就需要提前进行调整
            List<int> containerStatus = new List<int>() { SCM.WMS7.DTO.Enum.ShippingContainerStatus.New };
            CheckOrderStatus(containerStatus.ToArray());
            UpdateOrderStatus(_status, true);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Adds pick details, given by id, to the box. A missing box is first created from the pick
        /// details' customer.
        /// </summary>
        public void Attached(List<string> pickIds)
        {
            var pickDetails = GetPickDetails(pickIds);
            if (_order == null)
            {
                SetCustomerOfPicks(pickDetails);
                Create(BuildPickOrder(), true, true);
            }
            Status = ShippingContainerStatus.New;
            AddDetails(pickDetails);
        }

        /// <summary>
        /// An existing box, or isAutoCreate false, goes through CheckExist instead of creation,
        /// then the details are added as New.
        /// </summary>
        public void Attached(List<shipping_pick_detail> pickDetails,bool isAutoCreate=true)
        {
            if (_order == null && isAutoCreate)
            {
                SetCustomerOfPicks(pickDetails);
                Create(BuildPickOrder(), true, true);
            }
            else
            {
                CheckExist();
            }
            Status = ShippingContainerStatus.New;
            AddDetails(pickDetails);
        }

        /// <summary>
        /// Passes silently when constraints are off or when no active CONTAINER constraints,
        /// constraint details or container lines exist. Otherwise the new and existing lines
        /// together must satisfy at least one constraint.
        /// </summary>
        public void CheckConstraint(List<shipping_container_detail> containerDetails)
        {
            if (!isConstrainted)
            {
                return ;
            }

            // 查询有效的约束规则
            var constraints = GetConstraints();
            if (constraints.Count == 0)
            {
                return;
            }

            // 查询约束明细，只校验通过的数据
            string[] constraintIds = constraints.Select(n => n.CONSTRAINT_ID).ToArray();
            List<constraints_detail> constraintsDetails = _repo.GetByQuery<constraints_detail>(n => constraintIds.Contains(n.CONSTRAINT_ID), true);
            if (constraintsDetails.Count == 0)
            {
                return;
            }

            // 新增明细 + 历史明细
            var resultDetails = new List<shipping_container_detail>();
            resultDetails.AddRange(containerDetails);
            resultDetails.AddRange(Details);
            if (resultDetails.Count == 0)
            {
                return;
            }
            ConditionProcessor<shipping_container_detail> conditionProcessor = new ConditionProcessor<shipping_container_detail>(_unity);
            conditionProcessor.SetData(resultDetails);
            // Each constraint's detail rows form one condition set, and the first satisfied set
            // ends the check. Constraints are alternatives: with two, failing the first and
            // passing the second is accepted.
            foreach (var group in constraintsDetails.GroupBy(n => n.CONSTRAINT_ID))
            {
                // LINE_ID orders the conditions, and CONDITIONS feeds both Group and Logic.
                conditionProcessor.Init(group.Select(n => new ConditionSetting()
                {
                    SortId =Convert.ToInt32(n.LINE_ID),
                    Table = n.TABLE_NAME_SC,
                    Field = n.TABLE_FIELD,
                    Op = n.OPERATOR,
                    Val = n.VALUE,
                    Group = n.CONDITIONS,
                    Logic = n.CONDITIONS
                }).ToList());
                if (conditionProcessor.IsSatisfyCondition())
                {
                    return;
                }
            }
            // No constraint was satisfied by the combined lines.
            throw new BusinessException(C.R("Outbound_000356"));
        }

        private List<constraints> GetConstraints()
        {
            // Only CONSTRAINT_TYPE "CONTAINER" with IS_ACTIVE exactly "Y" counts; "Y".Equals also
            // handles a null IS_ACTIVE.
            return _repo.GetByQuery<constraints>(n => n.CONSTRAINT_TYPE == "CONTAINER" && "Y".Equals(n.IS_ACTIVE), true);
        }
    }
}
