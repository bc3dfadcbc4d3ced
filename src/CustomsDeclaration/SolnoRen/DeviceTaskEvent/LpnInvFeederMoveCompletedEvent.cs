/*
 * When a device task completes, moves each asset-management container whose CONTAINER_ID matches
 * an LPN in the task details to that detail's TO_LOC. The constructor captures the LPN list once.
 * Handle loads the matching rows through GetContainers and updates each one in ContainerProcess.
 * An empty LPN list or no matching row stops the event with a BusinessException.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LpnInvFeederMoveCompletedEvent : BaseEvent
    {
        /// <summary>
        /// Protected because LpnOrderFeederCallOutCompletedEvent also filters shipping containers
        /// by these LPNs.
        /// </summary>
        protected List<string> lpnNos;

        public LpnInvFeederMoveCompletedEvent(EventArgs args)
            : base(args)
        {
            lpnNos = task.Details.Select(x => x.LPN_ID).ToList();
        }

        protected override void Handle()
        {
            GetContainers()
                .ForEach(container =>
                {
                    ContainerProcess(container);
                });
        }

        protected List<container> GetContainers()
        {
            if (!lpnNos.Any())
            {
                throw new BusinessException("没有找到任务明细中的LPN数据");
            }

            var containers = dbContext.container.Where(x => lpnNos.Contains(x.CONTAINER_ID)).ToList();

            if (!containers.Any())
            {
                throw new BusinessException("没有找到匹配的资产管理容器");
            }

            return containers;
        }

        protected void ContainerProcess(container Container)
        {
            // If several details share the LPN, the first detail's TO_LOC is used.
            var toCode = task.Details.FirstOrDefault(d => d.LPN_ID == Container.CONTAINER_ID).TO_LOC;
            Container.CONTAINER_LOCATION = toCode;
        }
    }
}
