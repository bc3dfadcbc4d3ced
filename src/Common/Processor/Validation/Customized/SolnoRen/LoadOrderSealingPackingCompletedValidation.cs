/*
 * Extends the load packing check by first requiring every shipping container on the load to be in
 * Review, Load or Shipped status, then running the base stockup and packing check.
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
    /// <summary>
    /// 装载单加施封装箱完成时的校验器
    /// </summary>
    public class LoadOrderSealingPackingCompletedValidation : LoadOrderPackingCompletedValidation
    {
        #region Fields

        /// <summary>
        /// The base class keeps its copies private, so this class stores the same instances again
        /// for its own query.
        /// </summary>
        private CrudRepositoryBase repo; // 仓储接口
        private IShippingContainerService containerService; // 出货容器服务

        #endregion

        #region Ctor

        /// <summary>
        /// 装载单加施封装箱完成时的校验器 构造器
        /// </summary>
        /// <param name="containerService">出货容器服务</param>
        /// <param name="repo">仓储接口</param>
        public LoadOrderSealingPackingCompletedValidation(CrudRepositoryBase repo, IShippingContainerService containerService) : base(repo, containerService)
        {
            this.repo = repo;
            this.containerService = containerService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">装载单数据</param>
        public override void Valid(load_order data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The container review check runs first, so an unreviewed container is reported before
            // any stockup or packing problem.
            CheckAllShippingContainerReviewed(data);
            CheckAllOrderProcessCompleted(data);
        }

        /// <summary>
        /// 校验是否都已复核完成
        /// </summary>
        /// <param name="data">装载单数据</param>
        private void CheckAllShippingContainerReviewed(load_order data)
        {
            var statues = new int?[] { ShippingContainerStatus.Review, ShippingContainerStatus.Load, ShippingContainerStatus.Shipped };
            // Containers with a null STATUS are not in the list and so also fail.
            var orderIds = repo.GetQueryableByQuery<shipping_container>(n => n.LOAD_ID == data.LOAD_ID && !statues.Contains(n.STATUS))
                .Select(n => n.SHIPPING_CONTAINER_ID).ToList();
            // Despite its name, orderIds holds shipping container ids, and all of them are named
            // in one exception.
            if (orderIds.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]还未复核完成"), C.R("SHIPPING_CONTAINER_ID"), string.Join(",", orderIds)));
            }
        }

        #endregion
    }
}
