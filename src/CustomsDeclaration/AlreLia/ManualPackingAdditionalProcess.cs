/*
 * After an outbound review scan, applies a set of extended-attribute (UDF) settings to the
 * shipping order detail lines of the scanned SKU. Init must run first. It registers the order id
 * with the shared shipping-order cache and keeps the request, the SKU and the settings that
 * Exceute reads. Exceute collects the line ids of the order's detail rows for that SKU whose
 * status is in GetVaildStatus. It then passes each matching shipping_detail_udf row, with the
 * settings and the "SOD_" prefix, to AutoMapper.Extend.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.AlreLia.SerialNoReview;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 出库复核扫描包装和序列号后需执行额外处理
    /// </summary>
    public class ManualPackingAdditionalProcess : ICommandProcessor
    {
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private CacheShippingOrderRelatedData shippingRelatedData;
        private string skuID;

        private UDFSettingDTO shippingOrderDetailUdf;

        private OutReviewManualPackingRequestDTO manualPacking;
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private CacheOwnerInfo cacheOwnerInfo;


        public ManualPackingAdditionalProcess(UnitOfWorkWrap<scmwmsContext> unitOfWork, CacheShippingOrderRelatedData shippingRelatedData,
            IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo)
        {
            this.shippingRelatedData = shippingRelatedData;
            this.unitOfWork = unitOfWork;
            this.unity = unity;
            this.repo = repo;
            this.cacheOwnerInfo = cacheOwnerInfo;
        }

        public void Init(OutReviewManualPackingRequestDTO manualPacking, string skuID,
            UDFSettingDTO shippingOrderDetailUdf)
        {
            // A null request or OrderIdInfo fails here, before any field is set.
            this.shippingRelatedData.Register(manualPacking.OrderIdInfo.ShippingOrderId, null);
            this.skuID = skuID;
            this.shippingOrderDetailUdf = shippingOrderDetailUdf;
            this.manualPacking = manualPacking;
        }

        public void Exceute()
        {
            UpdateShippingDetailsUdf();
        }

        /// <summary>
        /// 序列号复核校验
        /// </summary>
        private void SerialNoReviewValidate()
        {
            if (manualPacking.SerialNoInfos.IsEmpty())
                return;

            ISerialNoReviewProcessor serialNo = SerialNoReviewFactory.CreateInstance(unity,
                shippingRelatedData.GetOrder().OWNER_ID, this.skuID);
            serialNo.Init(manualPacking, shippingRelatedData, skuID);
            serialNo.Exceute();
        }
        
        

        /// <summary>
        /// 更新ShippingOrderDetail扩展属性
        /// </summary>
        private void UpdateShippingDetailsUdf()
        {
            // Without UDF settings there is nothing to apply, so no query runs.
            if(shippingOrderDetailUdf == null)
                return;

            int[] validStatus = GetVaildStatus();
            var orderId = manualPacking.OrderIdInfo.ShippingOrderId;
            // Only lines of this order and SKU in one of the listed statuses are kept. For
            // example, a line in Picked is updated, while a line in a status outside the list
            // keeps its attributes. An empty result makes the next query match no rows.
            var detialLineIds = repo.GetQueryableByQuery<shipping_order_detail>(a => a.SHIPPING_ORDER_ID == orderId && a.SKU_ID == skuID && validStatus.Contains(a.ORDER_STATUS_SC), false)
                .Select(s => s.LINE_ID)
                .ToArray();

            foreach (var i in repo.GetByQuery<shipping_detail_udf>(w => w.SHIPPING_ORDER_ID == orderId && detialLineIds.Contains(w.LINE_ID), true, false))
            {
                SCM.WMS7.DTO.AutoMapper.Extend(i, shippingOrderDetailUdf, "SOD_", false, null);
            }
        }

        /// <summary>
        /// Returns the five order statuses whose detail lines may still take new attribute values.
        /// </summary>
        public int[] GetVaildStatus() {
            return new[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartReviewed,
                OrderStatus.PartWeighted, OrderStatus.PartShipped };
        }
    }
}
