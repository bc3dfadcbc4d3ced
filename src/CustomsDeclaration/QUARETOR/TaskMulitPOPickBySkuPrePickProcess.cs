/*
 * Adds a container check to the pre-pick step for a task: a task that already has containers
 * recorded may only continue with one of them. The current container is saved against the task
 * before the base match checks, container creation and pick start run.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService.Sow;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class TaskMulitPOPickBySkuPrePickProcess : TaskPickAndBindContaierPrePickProcess
    {
        public TaskMulitPOPickBySkuPrePickProcess(CacheShippingOrderRelatedData relatedData,
                CustomizedContainerService containerService, TaskOrderShippingContainerService shippingContainerService) : base(relatedData, containerService, shippingContainerService)
        {
        }
        public override void Exceute()
        {
            List<string> lpnIds = this.containerService.GetTaskLpns(this.shippingContainerService.TaskId);
            CheckLpnIdMatch(lpnIds);
            this.containerService.SaveTaskLpn(this.shippingContainerService.TaskId);
            base.Exceute();
        }
        /// <summary>
        /// An empty list lets any container through. For a task with containers A and B, scanning C
        /// throws an error listing A and B, while scanning A passes.
        /// </summary>
        private void CheckLpnIdMatch(List<string> lpnIds)
        {
            if(lpnIds.Count > 0 && !lpnIds.Contains(this.containerService.ContainerId))
            {
                throw new BusinessException(string.Format(C.R("任务[{0}]已使用{1}[{2}]"), this.shippingContainerService.TaskId, C.R("CONTAINER_ID"), lpnIds.Plain()));
            }
        }
    }
}
