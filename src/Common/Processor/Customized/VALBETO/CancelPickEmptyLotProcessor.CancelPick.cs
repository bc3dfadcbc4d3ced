/*
 * Resolves a pick task that has no lot by spreading its allocated quantity over inventory rows
 * that hold allocated stock, giving each resulting task one lot. Exceute loads the task into
 * shared fields, runs the checks, searches and validates inventory, then splits the task so each
 * inventory row covers part of the quantity. Inside one database transaction it inserts the
 * split-off tasks and passes every affected task, grouped by order and line, to the allocation
 * processor's Cancel.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Reservation;
using Quantum.Framework;
using SCM.WMS7.Contract.Configration.IService;
using Quantum.Applications;
using SCM.Contract.WebWork.IService;
using RoleManageService = SCM.Contract.RoleManage.IService;
using SCM.RoleManage.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.Common.Processor.Customized.VALBETO
{
    /// <summary>
    /// 电子标签取消拣货任务-管易云
    /// </summary>
    public class CancelPickEmptyLotProcessor : IProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase crud;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// Set by Exceute and read by every Check method and SearchInvs, so Exceute must load it
        /// before they run.
        /// </summary>
        private shipping_pick_detail pick;

        /// <summary>
        /// Kept separately because the not-found message needs the id when pick is null.
        /// </summary>
        private string pickId;
        public CancelPickEmptyLotProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
        }

        public void Exceute(string pickId)
        {
            this.pickId = pickId;
            pick = crud.GetByID<shipping_pick_detail>(pickId);

            // CheckExist must come first, since the later checks dereference pick.
            CheckExist();
            CheckPieceLocEmptyLot();
            CheckDpsPushed();
            CheckPickInfo();

            List<vinventory> invs = SearchInvs();
            CheckInvs(invs);

            NextNumGenService nextNumGenService = unity.Resolve<NextNumGenService>();
            // A null allocated quantity counts as zero to cover.
            decimal needInvQty = pick.ALLOCATED_QTY ?? 0;
            shipping_pick_detail newPick = pick;
            List<shipping_pick_detail> picks = new List<shipping_pick_detail>();
            List<shipping_pick_detail> pickToAddForUpdateAlloCate = new List<shipping_pick_detail>();
            // Example: a task needs 10 and rows hold 4 then 8. Row one gets a copy with a new id
            // and 6 left, and the task gets row one's lot and 4. Row two gives the copy its lot,
            // need drops to 0, and the loop stops.
            foreach (var inv in invs)
            {
                if (inv.ALLOCATED_QTY < needInvQty)
                {
                    //分配库存没到需求，创建新的拣货任务
                    shipping_pick_detail newPickCopy = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(newPick);
                    newPickCopy.PICK_ID = nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                    newPickCopy.ALLOCATED_QTY = newPickCopy.ALLOCATED_QTY - inv.ALLOCATED_QTY;
                    picks.Add(newPickCopy);
                    // This changes the task already in hand, which is the loaded pick on the first
                    // pass and the previous copy later.
                    newPick.LOT = inv.LOT;
                    newPick.ALLOCATED_QTY = inv.ALLOCATED_QTY;
                    pickToAddForUpdateAlloCate.Add(newPick);
                    newPick = newPickCopy;
                    needInvQty = needInvQty - inv.ALLOCATED_QTY;
                }
                else
                {
                    // The last task keeps the quantity still needed, so the split quantities add
                    // up to the original.
                    newPick.LOT = inv.LOT;
                    needInvQty = 0;
                    pickToAddForUpdateAlloCate.Add(newPick);//更新LOT 分配库存
                }
                if (needInvQty == 0)
                {
                    break;
                }
            }

            AllocationProcessor allocationProcessor = unity.Resolve<AllocationProcessor>();

            // The insert and the cancels are committed or rolled back together.
            IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                //插入 拆分的拣货信息
                if (picks.Count > 0) crud.BatchInsert<shipping_pick_detail>(picks.ToArray());

                foreach (var item in pickToAddForUpdateAlloCate.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
                {
                    // A null order line id is passed as 0.
                    allocationProcessor.SetProcessData(item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID ?? 0, true);
                    allocationProcessor.Cancel(item.ToList());
                }
                unitOfWork.Commit(true);
                transaction.Commit();//提交事务
            }
            catch (Exception e)
            {
                transaction.Rollback();//回滚事务
                throw e;
            }
            finally
            {
                transaction?.Dispose(); 
            }
        }

        private void CheckPickInfo()
        {
            // Only tasks still in New status can be processed.
            if (pick.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(String.Format(C.R("Processor_Customized_VALBETO_000001"), C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckInvs(List<vinventory> invs)
        {
            // Fails on no rows or when their allocated total is below the task's, so the split
            // loop always covers the full quantity.
            if (invs == null || invs.Count == 0 || invs.Sum(n => n.ALLOCATED_QTY) < pick.ALLOCATED_QTY)
                throw new BusinessException(C.R("Processor_Customized_VALBETO_000002"));
        }

        private List<vinventory> SearchInvs()
        {
            // The search filter is built from the task's fields. KEY_LOT is cleared so that field
            // does not narrow the match.
            vinventory inv = CommonMethod.MapData<shipping_pick_detail, vinventory>(pick, new vinventory());
            inv.KEY_LOT = string.Empty;
            SearchParameters para = CommonMethod.GetSearchParaByModel<vinventory>(inv);
            para.QueryModel.Items.Add(new ConditionItem()
            {
                Field = nameof(inv.ALLOCATED_QTY),
                Method = QueryMethod.GreaterThan,
                Value = 0
            });
            List<vinventory> invs = unitOfWork.DataContext.vinventory.AsNoTracking().Where(para.QueryModel).ToList();//查找对应的库存
            return invs;
        }

        private void CheckDpsPushed()
        {
            // Tasks whose PICK_UDF10 is "Y" are rejected.
            if (pick.PICK_UDF10 == "Y")
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000003"), C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckPieceLocEmptyLot()
        {
            // Only tasks with a null or empty lot qualify.
            if (!string.IsNullOrEmpty(pick.LOT))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000004"), C.R("PICK_ID"), pick.PICK_ID));
            }
        }

        private void CheckExist()
        {
            if (pick == null)
            {
                throw new BusinessException(String.Format(C.R("Processor_Customized_Jalvovik_000005"), C.R("PICK_ID"), pickId));
            }
        }
    }
}
