/*
 * Handles the wave step of a shipping order. Exceute loads an order by ID and, when it belongs to
 * a wave, asks OutboundCommonMethod to refresh the wave status. CancelShippingOrder takes a
 * new-status order out of its wave, resets its wave process row and operation flow, commits, and
 * then refreshes the former wave. Init loads the order and clears the lazily cached details, pick
 * details and process rows whenever the order changes, so the properties read data of the current
 * order. Callers can turn on duplicate skipping with SetPreventRepeat and wave-detail deletion
 * with SetIsDeleteWaveDetail before running either path.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderExtraProcessor
{
    public partial class WaveProcessor : OutboundProcessor, IOrderProcessor
    {
        /// <summary>
        /// Resolves the unit of work, repository and outbound helper from the same work context
        /// that is passed to the base processor; the commits in CancelShippingOrder go through this
        /// unit of work.
        /// </summary>
        public WaveProcessor(IWmsWorkContext unity) : base(unity)
        {
            this._unity = unity;
            this._unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._outcommonmethod = unity.Resolve<OutboundCommonMethod>();
        }

        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;
        protected OutboundCommonMethod _outcommonmethod;
        protected shipping_order _order;
        public shipping_order Order
        {
            get { return _order; }
        }

        /// <summary>
        /// Off by default; once SetPreventRepeat turns it on, Exceute skips order IDs already
        /// recorded in processedOrderIds.
        /// </summary>
        private bool preventRepeat = false;
        private List<string> processedOrderIds;//当前已处理的订单号集合(防止重复)

        private shipping_process _process;
        private List<shipping_process_list> _allProcess;
        private List<shipping_order_detail> _details;
        private List<shipping_pick_detail> _pickDetails;
        private ShippingProcessor _shippingProcessor;
        /// <summary>
        /// Defaults to false, so CancelShippingOrder keeps the wave_detail row unless
        /// SetIsDeleteWaveDetail(true) was called.
        /// </summary>
        private bool _isDeleteWaveDetail;
        /// <summary>
        /// The same OrderOptionStep.Wave value is used to pick the wave row out of AllProcess in
        /// CancelShippingOrder.
        /// </summary>
        protected override int Step
        {
            get { return OrderOptionStep.Wave; }
        }

        protected override string Description
        {
            get { return C.R("Processor_ShippingOrderExtraProcessor_000001"); }
        }
        /// <summary>
        /// Loaded on first read for the current order and cached until Reset clears it;
        /// PickDetails, AllProcess and Process follow the same pattern, and all of them need Init
        /// to have set an order first.
        /// </summary>
        public List<shipping_order_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    _details = GetDetails(_order.SHIPPING_ORDER_ID);
                }
                return _details;
            }
        }

        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                if (_pickDetails == null)
                {
                    _pickDetails = GetPickDetails(_order.SHIPPING_ORDER_ID);
                }
                return _pickDetails;
            }
        }

        public List<shipping_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetShippingProcessList(_order.SHIPPING_ORDER_ID);
                }
                return _allProcess;
            }
        }
        public shipping_process Process
        {
            get
            {
                if (_process == null)
                {
                    _process = GetShippingProcess(_order.SHIPPING_ORDER_ID);
                }
                return _process;
            }

        }

        /// <summary>
        /// 取消时，是否删除波次单对应的波次详情
        /// </summary>
        public void SetIsDeleteWaveDetail(bool isDeleteWaveDetail)
        {
            this._isDeleteWaveDetail = isDeleteWaveDetail;
        }


        private shipping_order GetOrder(string shipingOrderId)
        {
            return _repo.GetByID<shipping_order>(shipingOrderId);
        }

        private List<shipping_order_detail> GetDetails(string shippingOrderId)
        {
            return _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true, false);
        }

        private List<shipping_pick_detail> GetPickDetails(string shippingOrderId)
        {
            return _repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true, false);
        }

        /// <summary>
        ///  取得出库流程对应订单号的出库单流程
        /// </summary>
        private shipping_process GetShippingProcess(string shippingOrderId)
        {
            return _repo.Get<shipping_process>(n => n.ORDER_ID == shippingOrderId, false);
        }

        /// <summary>
        ///  取得出库流程对应订单号的出库单流程
        /// </summary>
        private List<shipping_process_list> GetShippingProcessList(string shippingOrderId)
        {
            return _repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingOrderId, true, false);
        }

        /// <summary>
        /// Each call replaces the list, so any earlier history is forgotten; the list is created
        /// together with the flag so that Exceute can read it once the flag is on.
        /// </summary>
        public void SetPreventRepeat(bool preventRepeat)
        {
            this.preventRepeat = preventRepeat;

            processedOrderIds = new List<string>();
        }


        /// <summary>
        /// The ID is recorded before the order is loaded, so an ID that then fails CheckExist is
        /// still skipped on later calls while prevention is on.
        /// </summary>
        public void Exceute(string shipingOrderId)
        {
            if (preventRepeat && processedOrderIds.Contains(shipingOrderId))
            {
                return;
            }
            if (preventRepeat)
            {
                processedOrderIds.Add(shipingOrderId);
            }

            Init(shipingOrderId);

            //单据已存在
            CheckExist();

            // For an order in a wave, the refresh is keyed by the order ID with an empty wave ID,
            // the reverse of the call at the end of CancelShippingOrder.
            if (!string.IsNullOrEmpty(_order.WAVE_ID))
            {
                _outcommonmethod.UpdateWaveStatus(_order.SHIPPING_ORDER_ID, "", null, _unity, true);
            }
        }

        /// <summary>
        /// Looks the order up by ID and hands it to the overload below, which decides whether
        /// cached data must be dropped.
        /// </summary>
        public void Init(string shipingOrderId)
        {
            Init(GetOrder(shipingOrderId));
        }
        public void Init(shipping_order order)
        {
            // Re-initialising with the same order keeps cached data; a null order replaces the
            // previous order so the existence check sees it.
            if (_order == null || order == null || order.SHIPPING_ORDER_ID != _order.SHIPPING_ORDER_ID)
            {
                _order = order;
                Reset();
            }
        }

        /// <summary>
        /// Nulling the caches makes the next read of Details, PickDetails, AllProcess or Process
        /// query again for the new order.
        /// </summary>
        void Reset()
        {
            // Reset keeps the duplicate tracking, so prevention stays on across orders.
            _details = null;
            _pickDetails = null;
            _process = null;
            _allProcess = null;
        }

        /// <summary>
        /// 检查订单是否存在
        /// </summary>
        protected void CheckExist()
        {
            // Exceute and CancelShippingOrder call this right after Init, before any order field
            // is read.
            if (Order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        /// <summary>
        /// 检查订单状态是否为允许状态
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            //已关闭
            if (_order.ORDER_STATUS_SC == CommonStatus.Cancelled || _order.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                // Cancelled and closed orders get this dedicated message even when the caller
                // lists one of those statuses as allowed.
                throw new BusinessException(C.R("Processor_ShippingOrderExtraProcessor_000002"));
            }

            // Otherwise the order must be in one of the given statuses, and an empty status list
            // rejects every order. The message names only those allowed codes for which the status
            // setting reports HasProcess, joined with commas, so CheckOrderStatus(OrderStatus.New)
            // shows at most the name of New.
            if (!status.Contains(_order.ORDER_STATUS_SC))
            {
                SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                List<string> statusNameString = new List<string>();
                foreach (var s in status)
                {
                    if (setting.HasProcess(s))
                    {
                        statusNameString.Add(setting.GetDetailName(s.ToString()));
                    }
                }

                throw new BusinessException(string.Format(C.R("Processor_ShippingOrderExtraProcessor_000003"), string.Join(",", statusNameString)));
            }

        }

        /// <summary>
        /// 取消出库单
        /// </summary>
        /// <param name="shippingOrderId">出库单单编号</param>
        public void CancelShippingOrder(string shippingOrderId)
        {
            // Steps run in a fixed order: validate, clear the wave link on the order and its
            // lines, reset the wave process row, recompute the flow and commit, and only after
            // that commit touch the wave itself.
            Init(shippingOrderId);
            //单据已存在
            CheckExist();

            //新建状态订单
            CheckOrderStatus(OrderStatus.New);

            //所属波次
            string waveId = _order.WAVE_ID;
            //出库单取消波次
            _order.IS_WAVE = "N";
            _order.WAVE_ACTION_ID = "";
            // waveId was captured above because WAVE_ID is nulled here, yet the former wave must
            // still be refreshed after the commit.
            _order.WAVE_ID = null;

            AutoFillModelData(_order);
            _repo.Update(_order);

            Details.ForEach(f =>
            {
                f.ZONE_ID = "";
                _repo.Update(f);
            });


            //波次流程
            shipping_process_list p = AllProcess.FirstOrDefault(f => f.EXECUTE_OPSTEP_SC == OrderOptionStep.Wave);
            // An order without a wave row in AllProcess skips this reset; when the row exists it
            // goes back to New with both execution dates cleared.
            if (p != null)
            {
                p.PROCESS_STATUS = ProcessStatus.New;
                p.EXECUTE_E_DATE = null;
                p.EXECUTE_B_DATE = null;
                AutoFillModelData(p);
                _repo.Update(p);
            }


            // p is an element of AllProcess, so its reset status is already in the list handed to
            // GetOperationFlowStatus; moving this line above the reset would compute the flow from
            // the old status.
            Process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_order.SHIPPING_ORDER_ID, Process.ORDER_OPERATION_FLOW, AllProcess, "OT");

            AutoFillModelData(Process);
            _repo.Update(Process);

            // One commit covers the order, its lines and both process rows; the wave_detail
            // deletion below is committed separately afterwards.
            _unitofWork.Commit(true);



            //所属波次不为空
            if (!string.IsNullOrEmpty(waveId))
            {
                //部分情况，不需要删除wavedetail
                if (_isDeleteWaveDetail)
                {
                    // A single wave_detail row for this order is fetched and, if found, deleted
                    // after the order has already been committed out of the wave.
                    wave_detail eentity = _repo.Get<wave_detail>(g => g.SHIPPING_ORDER_ID == shippingOrderId, false);
                    if (eentity != null)
                    {
                        _repo.Delete<wave_detail>(eentity);
                    }

                    _unitofWork.Commit(true);
                }

                // The wave is refreshed by its ID with an empty order ID, whether or not its
                // detail row was deleted.
                _outcommonmethod.UpdateWaveStatus(string.Empty, waveId, null, _unity, true);
            }
        }

        /// <summary>
        /// Runs the wave status update for the loaded order.
        /// </summary>
        public override void Exceute() => Exceute(_order.SHIPPING_ORDER_ID);

        /// <summary>
        /// Takes the loaded order out of its wave.
        /// </summary>
        public override void CancelAll() => CancelShippingOrder(_order.SHIPPING_ORDER_ID);

        /// <summary>
        /// The wave flags of the order are written by CancelShippingOrder itself.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
        }
    }
}
