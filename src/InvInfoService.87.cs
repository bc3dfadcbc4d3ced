/*
 * Turns a replenishment preview into stored replenishment rows. When InvFunction reports that the
 * template's replenishment takes up inventory, it also builds an inventory move order for each
 * row, allocates that order's lines and books the allocation against inventory.
 * InsertReplenishment stamps each row with a new number and values from the preview, creates the
 * move order if required, inserts the row through the unit of work and commits once at the end.
 * InvMoveCreateAndOneKeyAllocate is a separate path that hands a replenishment to the move service
 * along with this class's occupy map and preset inventory rows, then keeps the resulting picks.
 * SetPutawayDetail and SetRepPutawayDetail each return a one-item putaway detail list.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebUI;
using Quantum.Framework.WebUI.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ControllerEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WorkUnitEx;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.InvAvailability;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Inbound;
using SCM.WMS7.Service.IService.Outbound;
using System;
using System.Collections.Generic;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 按预补货单写入各类补货单
        /// </summary>
        /// <param name="replenishments"></param>
        /// <param name="repTemplate"></param>
        /// <param name="logList"></param>
        private void InsertReplenishment(List<replenishment> replenishments, ReplenishmentPreViewDTO replenishmentPreView, replenishment_template repTemplate, List<string> logList, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepository<replenishment> replenishmentCrud = null)
        {
            InvFunction invFunctionSvc = unity.Resolve<InvFunction>();
            string userSessionId = UserContext.GetUserSessionID();
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();

            // A caller may pass its own repository; otherwise one is resolved from the work
            // context.
            if (replenishmentCrud == null)
                replenishmentCrud = unity.Resolve<CrudRepository<replenishment>>();

            // Checked once for the template before the loop, so either every row in the batch gets
            // a move order or none does.
            var isCreateMoveOrder = invFunctionSvc.WhetherReplenishmentTaskesUpInventory(unity, repTemplate);
            replenishments.ForEach(m =>
            {
                // Each row takes its own number from the REPLENISHMENT sequence, so every
                // replenishment gets its own ID even when they share a template.
                m.REPLENISHMENT_ID = _nextNumberGenService.GenNextNumStr("REPLENISHMENT");
                // The type comes from the preview's TASK_FUNC_TYPE_ID, so all rows share it, and
                // it decides the branch below.
                m.REPLENISHMENT_TYPE_SC = unity.Resolve<RepFunction>().DefineReplenishType(replenishmentPreView.TASK_FUNC_TYPE_ID);
                m.REPLENISHMENT_BATCH = replenishmentPreView.REPLENISHMENT_BATCH;
                m.TASK_TYPE_SC = replenishmentPreView.TASK_TYPE;
                m.PRIORITY_LEVEL = replenishmentPreView.PRIORITY_LEVEL;
                // New rows start in New status with TRANS_COUNT set to 1.
                m.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.New.ToString();
                m.REPLENISHMENT_TEMPLATE = repTemplate.TEMPLATE_ID;
                m.TRANS_COUNT = 1;
                m.PACTH_NO = replenishmentPreView.PACTH_NO;
                m.RECEIPT_LPN_ID = replenishmentPreView.RECEIPT_LPN_ID;
                // Only putaway and re-putaway replenishments copy region, zone, sales type and the
                // delivery-note, case and piece quantities from the preview; other types keep
                // whatever those fields already held.
                if (m.REPLENISHMENT_TYPE_SC == ReplenishmentType.PutawayReplen
                     || m.REPLENISHMENT_TYPE_SC == ReplenishmentType.RePutawayReplen)
                {
                    m.LOC_REGION = replenishmentPreView.LOC_REGION;
                    m.LOC_ZONE = replenishmentPreView.LOC_ZONE;
                    m.SALES_TYPE = replenishmentPreView.SALES_TYPE;
                    m.DN_ORDER_QTY = replenishmentPreView.DN_ORDER_QTY;
                    m.DN_FINISHED_QTY = replenishmentPreView.DN_FINISHED_QTY;
                    m.CASE_QTY = replenishmentPreView.CASE_QTY;
                    m.CASE_FINISHED_QTY = replenishmentPreView.CASE_FINISHED_QTY;
                    m.PIECE_ORDER_QTY = replenishmentPreView.PIECE_ORDER_QTY;
                    m.PIECE_FINISHED_QTY = replenishmentPreView.PIECE_FINISHED_QTY;
                }
                m.STRATA_GROUP = replenishmentPreView.STRATA_GROUP;
                m.STRATA_ID = replenishmentPreView.STRATA_ID;
                m.ALLO_STRATEGY = replenishmentPreView.ALLO_STRATEGY;
                m.OUT_BOUND_ID = replenishmentPreView.OUT_BOUND_ID;
                // SO_NO is filled from OUT_BOUND_ID, so both fields carry the same outbound
                // identifier.
                m.SO_NO = replenishmentPreView.OUT_BOUND_ID;
                m.SO_DETAIL_NO = replenishmentPreView.SO_DETAIL_NO;

                m.LPN_PACK_ID = replenishmentPreView.LPN_PACK_ID;
                m.DISPATCH_HEADER_ID = replenishmentPreView.DISPATCH_HEADER_ID;

                // Both check statuses are marked OK when the row is created.
                m.ALLOCATE_CHECK_STATUS = "OK";
                m.ORDINATE_CHECK_STATUS = "OK";
                // The move order is created and allocated before the insert so the row is stored
                // with its MOVE_ID; an exception thrown there stops the loop before this row is
                // inserted and before the commit.
                if (isCreateMoveOrder)
                    m.MOVE_ID = CreateInvMoveOrderAndAllocated(m, unity, unitOfWork);

                unitOfWork.Repository<replenishment>().InsertIgnoreUdf(m);
            });
            // A single commit after the loop writes all inserted rows and their move orders
            // together.
            unitOfWorkWrap.Commit();
        }
        /// <summary>
        /// 当补货产生库存移动时，此值保存产生的占用量
        /// content:inv_row_id,occupy_qty
        /// </summary>
        public Dictionary<string, decimal> OccupyInvs { get; set; }

        /// <summary>
        /// 需要分配的库存。当有值时，引擎按 InvMoveInvs指定的库存行分配，而不是按重新读取库存分配
        /// </summary>
        public List<vinventory> InvMoveInvs { get; set; }

        /// <summary>
        /// 创建库存移动单，并执行分配
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="rep"></param>
        private string InvMoveCreateAndOneKeyAllocate(IWmsWorkContext unity, replenishment rep)
        {
            var svc = InvMoveService;
            var data = svc.GenerateByReplenishment(rep, null);

            // The options carry the replenishment's pack, this class's RotationRuleId and
            // OccupyInvs, with detection on and UDF saving off.
            svc.SetOptions(new InvMoveOptions
            {
                IsDisableDetect = false,
                InvPackId = rep.PACK_ID,
                RotationRuleId = RotationRuleId,
                IsSaveUdf = false,
                OccupyInvs = OccupyInvs,
            });

            // The options and inventory rows are set before CreateAndOneClickAllocate, which
            // performs creation and allocation in one call.
            svc.SetInvMoveInvs(InvMoveInvs);
            var result = svc.CreateAndOneClickAllocate(data.Item1, data.Item2);

            // The service's picks are kept on InvMovePicks so the caller can read them after this
            // returns the result.
            InvMovePicks = svc.Picks;

            return result;
        }
        /// <summary>
        /// 产生补货库存移动的分配信息
        /// </summary>
        /// <param name="replenishment"></param>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        private string CreateInvMoveOrderAndAllocated(replenishment replenishment, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // dt1 is the start time for the elapsed-seconds log lines that follow each step.
            var dt1 = DateTime.Now;
            InvFunction invFunctionSvc = unity.Resolve<InvFunction>();
            InvTransRecord invTransServices = unity.Resolve<InvTransRecord>();
            CrudRepositoryBase crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var userId = UserContext.GetLoginUser().UserID;

            var invMoveOrder = SetInvMoveInfo(replenishment);
            LogEx.LogInfo($"创建移动单单头结束,{(DateTime.Now - dt1).TotalSeconds}");
            // Details are built for this single replenishment and tied to the header's MOVE_ID.
            List<InvMoveDetailEditDTO> invMoveDetails = SetInvMoveDetailInfo(new List<replenishment> { replenishment }, invMoveOrder.MOVE_ID, unity, true);
            LogEx.LogInfo($"创建移动单明细结束,{(DateTime.Now - dt1).TotalSeconds}");
            // The header is saved already in Allocated status, since its lines are allocated below
            // in the same unit of work.
            invMoveOrder.MOVE_STATUS_SC = InvMoveStatus.Allocated;
            SaveInvMoveComfirm(invMoveOrder, unity, unitOfWork, 20);
            LogEx.LogInfo($"保存移动单单头结束,{(DateTime.Now - dt1).TotalSeconds}");
            // The lines are only created here (IsOnlyCreateOrder "Y"): they are allocated below and confirmed by
            // the move's own confirmation, so they must not be moved at once as well.
            var errInfo = SaveInvMoveComplated(invMoveDetails, unity, unitOfWork, DataBaseConstData.Value_Y);
            LogEx.LogInfo($"分配移动单明细结束,{(DateTime.Now - dt1).TotalSeconds}");
            // Any non-blank error text aborts the whole insert, with a message naming owner, SKU,
            // source and target locations and LPNs.
            if (!string.IsNullOrWhiteSpace(errInfo))
                throw new BusinessException("货主[" + replenishment.OWNER_ID + "]货品[" + replenishment.SKU_ID + "]来源货位[" +
                    replenishment.FROM_LOC + "]来源LPN[" + replenishment.FROM_LPN_ID + "]目标货位[" + replenishment.TO_LOC + "]目标LPN[" + replenishment.TO_LPN_ID + "]补货生成移动明细有误:" + errInfo);
            // Stored detail lines of this move are read back, and each one is allocated in full:
            // for example, a line with MOVE_QTY 12 gets MOVE_ALLOCATED_QTY 12 and a pick detail
            // for 12.
            crudRepositoryBase.GetByQuery<inv_move_detail>(m => m.MOVE_ID == invMoveOrder.MOVE_ID, true).ForEach(detailModel =>
            {
                // The pick detail is mapped from the move detail and then given its own GUID, null
                // conversion and auto-filled fields before insert.
                inv_move_pick_detail pickDetailModel = WmsAutoMapper.Mapper.Map<inv_move_detail, inv_move_pick_detail>(detailModel);
                // The "N" format yields 32 hex digits without hyphens.
                pickDetailModel.GUID = Guid.NewGuid().ToString("N");
                pickDetailModel.ConvertNULL();
                this.AutoFillModelData(pickDetailModel);
                crudRepositoryBase.Insert(pickDetailModel);

                detailModel.MOVE_STATUS_SC = InvMoveStatus.Allocated;
                detailModel.MOVE_ALLOCATED_QTY = detailModel.MOVE_QTY;
                crudRepositoryBase.Update(detailModel);

                // Inventory is booked per pick row as a MoveAllocate operation for the pick's move
                // quantity, after the detail update.
                invTransServices.ExecuteSpInventory(unitOfWork, pickDetailModel, "inv_move_pick_detail", "N", InvOperationType.MoveAllocate, pickDetailModel.MOVE_QTY.GetDecValue());
            });
            LogEx.LogInfo($"移动明细执行分配结束,{(DateTime.Now - dt1).TotalSeconds}");
            // The MOVE_ID returned here is stored on the replenishment by InsertReplenishment.
            return invMoveOrder.MOVE_ID;
        }

        /// <summary>
        /// 预收货上架
        /// </summary>
        /// <param name="replenishmentPreView"></param>
        /// <param name="inv"></param>
        /// <param name="ptQty"></param>
        /// <param name="packQty"></param>
        /// <returns></returns>
        public List<putaway_detail> SetPutawayDetail(ReplenishmentPreViewDTO replenishmentPreView, ReplenishmentRenturnInv inv, decimal ptQty, decimal packQty)
        {
            // The list always holds exactly one detail; owner, SKU and pack come from the preview,
            // place from the inventory row, quantities from the arguments.
            List<putaway_detail> result = new List<putaway_detail>();
            putaway_detail putawayDetailModel = new putaway_detail();
            putawayDetailModel.OWNER_ID = replenishmentPreView.OWNER_ID;
            // SKU_OWNER_ID mirrors OWNER_ID.
            putawayDetailModel.SKU_OWNER_ID = putawayDetailModel.OWNER_ID;
            putawayDetailModel.SKU_ID = replenishmentPreView.SKU_ID;
            putawayDetailModel.SKU_NAME = replenishmentPreView.SKU_NAME;
            putawayDetailModel.PACK_ID = replenishmentPreView.PACK_ID;
            putawayDetailModel.PACK_QTY = packQty;
            putawayDetailModel.LOC = inv.LOC;
            putawayDetailModel.LPN_ID = inv.LPN_ID;
            putawayDetailModel.CASE_ID = inv.CASE_ID;
            putawayDetailModel.PUTAWAY_QTY = ptQty;
            result.Add(putawayDetailModel);
            return result;
        }

        /// <summary>
        /// 重新上架
        /// </summary>
        /// <param name="replenish"></param>
        /// <param name="ptQty"></param>
        /// <returns></returns>
        public List<putaway_detail> SetRepPutawayDetail(replenishment replenish, decimal ptQty)
        {
            List<putaway_detail> result = new List<putaway_detail>();
            putaway_detail putawayDetailModel = new putaway_detail();
            // RECEIPT_ID holds the replenishment number, linking the putaway line back to its
            // replenishment.
            putawayDetailModel.RECEIPT_ID = replenish.REPLENISHMENT_ID;
            putawayDetailModel.OWNER_ID = replenish.OWNER_ID;
            putawayDetailModel.SKU_OWNER_ID = putawayDetailModel.OWNER_ID;
            putawayDetailModel.SKU_ID = replenish.SKU_ID;
            putawayDetailModel.SKU_NAME = replenish.SKU_NAME;
            putawayDetailModel.PACK_ID = replenish.PACK_ID;
            // Unlike SetPutawayDetail, the pack quantity comes from the replenishment and only the
            // putaway quantity is passed in.
            putawayDetailModel.PACK_QTY = replenish.PACK_QTY;
            // Location, LPN and case are taken from the replenishment's source side, so the goods
            // are put away from where the replenishment started.
            putawayDetailModel.LOC = replenish.FROM_LOC;
            putawayDetailModel.LPN_ID = replenish.FROM_LPN_ID;
            putawayDetailModel.CASE_ID = replenish.FROM_CASE_ID;
            putawayDetailModel.PUTAWAY_QTY = ptQty;
            result.Add(putawayDetailModel);
            return result;
        }
    }
}
