/*
 * Marks a shipping packing record's EXTERNAL_PACKING_ID as "Y" once no order row in that packing
 * is still partly reviewed. The flag set through Init gates this, so Init must run before Exceute,
 * and an instance that was never initialised does nothing.
 */
using Quantum.Framework.WebApp.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvavia
{
    public class UpdateExternalPackingIdProcessor : BaseService, IProcessor
    {
        /// <summary>
        /// 非事物级基类接口
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// 是否更新包装明细信息
        /// </summary>
        private bool isUpdateExternalPackingId;
        public UpdateExternalPackingIdProcessor(CrudRepositoryBase repo)
        {

            this.repo = repo;
        }
        public void Init(bool isUpdateExternalPackingId)
        {
            this.isUpdateExternalPackingId = isUpdateExternalPackingId;
        }

        public void Exceute(string id)
        {
            // The flag is tested first, so the database query runs only when the update is
            // enabled.
            if (isUpdateExternalPackingId && IsAllOrderReviewedCompleted(id))
            {
                var packEntity = repo.GetByID<shipping_packing>(id);
                packEntity.EXTERNAL_PACKING_ID = "Y";
                AutoFillModelData(packEntity);
            }
        }

        private bool IsAllOrderReviewedCompleted(string shippingPackingId)
        {
            // This is true when no order row for the packing has PartReviewed status. A packing
            // with no order rows at all also counts as completed.
            return !repo.GetQueryableByQuery<shipping_packing_order_list>(n => n.SHIPPING_PACKING_ID == shippingPackingId && n.PACKING_STATUS_SC == OrderStatus.PartReviewed).Any();
        }
    }
}
