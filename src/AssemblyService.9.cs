/*
 * Carries out the stock side of assembly orders and force-closes them. MainShipped posts each
 * finished-goods detail as an inventory transaction plus a receiving update. ComponentReceived
 * consumes assembled quantity on component pick lines, moving it into picked and mirroring it on
 * the matching BOM line in BomDetails. AssemblyForciblyClose handles each order ID in its own
 * database transaction: Init loads the shared _assemblyOrder, component picks and allocations are
 * rolled back and released, the order is marked closed, and a linked manufacture plan is closed.
 * One SyncResult is returned per ID, success or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using CommonModelLOGIN_USER_INFO = Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 组装单服务
    /// </summary>
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        #region 事件处理
        /// <summary>
        /// 成品组装上架
        /// </summary>
        /// <param name="details">组装明细清单</param>
        private void MainShipped(List<assembly_detail> details)
        {
            // Each detail is posted twice: once as an AssemblySub inventory transaction and once
            // through the inventory stored-procedure path.
            foreach (var item in details)
            {
                _invTransRecord.InsertAssemblyAddInvTrans(_unity, _unitofWork,
                    item, SourceTransType.AssemblySub, 0);
                // The detail is mapped to a receipt_detail_history so the receiving path of
                // ExecuteSpInventory can take it.
                receipt_detail_history history = WmsAutoMapper.Mapper.Map<assembly_detail, receipt_detail_history>(item);
                // The quantity argument is built by the same reduce helper used below to subtract
                // one quantity from another, applied to 0 and ASSEMBLY_QTY.
                _invTransRecord.ExecuteSpInventory(_unitofWork, history, "receipt_detail_history",
                    "Y", InvOperationType.ReceiptReceiving, new[] { 0, item.ASSEMBLY_QTY }.GetDecReduce());
            }
        }

        /// <summary>
        /// 根据组装拣货单执行组装的出库,
        /// </summary>
        /// <param name="pickList"></param>
        private void ComponentReceived(List<assembly_pick_detail> pickList)
        {
            // Lot attributes for all distinct lots are read in one query rather than one query per
            // pick line.
            var lotIds = pickList.Select(p => p.LOT).Distinct().ToList();
            var lotAttributes = _repo.GetByQuery<lot_attribute>(p => lotIds.Contains(p.LOT));

            foreach (var item in pickList)
            {
                var lotAttribute = lotAttributes.FirstOrDefault(n => n.LOT == item.LOT);
                // Every pick line needs a lot attribute; the first missing one aborts the whole
                // call with the lot appended to the message.
                if (lotAttribute == null)
                {
                    throw new BusinessException(
                        R("VAS_000060") + item.LOT);
                }

                // 母件实际使用数量
                var assembledQty = item.ASSEMBLED_QTY.Value;

                // Posts an AssemblyAdd transaction for the consumed quantity, using the lot
                // attribute found above.
                _invTransRecord.SaveAssemblyTrans(_unity, _unitofWork,
                                                     item, lotAttribute, SourceTransType.AssemblyAdd, ((decimal?)assembledQty).GetDecValue());

                // A shipping_pick_detail copy lets the pick line go through the Shipping operation
                // of ExecuteSpInventory.
                var ship = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(item);

                // 目前我这边组装库内部移动只会产生添加 和 删除的一条记录
                _invTransRecord.ExecuteSpInventory(_unitofWork, ship, "shipping_pick_detail",
                    "Y", InvOperationType.Shipping, new decimal?[] { 0, assembledQty }.GetDecReduce());


                // 修改组装拣货单上的指标
                item.PICKED_QTY = new[] { item.PICKED_QTY, assembledQty }.GetDecPlus();
                // assembledQty was read from this same field, so the field ends at zero. For
                // example, ASSEMBLED_QTY 5 and PICKED_QTY 2 become 0 and 7.
                item.ASSEMBLED_QTY = new[] { item.ASSEMBLED_QTY, assembledQty }.GetDecReduce();
                // Any allocation still left on the line keeps it PartPicked; otherwise it becomes
                // Picked.
                item.ASSEMBLY_STATUS = item.ALLOCATED_QTY > 0 ? AssemblyOrderStatus.PartPicked.ToString() : AssemblyOrderStatus.Picked.ToString();


                // 修改组装件上的指标
                var bd = BomDetails.FirstOrDefault(b => b.LINE_ID == item.LINE_ID);

                // The BOM line with the same LINE_ID gets the same move from assembled to picked,
                // keeping the two records in step.
                bd.ASSEMBLED_QTY = bd.ASSEMBLED_QTY - assembledQty;
                bd.PICKED_QTY = bd.PICKED_QTY + assembledQty;
            }
        }

        /// <summary>
        /// 检查是否可以取消组装
        /// </summary>
        /// <param name="canCancelPickDetailList">可以取消的拣货单清单</param>
        private void CheckCanCancelAssembly(List<assembly_pick_detail> canCancelPickDetailList)
        {
            // Null and empty lists are both treated as having nothing to cancel.
            if (canCancelPickDetailList == null || !canCancelPickDetailList.Any())
            {
                throw new BusinessException(R("VAS_000068"));
            }
        }

        #endregion
        #region 组装单状态变更

        /// <summary>
        /// 强关
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> AssemblyForciblyClose(List<string> assemblyId)
        {

            var result = new List<SyncResult>();
            // A null or empty ID list yields an empty result and touches nothing.
            if (assemblyId == null || assemblyId.Count() <= 0)
                return result;

            foreach (var items in assemblyId)
            {

                // Each ID gets its own transaction, so one failing order does not undo orders
                // already closed.
                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Init sets the shared _assemblyOrder and related state that every later
                        // step in this loop reads.
                        Init(items);
                        CheckExist();

                        Verify(_repo, _assemblyOrder, VerifyFields.ASSEMBLY_STATUS);
                        CheckAssStatus(_assemblyOrder);
                        // 单据的状态要符合
                        if (!_assemblyOrder.ASSEMBLY_STATUS.Equals(AssemblyOrderStatus.PartPutaway))
                        {
                            // Only orders in partial-putaway status can be force-closed; any other
                            // status ends up in the catch below as a failed result.
                            throw new BusinessException("组装工作单状态不为[部分上架]状态,不能强制关闭组装工作单");
                        }

                        // Only non-main BOM lines are unwound here; the main product line is not
                        // touched.
                        var bdetail = _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID
                                                                                    && n.IS_MAIN_CONPONENT == "N");

                        if (!StringHelper.IsEmpty(bdetail))
                        {
                            // 拣货明细
                            var ownerIds = bdetail.Select(s => s.OWNER_ID).Distinct().ToList();
                            var skuIds = bdetail.Select(s => s.SKU_ID).Distinct().ToList();
                            // Pick lines are matched by the owners and SKUs found on those BOM
                            // lines, and lines with nothing picked or allocated are skipped.
                            var bpickList = _repo.GetByQuery<assembly_pick_detail>(q => q.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID
                                            && ownerIds.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID) && q.PICKED_QTY + q.ALLOCATED_QTY > 0).ToList();

                            if (!StringHelper.IsEmpty(bpickList))
                            {
                                foreach (var bpick in bpickList)
                                {
                                    var bd = bdetail.FirstOrDefault(a => a.LINE_ID == bpick.LINE_ID);

                                    // Picked stock is first turned back into allocated stock, so
                                    // the block below can release all of it in one step.
                                    if (bpick.PICKED_QTY > 0)
                                    {
                                        // 减少拣货量, 增加分配量
                                        var transQty = bpick.PICKED_QTY;

                                        bd.PICKED_QTY = new[] { bd.PICKED_QTY, transQty }.GetDecReduce();
                                        bd.ALLOCATED_QTY = new[] { bd.ALLOCATED_QTY, transQty }.GetDecPlus();
                                        // A line with no assembled quantity left goes back to New
                                        // status.
                                        if (bpick.ASSEMBLED_QTY <= 0)
                                        {
                                            bpick.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
                                        }
                                        // Example: picked 3 and allocated 2 become picked 0 and
                                        // allocated 5 on both the pick line and its BOM line.
                                        bpick.ALLOCATED_QTY = new[] { bpick.ALLOCATED_QTY, transQty }.GetDecPlus();
                                        bpick.PICKED_QTY = new[] { bpick.PICKED_QTY, transQty }.GetDecReduce();

                                        _repo.Update(bd);
                                        _repo.Update(bpick);

                                        // 生成组装库存事务, 取消组装类型, 数量为拣货数量
                                        _invTransRecord.SaveCancelAssemblyInvTrans(_unity, _unitofWork, bpick, transQty.GetDecValue());

                                        var ship = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(bpick);

                                        // 目前我这边组装库内部移动只会产生添加 和 删除的一条记录
                                        _invTransRecord.ExecuteSpInventory(_unitofWork, ship, "shipping_pick_detail",
                                            "N", InvOperationType.Pick, new[] { 0, transQty }.GetDecReduce());
                                    }

                                    // 减少分配库存
                                    if (bpick.ALLOCATED_QTY > 0)
                                    {
                                        // A fresh shipping_pick_detail carries only the location,
                                        // lot, container and user fields that the Allocate
                                        // operation needs.
                                        shipping_pick_detail ship = new shipping_pick_detail();
                                        ship.OWNER_ID = bpick.OWNER_ID;
                                        ship.SKU_OWNER_ID = bpick.SKU_OWNER_ID;
                                        ship.SKU_ID = bpick.SKU_ID;
                                        ship.LOT = bpick.LOT;
                                        ship.KEY_LOT = bpick.KEY_LOT;
                                        ship.LOC = bpick.LOC;
                                        ship.LPN_ID = bpick.LPN_ID;
                                        ship.CASE_ID = bpick.CASE_ID;
                                        ship.TO_LOC = bpick.TO_LOC;
                                        ship.TO_LPN_ID = bpick.TO_LPN_ID;
                                        ship.TO_CASE_ID = bpick.TO_CASE_ID;
                                        ship.UPDATED_BY = _user.UserID;

                                        // Releases the whole remaining allocation from inventory,
                                        // which in the example above is 5.
                                        _invTransRecord.ExecuteSpInventory(_unitofWork, ship, "shipping_pick_detail",
                                            "N", InvOperationType.Allocate, new[] { 0, bpick.ALLOCATED_QTY }.GetDecReduce());

                                        // The BOM line loses the same allocation, and the pick
                                        // line is cleared to zero.
                                        bd.ALLOCATED_QTY = new[] { bd.ALLOCATED_QTY, bpick.ALLOCATED_QTY }.GetDecReduce();
                                        bpick.ALLOCATED_QTY = 0;

                                        _repo.Update(bd);
                                        _repo.Update(bpick);
                                    }
                                }
                            }
                        }
                        // Stamps the order's Closed status record before the order itself is set
                        // to Closed.
                        UpdateAssStatus(_assemblyOrder);
                        _assemblyOrder.ASSEMBLY_STATUS = AssemblyOrderStatus.Closed;
                        _repo.Update(_assemblyOrder);

                        _operationLogProcessor.Log(new OperationInfo { BussnessId = _assemblyOrder.ASSEMBLY_ID, OperationModule = OperationModule.ASSEMBLY, Operation = Operation.Close });

                        // The unit of work is saved before the linked plan and requirement are
                        // closed. The outer transaction commits last, so an error in either close
                        // still rolls back this order.
                        _unitofWork.Commit();

                        //如果关联生产计划单有的话，则更新为已关闭
                        if (ManufacturePlan != null)
                        {
                            // A plan is closed together with its requirement, both called with
                            // false.
                            _planService.Close(ManufacturePlan.MANUFACTURE_PLAN_ID, false);
                            _requirementService.Close(ManufacturePlan.MANUFACTURE_REQUIRED_ID, false);
                        }

                        // Only after this commit is the ID reported as a success with its
                        // warehouse and order ID.
                        trans.Commit();

                        result.Add(new SyncResult() { WH_ID = _assemblyOrder.WH_ID, DATA_ID = _assemblyOrder.ASSEMBLY_ID, DATA_LINE_ID = "0", IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        // WH_ID stays empty because the order may not have loaded. The message is
                        // the ID, then the VAS_000008 text, then the exception text.
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = items, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = string.Format("{0},{2}:{1}", items, ex.Message, R("VAS_000008")) });
                    }
                }
            }

            return result;
        }

        /// <summary>
        ///  关闭组装单
        /// </summary>
        private void UpdateAssStatus(assembly_order order)
        {
            // 把ST发运状态完成
            var assemblyStatus = _repo
                .GetByQuery<assembly_status>(s => s.ORDER_ID == order.ASSEMBLY_ID &&
                                                    s.STATUS == AssemblyOrderStatus.Closed)
                .FirstOrDefault();

            // If the order has no Closed status record, nothing is changed. Otherwise begin and
            // end times are both set to now, along with executor and updater.
            if (assemblyStatus != null)
            {
                assemblyStatus.EXECUTE_B_DATE = DateTime.Now;
                assemblyStatus.EXECUTE_E_DATE = DateTime.Now;
                assemblyStatus.EXECUTE_BY = User.UserID;
                assemblyStatus.UPDATED_DATE = DateTime.Now;
                assemblyStatus.UPDATED_BY = User.UserID;
                _repo.Update<assembly_status>(assemblyStatus);
            }
        }

        #endregion
    }
}
