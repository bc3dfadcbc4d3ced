/*
 * Adds picked detail rows to an open shipping container through the container service. Init must
 * be called first to set the container id and the detail UDF setting. The constructor only stores
 * the repository and the service. Exceute loads the container, rejects it if it is missing or not
 * in New status, then binds the service to it, passes the UDF setting and adds the rows. The
 * service instance is injected and re-initialised on every call, so after Exceute it is bound to
 * the last container handled.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DataProcessor
{
    public class CreatedShippingContainerDetailAdditionalProcess : IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// 出货容器ID
        /// </summary>
        private string shippingContainerId;

        /// <summary>
        /// 周转箱明细UDF
        /// </summary>
        private UDFSettingDTO detailUdf;

        /// <summary>
        /// 仓储
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// 出货容器服务
        /// </summary>
        private IShippingContainerServiceNew shippingContainerServiceNew;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="shippingContainerServiceNew"></param>
        public CreatedShippingContainerDetailAdditionalProcess(CrudRepositoryBase repo, IShippingContainerServiceNew shippingContainerServiceNew)
        {
            this.shippingContainerServiceNew = shippingContainerServiceNew;
            this.repo = repo;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="detailUdf"></param>
        public void Init(string shippingContainerId, UDFSettingDTO detailUdf)
        {
            // Both values stay in force for every later Exceute until Init is called again.
            this.shippingContainerId = shippingContainerId;
            this.detailUdf = detailUdf;
        }

        /// <summary>
        /// 执行逻辑
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // A null or empty row list, or a missing container id, means there is nothing to do.
            // The method returns without a lookup or an exception.
            if (data == null || !data.Any() || string.IsNullOrEmpty(shippingContainerId))
            {
                return;
            }

            // The container id is used as the primary key for a direct lookup.
            shipping_container shippingContainer = repo.GetByID<shipping_container>(shippingContainerId);
            if (shippingContainer == null)
            {
                throw new BusinessException(C.R("SHIPPING_CONTAINER_ID") + shippingContainerId + ",数据不存在或已删除");
            }

            // Only a container in New status may take new details. Any other status throws before
            // the service is touched, so nothing is written.
            if (shippingContainer.STATUS != ShippingContainerStatus.New)
            {
                throw new BusinessException(C.R("SHIPPING_CONTAINER_ID") + shippingContainerId + ",非开放状态");
            }

            // The service is bound to the container and given the UDF setting before AddDetails
            // receives the rows.
            shippingContainerServiceNew.Init(shippingContainer);
            shippingContainerServiceNew.SetDetailUdf(detailUdf);
            shippingContainerServiceNew.AddDetails(data);
        }
    }
}
