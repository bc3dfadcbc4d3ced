/*
 * Sets the order of steps for syncing one shipping order. Init registers the order id with the
 * shared related-data cache and throws a BusinessException if the order view is missing. Execute
 * then runs the subclass's CheckIsSync, then Process, and calls UpdateOrderInfo only when Process
 * returns true. Order and ShippingUdf read from that cache on every access, so Init must run
 * before Execute.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.DataModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public abstract class SyncDataBaseProcess : ISyncDataProcess
    {
        protected CrudRepositoryBase _repo;
        protected TMSWebApiServiceClient _client;
        protected CacheShippingOrderRelatedData _relatedData;
        protected string WhId;

        protected SyncDataBaseProcess(Quantum.Framework.IWmsWorkContext unity)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _client = new TMSWebApiServiceClient();
            _relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            WhId = unity.GetWhGid();
        }
        protected abstract void CheckIsSync();
        public abstract bool Process();

        public abstract void UpdateOrderInfo();

        protected shipping_udf ShippingUdf => _relatedData.GetUdf();
        protected v_shipping_list Order => _relatedData.GetVOrder();

        public virtual void Init(string shippingOrderId)
        {
            _relatedData.Register(shippingOrderId);
            CheckOrder();
        }

        public void Execute()
        {
            CheckIsSync();
            // When Process returns false, UpdateOrderInfo is skipped and this class changes
            // nothing on the order.
            if (Process())
            {
                UpdateOrderInfo();
            }
        }

        private void CheckOrder()
        {
            if (Order == null)
            {
                throw new BusinessException("出库单".R() + ":[" + _relatedData.OrderId + "]" +"数据不存在或已删除".R() + "!");
            }
        }

        /// <summary>
        /// Only orders in the New status pass. Execute never calls this, so a subclass must call it
        /// itself where an open order is required.
        /// </summary>
        protected void CheckOrderStatusIsOpen()
        {
            if (Order.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException("出库单".R() + ":[" + _relatedData.OrderId + "]" +"非开放状态".R() + "!");
            }
        }
    }
}
