using SCM.WMS7.Service.Common.OrderInterception.Provide;
using Quantum.Framework;
using SCM.WMS7.Caching;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Core.Enum;
using SCM.Contract.Common;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.OrderInterception.Order
{
    public partial class OutboundOrderInterception : OrderInterceptionBase
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;

        public OutboundOrderInterception(IWmsWorkContext unity, CrudRepositoryBase repo, CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.repo = repo;
        }

        protected override Module Module
        {
            get
            {
                return Module.SHIPPING_ORDER;
            }
        }

        /// <summary>
        /// Registration must come first, because the cancel check reads the order from the shared
        /// cache.
        /// </summary>
        public override void Intercept(string orderId)
        {
            SetOrderId(orderId);
            this.relatedData.Register(orderId, null);
            this.InterceptCancelOrder();
        }

        private void InterceptCancelOrder()
        {
            shipping_order a = this.relatedData.GetOrder();
            // A missing order, or one whose IS_CANCEL is not exactly "Y", passes without any
            // change.
            if (a == null || a.IS_CANCEL != "Y")
            {
                return;
            }
            // The wave is flagged before the message is saved, so the flag is set even though
            // processing stops.
            FlagWaveHasCancelOrder();
            this.SaveMessage();
        }

        private IOutboundProcessDataProvide DataProvide
        {
            get
            {
                return base.DataProvide as IOutboundProcessDataProvide;
            }
        }

        /// <summary>标记波次是否拥有已取消的单据</summary>
        private void FlagWaveHasCancelOrder()
        {
            shipping_order order = this.relatedData.GetOrder();
            // Orders outside a wave have no wave record to mark.
            if (order.IS_WAVE != "Y") { return; }

            wave wave = this.repo.GetByID<wave>(order.WAVE_ID);
            // The wave is only updated when it exists and is not already flagged, avoiding a
            // repeated write.
            if (wave != null && wave.IS_EXISTS_CANCEL_ORDER != "Y")
            {
                wave.IS_EXISTS_CANCEL_ORDER = "Y";
                new BaseService().AutoFillModelData(wave);
            }
        }

        /// <summary>
        /// Stops the processing of the cancelled order with its message, as the other cancelled-order checks
        /// (OutboundInfoService, OutboundFunction) do.
        /// </summary>
        private void SaveMessage()
        {
            throw new BusinessException(string.Format("{0},{1}", OrderId, C.R("订单已取消")));
        }
    }
}
