/*
 * Recognises completed LPN point-to-point receipt device tasks from the WMS module and builds an
 * event that updates the pallet's container record. The matcher's IsMatched filter gates
 * BuildEvent. The event reads the pallet ID and destination location from the first task detail.
 * Handle validates both fields, then updates the container.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnPointToPointReceiptCompletedEventMatcher : EventMatcher
    {
        /// <summary>
        /// A task matches only if it is completed, has the LPN point-to-point receipt type and
        /// comes from the WMS module; any other task yields false.
        /// </summary>
        public override Func<EventArgs, bool> IsMatched => args =>
        {
            if (TheTaskIsCompleted(args))
            {
                if (args.Task.TASK_TYPE == DeviceTaskType.LPNPointToPointReceipt.ToString())
                {
                    return args.Task.MODULE == Module.WMS.ToString();
                }
            }
            return false;
        };

        public override Func<EventArgs, BaseEvent> BuildEvent => e =>
               new LpnPointToPointReceiptCompletedEvent(e);
    }

    public class LpnPointToPointReceiptCompletedEvent : BaseEvent
    {
        protected string LpnId;

        protected string ToLoc;

        public LpnPointToPointReceiptCompletedEvent(EventArgs args) : base(args)
        {
            // Only the first detail is read; an empty Details list leaves both fields null, which
            // Check then rejects.
            LpnId = task.Details.FirstOrDefault()?.LPN_ID;
            ToLoc = task.Details.FirstOrDefault()?.TO_LOC;
        }

        protected void Check()
        {
            if (string.IsNullOrEmpty(LpnId))
            {
                throw new BusinessException("任务明细中的托盘为空");
            }
            if (string.IsNullOrEmpty(ToLoc))
            {
                throw new BusinessException("任务明细中的至货位为空");
            }
        }

        protected void UpdateContainer()
        {
            // The lookup compares the container ID with the pallet ID; if no container matches, a
            // BusinessException is thrown.
            var container = dbContext.container.Where(x =>
                x.CONTAINER_ID == LpnId).FirstOrDefault();
            if (container == null)
            {
                throw new BusinessException($"托盘号{LpnId}未匹配到容器");
            }
            // The container is registered for update through the unit of work; no save happens in
            // this method.
            container.CONTAINER_LOAD_STATUS_SC = "10";
            container.CONTAINER_LOCATION = ToLoc;
            unitOfWorkWarp.Update(container);
        }

        protected override void Handle()
        {
            // Check runs first so that a missing pallet ID or location fails before any database
            // lookup.
            Check();
            UpdateContainer();
        }
    }
}
