/*
 * Moves stock for assembly orders: component pick lines are shipped out of inventory and the
 * assembled items are received into it, with pick lines, BOM rows and order status updated to
 * match. ExeAssemblyOrder runs whole orders, each id in its own database transaction, and reports
 * a SyncResult per id instead of throwing. AssebmblyPickDetailShipped handles a partial quantity:
 * it turns the assembled count into a need per BOM row, spreads that need over pick lines through
 * OrgAssemblyPickQty, then ships only those amounts. The methods read order state such as
 * _assemblyOrder, PickDetails, BomDetails and Details, which ExeAssemblyOrder and
 * CancelAssemblyOrder read only after calling Init for the order. CancelAssemblyOrder chains its
 * checks and cancellation steps for orders in PartAssemlby or Assemlby status.
 */
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Base.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MQMessages;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MQMessages;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.RedirectLot;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using SCM.WMS7.DTO.MQMessages.XXXMESSAGE;
using Autofac.Util;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Ships the components used by a partial assembly of the current _assemblyOrder. Only pick
        /// lines in a picked or partly assembled status, not flagged as consumables over-allocation
        /// and with PICKED_QTY above zero take part.
        /// </summary>
        private void AssebmblyPickDetailShipped(List<assembly_detail> assemblyDetails)
        {
            var unit = _unity.Resolve<OutboundCommonMethod>();
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            var pickStatus = new string[] { AssemblyOrderStatus.PartPicked.ToString(), AssemblyOrderStatus.Picked.ToString(), AssemblyOrderStatus.PartAssemlby.ToString() };
            var pickDetails = _repo.GetByQuery<assembly_pick_detail>(s => s.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && pickStatus.Contains(s.ASSEMBLY_STATUS) && s.IS_CONSUMABLES_OVER_ALLOCATE == "N" && s.PICKED_QTY > 0);
            // When a lot was requested, its lines move to the front so that OrgAssemblyPickQty,
            // which takes from lines in list order, draws on them first.
            if(_lotAttributeDto != null)
            {
                pickDetails = SortByLotAssemblyPickDetail(pickDetails);
            }
            var mainPickQty = assemblyDetails.Sum(p => p.ASSEMBLY_QTY);//配件扣件数
            Dictionary<assembly_pick_detail, decimal> dicPickQty = new Dictionary<assembly_pick_detail, decimal>();
            // Standard assemblies take component rows from BomDetailInfo matched on
            // COMPONENT_SKU_ID, others from BomDetails matched on SKU_ID; every row adds into the
            // same dictionary.
            if (IsStandardAssembly)
            {
                foreach (var bomDetail in BomDetailInfo)
                {
                    // Each row needs the assembled total times its BOM_QTY, e.g. 4 assembled with
                    // BOM_QTY 2 needs 8; if either factor is null the product is null and .Value
                    // throws.
                    var needQty = mainPickQty * bomDetail.BOM_QTY;
                    OrgAssemblyPickQty(pickDetails, bomDetail.OWNER_ID, bomDetail.COMPONENT_SKU_ID, needQty.Value, ref dicPickQty);
                }
            }
            else
            {
                foreach (var bomDetail in BomDetails)
                {
                    var needQty = mainPickQty * bomDetail.BOM_QTY;
                    OrgAssemblyPickQty(pickDetails, bomDetail.OWNER_ID, bomDetail.SKU_ID, needQty.Value, ref dicPickQty);
                }
            }

            // Lot attributes for all candidate lines are loaded in one query and matched in memory
            // below.
            var lotIds = pickDetails.Select(n => n.LOT).ToArray();
            var lotAttributeList = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));
            // Only lines that received a quantity in dicPickQty are shipped; if the need exceeded
            // all picked stock, the shortfall stays unshipped without an error.
            foreach (var pickQtyItem in dicPickQty)
            {
                var pickItem = pickQtyItem.Key;
                var lotAttribute = lotAttributeList.FirstOrDefault(n => n.LOT == pickItem.LOT);
                if (lotAttribute == null)
                {
                    // A line whose LOT has no lot_attribute row aborts the whole call with a
                    // BusinessException.
                    throw new BusinessException(string.Format(C.R("VAS_000060"), pickItem.LOT));
                }
                //物料出库生成流水
                invTransRecord.SaveAssemblyTrans(_unity, _unitofWork, pickItem, lotAttribute, SourceTransType.AssemblySub, CommonMethod.GetDecValue(pickQtyItem.Value));
                var temp = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pickItem);
                //物料出库INVENTORY_DETAIL更新，INVENTORY更新
                invTransRecord.ExecuteSpInventory(_unitofWork, temp, "shipping_pick_detail", YesOrNo.No, InvOperationType.Shipping, CommonMethod.GetDecValue(pickQtyItem.Value));
                //更新装配拣货明细
                pickItem.ASSEMBLED_QTY += pickQtyItem.Value;
                // The amount moves from PICKED_QTY to ASSEMBLED_QTY, e.g. picked 10 and taking 3
                // leaves 7 picked and status PartAssemlby.
                pickItem.PICKED_QTY -= pickQtyItem.Value;
                // A line counts as fully assembled only when nothing remains either picked or
                // allocated on it.
                if (pickItem.PICKED_QTY == 0 && pickItem.ALLOCATED_QTY == 0)
                {
                    pickItem.ASSEMBLY_STATUS = AssemblyOrderStatus.Assemlby.ToString();
                }
                else
                {
                    pickItem.ASSEMBLY_STATUS = AssemblyOrderStatus.PartAssemlby.ToString();
                }
                //更新装配BOM信息
                var matchBomDetail = BomDetails.FirstOrDefault(b => b.LINE_ID == pickItem.LINE_ID);
                // The BOM row found by LINE_ID gets the same move; if no row matches,
                // matchBomDetail is null and this line throws.
                matchBomDetail.ASSEMBLED_QTY += pickQtyItem.Value;
                matchBomDetail.PICKED_QTY -= pickQtyItem.Value;
                _repo.Update(pickItem);
                _repo.Update(matchBomDetail);    
            }
        }
        /// <summary>
        /// 根据套件组成件需求量计算拣货件的实际拣货量
        /// </summary>
        /// <param name="pickDetails"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="needQty"></param>
        /// <param name="dicPickQty"></param>
        private void OrgAssemblyPickQty(List<assembly_pick_detail> pickDetails, string ownerId, string skuId,
            decimal needQty, ref Dictionary<assembly_pick_detail, decimal> dicPickQty)
        {
            // Takes from each matching line, in list order, the part of PICKED_QTY not yet claimed
            // in dicPickQty, and returns as soon as the need is met. Example: line A picked 5,
            // line B picked 10, need 8: A gives 5 leaving 3, B gives 3, and the method returns
            // with A at 5 and B at 3.
            foreach (var pickItem in pickDetails.Where(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId).ToList())
            {
                decimal min;
                decimal used;
                // For a line not yet in the dictionary, TryGetValue leaves used at 0.
                dicPickQty.TryGetValue(pickItem, out used);
                var remain = pickItem.PICKED_QTY.Value - used;
                // Lines already fully claimed by earlier BOM rows are skipped.
                if (remain <= 0)
                {
                    continue;
                }
                if (needQty >= remain)
                {
                    min = remain;
                    needQty -= remain;
                }
                else
                {
                    min = needQty;
                    needQty = 0;
                }
                // When two BOM rows share owner and SKU, the same pick line accumulates the
                // quantities taken, and later rows draw only on what is left on that line.
                dicPickQty[pickItem] = used + min;
                // If the lines run out first, the loop simply ends with need left over.
                if (needQty <= 0)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// A null or empty list gives an empty result. Each id runs in its own transaction on the
        /// shared data context, so a failure rolls back only that order and the loop goes on with
        /// the next id.
        /// </summary>
        public List<SyncResult> ExeAssemblyOrder(List<string> assemblyId)
        {
            var result = new List<SyncResult>();
            if (assemblyId == null || assemblyId.Count <= 0)
            {
                return result;
            }
            for (int i = 0; i < assemblyId.Count; i++)
            {
                using (var unitOfWork = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var _assemblyID = assemblyId[i];
                        Init(_assemblyID);
                        CheckExist();
                        // Only orders in Picked status are accepted, and CheckMultiLot then limits
                        // them to the lot cases handled below.
                        CheckOrderStatus(new int[] { AssemblyOrderStatus.Picked });
                        CheckMultiLot();

                        List<string> lotIds = PickDetails.Select(p => p.LOT).Distinct().ToList();
                        var lotAttributeList = _repo.GetByQuery<lot_attribute>(p => lotIds.Contains(p.LOT));

                        var assemblyPickDetails = PickDetails.Where(p => p.IS_CONSUMABLES_OVER_ALLOCATE != YesOrNo.Yes);         //耗材超分配的实际拣货数量为0
                        // Each line ships its whole PICKED_QTY; First throws if the lot has no
                        // lot_attribute row, which lands in the catch below and fails the order.
                        foreach (var item in assemblyPickDetails)
                        {
                            //生成流水
                            var lotAttribute = lotAttributeList.First(p => p.LOT == item.LOT);
                            _invTransRecord.SaveAssemblyTrans(_unity, _unitofWork, item, lotAttribute, SourceTransType.AssemblySub, CommonMethod.GetDecValue(item.PICKED_QTY));
                            var temp = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(item);
                            //更改INVENTORY,INVENTOR_DETAIL
                            _invTransRecord.ExecuteSpInventory(_unitofWork, temp, "shipping_pick_detail", YesOrNo.No, InvOperationType.Shipping, CommonMethod.GetDecValue(item.PICKED_QTY));

                            // InvQty keeps the picked amount before PICKED_QTY is zeroed, because
                            // the BOM reduction below needs it.
                            var InvQty = item.PICKED_QTY;
                            item.ASSEMBLY_STATUS = AssemblyOrderStatus.Assemlby.ToString();
                            item.ASSEMBLED_QTY = InvQty;
                            item.PICKED_QTY = 0;

                            var matchBomDetail = BomDetails.FirstOrDefault(b => b.LINE_ID == item.LINE_ID);
                            matchBomDetail.ASSEMBLED_QTY = CommonMethod.GetDecPlus(matchBomDetail.ASSEMBLED_QTY, item.ASSEMBLED_QTY);
                            matchBomDetail.PICKED_QTY = CommonMethod.GetDecReduce(matchBomDetail.PICKED_QTY, InvQty);
                            _repo.Update(matchBomDetail);

                            _repo.Update(item);//更新套件拣货记录&耗材状态
                        }     
                        var detail = _repo.GetByQuery<assembly_detail>(s => s.ASSEMBLY_ID == _assemblyID);
                        //bom中没有对应的组合件时，先生成组合件明细
                        if (detail == null || !detail.Any())
                        {
                            // The details are built from the pick lines and committed before the
                            // query is repeated, so the loop below gets the new rows.
                            CreatedAssemblyDetailSingleOrNoneLot(_assemblyOrder, PickDetails);
                            _unitofWork.Commit();
                            detail = _repo.GetByQuery<assembly_detail>(s => s.ASSEMBLY_ID == _assemblyID);
                        }
                        //组合件入库
                        foreach (var item in detail)
                        {
                            //添加LotAttribute信息
                            var lotAttribute = item.GetCheckLotAndKeyLot(TransType.AO);
                            // A detail for which GetCheckLotAndKeyLot returns null is stored with
                            // empty LOT and KEY_LOT instead of failing.
                            string lot = string.Empty;
                            string keyLot = string.Empty;
                            if (lotAttribute != null)
                            {
                                lot = lotAttribute.LOT;
                                keyLot = lotAttribute.KEY_LOT;
                            }
                            item.LOT = lot;
                            item.KEY_LOT = keyLot;
                            _invTransRecord.InsertAssemblyAddInvTrans(_unity, _unitofWork, item, SourceTransType.AssemblyAdd, 0);
                            var temp = WmsAutoMapper.Mapper.Map<assembly_detail, receipt_detail_history>(item);
                            // Each assembled item is received into inventory for its ASSEMBLY_QTY,
                            // through a receipt_detail_history mapping.
                            _invTransRecord.ExecuteSpInventory(_unitofWork, temp, "receipt_detail_history", YesOrNo.Yes, InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(item.ASSEMBLY_QTY));
                            _repo.Update(item);
                        }
                        UpdateOrderStatus(AssemblyOrderStatus.Assemlby, true);
                        // A failure in ProcessManufacturePlan is only logged and does not undo the
                        // assembly.
                        try
                        {
                            ProcessManufacturePlan();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        result.Add(new SyncResult { WH_ID = _assemblyOrder.WH_ID, DATA_ID = _assemblyOrder.ASSEMBLY_ID, DATA_LINE_ID = "0", IS_OK = YesOrNo.Yes, ERROR_MSG = "" });
                        _operationLogProcessor.Log(new OperationInfo
                        {
                            BussnessId = _assemblyOrder.ASSEMBLY_ID,
                            OperationModule = OperationModule.ASSEMBLY,
                            Operation = Operation.Assemble
                        });
                        // The unit of work is committed before the database transaction so its
                        // pending changes are written inside that transaction.
                        _unitofWork.Commit();
                        unitOfWork.Commit();
                        // Messages go out only after both commits; a send failure is logged and
                        // cannot roll back the order or turn its result into a failure.
                        try
                        {
                            SendFinishDetailMessageToOms();
                            SendAssemblyMessage();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reset drops pending unit-of-work changes so they are not written by the
                        // next order's commit; WH_ID is left empty because the order may not have
                        // loaded.
                        _unitofWork.Reset();
                        unitOfWork.Rollback();
                        result.Add(new SyncResult { WH_ID = "", DATA_ID = assemblyId[i], DATA_LINE_ID = "0", IS_OK = YesOrNo.No, ERROR_MSG = string.Format(C.R("VAS_000062"), assemblyId[i], ex.Message) });
                        continue;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Whole-order execution is limited to standard assemblies with at most one inherited lot,
        /// and a single inherited lot is refused when lot attributes may be modified. The checks
        /// run in this order, so a non-standard order always fails with VAS_000063 first.
        /// </summary>
        private void CheckMultiLot()
        {
            if (IsStandardAssembly == false)
            {
                throw new BusinessException(C.R("VAS_000063"));
            }
            if (InheritedLotList.Count > 1)
            {
                throw new BusinessException(C.R("VAS_000064"));
            }
            // IsStandardAssembly is always true here, since the first check already threw
            // otherwise.
            if (InheritedLotList.Count == 1 && IsStandardAssembly && IsCanModifyLotAttribute)
            {
                throw new BusinessException(C.R("VAS_000065"));
            }
        }
        private void CancelAssemblyOrder(string assemblyId)
        {
            Init(assemblyId);
            CheckExist();
            CheckOrderStatus(new int[] { AssemblyOrderStatus.PartAssemlby, AssemblyOrderStatus.Assemlby });
            // Only pick lines that actually assembled something are passed to the checks and to
            // the component step; the later steps run only after both checks pass.
            var pickDetails = PickDetails.Where(p => p.ASSEMBLED_QTY > 0).ToList();//判断是否装成件的装配拣货明细
            CheckCanCancelAssembly(pickDetails);
            CheckAssemblydetail(Details);
            ComponentReceived(pickDetails);
            MainShipped(Details);
            DeleteAssemblyDetail(Details);
            UpdateOrderStatus(AssemblyOrderStatus.Assemlby, false);
        }

        /// <summary>
        /// The pick lines with those of the requested lot attributes (_lotAttributeDto) first, each
        /// part in its given order, so the quantity is taken from the requested lot before others.
        /// </summary>
        private List<assembly_pick_detail> SortByLotAssemblyPickDetail(List<assembly_pick_detail> pickDetails)
        {
            var exp = new DefaultLambdaExpression<assembly_pick_detail>();
            // The requested attributes are mapped onto a blank pick detail so the expression
            // builder can turn its set fields into a filter over pick detail fields.
            exp.Build(WmsAutoMapper.Mapper.Map(_lotAttributeDto, new assembly_pick_detail()));
            if (!exp.HasExpression())
            {
                // With no condition built, the input list itself is returned unchanged.
                return pickDetails;
            }
            // The predicate is compiled once and reused for both halves of the split.
            var isRequestedLot = exp.GetExpression().Compile();
            return pickDetails.Where(isRequestedLot).Concat(pickDetails.Where(p => !isRequestedLot(p))).ToList();
        }
    }
}
