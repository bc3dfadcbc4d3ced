/*
 * Binds the pick details of a task's LPNs to a converge location, then marks those LPN containers
 * picked. Init must run first; it prepares the task container service with the task id and LPN and
 * the container service with the LPN, and it keeps the shipping order ids and the location.
 * Exceute collects the LPNs tied to the container's task and sets DROP_ID on their unbound pick
 * details. It then commits, and finally clears and marks each container.
 * CheckLocConvergeAlreadyBinding throws when no unbound pick detail is found.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public class PickDetailBindingLocConvergeAndContainerPickedProcess : ICommandProcessor
    {

        private CrudRepositoryBase repo;


        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private ILocationConvergeService locConvergeService;

        private CustomizedContainerService containerService;

        TaskOrderShippingContainerService orderContainerService;

        List<string> shippingOrderIds;
        string locConverge;
        List<string> lpnNos;
        public PickDetailBindingLocConvergeAndContainerPickedProcess( TaskOrderShippingContainerService orderContainerService
            ,ILocationConvergeService locConvergeService
           , CustomizedContainerService containerService
           ,UnitOfWorkWrap<scmwmsContext> unitOfWork
           ,CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.locConvergeService = locConvergeService;
            this.containerService = containerService;
            this.unitOfWork = unitOfWork;
            this.orderContainerService = orderContainerService;
        }
        public void Init(string taskId, List<string> shippingOrderIds ,string lpnId,string locConverge)
        {
            this.orderContainerService.Init(taskId, null, lpnId, false);
            this.containerService.Init(lpnId);

            this.shippingOrderIds = shippingOrderIds;
            this.locConverge = locConverge;
        }

        public void Exceute()
        {
            SetLpnNos();
            this.BindPickDetailLocConverge();
            this.ContainerPicked();
        }

        void ContainerPicked()
        {
            foreach(var container in this.containerService.Get(lpnNos))
            {
                // Each container is loaded into the shared container service in turn, so after the
                // loop the service holds the last one.
                containerService.Init(container);
                containerService.ClearTaskLpn();
                containerService.Picked();
            }        
        }

        void SetLpnNos()
        {
            if (this.containerService.Order==null)
            {
                lpnNos = new List<string>();
            }
            // The LPN list comes from the task of the LPN given to Init, not from the caller.
            lpnNos = this.containerService.GetTaskLpns(this.containerService.GetTaskId());
        }

        private void BindPickDetailLocConverge()
        {
            // A pick qualifies only if it belongs to one of the given shipping orders, targets one
            // of the task's LPNs and has no DROP_ID yet.
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem
            {
                Field = "SHIPPING_ORDER_ID",
                Method = QueryMethod.In,
                Value = shippingOrderIds
            });

            queryModel.Items.Add(new ConditionItem
            {
                Field = "TO_LPN_ID",
                Method = QueryMethod.In,
                Value = lpnNos
            });

            var picks = this.repo.GetQueryableByQuery<shipping_pick_detail>(n => string.IsNullOrEmpty(n.DROP_ID))
                .Where(queryModel)
                .ToList();
            // Checks run before any pick is changed. An empty pick list throws; then the task must
            // be allowed to bind the location, and the location must exist and be free.
            CheckLocConvergeAlreadyBinding(picks);
            orderContainerService.CheckCanBindLocConverge(locConverge);
            this.locConvergeService.Init(locConverge);
            this.locConvergeService.CheckExist();
            this.locConvergeService.CheckStatusIsFree();

            // The location's udf is rewritten from the task data before the picks point to it.
            this.locConvergeService.ChangeUdf(this.orderContainerService.BuildLocConvergeUdf());

            foreach(var item in picks)
            {
                item.DROP_ID = locConverge;
            }
            // Commit runs after every DROP_ID is set and before ContainerPicked.
            unitOfWork.Commit();
        }

        private void CheckLocConvergeAlreadyBinding(List<shipping_pick_detail> picks)
        {
            if(picks.Count== 0)
            {
                // An empty pick list is treated as already bound. The message gains a second part
                // when the task still has wave pick tasks that are neither Picked nor Cancelled.
                string[] taskStatus = new string[]{ WaveTaskStatus.Picked, WaveTaskStatus.Cancelled };
                bool isExitNotPickedTask = repo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_ID == orderContainerService.TaskId
                                      && !taskStatus.Contains(n.TASK_STATUS))
                               .Any();

                var message = "任务[{0}]已绑定集货位";
                if(isExitNotPickedTask)
                {
                    message += ",还有未拣货任务请继续拣货";
                }
                // The template goes through C.R before string.Format fills {0} with the task id;
                // the exception carries the code QUARETOR000001.
                throw new BusinessException(string.Format(C.R(message), orderContainerService.TaskId),"QUARETOR000001");

            }

        }

    

    }
}
