/*
 * Moves one pack's quantity of a pick's lot from its current location into a piece location, then
 * re-points the affected shipping picks at that location. Exceute finds the new pick tagged for
 * the piece location and validates it. It then works out in memory which other picks are consumed,
 * split or lot-swapped to cover up to the pack quantity, with AdjustLotPicks handing the moved lot
 * to picks of other lots. Inside one database transaction it cancels the affected allocations,
 * moves the stock with InvMoveProcessor, re-executes the allocations at the piece location, merges
 * same-lot picks into the driving pick and inserts the split-off picks. Run state lives in
 * instance fields (DpsPick, MovePackDetail, the cached PieceLoc, the DPS remainder), so one
 * instance serves one run at a time.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repositories;
using SCM.WMS7.Service.Common.Processor.Container;
using SCM.WMS7.Service.Common.Processor.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.VALBETO
{
    /// <summary>
    /// 打包区一托1件上货 需要补货上架 1.按照需要补货上架的件量 生成4块上架到打包区的pick 2.处理pick的逻辑 拆分 分配等 3.记录整箱分配到配货区库存的qty 4.把整箱库存分开 然后移动pack
    /// </summary>
    public partial class DpsMoveOneCaseToPieceLocProcessor
    {
        /// <summary>
        /// Container from which the unit of work, the number generator, the allocation processor
        /// and the inventory-move processor are resolved.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Repository through which picks and the location are read, deleted and inserted.
        /// </summary>
        private CrudRepositoryBase crud;
        /// <summary>
        /// Set by Exceute before anything else, because PieceLoc and CheckExist read it.
        /// </summary>
        private string pieceLocId = null;
        #region property

        /// <summary>
        /// pick
        /// </summary>
        private shipping_pick_detail DpsPick { get; set; }
        /// <summary>
        /// packDetail
        /// </summary>
        private pack_detail MovePackDetail { get; set; }
        /// <summary>
        /// PieceLoc
        /// </summary>
        private location pieceLoc = null;
        /// <summary>
        /// Loads the location by pieceLocId on first read and caches it in pieceLoc. Later reads
        /// return the cached object even if pieceLocId changes, so pieceLocId must be set before
        /// the first access.
        /// </summary>
        private location PieceLoc
        {
            get
            {
                if (this.pieceLoc == null)
                {
                    this.pieceLoc = this.crud.GetByID<location>(this.pieceLocId);
                }
                return this.pieceLoc;
            }
        }

        /// <summary>
        /// 移动箱规
        /// </summary>
        private string movePackLevel = null;

        /// <summary>
        /// 是否单完成
        /// </summary>
        private bool isOrderOver = false;

        /// <summary>
        /// pageInfo
        /// </summary>
        private PageInfo pageInfo = null;
        public const int MaxPageSize = 100;

        /// <summary>
        /// 配货区可用库存
        /// </summary>
        private vinventory dpsUsedInv = null;

        /// <summary>
        /// 配货区可用库存剩余量
        /// </summary>
        private decimal dpsUsedInvSurplusQty;
        #endregion
        
        #region Dps方法

        /// <summary>
        /// 使用配货区的可用库存量
        /// </summary>
        /// <returns></returns>
        private decimal GetDpsUsedInvQty()
        {
            // When dpsUsedInv is still null, the DpsLotInv property is read and its value
            // discarded. The method then returns dpsUsedInvSurplusQty as it stands after that
            // read.
            if(this.dpsUsedInv == null)
            {
                var temp = this.DpsLotInv;
            }
            return this.dpsUsedInvSurplusQty;
        }

        /// <summary>
        /// 使用配货区库存量 返回剩余库存量
        /// </summary>
        /// <param name="usedQty"></param>
        /// <returns></returns>
        private decimal UseDpsUsedInvQty(decimal usedQty)
        {
            // Plain subtraction with no lower bound, because AdjustLotPicks compares against
            // GetDpsUsedInvQty before calling this. Example: remainder 20 and usedQty 8 return 12.
            this.dpsUsedInvSurplusQty -= usedQty;
            return this.dpsUsedInvSurplusQty;
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="pieceLocId"></param>
        public void Exceute(string pieceLocId)
        {
            // Stored first because the PieceLoc getter and the checks below read it.
            this.pieceLocId = pieceLocId;
            var unitOfWork = this.unity.Resolve<UnitOfWork<scmwmsContext>>();
            SCM.WMS7.Service.Common.Processor.Inv.InvMoveProcessor invMove = null;
            AllocationProcessor allocation = null;
            // The driving pick is a new pick flagged with PICK_UDF10 "Y" whose PICK_UDF6 holds
            // this piece location ID. If none matches, CheckExist throws.
            this.DpsPick = this.crud.Get<shipping_pick_detail>(n => n.ORDER_STATUS_SC == OrderStatus.New && n.PICK_UDF10 == "Y" && n.PICK_UDF6 == pieceLocId);
            // The checks run in order: the pick exists, the target location's usage is "PieceLoc",
            // and the pick is not already there. The pack detail is then loaded and must exist.
            // Each failure throws BusinessException before anything is changed.
            this.CheckExist();
            this.CheckPickIsPieceLoc();
            this.CheckCanMove();
            this.InitMovePackDetail();
            this.CheckMovePackLevelExist();
            var sequenceSrv = this.unity.Resolve<NextNumGenService>();
            allocation = this.unity.Resolve<AllocationProcessor>();
            invMove = this.unity.Resolve<SCM.WMS7.Service.Common.Processor.Inv.InvMoveProcessor>();

            #region 处理pick

            // splitQty is the pack quantity that will be moved. surplusSplitQty is the part of it
            // that other picks must take once the driving pick's own allocation is counted.
            // Example: PACK_QTY 12 with DpsPick allocated 5 gives surplusSplitQty 7.
            var splitQty = this.MovePackDetail.PACK_QTY ?? 0;
            var movePackDetailQty = this.DpsPick.ALLOCATED_QTY ?? 0;
            var surplusSplitQty = splitQty - movePackDetailQty;
            // Gathers other new picks on the same order and line whose allocation is below one
            // pack. Those already at the piece location are kept aside for merging; the rest are
            // sorted smallest first.
            var picks = this.crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == this.DpsPick.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == this.DpsPick.ORDER_LINE_ID && n.PICK_ID != this.DpsPick.PICK_ID && n.ORDER_STATUS_SC == OrderStatus.New && n.ALLOCATED_QTY < this.MovePackDetail.PACK_QTY, true, false);
            var splitedWholePackPicks = picks.Where(n => n.LOC == this.PieceLoc.LOC).ToList();
            var restWholePackPicks = picks.Where(n => n.LOC != this.PieceLoc.LOC).OrderBy(n => n.ALLOCATED_QTY).ToList();
            // Throws if the remaining picks together need more than surplusSplitQty, so the first
            // pass below cannot drive the remainder below zero.
            this.CheckPieceQtyMoreThanWholePack(surplusSplitQty, restWholePackPicks);
            List<shipping_pick_detail> splitSamePickOrders = new List<shipping_pick_detail>();
            List<shipping_pick_detail> adjustLotPickOrders = new List<shipping_pick_detail>();
            List<shipping_pick_detail> createdPicks = new List<shipping_pick_detail>();
            splitSamePickOrders.Add(this.DpsPick);
            List<shipping_pick_detail> splitedPicks = new List<shipping_pick_detail>();
            List<shipping_pick_detail> adjustPicks = new List<shipping_pick_detail>();
            List<string> usedPickIds = new List<string>();
            List<shipping_pick_detail> splitForReallocatePick = new List<shipping_pick_detail>();
            // The first pass consumes all restWholePackPicks. Each must carry a lot other than the
            // driving pick's (a same lot throws) and goes to adjustPicks for a lot swap. Later
            // passes take picks from GetNextPicks until the remainder reaches zero or GetNextPicks
            // returns null.
            bool isFirst = true;
            while (surplusSplitQty > decimal.Zero)
            {
                if (isFirst)
                {
                    isFirst = false;
                    foreach (var pick in restWholePackPicks)
                    {
                        splitedPicks.Add(pick);
                        if (pick.LOT != this.DpsPick.LOT)
                        {
                            adjustPicks.Add(pick);
                        }
                        else
                        {
                            throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000005"), C.R("LOT"), this.DpsPick.LOT));
                        }
                        surplusSplitQty -= (pick.ALLOCATED_QTY ?? 0);
                    }
                    if (surplusSplitQty == decimal.Zero)
                    {
                        break;
                    }
                }
                var nextPicks = this.GetNextPicks();
                if (nextPicks == null)// 没有需要需要再拣的pick了
                {
                    break;
                }
                // Picks already holding the driving lot are grouped by shipping order. The first
                // time a pick of such an order is met, all of that order's same-lot picks are
                // handled together, with the current pick appended if its lot differs. The hash
                // set stops them being handled again.
                var appointOrderLotPicks = nextPicks.Where(n => n.LOT == this.DpsPick.LOT).ToList();
                var appointShippIds = appointOrderLotPicks.Select(n => n.SHIPPING_ORDER_ID).ToList();
                HashSet<shipping_pick_detail> appointOrderLot_pickIdHashSet = new HashSet<shipping_pick_detail>();
                List<string> exceptPickShippOrderId = new List<string>();
                foreach (var nextPick in nextPicks)
                {
                    if (!appointOrderLot_pickIdHashSet.Contains(nextPick))
                    {
                        List<shipping_pick_detail> needSplitPickList = null;
                        if (appointShippIds.Contains(nextPick.SHIPPING_ORDER_ID) && !exceptPickShippOrderId.Contains(nextPick.SHIPPING_ORDER_ID))
                        {
                            exceptPickShippOrderId.Add(nextPick.SHIPPING_ORDER_ID);
                            var exceptPicks = appointOrderLotPicks.Where(n => n.SHIPPING_ORDER_ID == nextPick.SHIPPING_ORDER_ID).ToList();
                            foreach (var exceptPick in exceptPicks)
                            {
                                appointOrderLot_pickIdHashSet.Add(exceptPick);
                            }
                            needSplitPickList = exceptPicks;
                            if (!appointOrderLot_pickIdHashSet.Contains(nextPick))
                            {
                                needSplitPickList.Add(nextPick);
                            }
                        }
                        else
                        {
                            needSplitPickList = new List<shipping_pick_detail> { nextPick };
                        }
                        foreach (var nextBePickedPick in needSplitPickList)
                        {
                            // A pick that fits is consumed whole. Example: remainder 7 and a pick
                            // of 4 leave a remainder of 3.
                            if (nextBePickedPick.ALLOCATED_QTY <= surplusSplitQty)// 拣货量足够
                            {
                                surplusSplitQty -= (nextBePickedPick.ALLOCATED_QTY).Value;// 减去这个pick已拣的qty
                            }
                            else
                            {
                                // A pick larger than the remainder is split. The copy gets a new
                                // ID, PICK_UDF7 "DpsSplit", the source ID in PICK_UDF8 and the
                                // excess quantity, while the original keeps exactly the remainder.
                                // Example: remainder 3 and a pick of 10 give original 3, copy 7,
                                // remainder 0. Copies with the driving lot also feed
                                // AdjustLotPicks.
                                var splitedPick = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(nextBePickedPick);
                                splitedPick.PICK_UDF7 = "DpsSplit";
                                splitedPick.PICK_UDF8 = splitedPick.PICK_ID;
                                splitedPick.PICK_ID = sequenceSrv.GenNextNumStr("SHIPPING_PICK_DETAIL");
                                nextBePickedPick.ALLOCATED_QTY = surplusSplitQty;
                                splitedPick.ALLOCATED_QTY = splitedPick.ALLOCATED_QTY - surplusSplitQty;
                                surplusSplitQty = 0;
                                createdPicks.Add(splitedPick);
                                if (splitedPick.LOT == this.DpsPick.LOT)
                                {
                                    splitForReallocatePick.Add(splitedPick);
                                }
                            }
                            // Every consumed pick is later re-pointed at the piece location.
                            // Other-lot picks need a lot swap; same-lot picks are recorded so
                            // AdjustLotPicks does not take them as donors.
                            splitedPicks.Add(nextBePickedPick);
                            if (nextBePickedPick.LOT != this.DpsPick.LOT)
                            {
                                adjustPicks.Add(nextBePickedPick);
                            }
                            else
                            {
                                usedPickIds.Add(nextBePickedPick.PICK_ID);
                            }
                            if (surplusSplitQty == decimal.Zero)
                            {
                                break;
                            }
                        }
                        if (surplusSplitQty == decimal.Zero)
                        {
                            break;
                        }
                    }
                }
            }
            // The arguments map as follows: adjustLotPicks=adjustPicks,
            // splitSamePicks=splitForReallocatePick, splitPicks=createdPicks (so new copies are
            // inserted later), reAllocateQtyPicks=adjustLotPickOrders, and
            // moveLotPicks=splitedPicks (so picks split off there are also re-pointed).
            this.AdjustLotPicks(adjustPicks, splitForReallocatePick, usedPickIds, createdPicks, adjustLotPickOrders, splitedPicks);
            // The driving pick comes first, followed by every pick to be re-pointed at the piece
            // location.
            foreach (var pick in splitedPicks)
            {
                splitSamePickOrders.Add(pick);
            }

            #endregion
            // 开启事务
            using (IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    #region 取消分配会分配的pick

                    // A pick whose lot changed is cancelled with its previous lot (from PICK_UDF7)
                    // briefly restored, then re-executed with its new lot and the quantity
                    // recorded before cancelling. Picks are dictionary keys, so a pick listed
                    // twice makes Add throw, and the transaction rolls back.
                    Dictionary<shipping_pick_detail, decimal> usedInvPicks = new Dictionary<shipping_pick_detail, decimal>();
                    foreach (var pick in adjustLotPickOrders)
                    {
                        var tempPickAllocatedQty = pick.ALLOCATED_QTY ?? 0;
                        var tempLot = pick.LOT;
                        pick.LOT = pick.PICK_UDF7;//这个是以前的lot(必须是以前的lot 状态变动有用)
                        usedInvPicks.Add(pick, tempPickAllocatedQty);
                        allocation.CancelPickInfoOnly(pick);
                        pick.LOT = tempLot;
                    }
                    foreach (var pick in usedInvPicks)
                    {
                        var canPick = pick.Key;
                        var canPickAllocatedQty = pick.Value;
                        allocation.ManualExceutePickInfoOnly(canPick, canPickAllocatedQty);
                    }
                    #endregion
                    #region 取消分配会拆分的pick
                    Dictionary<shipping_pick_detail, decimal> usedInvPicks1 = new Dictionary<shipping_pick_detail, decimal>();

                    // Allocations of the picks to be re-pointed are cancelled and their quantities
                    // recorded here, before the stock moves; they are re-executed after the move.
                    foreach (var pick in splitSamePickOrders)
                    {
                        var tempPickAllocatedQty = pick.ALLOCATED_QTY ?? 0;
                        usedInvPicks1.Add(pick, tempPickAllocatedQty);
                        allocation.CancelPickInfoOnly(pick);
                    }
                    #endregion
                    #region 我方前后逻辑,按需分配.非批量移动.

                    // Moves splitQty of the driving pick's lot from its location to the piece
                    // location, with mode "STMove" and moveEqualToQty set.
                    invMove.Init(new InvMoveDetailDTO
                    {
                        ownerid = DpsPick.OWNER_ID,
                        skuid = DpsPick.SKU_ID,
                        fromloc = DpsPick.LOC,
                        toloc = pieceLocId,
                        lots = new List<string> { DpsPick.LOT },
                        qty = splitQty,
                        Mode = "STMove",
                        moveEqualToQty = true
                    }
                   );
                    invMove.Move();
                    #endregion
                    // move 后 添增加pick时需要修改pick的from_loc
                    foreach (var pick in usedInvPicks1)
                    {
                        var canPick = pick.Key;
                        var canPickAllocatedQty = pick.Value;
                        canPick.PICK_UDF6 = canPick.LOC;
                        canPick.LOC = this.PieceLoc.LOC;
                        allocation.ManualExceutePickInfoOnly(canPick, canPickAllocatedQty);
                    }
                    // Same-lot picks of the order line are folded into the driving pick: their
                    // quantity is added to it and their row is deleted. Example: DpsPick 5 plus a
                    // same-lot pick of 3 gives 8.
                    if (splitedWholePackPicks.Count > 0)// 以前已经分完的 如果LOT和这次分配的lot相同 且还已分配的 则删除以前已分配的 单号相同则合并
                    {
                        foreach (var pick in splitedWholePackPicks)
                        {
                            if (this.DpsPick.LOT == pick.LOT)
                            {
                                this.DpsPick.ALLOCATED_QTY = this.DpsPick.ALLOCATED_QTY + pick.ALLOCATED_QTY;
                                this.crud.Delete(pick);
                            }
                        }
                    }
                    if (restWholePackPicks.Count > 0)// 以前已经分完的 如果LOT和这次分配的lot相同 且还已分配的 则删除以前已分配的 单号相同则合并
                    {
                        foreach (var pick in restWholePackPicks)
                        {
                            if (this.DpsPick.LOT == pick.LOT)
                            {
                                this.DpsPick.ALLOCATED_QTY = this.DpsPick.ALLOCATED_QTY + pick.ALLOCATED_QTY;
                                this.crud.Delete(pick);
                            }
                        }
                    }
                    // Split copies from both passes are inserted only now, after the allocations
                    // above ran on the reduced originals.
                    if (createdPicks.Count > 0)
                    {
                        foreach (var pick in createdPicks)
                        {
                            this.crud.Insert(pick);
                        }
                    }
                    // The unit of work saves first, then the database transaction commits. Any
                    // exception rolls back, is logged as JSON and is rethrown.
                    unitOfWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    LogEx.LogDebug(C.R("Processor_Customized_VALBETO_000006") + JsonConvert.JsonSerializer(ex));
                    throw ex;
                }
            }
        }

        /// <summary>
        /// po单的pick调整到相同lot的pick上
        /// </summary>
        /// <param name="adjustLotPicks"></param>
        /// <param name="splitSamePicks"></param>
        /// <param name="usedPickIds"></param>
        /// <param name="splitPicks"></param>
        /// <param name="reAllocateQtyPicks"></param>
        /// <param name="moveLotPicks"></param>
        private void AdjustLotPicks(List<shipping_pick_detail> adjustLotPicks, List<shipping_pick_detail> splitSamePicks,
            List<string> usedPickIds, List<shipping_pick_detail> splitPicks, List<shipping_pick_detail> reAllocateQtyPicks,
            List<shipping_pick_detail> moveLotPicks)
        {
            // Donor pool: new picks of other orders with the driving pick's owner, SKU, location
            // and lot, excluding picks already consumed in Exceute, smallest allocation first.
            var usedLotInvPicks = this.crud.GetQueryableByQuery<shipping_pick_detail>(
                n => n.ORDER_STATUS_SC == OrderStatus.New && n.OWNER_ID == this.DpsPick.OWNER_ID &&
                n.SKU_ID == this.DpsPick.SKU_ID && n.LOC == this.DpsPick.LOC &&
                n.LOT == this.DpsPick.LOT && n.SHIPPING_ORDER_ID != this.DpsPick.SHIPPING_ORDER_ID
                && !usedPickIds.Contains(n.PICK_ID)).OrderBy(n => n.ALLOCATED_QTY).ToList();
            var sequenceSrv = this.unity.Resolve<NextNumGenService>();
            // Each other-lot pick's quantity is matched by same-lot picks that give up the driving
            // lot in exchange. Split copies are used first, then the donor pool, then the
            // unreserved DPS remainder. The other-lot pick itself finally takes the driving lot.
            foreach (var adjustLotPick in adjustLotPicks)
            {
                var adjustRestQty = adjustLotPick.ALLOCATED_QTY ?? 0;// 调整一个pick的余量

                if (splitSamePicks.Count > 0)
                {
                    for (int i = 0; i < splitSamePicks.Count; i++)// 优先使用拆分pick对相同lot进行调整 可以避免一些特殊情况的问题.可以和库内lot进行适当的调整
                    {
                        var splitSamePick = splitSamePicks[i];
                        // A donor that fits is consumed whole and removed, and i-- keeps the index
                        // on the next element. A larger donor is split: the copy takes the excess
                        // with a new ID and replaces the donor at the same index, while the donor
                        // keeps the needed amount. Example: need 4 and donor 6 give donor 4, with
                        // a copy of 2 left for the next other-lot pick.
                        if (splitSamePick.ALLOCATED_QTY <= adjustRestQty)
                        {
                            adjustRestQty = adjustRestQty - (splitSamePick.ALLOCATED_QTY).Value;
                            splitSamePicks.Remove(splitSamePick);
                            i--;
                        }
                        else
                        {
                            var splitedPick = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(splitSamePick);
                            splitedPick.PICK_ID = sequenceSrv.GenNextNumStr("SHIPPING_PICK_DETAIL");
                            splitSamePick.ALLOCATED_QTY = adjustRestQty;
                            splitedPick.ALLOCATED_QTY = splitedPick.ALLOCATED_QTY - adjustRestQty;
                            adjustRestQty = 0;
                            splitPicks.Add(splitedPick);
                            splitSamePicks.Insert(i + 1, splitedPick);
                            splitSamePicks.Remove(splitSamePick);
                        }
                        // The donor records its old lot in PICK_UDF7 and takes the other-lot
                        // pick's lot, so the two picks exchange the quantity between their lots.
                        splitSamePick.PICK_UDF7 = splitSamePick.LOT;//dps_pm需要记录上原来拣的库存
                        splitSamePick.LOT = adjustLotPick.LOT;
                        if (adjustRestQty == decimal.Zero)
                        {
                            break;
                        }

                    }
                }
                // Applies the same consume-or-split steps to the donor pool.
                if (adjustRestQty > decimal.Zero && usedLotInvPicks.Count > 0)
                {
                    for (int i = 0; i < usedLotInvPicks.Count; i++)// 优先使用拆分pick 调整模式1
                    {
                        var usedLotInvPick = usedLotInvPicks[i];
                        if (usedLotInvPick.ALLOCATED_QTY <= adjustRestQty)
                        {
                            adjustRestQty = adjustRestQty - (usedLotInvPick.ALLOCATED_QTY).Value;
                            usedLotInvPicks.Remove(usedLotInvPick);
                            i--;
                        }
                        else
                        {
                            var splitedPick = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(usedLotInvPick);
                            splitedPick.PICK_ID = sequenceSrv.GenNextNumStr("SHIPPING_PICK_DETAIL");
                            usedLotInvPick.ALLOCATED_QTY = adjustRestQty;
                            splitedPick.ALLOCATED_QTY = splitedPick.ALLOCATED_QTY - adjustRestQty;
                            adjustRestQty = 0;
                            splitPicks.Add(splitedPick);
                            usedLotInvPicks.Insert(i + 1, splitedPick);
                            usedLotInvPicks.Remove(usedLotInvPick);
                        }
                        usedLotInvPick.PICK_UDF7 = usedLotInvPick.LOT;//dps_pm需要记录上原来拣的库存
                        usedLotInvPick.LOT = adjustLotPick.LOT;
                        if (adjustRestQty == decimal.Zero)
                        {
                            break;
                        }
                    }
                }
                // Any quantity still unmatched must come from the DPS remainder, or
                // BusinessException is thrown. If only part was unmatched, that part is split into
                // a new pick that gets the driving lot and is both re-allocated and re-pointed. If
                // nothing was matched, the pick itself is re-allocated. Example: pick 10 with
                // donors covering 6 gives a new pick of 4, leaves the original at 6, and lowers
                // the remainder by 4.
                if (adjustRestQty > decimal.Zero)
                {
                    var temp = this.DpsLotInv;
                    if (this.GetDpsUsedInvQty() < adjustRestQty)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000007"), C.R("LOT"), this.DpsPick.LOT));
                    }
                    shipping_pick_detail splitAdjustPick = null;
                    if (adjustLotPick.ALLOCATED_QTY != adjustRestQty)
                    {
                        var splitedPick = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(adjustLotPick);
                        splitedPick.PICK_ID = sequenceSrv.GenNextNumStr("SHIPPING_PICK_DETAIL");
                        splitedPick.ALLOCATED_QTY = adjustRestQty;
                        adjustLotPick.ALLOCATED_QTY = adjustLotPick.ALLOCATED_QTY - adjustRestQty;
                        splitPicks.Add(splitedPick);
                        splitAdjustPick = splitedPick;
                        this.UseDpsUsedInvQty(adjustRestQty);
                    }
                    else
                    {
                        reAllocateQtyPicks.Add(adjustLotPick);
                        this.UseDpsUsedInvQty(adjustRestQty);
                    }
                    if (splitAdjustPick != null)
                    {
                        reAllocateQtyPicks.Add(splitAdjustPick);// 如果splitAdjustPick为null
                        // 则修改adjustLotPick的qty 同时修改lot 所以此时adjustLotPick是参与重新分配的
                        moveLotPicks.Add(splitAdjustPick);
                        // 整箱批次调整到配货区批次 后面也会被移动到配货区
                        splitAdjustPick.PICK_UDF7 = splitAdjustPick.LOT;
                        splitAdjustPick.LOT = this.DpsPick.LOT;
                    }
                }

                // Every other-lot pick must sit at the driving pick's location.
                if (this.DpsPick.LOC != adjustLotPick.LOC)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000008")));
                }

                // Records the old lot for the later cancel and gives the pick the driving lot.
                adjustLotPick.PICK_UDF7 = adjustLotPick.LOT;//dps_pm需要记录上原来拣的库存
                adjustLotPick.LOT = this.DpsPick.LOT;
            }
        }

        /// <summary>
        /// 分拣分的配货区总件量 不能超过整托
        /// </summary>
        /// <param name="splitQty"></param>
        /// <param name="splitedWholePackPicks"></param>
        private void CheckPieceQtyMoreThanWholePack(decimal splitQty, List<shipping_pick_detail> splitedWholePackPicks)
        {
            // Sum skips null allocations. Example: limit 7 with picks of 3 and 5 totals 8, so it
            // throws, naming the first pick's shipping order.
            if (splitedWholePackPicks.Count > 0)
            {
                var splitedWholePackQty = splitedWholePackPicks.Sum(n => n.ALLOCATED_QTY);
                if (splitedWholePackQty > splitQty)
                {
                    throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000009"), splitedWholePackPicks.First().SHIPPING_ORDER_ID));
                }
            }
        }

        /// <summary>
        /// 生成的dps移动的pick
        /// </summary>
        /// <param name="pick"></param>
        /// <returns></returns>
        private bool IsNextExpectPick(shipping_pick_detail pick)
        {
            // True only when PICK_UDF1 equals "NextDpsPick" exactly, using ordinal, case-sensitive
            // comparison.
            return pick.PICK_UDF1 == "NextDpsPick";
        }
        /// <summary>
        /// CheckExist
        /// </summary>
        private void CheckExist()
        {
            // Thrown when no new pick is tagged for this piece location; the message carries
            // pieceLocId.
            if (this.DpsPick == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000010"), C.R("LOC"), this.pieceLocId));
            }
        }

        /// <summary>
        /// CheckPickIsPieceLoc
        /// </summary>
        private void CheckPickIsPieceLoc()
        {
            // The target must have location usage "PieceLoc".
            if (this.PieceLoc.LOC_USAGE_SC != "PieceLoc")
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000011"), C.R("LOC"), this.PieceLoc.LOC));
            }
        }
        /// <summary>
        /// CheckCanMove
        /// </summary>
        private void CheckCanMove()
        {
            // Rejects a pick that already sits at the piece location, since there would be nothing
            // to move.
            if (this.DpsPick.LOC == this.PieceLoc.LOC)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000012"), C.R("LOC"), this.PieceLoc.LOC));
            }
        }

        #endregion

        /// <summary>
        /// CheckMovePackLevelExist
        /// </summary>
        private void CheckMovePackLevelExist()
        {
            // MovePackDetail is set by InitMovePackDetail. The message names the pick's pack ID
            // and movePackLevel.
            if (this.MovePackDetail == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000013"), C.R("PACK_ID"), this.DpsPick.PACK_ID, this.movePackLevel));
            }
        }
    }
}
