/*
 * Wraps one shipping order line for outbound processing and gives derived processors status checks
 * and status roll-ups. The repository, unit of work and common outbound methods come from the work
 * context. The instance also holds the line, its order, its udf record and its stock-up details.
 * The order and udf load lazily by the line's keys, so a detail must be set before they are read.
 * UpdateOrder recomputes the order status and process in one commit with change auto-detection
 * off, but only while syncing is on. SetNotSyncOrder therefore skips a single UpdateOrder call,
 * because the constructor turns auto reset on.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{

    public partial class OutboundDetail : IOutboundDetail
    {
        protected IWmsWorkContext _unity;
        protected OutboundCommonMethod _outcommonmethod;


        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private BaseService _baseService;

        /// <summary>
        /// Filled by Init(receiptId), by the Order setter, or on first read of Order.
        /// </summary>
        private shipping_order _order;
        private shipping_order_detail _detail;
        private shipping_detail_udf _udf;
        private List<shipping_stockup_detail> _stockupDetails;

        /// <summary>
        /// When false, UpdateOrder skips the order write. With _autoResetSyncOrder true, it is set
        /// back to true at the end of every UpdateOrder call.
        /// </summary>
        protected bool _syncOrder;
        protected bool _autoResetSyncOrder;
        public shipping_order_detail Detail
        {
            get
            {
                return _detail;
            }
            private set { _detail = value; }
        }

        public shipping_order Order
        {
            get
            {
                if (_order == null)
                {
                    // Loads by the current detail's SHIPPING_ORDER_ID, so _detail must already be
                    // set.
                    _order = GetOrder();
                }
                return _order;
            }
            set { _order = value; }
        }

        protected shipping_detail_udf Udf
        {
            get
            {
                if (_udf == null)
                {
                    _udf = GetUdf();
                }
                return _udf;
            }
        }

        public List<shipping_stockup_detail> StockupDetails
        {
            get { return _stockupDetails; }
            set { _stockupDetails = value; }
        }

        private shipping_order GetOrder()
        {
            return _repo.GetByID<shipping_order>(_detail.SHIPPING_ORDER_ID);
        }

        private shipping_detail_udf GetUdf()
        {
            // Keyed by order id and line id, the same pair that identifies the detail.
            return _repo.GetByID<shipping_detail_udf>(_detail.SHIPPING_ORDER_ID, _detail.LINE_ID);
        }

        protected UnitOfWork<scmwmsContext> UnitofWork
        {
            get { return _unitofWork; }
            private set { _unitofWork = value; }
        }

        protected CrudRepositoryBase Repo
        {
            get
            {
                return _repo;
            }
            private set { _repo = value; }
        }

        protected BaseService BaseService { get { return _baseService; } private set { _baseService = value; } }

        public OutboundDetail(IWmsWorkContext unity)
        {
            _unity = unity;
            // Orders sync by default, and the flag restores itself after each UpdateOrder.
            _syncOrder = true;
            _autoResetSyncOrder = true;
            InitByUnity();
        }

        /// <summary>
        /// Takes the repository, unit of work and helpers of the work context.
        /// </summary>
        private void InitByUnity()
        {
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _outcommonmethod = _unity.Resolve<OutboundCommonMethod>();
            _baseService = new BaseService();
        }

        /// <summary>
        /// Loads the stock-up details of the order line.
        /// </summary>
        private void InitShippingStockupDetail(string shippingOrderId, decimal lineId)
        {
            // Replaces any earlier list, so only the stock-up rows of this line remain.
            _stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId);
        }

        public void SetNotSyncOrder()
        {
            _syncOrder = false;
        }

        public void ResetSyncOrder()
        {
            _syncOrder = true;
        }

        public void Init(string receiptId)
        {
            // Sets only the order. The detail is unchanged, so members that read Detail still need
            // a detail Init.
            _order = _repo.GetByID<shipping_order>(new object[] { receiptId });
        }

        public void Init(string receiptId, decimal lineId)
        {
            // Loads the line by its composite key. If no row matches, _detail is null, which
            // CheckExist reports.
            Init(_repo.GetByID<shipping_order_detail>(new object[] { receiptId, lineId }));

            InitShippingStockupDetail(receiptId, lineId);
        }

        public void Init(shipping_order_detail detail)
        {
            // A cached order or udf is not cleared, so reusing the instance for another line keeps
            // the earlier ones unless Order is set.
            _detail = detail;
        }

        protected void Begin()
        {
            // Begin and Commit must be paired, or change auto-detection stays off for the shared
            // data context.
            UnitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
        }

        protected void Commit()
        {
            // The commit runs before detection is restored, so if it throws, detection stays off.
            UnitofWork.Commit(true);
            UnitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
        }

        protected void CheckExist()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        protected virtual void CheckOrderStatus()
        {
            // Reads through the Order getter, which may load the order. The message can then use
            // _order, because the getter has filled it.
            if (Order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled)
                      || Order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Processor_Outbound_000001"), _order.SHIPPING_ORDER_ID));
            }
        }

        protected virtual void CheckDetailStatus()
        {
            if (_detail.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled)
                   || _detail.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}[{1}]," + C.R("Processor_Outbound_000002"), _detail.SHIPPING_ORDER_ID, _detail.LINE_ID));
            }
        }


        protected void UpdateDetailStatus()
        {
            // The status is derived by the common method from the line's stored data. Only the
            // in-memory detail changes here.
            _detail.ORDER_STATUS_SC = _outcommonmethod.GetShippingOrderDetailStatus(_detail.SHIPPING_ORDER_ID, _detail.LINE_ID, _unity, Detail);
        }

        public void UpdateOrder()
        {
            // Status is recomputed first, then the order is marked updated, then process data is
            // updated, and all are saved in one commit.
            if (_syncOrder)
            {
                Begin();
                UpdateOrderInfo();

                Repo.Update(Order);

                UpdateOrderProcess();

                Commit();
            }

            if (_autoResetSyncOrder)
            {
                ResetSyncOrder();
            }
        }


        /// <summary>
        /// Derived classes can set more order fields here before the update; the base only
        /// recomputes the status.
        /// </summary>
        protected virtual void UpdateOrderInfo()
        {
            UpdateOrderStatus();
        }


        /// <summary>
        /// Goes through the Order getter, so the order is loaded on demand if needed.
        /// </summary>
        private void UpdateOrderStatus()
        {
            Order.ORDER_STATUS_SC = _outcommonmethod.GetShippingOrderStatus(_detail.SHIPPING_ORDER_ID, _unity);
        }

        private void UpdateOrderProcess()
        {
            // Uses _order directly; UpdateOrderInfo has already loaded it through the Order
            // getter.
            _outcommonmethod.UpdateShippingOrderProcess(_order, _unity, _repo);
        }

        protected virtual void Reload()
        {
            _repo.Reload(_detail);
        }

        public bool IsCreateByOms()
        {
            // Looks only at an order already held, so it returns false when the order was never
            // loaded, whatever its ORDER_FROM_SC.
            return _order != null && _order.ORDER_FROM_SC.Equals("FromOms");
        }

    }


}
