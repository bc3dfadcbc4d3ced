/*
 * Confirms or cancels inventory-move pick details for device tasks through the inventory move
 * service. Execution first works out how much of each pick to confirm. That amount comes from the
 * device's execution detail when SetExecuteParam supplied one, else from processData, else the
 * pick's full MOVE_QTY. It then locks every move order involved and confirms each order's picks
 * with those quantities. Cancellation groups picks by move order and cancels their allocation
 * without taking locks. One options object, with detection enabled, is shared by both paths.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Extentions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7.ServiceArg;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.BaseModelCollection;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    public class InvMoveConfirmProcessor : TaskDataProcessorBase
    {
        private IWmsWorkContext unity;
        private SCM.WMS7.Service.Inv.InvMoveServiceNew service;
        private InvMoveOptions options;
        protected DeviceTaskDetailDTO ExecDetail;
        protected bool isByQtyExec;
        public InvMoveConfirmProcessor(IWmsWorkContext unity, SCM.WMS7.Service.Inv.InvMoveServiceNew service)
        {
            this.unity = unity;
            this.service = service;
            // IsDisableDetect false keeps detection on for every confirm and cancel-allocate call
            // made by this processor.
            options = new InvMoveOptions() { IsDisableDetect = false };
        }

        public void SetExecuteParam(DeviceTaskDetailDTO ExecDetail)
        {
            this.ExecDetail = ExecDetail;
            isByQtyExec = ExecDetail != null && ExecDetail.EXECUTE_QTY > 0;
        }

        protected override void DoExecute(ITaskData[] taskDatas)
        {
            Execute(taskDatas as inv_move_pick_detail[]);
        }

        private Dictionary<inv_move_pick_detail, decimal> BeforeExec(inv_move_pick_detail[] picks)
        {
            if (ExecDetail != null)
            {
                // Remaining quantity, spread across the picks in their given order.
                decimal surplusQty = ExecDetail.EXECUTE_QTY;
                var process = new Dictionary<inv_move_pick_detail, decimal>();
                foreach (var p in picks)
                {
                    if (isByQtyExec)
                    {
                        // Example: EXECUTE_QTY 7 with picks of MOVE_QTY 5 and 4 gives the first
                        // pick 5 (2 left) and the second 2. The loop then stops, so any later
                        // picks are left out of this run.
                        if (p.MOVE_QTY.GetValueOrDefault() > surplusQty)
                        {
                            process.Add(p, surplusQty);
                            surplusQty = 0;
                        }
                        else
                        {
                            process.Add(p, p.MOVE_QTY.GetValueOrDefault());
                            surplusQty = surplusQty - p.MOVE_QTY.GetValueOrDefault();
                        }
                    }
                    // Target location, LPN and case from the execution detail overwrite each
                    // processed pick's values only when they are not empty.
                    if (!ExecDetail.TO_LOC.CheckIsNull())
                    {
                        p.TO_LOC = ExecDetail.TO_LOC;
                    }
                    if (!ExecDetail.TO_LPN_ID.CheckIsNull())
                    {
                        p.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    }
                    if (!ExecDetail.TO_CASE_ID.CheckIsNull())
                    {
                        p.TO_CASE_ID = ExecDetail.TO_CASE_ID;
                    }
                    // Without quantity-based execution nothing was added above, so each pick is
                    // confirmed for its full MOVE_QTY.
                    if (!process.ContainsKey(p))
                    {
                        process.Add(p, p.MOVE_QTY.GetValueOrDefault());
                    }
                    if (isByQtyExec && surplusQty == 0)
                    {
                        break;
                    }
                }
                return process;
            }
            else
            {
                // processData entries are matched to picks by move id and detail GUID. Entries
                // with a zero quantity or no matching pick are dropped. If none remain, every pick
                // falls back to its full MOVE_QTY.
                var process = GenerateProcessData(picks.ToList());
                if (process.Count > 0)
                {
                    return process;
                }
                return picks.ToDictionary(k => k, v => v.MOVE_QTY.GetValueOrDefault());
            }
        }

        private Dictionary<inv_move_pick_detail, decimal> GenerateProcessData(List<inv_move_pick_detail> tasks)
        {
            if (processData == null)
            {
                return new Dictionary<inv_move_pick_detail, decimal>();
            }
            var process = new Dictionary<inv_move_pick_detail, decimal>();
            foreach (var tpl in processData)
            {
                if (tpl.Value == 0)
                {
                    continue;
                }
                var detail = tpl.Key;
                var pick = tasks.FirstOrDefault(n => n.MOVE_ID == detail.ORDER_ID && n.GUID == detail.DETAIL_ID);
                if (pick == null)
                {
                    continue;
                }
                process.Add(pick, tpl.Value);
            }
            return process;
        }

        private void Execute(inv_move_pick_detail[] picks)
        {
            if (picks == null || picks.Length == 0)
            {
                return;
            }
            var pickDatas = BeforeExec(picks);
            // Picks are grouped per move order because the service is initialised and confirmed
            // one order at a time.
            var orderIds = pickDatas.Keys.GroupBy(n => n.MOVE_ID).ToArray();
            var locker =
                 FunctionStatusProxyService.QuantumLockManagerProxy
                 .GetQuantumLockManager<InvMoveOperationDesc>(
                  "InvMoveConfirm",
                  null,
                  null,
                  FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait,
                  null,
                  null
                  );
            try
            {
                locker.SetWhId(unity.GetWhGid());
                // Every order is locked before the first confirmation begins. The finally block
                // disposes the locker on success or exception.
                foreach (var g in orderIds)
                {
                    locker.Init(g.Key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    locker.Lock();
                }
                foreach (var g in orderIds)
                {
                    service.Init(g.Key);
                    service.SetOptions(options);
                    // Each order receives only its own picks, paired with the quantities computed
                    // by BeforeExec.
                    service.SetProcessData(g.ToList().ToDictionary(k => k, v => pickDatas[v]));
                    service.Confirm();
                }
            }
            finally
            {
                locker?.Dispose();
            }
        }

        public override void Cancel(ITaskData[] taskDatas)
        {
            // Input that is not a pick array becomes null and is ignored by the private overload.
            Cancel(taskDatas as inv_move_pick_detail[]);
        }

        private void Cancel(inv_move_pick_detail[] picks)
        {
            if (picks == null || picks.Length == 0)
            {
                return;
            }
            var orderIds = picks.GroupBy(n => n.MOVE_ID).ToArray();
            foreach (var g in orderIds)
            {
                service.Init(g.Key);
                service.SetOptions(options);
                service.SetProcessData(g.ToList());
                service.CancelAllocate();
            }
        }
    }
}
