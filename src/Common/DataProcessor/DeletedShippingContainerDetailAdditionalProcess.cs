/*
 * Removes picked detail rows from an open shipping container through the container service. It is
 * the counterpart of the class that adds details, but Init takes only the container id and no UDF
 * setting is passed. Exceute applies the same checks: it skips empty input or a missing id, and
 * throws if the container does not exist or is not in New status. It then binds the injected
 * service to the container and calls DeleteDetails. The class also implements
 * IPickAdditionProcess, which gives it the Data dictionary and SetSplitPickedIds.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.DataProcessor
{
    public class DeletedShippingContainerDetailAdditionalProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// 出货容器ID
        /// </summary>
        private string shippingContainerId;

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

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
        public DeletedShippingContainerDetailAdditionalProcess(CrudRepositoryBase repo, IShippingContainerServiceNew shippingContainerServiceNew)
        {
            this.shippingContainerServiceNew = shippingContainerServiceNew;
            this.repo = repo;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void Init(string shippingContainerId)
        {
            // The id persists across Exceute calls until Init is called again.
            this.shippingContainerId = shippingContainerId;
        }

        /// <summary>
        /// 执行逻辑
        /// </summary>
        /// <param name="data"></param>
        public void Exceute(List<shipping_pick_detail> data)
        {
            // Null or empty rows, or no container id, return quietly with no database read.
            if (data == null || !data.Any() || string.IsNullOrEmpty(shippingContainerId))
            {
                return;
            }

            // The container is looked up by its primary key. A null result means the id does not
            // exist.
            shipping_container shippingContainer = repo.GetByID<shipping_container>(shippingContainerId);
            if (shippingContainer == null)
            {
                throw new BusinessException(C.R("SHIPPING_CONTAINER_ID") + shippingContainerId + ",数据不存在或已删除");
            }

            // Details may be deleted only while the container is still New. Any other status
            // throws before any deletion.
            if (shippingContainer.STATUS != ShippingContainerStatus.New)
            {
                throw new BusinessException(C.R("SHIPPING_CONTAINER_ID") + shippingContainerId + ",非开放状态");
            }

            // The service must be bound to the container before DeleteDetails, because the rows
            // are removed from the container it was initialised with.
            shippingContainerServiceNew.Init(shippingContainer);
            shippingContainerServiceNew.DeleteDetails(data);
        }

        /// <summary>
        /// 设置拣货拆分数据
        /// </summary>
        /// <param name="splitPickIds">key-源单号，value-拆分后单号</param>
        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
        }
    }
}
