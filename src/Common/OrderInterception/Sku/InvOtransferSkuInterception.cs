/*
 * SKU interception for transfers. When the order id changes, Prepare loads the transfer through
 * the transfer service. The overrides then give the base SKU check the transfer's SKU owner and
 * the distinct SKU ids of the process data. The provider supplied through SetProvide is read
 * through the transfer-specific provider interface.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.OrderInterception.Sku
{
    /// <summary>
    /// 内部运转单货品级订单业务截流
    /// </summary>
    public class InvOtransferSkuInterception : OrderSkuInterception
    {
        private IIInvOtransferService service;

        public InvOtransferSkuInterception(CacheOwnerInfo ownerInfo,IIInvOtransferService service)
            : base(ownerInfo)
        {
            this.service = service;
        }

        protected override Module Module => SCM.WMS7.DTO.Enum.Module.InvOtransferSku;
        protected override void Prepare()
        {
            // Loads the transfer for the new OrderId as an Otransfer-type transfer, before the
            // base preparation runs.
            service.SetData(OrderId, (int)InvOtransferType.Otransfer);
            base.Prepare();
        }

        /// <summary>
        /// Shadows the base DataProvide with the transfer-specific interface, obtained through an
        /// as cast on the stored provider.
        /// </summary>
        private IInvOtransferProcessDataProvide DataProvide => base.DataProvide as IInvOtransferProcessDataProvide;

        /// <summary>
        /// The SKU owner of the transfer loaded by Prepare.
        /// </summary>
        protected override string GetOrderOwnerId()
        {
            return service.Order?.SKU_OWNER_ID;
        }
        
        /// <summary>
        /// 获取订单的流程货品明细
        /// </summary>
        /// <returns></returns>
        protected override List<string> GetOrderProcessSkuIds()
        {
            List<string> skuIds = null;
            // Process details take precedence; picks are used only when there are no details at
            // all. For example, details for SKUs A, A, B give [A, B]. When both are null the
            // result is an empty list, never null.
            if (DataProvide.ProcessDetails != null)
            {
                skuIds = DataProvide.ProcessDetails.Select(n => n.SKU_ID).Distinct().ToList();
            }
            else if (DataProvide.ProcessPicks != null)
            {
                skuIds = DataProvide.ProcessPicks.Select(n => n.SKU_ID).Distinct().ToList();
            } 
            return skuIds ?? new List<string>();
        }
    }
}
