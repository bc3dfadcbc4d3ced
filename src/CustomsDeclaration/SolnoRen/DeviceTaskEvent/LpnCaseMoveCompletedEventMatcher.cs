/*
 * Handles a completed LpnCaseMove device task from the EquipmentTask module by moving matching
 * shipping containers to the task's destination. The constructor takes the LPN ids from the task
 * details. Handle looks up the open shipping containers on those LPNs and, for each one, sets the
 * convergence location to its detail's TO_LOC. GetShippingContainers and ShippingContainerProcess
 * are virtual, so subclasses can change the lookup or the per-container step while keeping this
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.Contract;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UnityExtensions;
using Quantum.Framework.Core.Extensions;
using Quantum.Framework.Core.Helpers;
using Quantum.Framework.Core.Interface;
using Quantum.Framework.Core.ORM.Interface;
using Quantum.Framework.WorkContext._Core.Extensions;
using SCM.Contract.CenterApi;
using SCM.Contract.InvenCenter;
using SCM.Contract.InvenCenter.IService;
using SCM.Contract.Log.Model;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.DTO.CloudWarehouse;
using SCM.Contract.WMS7.DTO.GoodsAllocation;
using SCM.Contract.WMS7.DTO.Inbound;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.ReceiptInformation;
using SCM.WMS7.DTO.Dto._Core.EventTrigger;
using SCM.Contract.WMS7.DTO.RFDTO;
using SCM.Contract.WMS7.DTO.RFDTO.InstockDTO;
using SCM.Contract.WMS7.DTO.RFDTO.TaskDTO;
using SCM.Contract.WMS7.DTO.StorageInspection;
using SCM.Contract.WMS7.DTO.TaskHandBook;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Inbound;
using SCM.Contract.WMS7.IService.LocationAllocation;
using SCM.Contract.WMS7.IService.ReceiptInformation;
using SCM.Contract.WMS7.IService.StorageInspection;
using SCM.Contract.WMS7.Model.Entity;
using SCM.Contract.WMS7.Model.Entity.CustomizeEntity;
using SCM.Contract.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.BasicInformation;
using SCM.WMS7.Service.CollectAllocation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.ReceiptInformation;
using SCM.WMS7.Service.RFService;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Entity;
using SCM.WMS7.Model.Models;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Pick._Core.PickOrder;
using SCM.WMS7.DTO.Query.PreallocationReport;
using SCM.WMS7.DTO.RFDTO.InstockDTO.Return;
using SCM.WMS7.RFService;
using SCM.WMS7.Service.AllocationCenter;
using SCM.WMS7.Service.Common.AttributeManage;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.RedisExtend;
using SCM.WMS7.Service.Core.Locking;
using SCM.WMS7.Service.DeviceTask;
using SCM.CommonLib.Infrastructure.Extensions;
using SCM.WMS7.DTO.Other.Results;
using DayOfWeek = System.DayOfWeek;
using Location = SCM.WMS7.Model.Models.location;
using SCM.WMS7.DTO._Core.EventTrigger;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnCaseMoveCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched
        {
            get
            {
                return args =>
                {
                    if (TheTaskIsCompleted(args))
                    {
                        if (args.Task.TASK_TYPE == nameof(DeviceTaskType.LpnCaseMove))
                        {
                            return args.Task.MODULE == nameof(Module.EquipmentTask);
                        }
                    }

                    return false;
                };
            }
        }

        public override Func<EventArgs, BaseEvent> BuildEvent
        {
            get
            {
                return args => new LpnCaseMoveCompletedEvent(args);
            }
        }
    }

    public class LpnCaseMoveCompletedEvent : BaseEvent
    {
        /// <summary>
        /// Holds one entry per task detail, taken at construction; nulls and duplicates are kept.
        /// </summary>
        protected List<string> lpnNos;

        public LpnCaseMoveCompletedEvent(EventArgs args) : base(args)
        {
            this.lpnNos = task.Details.Select(x => x.LPN_ID).ToList();
        }

        protected override void Handle()
        {
            // The whole list is built before any container is touched, so if either exception in
            // GetShippingContainers fires, no container is updated.
            this.GetShippingContainers().ForEach(container =>
            {
                this.ShippingContainerProcess(container);
            });
        }

        protected virtual List<shipping_container> GetShippingContainers()
        {
            // A task whose details carry no LPN is an error, not a no-op.
            if (!this.lpnNos.Any())
            {
                throw new BusinessException("没有找到任务明细中的LPN数据");
            }

            AddLog($"查询匹配LPN_NO[{string.Join(",", this.lpnNos)}]的开放状态的出库容器");

            // Only containers in Open status match, so other containers on the same LPNs are
            // ignored. The query is tracked, and the LOC_CONVERGE change below is made on these
            // instances.
            var shippingContainers = dbContext.shipping_container.Where(containers =>
                lpnNos.Contains(containers.LPN_NO) && containers.STATUS == (int)OrderStatus.Open).ToList();
            // Finding LPNs but no open container on them also throws.
            if (!shippingContainers.Any())
            {
                throw new BusinessException("没有找到匹配的出库容器");
            }

            AddLog($"查找到匹配的出库容器[{string.Join(",", shippingContainers.Select(x => x.SHIPPING_CONTAINER_ID))}]");
            return shippingContainers;
        }

        protected virtual void ShippingContainerProcess(shipping_container shippingContainer)
        {
            // A detail always exists, because containers were matched on LPN_NO values drawn from
            // these same details. If an LPN appears in several details, the first wins: details
            // (L1, A) and (L1, B) give TO_LOC A.
            var toLoc = task.Details.FirstOrDefault(d => d.LPN_ID == shippingContainer.LPN_NO).TO_LOC;
            AddLog($"更新出库容器[{shippingContainer.SHIPPING_CONTAINER_ID}]集货位数据[{shippingContainer.LOC_CONVERGE} -> {toLoc}]");
            shippingContainer.LOC_CONVERGE = toLoc;
            CommonMethod.AutoFillModelData(shippingContainer, this.unityContainer, true, true, null);
        }
    }
}
