/*
 * Handles a completed CarGoOut task in the CustomsPort module. It first runs the inherited
 * handling, which moves asset containers to each detail's TO_LOC. It then works on shipping
 * containers whose LPN_NO is among the task's LPNs. The converge locations recorded on those
 * containers are set back to Available, and each container's LOC_CONVERGE is then overwritten with
 * its detail's TO_LOC. The release reads LOC_CONVERGE before the overwrite, so these steps must
 * stay in this order.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LpnOrderFeederCallOutCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched => args =>
            TheTaskIsCompleted(args) &&
            args.Task.TASK_TYPE == DeviceTaskType.CarGoOut.ToString() &&
            args.Task.MODULE == Module.CustomsPort.ToString();

        public override Func<EventArgs, BaseEvent> BuildEvent => args => new LpnOrderFeederCallOutCompletedEvent(args);
    }

    public class LpnOrderFeederCallOutCompletedEvent : LpnInvFeederMoveCompletedEvent
    {
        public LpnOrderFeederCallOutCompletedEvent(EventArgs args) : base(args)
        {
        }

        protected override void Handle()
        {
            base.Handle();
            // 装车口移动料车线完成任务
            var shippingContainers = GetShippingContainers();

            // Containers without a converge location are skipped; if none of them has one,
            // GetLocConverges throws even though containers were found.
            var locs = shippingContainers.Where(x => !string.IsNullOrEmpty(x.LOC_CONVERGE))
                                      .Select(x => x.LOC_CONVERGE).ToList();
            GetLocConverges(locs).ForEach(l => { l.LOC_CONVERGE_STATUS = (int)CommonStatus.Available; });
            shippingContainers.ForEach(shippingContainer =>
            {
                ShippingContainersProcess(shippingContainer);
            });
        }

        /// <summary>
        /// Loads converge-location rows by LOC_CONVERGE code; an empty code list or no matching row
        /// throws.
        /// </summary>
        private List<location_converge> GetLocConverges(List<string> LocIds)
        {
            if (!LocIds.Any())
            {
                throw new BusinessException("没有找到发货容器中的集货位数据");
            }

            var locConverges = dbContext.location_converge.Where(x => LocIds.Contains(x.LOC_CONVERGE)).ToList();

            if (!locConverges.Any())
            {
                throw new BusinessException("没有找到匹配的集货位");
            }

            return locConverges;
        }

        protected List<shipping_container> GetShippingContainers()
        {
            var shippingContainers = dbContext.shipping_container.Where(x => lpnNos.Contains(x.LPN_NO)).ToList();

            if (!shippingContainers.Any())
            {
                throw new BusinessException("没有找到匹配的发货容器");
            }

            return shippingContainers;
        }

        protected void ShippingContainersProcess(shipping_container ShippingContainer)
        {
            // The first detail with a matching LPN supplies the new location.
            var toCode = task.Details.FirstOrDefault(d => d.LPN_ID == ShippingContainer.LPN_NO)
                                    .TO_LOC;
            ShippingContainer.LOC_CONVERGE = toCode;
        }
    }
}
