/*
 * Reviews chosen lines of one shipping container. Init takes the container id and line ids, and
 * Exceute then loads, validates and updates, in that order. The container, its selected details,
 * its status stages ordered by SEQ_NO and the pick lines behind the details are held in fields
 * that every step shares. Processing closes the pick stage when needed, then stamps each line and
 * its pick with the current user and time and copies the container quantity into the review
 * quantity. Finally, it marks the review stage complete or open depending on whether every detail
 * of the container carries a reviewer.
 */
using Autofac;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.Foundation;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Model.Partial;

namespace SCM.WMS7.Service.CustomsDeclaration.EVMENIX
{
    public class ContainerReviewProcess
    {
        private CrudRepositoryBase repo = FluentIocServiceProvider.Container.Resolve<CrudRepositoryBase>();
        private IWmsWorkContext unity = WmsWorkContext.GetCurrent();
        private CacheShippingOrderRelatedData shippingRelatedData = FluentIocServiceProvider.Container.Resolve<CacheShippingOrderRelatedData>(new TypedParameter(typeof(IWmsWorkContext), WmsWorkContext.GetCurrent()));
        private ShippingContainerRelatedData shippingContainerRelatedData = FluentIocServiceProvider.Container.Resolve<ShippingContainerRelatedData>(new TypedParameter(typeof(IWmsWorkContext), WmsWorkContext.GetCurrent()));
        private UnitOfWork<scmwmsContext> unitofWork;
        private string containerId;
        private List<decimal> lineIds;
        private shipping_container  container;
        private List<shipping_container_detail> containerDetails;
        private List<shipping_pick_detail> pickDetails;
        private shipping_container_status currentProcess;
        private List<shipping_container_status> allProcess;

        public ContainerReviewProcess()
        {
            unitofWork = repo.unitOfWork;
        }

        public void Init(string containerId, List<decimal> lineIds)
        {
            this.containerId = containerId;
            this.lineIds = lineIds;
        }

        public void Exceute()
        {
            SetRelationData();

            Validation();

            Process();
        }

        private void SetRelationData()
        {
            SetContainer();
            SetShippiingPickDetails();
        }

        private void SetContainer()
        {
            shippingContainerRelatedData.Register(containerId);
            container = shippingContainerRelatedData.GetOrder();
            // A null LINE_ID is read as 0, so that line is selected only when 0 is among the
            // requested line ids.
            containerDetails = shippingContainerRelatedData.GetDetails().Where(a=>lineIds.Contains(a.LINE_ID??0)).ToList();
            // Stages are kept in SEQ_NO order, and ReviewProcess and PickProcess pick from this
            // list by status.
            allProcess = repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == containerId)
                .OrderBy(n=>n.SEQ_NO).ToList();
        }

        private void SetShippiingPickDetails()
        {
            // pickDetails stays unset when no line matched; Validation then throws on the empty
            // detail list before Process reads it.
            if (containerDetails.Any())
            {
                var pickIds = containerDetails.Select(a => a.PICK_ID).Distinct().ToList();
                pickDetails = repo.GetByQuery<shipping_pick_detail>(a => pickIds.Contains(a.PICK_ID),true,false);
            }
        }

        private void Validation()
        {
            // Checks throw at the first failure, so Process runs only for an existing container
            // whose selected lines all lack a reviewer.
            CheckContainer();
            CheckContainerDetails();
            CheckContainerDetailStatus();
        }

        private void Process()
        {
            // Runs first, so the pick stage gets its end time before the review stage is updated;
            // the review update then sets the final container status.
            CloseContainer();
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            foreach(var containerDetail in containerDetails)
            {
                var pick = pickDetails.FirstOrDefault(a=>a.PICK_ID == containerDetail.PICK_ID);
                containerDetail.SCONTAINER_DUDF1 = user.UserID;
                // The review time is stored as text in the current culture's format, while the
                // pick line gets a DateTime.
                containerDetail.SCONTAINER_DUDF2 = DateTime.Now.ToString();
                containerDetail.REVIEW_QTY = containerDetail.SCONTAINER_QTY;
                pick.REVIEWER = user.UserID;
                pick.REVIEW_TIME = DateTime.Now;
            }
            //更新状态
            UpdateOrderStatus(ContainerIsReviewedComplete(), ReviewProcess);
        }

        public void CloseContainer()
        {
            // Below status 12, the pick stage is marked complete, which sets the container status
            // to that stage's status.
            if (container.STATUS < 12)
            {
                UpdateOrderStatus(true, PickProcess);
            }
        }

        private void UpdateOrderStatus(bool isComplete , shipping_container_status currentProcess)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();

            // An existing start user and start date are kept and only missing ones are filled, so
            // a stage keeps its first executor.
            if (string.IsNullOrEmpty(currentProcess.EXECUTE_BY))
                currentProcess.EXECUTE_BY = user.UserID;
            if (!currentProcess.EXECUTE_B_DATE.HasValue)
                currentProcess.EXECUTE_B_DATE = DateTime.Now;
            

            // Completion stamps the end date and moves the container to the stage's status.
            // Otherwise the end date is cleared and the container falls back to the system code
            // with the highest SEQ_NO below the stage's. Example: a stage at SEQ_NO 3, with codes
            // at SEQ_NO 1, 2 and 4, gives the code at 2.
            if (isComplete)
            {
                currentProcess.EXECUTE_E_DATE = DateTime.Now;
                container.STATUS = (currentProcess.STATUS);
            }
            else
            {
                currentProcess.EXECUTE_E_DATE = null;
                var status = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS, unity);
                var beforeStatus = status.Details.ToList().OrderByDescending(n => n.SEQ_NO).Where(n => n.SEQ_NO < currentProcess.SEQ_NO).FirstOrDefault();
                container.STATUS = Convert.ToInt32(beforeStatus.SYS_CODE);
            }
        }
        private bool ContainerIsReviewedComplete()
        {
            // Looks at every detail the cache holds for the container, not only the selected
            // lines. The review counts as complete only when no detail has an empty
            // SCONTAINER_DUDF1.
            return shippingContainerRelatedData.GetDetails().Any(a => string.IsNullOrEmpty(a.SCONTAINER_DUDF1)) == false;
           
        }


        private shipping_container_status ReviewProcess => allProcess.FirstOrDefault(n=>n.STATUS == ShippingContainerStatus.Review);

        private shipping_container_status PickProcess => allProcess.FirstOrDefault(n => n.STATUS == ShippingContainerStatus.Pick);

        private void CheckContainer()
        {
            if (container == null)
            {
                throw new BusinessException("容器" + containerId + "不存在");
            }
        }


        private void CheckContainerStatus()
        {
            if (!(new List<int>() { ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview }.Contains(container.STATUS.Value)))
            {
                throw new BusinessException("容器" + containerId + "状态不是拣货,或部分复核");
            }
        }
        private void CheckContainerDetails()
        {
            if (!containerDetails.Any())
            {
                throw new BusinessException("未查询到容器明细");
            }
        }

        private void CheckContainerDetailStatus()
        {
            // A non-empty SCONTAINER_DUDF1 marks a reviewed line, since Process sets it to the
            // reviewer's id; a single such line rejects the whole request.
            var review = containerDetails.FirstOrDefault(a=>!string.IsNullOrEmpty(a.SCONTAINER_DUDF1));
            if(review != null)
            {
                throw new BusinessException($"容器{containerId}行号{review.LINE_ID}已复核");
            }
        }
    }
}
