using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.DML
{
    /// <summary>
    /// 批量复核订单预处理流程
    /// </summary>
    public partial class RefreshBatchOrderReviewPreProcess : ICommandProcessor
    {
        private List<string> orderIds;
        private CrudRepositoryBase repo;
        private List<OrderReviewSkuInfo> orderReviewSkuInfos;
        public RefreshBatchOrderReviewPreProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Must be called before Exceute so the check sees the order ids and review quantities.
        /// </summary>
        public void Init(List<string> orderIds, List<OrderReviewSkuInfo> orderReviewSkuInfos)
        {
            this.orderIds = orderIds;
            this.orderReviewSkuInfos = orderReviewSkuInfos;
        }

        public void Exceute()
        {
            // The check is defined in another part of this partial class.
            CheckReviewQtyIsLessThanAbnormalQty();
        }
    }
}
