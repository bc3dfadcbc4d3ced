/*
 * Checks that a load order may ship. First, no container of the load may have a status other than
 * Load; then CheckAllOrderProcessCompleted runs. Each check throws a BusinessException when it
 * fails, so a container problem is reported before, and hides, any order problem.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized.SolnoRen
{
    public partial class LoadOrderShippingValidation : LoadOrderPackingCompletedValidation
    {
        private CrudRepositoryBase repo;
        private IShippingContainerService containerService;

        public LoadOrderShippingValidation(CrudRepositoryBase repo, IShippingContainerService containerService)
            : base(repo, containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        public override void Valid(load_order data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            //检查装货单装载箱子是否已全部装运
            CheckAllShippingContainerLoaded(data);

            //检查出库单是否全部打包完成
            CheckAllOrderProcessCompleted(data);
        }

        /// <summary>
        /// 检查装货单是否全部已装运
        /// </summary>
        private void CheckAllShippingContainerLoaded(load_order data)
        {
            // Containers of this load whose STATUS is anything other than
            // ShippingContainerStatus.Load count as not yet loaded; only their IDs are read, and
            // all of them are listed in the error, joined with commas.
            var containerIdens = repo
                .GetQueryableByQuery<shipping_container>(n => n.LOAD_ID == data.LOAD_ID && n.STATUS != ShippingContainerStatus.Load, false)
                .Select(n => n.SHIPPING_CONTAINER_ID).ToList();

            if (containerIdens.Count > 0)//“{0}”为“{1}”的箱号未全部装运
            {
                throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000004"), C.R("SHIPPING_CONTAINER_ID"), string.Join(",", containerIdens)));
            }
        }


    }
}
