/*
 * Allocates stock to a disassembly order, confirms the resulting picks and turns picks into
 * disassembly detail lines. ActualDistribution walks candidate inventory rows and allocates up to
 * the quantity still open on the order. For each row it inserts a pick detail and runs the
 * inventory stored procedure inside Commit. GetSkuRuleDictionary and GetAllocateRuleId pick an
 * allocation rule per SKU. ExecuteDisassemblyPick checks each pick, may split it when its target
 * changes, moves quantities from allocated to picked on the order and the pick, and then advances
 * the order status. CreatedDisassemblyDetails and its helpers build one detail per pick and BOM
 * line.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Data.Common.Enums.PagingEnum;
using Quantum.Framework.EntityFramework.PageRequest;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.PageRequest;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.WMS.DynLinQ;
using SCM.Contract.Common.WMS.DynLinQ.DynQueryHelper;
using SCM.Contract.Common.WMS.DynLinQ.Extension;
using SCM.Contract.Common.WMS.DynLinQ.QuerySync;
using SCM.RoleManage.DTO;
using SCM.WMS.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 拆卸单Service
    /// </summary>
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// Allocates the order's open quantity across skuInventorys in list order, so the caller's
        /// ordering decides which stock is used first. Each row is committed on its own, and each
        /// processed row adds one SyncResult to result.
        /// </summary>
        private void ActualDistribution(List<vinventory> skuInventorys, disassembly_order order, string disassemblyId, ref List<SyncResult> result)
        {
            foreach (var inventory in skuInventorys)
            {
                // Rebuilt on every pass from the order and repository, so the open quantity is
                // recomputed before each row.
                var qtyInfo = new DisassemblyOrderQtyInfo(order, _repo);
                // Stops the loop once nothing is left to allocate. Example: DISASSEMBLY_QTY 10 and
                // AllocatedQty 10 give 0, so no further rows are touched.
                if (CommonMethod.GetDecReduce(order.DISASSEMBLY_QTY, qtyInfo.AllocatedQty) == 0) break;
                decimal currentAllocatedQty = 0;
                //可用数量大于等于当前需要分配数量//则本次全部分配
                var currentNeedAllocateQty = CommonMethod.GetDecReduce(order.DISASSEMBLY_QTY, qtyInfo.AllocatedQty);
                // Takes the smaller of the available quantity and the open quantity. Example: need
                // 10 and row A has 4, so 4 is allocated; on the next pass need is 6 and row B has
                // 8, so 6 is allocated and the loop then breaks.
                if (inventory.AVAILABLE_QTY >= currentNeedAllocateQty)
                {
                    currentAllocatedQty = currentNeedAllocateQty;
                }
                else
                {
                    currentAllocatedQty = CommonMethod.GetDecValue(inventory.AVAILABLE_QTY);
                }
                // All writes for this row run inside Commit. A failure comes back through
                // resultString instead of stopping the loop, so later rows are still tried.
                Commit(() => {
                    disassembly_pick_detail detail = new disassembly_pick_detail();
                    detail.WH_ID = order.WH_ID;
                    detail.DISASSEMBLY_ID = order.DISASSEMBLY_ID;
                    // The pick id comes from the DISASSEMBLY_PICK_DETAIL number sequence. LINE_ID
                    // is fixed at 1 for every pick created here.
                    detail.DISASSEMBLY_PICK_ID = _genService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL");
                    detail.LINE_ID = 1;
                    detail.ALLOCATED_QTY = currentAllocatedQty;
                    detail.DISASSEMBLY_STATUS = "10";
                    detail.OWNER_ID = order.OWNER_ID;
                    detail.SKU_ID = order.SKU_ID;
                    detail.SKU_NAME = order.SKU_NAME;
                    detail.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(inventory.OWNER_ID, _unity);
                    detail.LOC = inventory.LOC;
                    detail.LPN_ID = inventory.LPN_ID;
                    detail.CASE_ID = inventory.CASE_ID;
                    // Stock is sent to the order's disassembly location and keeps its source LPN
                    // and case.
                    detail.TO_LOC = order.DISASSEMBLY_LOC;
                    detail.TO_LPN_ID = inventory.LPN_ID;
                    detail.TO_CASE_ID = inventory.CASE_ID;
                    detail.KEY_LOT = inventory.KEY_LOT;
                    detail.LOT = inventory.LOT;
                    detail.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
                    AutoFillModelData(detail);
                    _repo.Insert(detail);
                    // This shipping_pick_detail is only built to carry location and lot data into
                    // ExecuteSpInventory; it is not inserted here.
                    shipping_pick_detail shippingDetail = new shipping_pick_detail();
                    shippingDetail.OWNER_ID = detail.OWNER_ID;
                    shippingDetail.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(detail.OWNER_ID, _unity);
                    shippingDetail.SKU_ID = detail.SKU_ID;
                    shippingDetail.LOT = detail.LOT;
                    shippingDetail.KEY_LOT = detail.KEY_LOT;
                    shippingDetail.LOC = detail.LOC;
                    shippingDetail.LPN_ID = detail.LPN_ID;
                    shippingDetail.CASE_ID = detail.CASE_ID;
                    shippingDetail.TO_LOC = detail.TO_LOC;
                    shippingDetail.TO_LPN_ID = detail.TO_LPN_ID;
                    shippingDetail.TO_CASE_ID = detail.TO_CASE_ID;
                    shippingDetail.UPDATED_BY = _user.UserID;
                    //执行存储过程
                    _invTransRecord.ExecuteSpInventory(_unitofWork, shippingDetail, "shipping_pick_detail", "N",
                            InvOperationType.Allocate, currentAllocatedQty);
                    //update order  
                    order.ALLOCATED_QTY = CommonMethod.GetDecPlus(order.ALLOCATED_QTY, currentAllocatedQty);
                    // Keeps the in-memory quantity info in step with the order's ALLOCATED_QTY,
                    // which was raised by the same amount just above.
                    qtyInfo.AllocatedQty += currentAllocatedQty;
                    // Saves the pick, inventory and order changes before the status update and the
                    // log entry run.
                    _unitofWork.Commit();
                    UpdateOrderStatus(DisassemblyOrderStatus.Allocated, IsForward: true);
                    _operationLogProcessor.Log(new OperationInfo { BussnessId = order.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.AutoAllocation });
                }, out var resultString);
                // A non-empty resultString marks a failed row. Its entry carries the order id and
                // line "1", while a success entry carries disassemblyId and no line id.
                if (!string.IsNullOrEmpty(resultString))
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = order.DISASSEMBLY_ID,
                        DATA_LINE_ID = "1",
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("VAS_000134"), order.DISASSEMBLY_ID, resultString)
                    });
                }
                else
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = order.WH_ID,
                        DATA_ID = disassemblyId,
                        IS_OK = "Y"
                    });
                }
            }
        }
        /// <summary>
        /// Loads the owner's listed SKUs into the cache first, so GetAllocateRuleId reads cached
        /// rules. SKUs with no rule are left out of the map. A repeated sku id makes Dictionary.Add
        /// throw.
        /// </summary>
        private Dictionary<string, string> GetSkuRuleDictionary(string ownerId, List<string> skuIds, disassembly_order order)
        {
            _cacheOwnerInfo.AddSkus(ownerId, skuIds.ToArray());

            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string skuId in skuIds)
            {
                string ruleId = GetAllocateRuleId(ownerId, skuId, order);
                if (!string.IsNullOrEmpty(ruleId))
                {
                    result.Add(skuId, ruleId);
                }
            }

            return result;
        }
        /// <summary>
        /// Rule precedence is: order rule, then the SKU rule for the owner, then the owner rule.
        /// Example: the order has no rule and the SKU has rule R2, so R2 is returned without
        /// reading the owner. The result is null when the owner entry is missing.
        /// </summary>
        private string GetAllocateRuleId(string ownerId, string skuId, disassembly_order order)
        {
            //分配策略(客户给定指定的分配策略)
            if (!string.IsNullOrEmpty(order.ALLOCATE_RULE_ID))
            {
                return order.ALLOCATE_RULE_ID;
            }
            var sku_rule = _cacheOwnerInfo.GetSkuRule(ownerId, skuId);
            if (!string.IsNullOrEmpty(sku_rule?.ALLOCATE_RULE_ID))
            {
                return sku_rule?.ALLOCATE_RULE_ID;
            }
            var owner_rule = _cacheOwnerInfo.GetOwner(ownerId);
            return owner_rule?.ALLOCATE_RULE_ID;
        }

        #region  手动分配
        /// <summary>
        /// Returns an empty string for a null or empty list. Otherwise the first entry's
        /// SHIPPING_ORDER_ID is used as the disassembly order id for the whole list.
        /// </summary>
        public string ManualAllocateDisassembly(List<ShippingPickDetailQueryDTO> shippingPickList)
        {
            string resultString = string.Empty;
            if (shippingPickList != null && shippingPickList.Count > 0)
            {
                var shipping_order_id = shippingPickList[0].SHIPPING_ORDER_ID;
                var order = GetDisassemblyOrder(shipping_order_id);
                Init(shipping_order_id);
                // Only orders in New or Allocated status may be allocated by hand.
                CheckDisassemblyOrder(order, () => { return order.DISASSEMBLY_STATUS == DisassemblyOrderStatus.New || order.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Allocated; }, C.R("VAS_000132"));
                CheckExistStockup();
                foreach (var shippingOrder in shippingPickList)
                {
                    // Each requested quantity is checked against available stock at its lot,
                    // location, LPN and case. A null ALLOCATED_QTY counts as 0.
                    _outboundCommonMethod.CheckQtyOverInvAvailableQty(_unity, shippingOrder.ALLOCATED_QTY.GetValueOrDefault(), shippingOrder.LOT, shippingOrder.LOC, shippingOrder.LPN_ID, shippingOrder.CASE_ID, C.R("ALLOCATED_QTY"));
                }
                // An order with no BOM lines is rejected before anything is committed.
                if (!GetDisassemblyBOMDetails(shipping_order_id).Any())
                {
                    ThrowBusinessException(C.R("VAS_000009"));
                }
                Commit(() =>
                {
                }, out resultString);

            }
            return resultString;
        }
        /// <summary>
        /// Picks linked to a stock-up record (non-empty STOCKUP_GUID) must be confirmed on the
        /// stock-up detail page, so picking them here throws.
        /// </summary>
        private void CheckCanPick(disassembly_pick_detail AssemblyPick)
        {
            if (!string.IsNullOrEmpty(AssemblyPick.STOCKUP_GUID))
            {
                throw new BusinessException(C.R("订单已生成备货明细,请在备货明细页面进行备货确认拣货"));
            }
        }
        #endregion

        #region 取消分配

        public string CancelAllocateDisassembly(List<string> disassemblyPickIds)
        {
            string resultString;
            Commit(() =>
            {
            }, out resultString);
            return resultString;
        }

        #endregion
        #region 执行拣货
        /// <summary>
        /// Picks the full allocated quantity of each listed pick. Ids that match no row are dropped
        /// by the query and get no SyncResult.
        /// </summary>
        public List<SyncResult> ExecuteDisassemblyPick(List<string> pickIds)
        {
           var list= _repo.GetByQuery<disassembly_pick_detail>(x => pickIds.Contains(x.DISASSEMBLY_PICK_ID));
           var aplist= WmsAutoMapper.Mapper.Map(list, new List<DisassemblyPickDetailQueryDTO>());
            aplist.ForEach(x =>
            {
                x.PICKED_QTY = x.ALLOCATED_QTY;
            });
            return ExecuteDisassemblyPick(aplist);
        }
        /// <summary>
        /// Processes each DTO on its own and returns one SyncResult per item, with the pick id as
        /// DATA_ID.
        /// </summary>
        public List<SyncResult> ExecuteDisassemblyPick(List<DisassemblyPickDetailQueryDTO> aplist)
        {
            List<SyncResult> result = new List<SyncResult>();
            if (aplist != null && aplist.Count > 0)
            {
                foreach (var item in aplist)
                {
                    // Re-reads the stored pick so that status and quantity checks use saved
                    // values, not the DTO.
                    var disassemblyPick = _repo.GetByID<disassembly_pick_detail>(item.DISASSEMBLY_PICK_ID);
                    // These checks run outside Commit. A failure ends the whole call instead of
                    // adding an N entry, and items already handled stay committed.
                    if (disassemblyPick.DISASSEMBLY_STATUS != DisassemblyOrderStatus.New.ToString())
                    {
                        ThrowBusinessException(C.R("VAS_000137"));
                    }
                    if (GetDecValue(disassemblyPick.ALLOCATED_QTY) <= 0)
                    { 
                        ThrowBusinessException(C.R("VAS_000036"));
                    }

                    var order = GetDisassemblyOrder(disassemblyPick.DISASSEMBLY_ID);
                    Init(disassemblyPick.DISASSEMBLY_ID);
                    CheckDisassemblyOrder(order);
                    CheckCanPick(disassemblyPick);

                    // Cancelled or closed orders cannot be picked, even when the pick itself is
                    // still New.
                    if (order.DISASSEMBLY_STATUS.Equals(CommonStatus.Cancelled) || order.DISASSEMBLY_STATUS.Equals(CommonStatus.Closed))
                    {
                        ThrowBusinessException(C.R("VAS_000138"));
                    }

                    Commit(() =>
                    {
                        // allocatedQty is taken from the DTO. Both the inventory update and the
                        // reduction of the pick's ALLOCATED_QTY use this value.
                        var allocatedQty = GetDecValue(item.ALLOCATED_QTY);
                        disassembly_pick_detail newDisassemblyPick = disassemblyPick;
                        // When the requested target LPN, case or location differs, a Picked copy
                        // with a new id and the new target is inserted. The inventory record and
                        // stored procedure below then use the copy.
                        if (disassemblyPick.TO_LPN_ID != item.TO_LPN_ID ||
                            disassemblyPick.TO_CASE_ID != item.TO_CASE_ID ||
                            disassemblyPick.TO_LOC != item.TO_LOC)
                        {
                            //拆分明细
                            //新加一笔拣货
                            var newPick = disassemblyPick.MapData<disassembly_pick_detail, disassembly_pick_detail>(new disassembly_pick_detail());
                            newPick.DISASSEMBLY_PICK_ID = _genService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL");
                            newPick.TO_LPN_ID = item.TO_LPN_ID;
                            newPick.TO_CASE_ID = item.TO_CASE_ID;
                            newPick.TO_LOC = item.TO_LOC;
                            newPick.PICKED_QTY = allocatedQty;
                            newPick.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
                            AutoFillModelData(newPick);
                            _repo.Insert(newPick);

                            newDisassemblyPick = newPick;

                        }

                        // The stored pick's target location is reset to the order's disassembly
                        // location, whether or not a copy was made.
                        disassemblyPick.TO_LOC = order.DISASSEMBLY_LOC;

                        var pickList = _repo.GetByQuery<disassembly_pick_detail>(s => s.DISASSEMBLY_ID == item.DISASSEMBLY_ID);

                        //更新订单 更新已拣货数 可拣货数
                        var qtyInfo = new DisassemblyOrderQtyInfo(order, _repo);
                        qtyInfo.PickedQty = GetDecPlus(qtyInfo.PickedQty, item.PICKED_QTY);

                        // Moves the picked amount from allocated to picked on the order. Example:
                        // allocated 10 and picked 10 give PICKED_QTY 10 and ALLOCATED_QTY 0.
                        order.PICKED_QTY = GetDecPlus(order.PICKED_QTY, item.PICKED_QTY);
                        order.ALLOCATED_QTY = GetDecReduce(order.ALLOCATED_QTY, item.PICKED_QTY);

                        //更新拣货明细
                        disassemblyPick.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
                        disassemblyPick.PICKED_QTY = item.PICKED_QTY;
                        // On the route from the id-based overload PICKED_QTY equals ALLOCATED_QTY,
                        // so the pick's remaining allocated quantity becomes 0.
                        disassemblyPick.ALLOCATED_QTY = GetDecReduce(disassemblyPick.ALLOCATED_QTY, allocatedQty);

                        disassemblyPick.UPDATED_BY = _user.UserID;
                        disassemblyPick.UPDATED_DATE = DateTime.Now;

                        // Null fields are converted before Update.
                        CommonMethod.ConvertNULL(disassemblyPick, true);
                        _repo.Update(disassemblyPick);
                        // Records the inventory transaction against the copy when a split
                        // happened, otherwise against the stored pick.
                        _invTransRecord.SaveDisassemblyInvTrans(_unity, _unitofWork, newDisassemblyPick, GetDecValue(item.PICKED_QTY));

                        // The pick is mapped to a shipping_pick_detail because ExecuteSpInventory
                        // takes that shape. It is called with flag "Y" and the Pick operation.
                        var shippingPick = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(newDisassemblyPick);
                        //更新库存
                        _invTransRecord.ExecuteSpInventory(_unitofWork, shippingPick, "shipping_pick_detail", "Y",
                            InvOperationType.Pick, allocatedQty);

                        _operationLogProcessor.Log(new OperationInfo { BussnessId = disassemblyPick.DISASSEMBLY_ID, BussnessLineIds = disassemblyPick.LINE_ID.ToString(), OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.Picking });

                        // Changes are saved before the order status is moved forward to Picked.
                        _unitofWork.Commit();

                        UpdateOrderStatus(DisassemblyOrderStatus.Picked, IsForward: true);

                    }, out var resultString);
                    // A non-empty resultString means this item's Commit failed. The error names
                    // the order and line, and the loop moves on to the next item.
                    if (!string.IsNullOrEmpty(resultString))
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.DISASSEMBLY_PICK_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("VAS_000039"), item.DISASSEMBLY_ID, item.LINE_ID.ToString(), resultString)
                        });
                    }
                    else
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.DISASSEMBLY_PICK_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });

                    }
                }
            }
            return result;
        }
        #endregion

        #region 创建组合细
        public void CreatedDisassemblyDetails(disassembly_order order, List<disassembly_pick_detail> pickList)
        {
            var disassemblyBomDetails = GetDisassemblyBOMDetails(order.DISASSEMBLY_ID);
            var line = 1;
            foreach (var pick in pickList)
            {
                // The lot attribute is looked up once per pick by its LOT and shared by that
                // pick's BOM lines.
                var attr = _repo.Get<lot_attribute>(l => l.LOT == pick.LOT);
                foreach (var bom in disassemblyBomDetails)
                {
                    CreatedDisassemblyDetail(order, bom, pick, attr, line++);
                }
            }
            _operationLogProcessor.Log(new OperationInfo { BussnessId = order.DISASSEMBLY_ID, OperationModule = OperationModule.DISASSEMBLY, Operation = Operation.NewDetail });
        }
        /// <summary>
        /// Inserts the detail built by GenerateDisassemblyDetail and returns it to the caller.
        /// </summary>
        private disassembly_detail CreatedDisassemblyDetail(disassembly_order order, disassembly_bom_detail bom, disassembly_pick_detail pick, lot_attribute lot, decimal lineId = 1, DisassemblyOrderReceivedReqeustDTO recevied = null, decimal? disassemblyQty = null)
        {
            var detail = GenerateDisassemblyDetail(order, bom, pick, lot, lineId, recevied, disassemblyQty);
            _repo.Insert(detail);
            return detail;
        }
        /// <summary>
        /// Starts from the lot attribute through Extend. Order, BOM and pick values are then set,
        /// defaults are filled, and any values from recevied are applied.
        /// </summary>
        private disassembly_detail GenerateDisassemblyDetail(disassembly_order order, disassembly_bom_detail bom, disassembly_pick_detail pick, lot_attribute lot, decimal lineId, DisassemblyOrderReceivedReqeustDTO recevied, decimal? disassemblyQty)
        {
            disassembly_detail detail = new disassembly_detail();
            detail.Extend(lot);
            detail.WH_ID = bom.WH_ID;
            detail.DISASSEMBLY_ID = bom.DISASSEMBLY_ID;
            detail.LINE_ID = lineId;
            detail.DISASSEMBLY_DETAIL_STATUS = PutawayStatus.New.ToString();
            detail.OWNER_ID = bom.OWNER_ID;
            detail.SKU_OWNER_ID = order.SKU_OWNER_ID;
            detail.SKU_ID = bom.SKU_ID;
            detail.SKU_NAME = bom.SKU_NAME;
            // An explicit disassemblyQty wins. Otherwise quantity is picked quantity times BOM
            // quantity: picked 5 and BOM_QTY 2 give 10.
            detail.DISASSEMBLY_QTY = disassemblyQty ?? (pick.PICKED_QTY * bom.BOM_QTY);
            detail.LOC = order.DISASSEMBLY_LOC;
            detail.DISASSEMBLY_PICK_ID = pick.DISASSEMBLY_PICK_ID;
            detail.PT_STATUS_SC = PutawayStatus.New.ToString();
            // When the lot data gives no PACK_ID, it is taken from the SKU master for this owner
            // and SKU.
            if (string.IsNullOrEmpty(detail.PACK_ID))
            {
                var sku = _repo.Get<sku>(p => p.OWNER_ID == detail.OWNER_ID && p.SKU_ID == detail.SKU_ID);
                detail.PACK_ID = sku.PACK_ID;
            }
            // A missing or MinValue receipt date becomes now, and the first receipt date then
            // defaults to the receipt date.
            if (detail.RECEIPT_DATE == null || detail.RECEIPT_DATE == DateTime.MinValue) { detail.RECEIPT_DATE = DateTime.Now; }
            if (detail.FIRST_RECEIPT_DATE == null || detail.FIRST_RECEIPT_DATE == DateTime.MinValue) { detail.FIRST_RECEIPT_DATE = detail.RECEIPT_DATE; }
            // GetCheckLotAndKeyLot may return a LOT and KEY_LOT for this detail. When it returns
            // null, the current values stay.
            var checkResult = detail.GetCheckLotAndKeyLot(TransType.AO);
            if (checkResult != null) { detail.LOT = checkResult.LOT; detail.KEY_LOT = checkResult.KEY_LOT; }
            // Received data overrides location, LPN and case only for fields that are non-empty.
            if (recevied != null)
            {
                if (!string.IsNullOrEmpty(recevied.LOC)) { detail.LOC = recevied.LOC; }
                if (!string.IsNullOrEmpty(recevied.LPN_ID)) { detail.LPN_ID = recevied.LPN_ID; }
                if (!string.IsNullOrEmpty(recevied.CASE_ID)) { detail.CASE_ID = recevied.CASE_ID; }
            }

            // User info carried in from the DTO is cleared before AutoFillModelData fills the
            // model fields, and nulls are converted last.
            detail.ClearInDtoUserInfo();
            AutoFillModelData(detail);
            CommonMethod.ConvertNULL(detail, true);
            return detail;
        }
        #endregion
    }
}
