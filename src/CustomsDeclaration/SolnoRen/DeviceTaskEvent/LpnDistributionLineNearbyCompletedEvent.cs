/*
 * Handles a completed LpnDistributionLineNearby device task from the EquipmentTask module. It
 * reuses the Check and UpdateContainer steps of the point-to-point receipt event, then ships the
 * shipping containers on the task's LPN that are flagged for shipping and are in pick, review or
 * load status. If the shipping service reports a failure, the first failure's message is raised as
 * a BusinessException, which ends the handling.
 */
using System;
using System.Threading.Tasks;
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
using SCM.WMS7.DTO.Dto._Core.EventTrigger;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Entity;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.BasicInformation;
using SCM.WMS7.Service.CollectAllocation;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.ReceiptInformation;
using SCM.WMS7.Service.RFService;
using SCM.WMS7.RFService;
using DayOfWeek = System.DayOfWeek;
using Location = SCM.WMS7.Model.Models.location;
using SCM.WMS7.DTO._Core.EventTrigger;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public class LpnDistributionLineNearbyCompletedEventMatcher : EventMatcher
    {
        public override Func<EventArgs, bool> IsMatched
        {
            get
            {
                return args =>
                {
                    if (TheTaskIsCompleted(args))
                    {
                        if (args.Task.TASK_TYPE == nameof(DeviceTaskType.LpnDistributionLineNearby))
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
                return args => new LpnDistributionLineNearbyCompletedEvent(args);
            }
        }
    }

    public class LpnDistributionLineNearbyCompletedEvent : LpnPointToPointReceiptCompletedEvent
    {
        public LpnDistributionLineNearbyCompletedEvent(EventArgs args) : base(args)
        {
        }

        protected override void Handle()
        {
            // Replaces the inherited Handle without calling base.Handle; the inherited check and
            // container update run before shipping, in that order.
            this.Check();
            this.UpdateContainer();
            this.ContainerShipping();
        }

        /// <summary>
        /// Ships the pallet's shipping containers that ContainerShippingGenerateWcsTaskService sent to the
        /// dock (UDF20 = Y); a pallet sent to the buffer zone (T) ships on its later dock task.
        /// </summary>
        private void ContainerShipping()
        {
            // Containers in any other status, for example already shipped, are left out of the
            // query, so they are not sent to the shipping service again.
            var statusList = new List<int?> { ShippingContainerStatus.Pick, ShippingContainerStatus.Review, ShippingContainerStatus.Load };
            // All filters run in the database and only container ids are fetched; LpnId comes from
            // the base event.
            var shippingContainerIds = dbContext.shipping_container.Where(x => x.LPN_NO == LpnId && x.SCONTAINER_UDF20 == "Y" && statusList.Contains(x.STATUS)).Select(x => x.SHIPPING_CONTAINER_ID).ToList();
            // No qualifying container is not an error; the method returns without calling the
            // shipping service.
            if (shippingContainerIds.Count == 0)
            {
                return;
            }
            // Only the first result with IS_OK "N" is reported; messages from any further failures
            // are dropped.
            var error = unityContainer.Resolve<SCM.WMS7.Service.IService.IShippingService>().ShippingContainerShipped(shippingContainerIds).FirstOrDefault(x => x.IS_OK == "N");
            if (error != null)
            {
                throw new BusinessException(error.ERROR_MSG);
            }
        }
    }
}
