/*
 * Application service for load orders whose collaborators arrive in two ways: the repository
 * through the constructor, and the pre-process, additional-process and generate handlers through
 * setters. Those handlers stay null until their setters run. GetShippingContainerIds narrows
 * load-order details to shipping containers that are not yet finished. CheckOrderLoadFlowSetting
 * blocks work while system setting SYS-10096 is switched on. SubmitTask schedules a lambda through
 * RunAsync with a warehouse task context.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OperationStepTaskHandler;
using SCM.WMS7.Service.Common.OperationStepTaskLib;
using SCM.WMS7.Service.Common.Other;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

using System.Linq;
using Quantum.FrameWorkCore.WebAPI.LogicService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class LoadOrderAppService :AppServiceBase
    {
        private CrudRepositoryBase repo;

        protected ICommandProcessor<load_order> preProcess;

        protected ICommandProcessor<load_order> additionalProcess;

        private IGenerateShippingPickDataProcess generate;
        public LoadOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
        }


        public void SetPreProcess(ICommandProcessor<load_order> preProcess)
        {
            this.preProcess = preProcess;
        }
        public void SetAdditionalProcess(ICommandProcessor<load_order> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetGenerateProcess(IGenerateShippingPickDataProcess generate)
        {
            this.generate = generate;
        }

        private List<string> GetShippingContainerIds(List<load_order_detail> details)
        {
            //获取所有的出库单据
            List<string> orderIds = details.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Containers in any of these three statuses count as finished and are left out of the
            // result.
            int?[] completeStatus = new int?[]
            {
                ShippingContainerStatus.Shipped, //已发运
                ShippingContainerStatus.PartShipped, //部分发运
                ShippingContainerStatus.Closed//已关闭
            };
            // For example, details referring to C1, C1 and C2, with C2 Shipped, give ["C1"]. Ids
            // with no shipping_container row are dropped, and duplicates collapse to one.
            return repo.GetQueryableByQuery<shipping_container>(w => orderIds.Contains(w.SHIPPING_CONTAINER_ID) && !completeStatus.Contains(w.STATUS)).Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
        }


        private void CheckOrderLoadFlowSetting()
        {
            var settings = CacheSysSetting.IsSettingSwitchOn(this.Unity, "SYS-10096", null, false);
            if (settings)
            {
                throw new BusinessException(C.R("系统设置[SYS-10096]目前不支持开启"));
            }
        }
        #region 手持抓取信息

        private void SubmitTask()
        {

            Action<IWmsWorkContext> asyncAction = (work) =>
            {
                var ts = new TaskContextWithWh(this.Unity);
            };

            // The context given to RunAsync and the one built inside the lambda both come from
            // this.Unity, the service's own work context.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), asyncAction);

        }



        #endregion
    }
}
