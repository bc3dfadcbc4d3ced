/*
 * Moves the still-open shipping containers of one order forward through their recorded status
 * steps. Init stores the order id and must come before Exceute. Exceute registers the order with
 * the cached related-data service, collects the container ids linked to the order's picks, and
 * loads those containers whose STATUS is below 60. For each container it loads that container's
 * step rows into the shared allProcess list. It then completes the Pick step when the container is
 * still below status 12, and finally completes the Shipped step. Completing a step stamps who ran
 * it and when, and copies the step's STATUS onto the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.CFB;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.CFB;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.CustomsDeclaration.CFB.Store;
using Common.WMS7.Service.CustomsDeclaration;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.CFB
{
    public class ContainerShippingProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        /// <summary>
        /// Resolved in the constructor; it only yields this order's pick rows after Register has
        /// been called with the order id.
        /// </summary>
        private CacheShippingOrderRelatedData shippingRelatedData;
        private ShippingContainerRelatedData shippingContainerRelatedData;
        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ContainerShippingProcess(CrudRepositoryBase repo, IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork)
        {
            this.repo = repo;
            this.unity = unity;
            this.unitofWork = unitofWork;
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// Per-run state: Init sets orderId and SetContainers fills containers. ContainerProcess
        /// replaces allProcess for each container, and the ShippedProcess and PickProcess
        /// properties read it, so ContainerProcess must run before CloseContainer and
        /// UpdateOrderStatus for the same container.
        /// </summary>
        string orderId;
        List<shipping_container> containers;
        List<shipping_container_detail> containerDetails;
        List<shipping_pick_detail> pickDetails;
        shipping_container_status currentProcess;
        List<shipping_container_status> allProcess;



        public void Init(string orderId)
        {
            this.orderId = orderId;
        }

        public void Exceute()
        {
            SetRelationData();
            Process();
        }


        private void SetContainers()
        {
            // Register must come before GetPicks so the cache answers for this order.
            shippingRelatedData.Register(orderId, null);

            var pickIds = shippingRelatedData.GetPicks()
                .Select(a => a.PICK_ID)
                .Distinct().ToList();

            // A container reached through several matching detail rows appears here repeatedly,
            // but the Contains filter in the next query returns each container row once.
            var containerIds = repo.GetQueryableByQuery<shipping_container_detail>(n=>pickIds.Contains(n.PICK_ID),false)
                .Select(a=>a.SHIPPING_CONTAINER_ID).ToList();

            // Containers at status 60 or higher are left out; when none remain, Process returns
            // without doing anything.
            containers = repo.GetQueryableByQuery<shipping_container>(n=>containerIds.Contains(n.SHIPPING_CONTAINER_ID)&&n.STATUS < 60,false)
                .ToList();

        }


        private void SetRelationData()
        {
            SetContainers();
        }

        private void Process()
        {
            if (!containers.Any())
            {
                return;
            }

            foreach (var container in containers)
            {
                //根据pick的路径
                ContainerProcess(container);
                //获取当前container应该处理到什么节点
                CloseContainer(container);
                //更新节点
                UpdateOrderStatus(true, container, ShippedProcess);
            }

        }

        private void ContainerProcess(shipping_container container)
        {

            // Step rows are matched on ORDER_ID equal to the container id and ordered by SEQ_NO;
            // this list is what the two step properties below search.
            allProcess = repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == container.SHIPPING_CONTAINER_ID, false)
                .OrderBy(n => n.SEQ_NO).ToList();

        }

        public void CloseContainer(shipping_container container)
        {
            // Example: a container at status 10 gets its Pick step completed and takes that step's
            // STATUS, while a container already at 12 or more skips straight to the Shipped step.
            if (container.STATUS < 12)
            {
                UpdateOrderStatus(true, container, PickProcess);
            }
        }

        private void UpdateOrderStatus(bool isComplete, shipping_container container, shipping_container_status currentProcess)
        {
            // A container with no row for the requested step, such as no Shipped row, is left
            // unchanged.
            if (currentProcess == null)
            {
                return;
            }
            var loginUser = UserContext.GetLoginUser();

            // Executor and begin date are filled only when blank, so a step started earlier keeps
            // its original values.
            if (String.IsNullOrEmpty(currentProcess.EXECUTE_BY))
            {
                currentProcess.EXECUTE_BY = loginUser.UserID;
            }
            if (currentProcess.EXECUTE_B_DATE == null)
            {
                currentProcess.EXECUTE_B_DATE = DateTime.Now;
            }



            if (isComplete) //完成当前过程
            {
                currentProcess.EXECUTE_E_DATE = DateTime.Now;
                container.STATUS = currentProcess.STATUS;
            }
            else //取消当前过程
            {
                // Cancelling clears the end date and moves the container back to the status code
                // ranked just before this step. Example: with codes at SEQ_NO 1, 2 and 3 and a
                // step at SEQ_NO 3, the code at SEQ_NO 2 is picked.
                currentProcess.EXECUTE_E_DATE = null;
                var  syscodeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);

                var statusActionSeqNo = syscodeSetting.Details.ToList().OrderByDescending(n => n.SEQ_NO).
                    FirstOrDefault(n => n.SEQ_NO < currentProcess.SEQ_NO);

                // SYS_CODE is a string in the code setting and is converted to the container's
                // integer status.
                container.STATUS = Convert.ToInt32(statusActionSeqNo.SYS_CODE);
            }
        }



        /// <summary>
        /// 出货过程
        /// </summary>
        private shipping_container_status ShippedProcess
        {
            get
            {
                // Returns the first step row with the Shipped status, or null when the container
                // has none.
                return allProcess.FirstOrDefault(n => n.STATUS == ShippingContainerStatus.Shipped);
            }
        }

        /// <summary>
        /// PICK过程
        /// </summary>
        private shipping_container_status PickProcess
        {
            get
            {
                return allProcess.FirstOrDefault(n => n.STATUS == ShippingContainerStatus.Pick);
            }
        }
    }
}
