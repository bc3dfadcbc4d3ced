/*
 * Turns replenishment advice lines into confirmed inventory moves, and copies existing moves into
 * new allocated ones. MoveByReplenishmentAdviceOrder reads state that the class's other members
 * must already have placed in its fields: the pick parameter, SKU lot, warehouse and BOM id. It
 * books the moved quantity against the advice detail rows, builds the move through the class's
 * helpers, then sets the advice header status inside one transaction. CopyMoveAndDistribute
 * handles each listed move id in its own transaction and collects one result per id.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using AutoMapper;
    using Newtonsoft.Json;
    using Panda.DynamicWebApi.Attributes;
    using Quantum.Framework;
    using Quantum.Framework.Infrastructure.Solution;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.Extension;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Utility;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Chain;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Config;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Inv;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 补货建议生成移动单
        /// </summary>
        /// <param name="replenishmentAdviceId">补货建议单id</param>
        /// <param name="moveType">移动原因</param>
        /// <returns></returns>
        public ReplenishmentAdviceOrderDetailQueryDTO MoveByReplenishmentAdviceOrder(string replenishmentAdviceId, string moveType)
        {
            // Both values are kept in fields so that later helpers in this class, such as
            // AutoPickingProcessInvMove, can read them without parameters.
            this._replenishmentAdviceId = replenishmentAdviceId;
            this._moveType = moveType;

            replenishment_advice_order_detail replenishmentAdviceOrderDetail = new replenishment_advice_order_detail();
            // The lock is keyed by the advice id and tagged with the SKU (the LOT_ATTR01 lot
            // attribute when it is set, else the pick SKU) and location-property. NoWait means a
            // concurrent call on the same advice fails instead of queueing. The lock is released
            // when the using block ends, including on exceptions.
            using (var quantumLockManager = global::SCM.WMS7.Service.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("补货建议生成移动单", replenishmentAdviceId,
                condition: global::SCM.WMS7.Service.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait,
                skuId: string.IsNullOrEmpty(this._skuLot.LOT_ATTR01) ? this._invMovePickDetailParam.SKU_ID : this._skuLot.LOT_ATTR01,
                otherInfoStr:this._invMovePickDetailParam.LOC +"-"+ this._skuLot.SKU_PROPERTY))
            {
                // The warehouse must be set before Lock() so that the lock is scoped to the
                // current warehouse.
                quantumLockManager.SetWhId(this._whModel.WH_GID);
                quantumLockManager.Lock();

                replenishment_advice_order replenishmentAdviceOrder = this._repo.GetByID<replenishment_advice_order>(replenishmentAdviceId);
                if (replenishmentAdviceOrder == null)
                {
                    throw new BusinessException($"{replenishmentAdviceId},数据不存在或已删除");
                }
                // Status 20 means fully replenished. A null status makes the lifted comparison
                // false, so a header without a status is allowed through.
                if (replenishmentAdviceOrder.REPLENISHMENT_ADVICE_STATUS?.ToInt() >= 20)
                {
                    throw new BusinessException($"{replenishmentAdviceId},已补货");
                }

                // Sums every quantity booked in this call. It is added to the header total once,
                // after the branch below.
                decimal moveConfirmQty = 0;
                // The literal "NULL" is handled like an empty BOM id, so both lead to the
                // single-SKU branch.
                if (!string.IsNullOrEmpty(this._bomId) && this._bomId != "NULL")
                {
                    // BOM ids are stored prefixed with the owner, so BOM "B1" for owner "O1" is
                    // looked up as "O1_B1".
                    var bomDetailList = this._repo.GetByQuery<bom_detail>(n => n.BOM_ID == $"{this._invMovePickDetailParam.OWNER_ID}_{this._bomId}", asNoTracking: true);
                    if (!bomDetailList.Any())
                    {
                        throw new BusinessException($"套装明细不存在");
                    }
                    var skuIds = bomDetailList.Select(n => n.COMPONENT_SKU_ID).ToList();
                    // Only advice lines for the kit's components at the same location and SKU
                    // property are matched; lines for other locations are ignored.
                    var replenishmentAdviceOrderDetailList = this._repo.GetByQuery<replenishment_advice_order_detail>(n => n.REPLENISHMENT_ADVICE_ID == replenishmentAdviceId && skuIds.Contains(n.SKU_ID)
                             && n.LOC == this._invMovePickDetailParam.LOC && n.SKU_PROPERTY == this._skuLot.SKU_PROPERTY);
                    if (!replenishmentAdviceOrderDetailList.Any())
                    {
                        throw new BusinessException($"{replenishmentAdviceId},套装{replenishmentAdviceOrder.OWNER_ID}_{this._bomId}," +
                            $"货位{this._invMovePickDetailParam.LOC},货品属性{this._skuLot.SKU_PROPERTY},数据不存在或已删除");
                    }

                    decimal packMoveQty = 0;
                    foreach (var item in bomDetailList)
                    {
                        // Every component needs its own advice line. One missing or already
                        // completed component aborts the whole call, before anything is saved.
                        var replenishmentAdviceOrderDetail1 = replenishmentAdviceOrderDetailList.FirstOrDefault(n => n.SKU_ID == item.COMPONENT_SKU_ID);
                        if (replenishmentAdviceOrderDetail1 == null)
                        {
                            throw new BusinessException($"{replenishmentAdviceId},套装{replenishmentAdviceOrder.OWNER_ID}_{this._bomId}," +
                            $"子件{item.COMPONENT_SKU_ID},数据不存在或已删除");
                        }
                        if (replenishmentAdviceOrderDetail1.STATUS?.ToInt() >= 20)
                        {
                            throw new BusinessException($"{replenishmentAdviceId},套装{replenishmentAdviceOrder.OWNER_ID}_{this._bomId},子件{item.COMPONENT_SKU_ID},已补货");
                        }

                        // Each component moves kit quantity times its per-kit quantity. For
                        // example, MOVE_QTY 3 with BOM_QTY 2 books 6 to that component's line and
                        // adds 6 to moveConfirmQty.
                        packMoveQty = CommonMethod.GetDecMultiply(this._invMovePickDetailParam.MOVE_QTY, item.BOM_QTY);
                        moveConfirmQty += packMoveQty;

                        //更新已完成数量
                        replenishmentAdviceOrderDetail1.COMPLETED_QTY = CommonMethod.GetDecPlus(replenishmentAdviceOrderDetail1.COMPLETED_QTY, packMoveQty);
                        //更新状态
                        if (CommonMethod.GetDecReduce(replenishmentAdviceOrderDetail1.COMPLETED_QTY, replenishmentAdviceOrderDetail1.PLAN_QTY) >= 0)
                        {
                            // 20 means the line is done (completed at least equals planned, so
                            // over-booking also counts as done); 15 means partially done.
                            replenishmentAdviceOrderDetail1.STATUS = "20";
                        }
                        else
                        {
                            replenishmentAdviceOrderDetail1.STATUS = "15";
                        }
                    }

                    // Only the first matched component line is returned to the caller, although
                    // every component line was updated.
                    replenishmentAdviceOrderDetail = replenishmentAdviceOrderDetailList.First();

                    // Builds the move details per component from the BOM, instead of the
                    // SetInv/CheckInv path of the single-SKU branch.
                    this.GeneralBomInvMoveInfo(bomDetailList);
                }
                else
                {
                    // Clearing the field keeps a "NULL" value from reaching later helpers that
                    // test _bomId.
                    this._bomId = string.Empty;

                    // Single-SKU case: exactly one advice line is expected, matched by SKU,
                    // location and SKU property.
                    replenishmentAdviceOrderDetail = this._repo.Get<replenishment_advice_order_detail>(n => n.REPLENISHMENT_ADVICE_ID == replenishmentAdviceId && n.SKU_ID == this._invMovePickDetailParam.SKU_ID
                             && n.LOC == this._invMovePickDetailParam.LOC && n.SKU_PROPERTY == this._skuLot.SKU_PROPERTY, false);
                    if (replenishmentAdviceOrderDetail == null)
                    {
                        throw new BusinessException($"{replenishmentAdviceId},货品{this._invMovePickDetailParam.SKU_ID},货位{this._invMovePickDetailParam.LOC}," +
                            $"货品属性{this._skuLot.SKU_PROPERTY},数据不存在或已删除");
                    }
                    if (replenishmentAdviceOrderDetail.STATUS?.ToInt() >= 20)
                    {
                        throw new BusinessException($"{replenishmentAdviceId},已补货");
                    }

                    // The move quantity is booked one to one here, with no BOM multiplier.
                    moveConfirmQty += this._invMovePickDetailParam.MOVE_QTY;

                    //更新已完成数量
                    replenishmentAdviceOrderDetail.COMPLETED_QTY = CommonMethod.GetDecPlus(replenishmentAdviceOrderDetail.COMPLETED_QTY, this._invMovePickDetailParam.MOVE_QTY);
                    //更新状态
                    if (CommonMethod.GetDecReduce(replenishmentAdviceOrderDetail.COMPLETED_QTY, replenishmentAdviceOrderDetail.PLAN_QTY) >= 0)
                    {
                        replenishmentAdviceOrderDetail.STATUS = "20";
                    }
                    else
                    {
                        replenishmentAdviceOrderDetail.STATUS = "15";
                    }

                    // SetInv, CheckInv and then GeneralInvMoveInfo run in this order: stock is
                    // picked and validated before the move info is built from it.
                    this.SetInv();                    
                    this.CheckInv();
                    this.GeneralInvMoveInfo();
                }

                // Accumulates across calls, so the header total grows with each move confirmed
                // against this advice.
                replenishmentAdviceOrder.TOTAL_CONFIRM_QTY += moveConfirmQty;

                // Tells AutoPickingProcessInvMove to create a move order directly in Confirmed
                // status, with no separate confirm step.
                this._createInvMoveOperation = new CreateInvMoveOperation()
                {
                    IsCreateMoveOrder = true,
                    MoveOrderStatus = InvMoveStatus.Confirmed
                };

                using (var transactionScope = this._unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        this.AutoPickingProcessInvMove();
                        // The first commit writes the detail status changes, so the status query
                        // below reads the updated rows and not the earlier ones.
                        this._unitofWork.Commit(true);
                        
                        // Statuses 10 and 15 are the lines still open, despite the list's name. If
                        // any remain, the header is partial (15); otherwise it is complete (20).
                        List<string> finishedStatus = new List<string> { "10", "15" };
                        if (this._repo.GetQueryableByQuery<replenishment_advice_order_detail>(n => n.REPLENISHMENT_ADVICE_ID == replenishmentAdviceId
                              && finishedStatus.Contains(n.STATUS), false).Any())
                        {
                            replenishmentAdviceOrder.REPLENISHMENT_ADVICE_STATUS = "15";
                        }
                        else
                        {
                            replenishmentAdviceOrder.REPLENISHMENT_ADVICE_STATUS = "20";
                        }
                        // The second commit saves the header status. Both commits become permanent
                        // only when the transaction commits on the next line.
                        this._unitofWork.Commit(true);

                        transactionScope.Commit();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError(ex);

                        // Undoes both the tracked changes in the unit of work and the database
                        // transaction, then rethrows, so the caller sees the failure and the lock
                        // is released.
                        this.Rollback(this._unitofWork, transactionScope);

                        throw ex;
                    }
                }
            }

            // The DTO holds the detail row as booked in this call, with its updated COMPLETED_QTY
            // and STATUS.
            return WmsAutoMapper.Mapper.Map<replenishment_advice_order_detail, ReplenishmentAdviceOrderDetailQueryDTO>(replenishmentAdviceOrderDetail, new ReplenishmentAdviceOrderDetailQueryDTO());

        }
        
        /// <summary>
        /// 复制移动单用于分配
        /// </summary>
        /// <param name="moveIds">移动单id,多个英文逗号分隔</param>
        /// <returns></returns>
        public List<SyncResult> CopyMoveAndDistribute(string moveIds)
        {
            List<SyncResult> syncResults = new List<SyncResult>();

            // Duplicate ids in the comma list are processed once. The results follow the order in
            // which each id first appears.
            foreach (var moveId in moveIds.Split(",").ToList().Distinct().ToList())
            {
                // One transaction per id, so a failure rolls back only that id's copy and earlier
                // successful copies stay committed.
                using (var transactionScope = this._unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    SyncResult syncResult = new SyncResult();
                    var move = _repo.GetByID<inv_move>(moveId);
                    // These two checks run outside the try; a missing move or a move without
                    // details is recorded as a failed result for that id and the loop goes on.
                    if(move == null)
                    {
                        syncResult.DATA_ID = moveId;
                        syncResult.IS_OK = "N";
                        syncResult.ERROR_MSG = $"移动单{moveId}不存在!";
                        syncResults.Add(syncResult);
                        continue;
                    }
                    var moveDetails = _repo.GetByQuery<inv_move_detail>(s => s.MOVE_ID == moveId, true);
                    if(!moveDetails.Any())
                    {
                        syncResult.DATA_ID = moveId;
                        syncResult.IS_OK = "N";
                        syncResult.ERROR_MSG = $"移动单{moveId}没有明细!";
                        syncResults.Add(syncResult);
                        continue;
                    }

                    // A fresh InvMoveService is resolved for each id, so header and detail state
                    // from one copy does not carry into the next.
                    var service = _unity.Resolve<InvMoveService>();

                    var wh = CommonMethod.GetWh(this._unity);

                    string newMoveId = string.Empty;
                    
                    try
                    {
                        var invMove = new InvMoveEditDTO();
                        WmsAutoMapper.Mapper.Map(move, invMove);
                        // The "080" variants are rewritten to their base move types on the copy. A
                        // null MOVE_TYPE_SC throws here and is reported as a failed result by the
                        // catch.
                        if (invMove.MOVE_TYPE_SC.Equals("Replenishment080"))
                        {
                            invMove.MOVE_TYPE_SC = "Replenishment";
                        }
                        else if (invMove.MOVE_TYPE_SC.Equals("inliku080"))
                        {
                            invMove.MOVE_TYPE_SC = "inliku";
                        }
                        invMove.WH_ID = wh.WH_GID;
                        // Clearing the id makes SetData create a new header; the id it assigns is
                        // read back from the DTO just below.
                        invMove.MOVE_ID = null;
                        invMove.MOVE_STATUS_SC = 10;
                        invMove.TOTAL_CONFIRM_QTY = 0;
                        invMove.TOTAL_MOVE_QTY = 0;
                        // Links the new move to the source move it was copied from.
                        invMove.EXTERNAL_MOVE_ID2 = moveId;
                        invMove.CREATED_BY = this.LoginUser.UserID;
                        invMove.CREATED_DATE = DateTime.Now;
                        invMove.UPDATED_BY = this.LoginUser.UserID;
                        invMove.UPDATED_DATE = DateTime.Now;
                        service.SetData(invMove, true);
                        newMoveId = invMove.MOVE_ID;

                        //明细
                        List<InvMoveDetailEditDTO> invMoveDetails = new List<InvMoveDetailEditDTO>();
                        foreach (var moveDetail in moveDetails)
                        {
                            var invMoveDetail = new InvMoveDetailEditDTO();
                            WmsAutoMapper.Mapper.Map(moveDetail, invMoveDetail);
                            invMoveDetail.WH_ID = wh.WH_GID;
                            invMoveDetail.MOVE_ID = newMoveId;
                            invMoveDetail.MOVE_STATUS_SC = 10;
                            // The copy starts where the source move ended: its source location is
                            // the old target location. The old source location is kept in
                            // MOVED_UDF1.
                            invMoveDetail.LOC = moveDetail.TO_LOC;
                            invMoveDetail.MOVE_CONFIRM_QTY = 0;
                            invMoveDetail.MOVE_ALLOCATED_QTY = 0;
                            invMoveDetail.CREATED_BY = this.LoginUser.UserID;
                            invMoveDetail.CREATED_DATE = DateTime.Now;
                            invMoveDetail.UPDATED_BY = this.LoginUser.UserID;
                            invMoveDetail.UPDATED_DATE = DateTime.Now;
                            // The target is chosen from the source move's original type, not from
                            // the rewritten type on the copy. Any other type keeps the target
                            // location mapped from the source detail.
                            if (new List<string> { "inliku080", "Replenishment080" }.Contains(move.MOVE_TYPE_SC))
                            {
                                invMoveDetail.TO_LOC = "LIKU";
                            }
                            else if (move.MOVE_TYPE_SC == "outliku")
                            {
                                invMoveDetail.TO_LOC = "081";
                            }
                            invMoveDetail.MOVED_UDF1 = moveDetail.LOC;
                            invMoveDetails.Add(invMoveDetail);
                        }
                        var detailResults = service.AddDetails(invMoveDetails);
                        // A single failed detail fails the whole copy. Duplicate error messages
                        // are merged into one comma-joined message.
                        if (detailResults.Any(n => n.IS_OK == "N"))
                        {
                            throw new BusinessException(
                                string.Join(",", detailResults.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct().ToList())
                                );
                        }
                        
                        // Details must be loaded into the service before AddAllocateDetails can
                        // allocate stock for them, and allocation must run before the status moves
                        // to Allocated.
                        service.SetDetails(service.GetCurrentProcessDetails());

                        //更新移动单
                        service.AddAllocateDetails();
                        service.UpdateOrderStatus(InvMoveStatus.Allocated);
                        _unitofWork.Commit(true);

                        transactionScope.Commit();

                        syncResult.DATA_ID = moveId;
                        syncResult.NEW_ID = newMoveId;
                        syncResult.IS_OK = "Y";
                        syncResults.Add(syncResult);
                    }
                    catch (Exception ex)
                    {
                        syncResult.DATA_ID = moveId;
                        syncResult.IS_OK = "N";
                        syncResult.ERROR_MSG = ex.Message;
                        syncResults.Add(syncResult);
                        LogEx.LogError(ex);
                        this.Rollback(this._unitofWork, transactionScope);
                        // The error is recorded and the loop goes on to the next id instead of
                        // rethrowing, so the caller must check IS_OK on each result.
                        continue;
                    }
                }
            }
            return syncResults;

        }
    }
}
