/*
 * Recomputes a disassembly order's overall status and the begin and end dates of its per-stage
 * status rows from its pick, putaway and BOM details. ModifyDisassemblyOrderStatus loads any
 * details not passed in and totals pick quantities through DisassemblyOrderQtyInfo and BOM
 * quantities directly. It then runs one DisassemblyOrderStatusStrategy per stage, from putaway
 * back to allocation. Every strategy shares the same order object and status list, so dates set by
 * one stage are seen by the stages run after it. All updates are committed once at the end.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Applies one stage's outcome to that stage's status row and, unless a later stage has already
    /// begun, to the order's DISASSEMBLY_STATUS.
    /// </summary>
    internal class DisassemblyOrderStatusStrategy
    {
        private CrudRepositoryBase repo;
        private DisassemblyOrderStatusInfo statusInfo;

        /// <summary>
        /// The same order and status list instances are passed to every strategy, so changes made
        /// here are visible to strategies run afterwards.
        /// </summary>
        private disassembly_order order;
        private List<disassembly_status> orderStatusList;

        internal bool IsOriginal { get; set; }
        internal bool IsComplete { get; set; }

        /// <summary>
        /// Captured from the login session when the strategy is constructed and stamped as executor
        /// and updater on the touched status row.
        /// </summary>
        private DTO_LOGIN_USER_INFO user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

        internal DisassemblyOrderStatusStrategy(CrudRepositoryBase repo, disassembly_order order, List<disassembly_status> orderStatusList, DisassemblyOrderStatusInfo statusInfo)
        {
            this.repo = repo;
            this.order = order;
            this.orderStatusList = orderStatusList;
            this.statusInfo = statusInfo;
        }

        /// <summary>
        /// Does nothing when no status row matches CompleteStatusNumber. IsOriginal wins over
        /// IsComplete: a stage with nothing done is reset to the previous status whatever
        /// IsComplete says.
        /// </summary>
        internal void Modify()
        {
            disassembly_status status = orderStatusList.FirstOrDefault(s => s.STATUS == statusInfo.CompleteStatusNumber);
            // The following stage is the row with the lowest SEQ_NO among those whose STATUS value
            // is greater than this stage's; it stays null when this stage has no row.
            var nextStatus = orderStatusList.OrderBy(s => s.SEQ_NO).FirstOrDefault(s => status != null && s.STATUS > status.STATUS);
            var orderStatusNo = 0;
            if (status != null)
            {
                if (IsOriginal)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_E_DATE = null;
                    orderStatusNo = statusInfo.PreviousStatusNumber;
                }
                else
                {
                    // An existing begin date is kept, so a stage that moves from partial to
                    // complete keeps its original start time.
                    if (DateTimeIsEmpty(status.EXECUTE_B_DATE))
                    {
                        status.EXECUTE_B_DATE = DateTime.Now;
                    }

                    if (IsComplete)
                    {
                        if (DateTimeIsEmpty(status.EXECUTE_E_DATE))
                        {
                            status.EXECUTE_E_DATE = DateTime.Now;
                        }
                        orderStatusNo = statusInfo.CompleteStatusNumber;
                    }
                    else
                    {
                        // Falling back from complete to partial clears the end date so the stage
                        // reads as unfinished again.
                        if (!DateTimeIsEmpty(status.EXECUTE_E_DATE))
                        {
                            status.EXECUTE_E_DATE = null;
                        }
                        orderStatusNo = statusInfo.PartStatusNumber;
                    }
                }
                // If the following stage already has a begin date, its own strategy (run earlier
                // in ModifyDisassemblyOrderStatus.Modify) has set the order status, and this stage
                // must not pull it back to an earlier value.
                if (nextStatus == null || DateTimeIsEmpty(nextStatus.EXECUTE_B_DATE))
                {
                    order.DISASSEMBLY_STATUS = orderStatusNo;
                }
                status.EXECUTE_BY = user.UserID;
                status.UPDATED_DATE = DateTime.Now;
                status.UPDATED_BY = user.UserID;

                repo.Update(status);
                repo.Update(order);
            }
        }

        /// <summary>
        /// Treats both null and default(DateTime) as empty; a null nullable formats as an empty
        /// string, which is caught by the first test.
        /// </summary>
        private bool DateTimeIsEmpty(DateTime? dateTime)
        {
            return string.IsNullOrEmpty(dateTime.ToString()) ? true : dateTime == null || dateTime == new DateTime();
        }
    }

    /// <summary>
    /// The three order status values one stage can produce: complete, partial, and the previous
    /// stage's status used when nothing has been done.
    /// </summary>
    internal class DisassemblyOrderStatusInfo
    {
        internal int CompleteStatusNumber { get; set; }
        internal int PartStatusNumber { get; set; }
        internal int PreviousStatusNumber { get; set; }
    }

    internal class DisassemblyOrderQtyInfo
    {
        internal DisassemblyOrderQtyInfo(List<disassembly_pick_detail> pickDetails)
        {
            Calculate(pickDetails);
        }

        internal DisassemblyOrderQtyInfo(disassembly_order order, CrudRepositoryBase repo)
        {
            Calculate(repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == order.DISASSEMBLY_ID, true));
        }

        internal DisassemblyOrderQtyInfo(string disassemblyId, CrudRepositoryBase repo)
        {
            Calculate(repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == disassemblyId, true));
        }

        /// <summary>
        /// Each running total is combined through GetDecPlus with the quantity of the detail's own
        /// stage and of the stages after it: allocated takes allocated, picked and disassembled,
        /// picked takes picked and disassembled. Quantities that have moved on still count toward
        /// the earlier stage's total.
        /// </summary>
        private void Calculate(List<disassembly_pick_detail> pickDetails)
        {
            pickDetails.ForEach(detail =>
            {
                AllocatedQty = CommonMethod.GetDecPlus(AllocatedQty, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.DISASSEMBLED_QTY);
                PickedQty = CommonMethod.GetDecPlus(PickedQty, detail.PICKED_QTY, detail.DISASSEMBLED_QTY);
                DisassemblyedQty = CommonMethod.GetDecPlus(DisassemblyedQty, detail.DISASSEMBLED_QTY);
            });
        }

        internal decimal AllocatedQty { get; set; }

        internal decimal PickedQty { get; set; }

        internal decimal DisassemblyedQty { get; set; }
    }

    /// <summary>
    /// Entry point for recalculating one order's status after its pick, putaway or status details
    /// change.
    /// </summary>
    internal class ModifyDisassemblyOrderStatus
    {
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private disassembly_order order;
        private List<disassembly_pick_detail> pickList;
        private List<disassembly_putaway_detail> putawayList;
        private List<disassembly_status> statusList;
        private List<disassembly_bom_detail> bomDetailList;

        private DisassemblyOrderQtyInfo qtyInfo;

        /// <summary>
        /// Callers that already hold the detail lists can pass them to skip the queries. BOM
        /// details are always queried. The quantity totals are built once here from the pick list.
        /// </summary>
        internal ModifyDisassemblyOrderStatus(CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitOfWork, disassembly_order order,
           List<disassembly_pick_detail> pickDetails = null,
            List<disassembly_putaway_detail> putawayDetails = null, List<disassembly_status> statusDetails = null)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.order = order;
            pickList = pickDetails;
            if (pickList == null)
            {
                pickList = this.repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == order.DISASSEMBLY_ID, true);
            }
            putawayList = putawayDetails;
            if (putawayList == null)
            {
                putawayList = this.repo.GetByQuery<disassembly_putaway_detail>(p => p.DISASSEMBLY_ID == order.DISASSEMBLY_ID, true);
            }
            statusList = statusDetails;
            if (statusList == null)
            {
                statusList = this.repo.GetByQuery<disassembly_status>(s => s.ORDER_ID == order.DISASSEMBLY_ID, true);
            }
            bomDetailList = this.repo.GetByQuery<disassembly_bom_detail>(p => p.DISASSEMBLY_ID == order.DISASSEMBLY_ID, true);
            qtyInfo = new DisassemblyOrderQtyInfo(pickList);
        }

        internal void Modify()
        {
            decimal orderBomConFirmQty = bomDetailList.Sum(b => b.DISASSEMBLY_CONFIRM_QTY).GetDecValue();
            decimal orderBomDisassemblyQty = bomDetailList.Sum(b => b.DISASSEMBLY_BOM_QTY).GetDecValue();

            // Stages run from the latest to the earliest so each later stage's begin date is set
            // before the earlier stage checks it. Reordering them would let an earlier stage
            // overwrite the status of an order that has moved further.
            DisassemblyOrderStatusStrategy putawayStrategy = new DisassemblyOrderStatusStrategy(repo, order, statusList, new DisassemblyOrderStatusInfo()
            {
                CompleteStatusNumber = DisassemblyOrderStatus.Putaway,
                PartStatusNumber = DisassemblyOrderStatus.PartPutaway,
                PreviousStatusNumber = DisassemblyOrderStatus.Disassemlby,
            })
            {
                // With no putaway details the putaway stage is reset and the order falls back to
                // the disassembly status.
                IsOriginal = putawayList.Count == 0,
                IsComplete = IsPutawayDone(orderBomConFirmQty,orderBomDisassemblyQty)
            };
            putawayStrategy.Modify();

            DisassemblyOrderStatusStrategy disassemblyStrategy = new DisassemblyOrderStatusStrategy(repo, order, statusList, new DisassemblyOrderStatusInfo()
            {
                CompleteStatusNumber = DisassemblyOrderStatus.Disassemlby,
                PartStatusNumber = DisassemblyOrderStatus.PartDisassemlby,
                PreviousStatusNumber = DisassemblyOrderStatus.Picked,
            })
            {
                // Nothing confirmed on the BOM resets the disassembly stage. An empty BOM list
                // sums to zero and so also counts as nothing confirmed.
                IsOriginal = orderBomConFirmQty == decimal.Zero,
                IsComplete = orderBomDisassemblyQty == orderBomConFirmQty
            };
            disassemblyStrategy.Modify();

            
            DisassemblyOrderStatusStrategy pickStrategy = new DisassemblyOrderStatusStrategy(repo, order, statusList, new DisassemblyOrderStatusInfo()
            {
                CompleteStatusNumber = DisassemblyOrderStatus.Picked,
                PartStatusNumber = DisassemblyOrderStatus.PartPicked,
                PreviousStatusNumber = DisassemblyOrderStatus.Allocated,
            })
            {
                // Example: DISASSEMBLY_QTY 10 and PickedQty 4 gives neither reset nor completion,
                // so the order becomes PartPicked unless a later stage has begun.
                IsOriginal = qtyInfo.PickedQty == decimal.Zero,
                IsComplete = qtyInfo.PickedQty == order.DISASSEMBLY_QTY
            };
            pickStrategy.Modify();

            DisassemblyOrderStatusStrategy allocateStrategy = new DisassemblyOrderStatusStrategy(repo, order, statusList,
                new DisassemblyOrderStatusInfo()
                {
                    CompleteStatusNumber = DisassemblyOrderStatus.Allocated,
                    PartStatusNumber = DisassemblyOrderStatus.PartAllocated,
                    PreviousStatusNumber = DisassemblyOrderStatus.New
                })
            {
                IsOriginal = qtyInfo.AllocatedQty == decimal.Zero,
                IsComplete = qtyInfo.AllocatedQty == order.DISASSEMBLY_QTY,
            };
            allocateStrategy.Modify();

            // The unit of work is committed once, after all four stages have updated their rows
            // and the order.
            unitOfWork.Commit(true);
        }

        /// <summary>
        /// 拣货明细的分配数与拣货数合计为零、BOM确认数等于拆解数且全部拣货明细均为上架状态时，视为上架完成
        /// </summary>
        /// <returns></returns>
        private bool IsPutawayDone(decimal orderBomConfirmQty,decimal orderBomDisassemblyQty)
        {
            // Allocated and picked quantities summing to zero means no stock is still waiting in
            // an earlier stage.
            if (pickList.Sum(p => CommonMethod.GetDecPlus(p.ALLOCATED_QTY, p.PICKED_QTY)) == decimal.Zero && orderBomConfirmQty==orderBomDisassemblyQty)
            {
                // The pick detail stores its status as text, so the numeric Putaway value is
                // compared in its string form. An empty pick list passes this check.
                return pickList.All(p => p.DISASSEMBLY_STATUS == DisassemblyOrderStatus.Putaway.ToString());
            }
            return false;
        }
    }
}
