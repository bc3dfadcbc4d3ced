using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Linq;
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

        /// <summary>
        /// Each SKU's review quantity may not exceed its abnormal quantity: what is picked and not yet reviewed
        /// (PICKED_QTY - PICK_UDF7) on the orders' pick lines that carry an abnormal reason (PICK_UDF8, as OrderReviewProcess records it).
        /// </summary>
        private void CheckReviewQtyIsLessThanAbnormalQty()
        {
            var abnormalPicks = repo.GetByQuery<shipping_pick_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && p.PICK_UDF8 != null && p.PICK_UDF8 != "");
            foreach (var info in orderReviewSkuInfos)
            {
                var abnormalQty = abnormalPicks.Where(p => p.SKU_ID == info.SkuId).Sum(p => (p.PICKED_QTY - p.PICK_UDF7.ToDecimal()) ?? 0);
                if (info.ReviewQty > abnormalQty)
                {
                    throw new BusinessException(string.Format(C.R("装箱数量:[{0}]大于异常数量:[{1}]"), info.ReviewQty, abnormalQty));
                }
            }
        }
    }
}
