using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.ShippingOrderExtraProcessor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using static System.Net.Mime.MediaTypeNames;
using SCM.WMS7.Tools.Utils;
using SCM.WMS7.DTO.CustomsDeclaration.HM;
using SCM.WMS7.DTO.CustomsDeclaration.LN;
using Quantum.FrameWorkCore.WebApp;
using SCM.WMS7.DTO.CustomsDeclaration;
using PickProcessor = SCM.WMS7.Service.Common.Processor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库业务处理服务
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 私有属性
        private IWmsWorkContext _unity;

        /// <summary>
        /// 唯独Repo
        /// </summary>
        private CrudRepositoryBase _repo;

        // 唯独UnitOfWork
        private UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// 用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO _user;

        private string _ssid;

        private AllocationProcessor _allocationProc;
        private PickProcessor _pickProc;
        private ShippingProcessor _shippingProc;
        private WaveProcessor _waveProc;
        private ReviewProcessor _reviewProc;
        private WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private OutboundCommonMethod _outboundCommonMethod;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ShippingService _shippingService;

        private InvInfoService _invInfoService;
        private InvMoveService _invMoveService;

        #region 系统设置
        private shipping_order _order;

        private wave _wave;

        private OutboundInfoService _outboundInfoService;

        private bool _isCreateMoveOrder;

        private void SetSysSetting()
        {
            // Setting SYS-10105 is read per owner. Only the value "Y" turns on the move-order
            // path, and a missing setting leaves it off.
            var cc = CacheMethod.GetSetting("SYS-10105", _order.OWNER_ID, _unity);
            if (cc != null)
            {
                if (cc.VALUE == "Y")
                {
                    _isCreateMoveOrder = true;
                }
            }
        }
        #endregion

        /// <summary>
        /// 登陆用户信息
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// 当前的SessionID
        /// </summary>
        private string UserSSID
        {
            get
            {
                if (null == this._ssid)
                    this._ssid = UserContext.GetUserSessionID();
                return this._ssid;
            }
        }

        /// <summary>
        /// 初始化订单相关对象
        /// </summary>
        /// <param name="shipingOrderId"></param>
        public void Init(string shipingOrderId)
        {
            Init(GetOrder(shipingOrderId));
        }

        /// <summary>
        /// 初始化订单相关对象
        /// </summary>
        /// <param name="order"></param>
        public void Init(shipping_order order)
        {
            // The order is replaced only when none is loaded yet or when a different order id is
            // passed. A null argument never clears an order that is already loaded.
            if (_order == null || (order != null && order.SHIPPING_ORDER_ID != _order.SHIPPING_ORDER_ID))
            {
                _order = order;
            }
        }

        /// <summary>
        /// 理货单ID
        /// </summary>
        /// <returns></returns>
        public string InvMoveId
        {
            get
            {
                // This returns an empty string when no move order was created in this call.
                return _invMoveService.Order != null ? _invMoveService.Order.MOVE_ID : "";
            }
        }

        /// <summary>
        /// 检查存在
        /// </summary>
        protected void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <param name="shipingOrderId"></param>
        /// <returns></returns>
        private shipping_order GetOrder(string shipingOrderId)
        {
            return _repo.GetByID<shipping_order>(shipingOrderId);
        }

        private shipping_udf _orderUdf;

        /// <summary>
        /// 订单扩展
        /// </summary>
        private shipping_udf OrderUdf
        {
            get
            {
                if (_orderUdf == null)
                {
                    _orderUdf = _repo.GetByID<shipping_udf>(_order.SHIPPING_ORDER_ID);
                }

                return _orderUdf;
            }
        }

        private List<shipping_pick_detail> _shippingPickDetailList;

        private List<bom_detail> _bomDetailList;

        private decimal _pickQty;

        private location _fromLocModel;

        private string _orderId;

        private string _orderType;

        private string _ownerId;

        private string _skuId;

        private string _checkType;

        private string _bomName;

        private List<string> _existSerials;
        private SerialNOQueryDTO _serialQuery;
        private List<string> _interceptSerials;
        private List<shipping_pick_detail> _pickDetails;
        private BaseInfoService _baseInfoService;
        private InboundInfoService _inboundInfoService;
        private OutboundFunction _outboundFunction;
        private shipping_packing _shippingPackingModel;
        private shipping_packing_detail _shippingPackingDetailModel;
        private shipping_packing_detail_list _shippingPackingDetailListModel;
        private ILoadOrderService _loadOrderService;
        private load_order _loadOrder;
        private List<temp_redirected_pick_detail> _processRedirectedPickDetails;
        private List<owner> _ownerList;
        private ISkuPackService _skuPackService;
        private Dictionary<shipping_pick_detail, decimal> _processPickDic;
        private CreateInvMoveOperation _createInvMoveOperation;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> _unitofWorkWrap;
        private bool _isAutoPicking;
        private bool _isSearchAll;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor _orderPickProc;
        private SonyWebapiOptions _option;
        private bool _isAllZero;
        private string _transactionId;
        private string _fromLoc;
        private string _toLoc;
        private decimal _transferQty;
        private string _fromSkuProperty;
        private string _toSkuProperty;
        private inv_transfer _invtransferModel;
        private List<inv_transfer_detail> _invTransferDetail;
        private List<inv_transfer_pick_detail> _transferPickDetails;
        private List<InvTransferPickDetailQueryDTO> _pickQuery;
        private List<InvMoveDetailEditDTO> _moveDetails;
        private inv_move _invMoveModel;
        private InvMoveEditDTO _moveEdit;
        private SerialNOQueryDTO _serialNoQueryDto;
        private List<inventory_transfer_serial> _invTransferSerial;
        private List<inventory_transfer_serial> _addInvTransferSerials;
        private List<inv_serial> _addInvSerials;
        private string _serialNo;
        private Dictionary<string, string> serialSku;
        private bool _isAssignSerialShip;
        private string _judgeSerialUniqueMode;
        private bool _isBomShipped;
        private string _bomSkuId;
        private string _bomId;
        private decimal _bomQty;
        private bool _isRedirectedPickShipped;
        private List<bom_detail> _bomDetails;
        private List<string> _orderIds;
        private List<v_shipping_list> _orders;
        private List<v_shipping_detail_list> _orderDetails;
        private v_shipping_list _vorder;
        private List<v_shipping_detail_list> _currentOrderDetails;
        private List<ReceiptEditDTO> _receiptEditDtoList;
        private List<object> _receiptList;
        private List<receipt> _receipts;
        private List<v_receipt_detail_list> _receiptDetails;
        private receipt _receipt;
        private List<string> _ownerIds;
        private List<owner_rp_setting> _ownerRpSettings;
        private bool _isPicked;
        private List<do_print_detail> _printDetails;
        private string _caseId;
        private int _scanQty;
        private InvMovePickDetailQueryDTO _invMovePickDetailParam;
        private LotAttributeDTO _skuLot;
        private List<string> _userids;
        private List<vinventory_std> _invList;
        private string _moveType;
        private string _replenishmentAdviceId;

        /// <summary>
        /// 拆单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void CuttingOrder(string shippingOrderId)
        {
            using QuantumLockManagerProxy qlm = QuantumLockManagerProxy.GetQuantumLockManager("CuttingOrder", shippingOrderId);
            // The lock is keyed by the operation name and the order id and scoped to the
            // warehouse. It is held until this method returns, so two cuts of the same order
            // cannot run at once.
            qlm.SetWhId(CommonMethod.GetWhGid(_unity));
            qlm.SetDescrType<SonyOrderOperationDesc>();
            qlm.Lock();
            Init(shippingOrderId);
            CheckExist();
            SetSysSetting();
            //判断是否已经拆单
            if (CheckNotHandle())
            { return; }
            DoCutting();
        }

        /// <summary>
        /// 由于拆分单证任何操作都会影响库存，故直接做事务处理
        /// </summary>
        private void DoCutting()
        {
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                var waveid = _order.WAVE_ID;
                _waveProc.Init(_order);

                //先撤销订单的波次，状态到待波次状态，
                //然后撤销订单分配、拣货信息，然后状态到已分配，先去复核，发运，然后回到已分配，
                //在进行订单的拆分操作。
                #region 按步骤完成订单各ASN的撤销操作
                var procs = new List<ProcessorInfo>
                {
                    new ProcessorInfo() {Processor = _allocationProc ,Status = new List<int>{OrderStatus.PartAllocated,OrderStatus.Allocated },Step = OrderOptionStep.Allocate , IsExec = !_isCreateMoveOrder  },
                    new ProcessorInfo() {Processor = _pickProc,Status = new List<int>{OrderStatus.PartPicked,OrderStatus.Picked },Step = OrderOptionStep.Pick ,IsExec = !_isCreateMoveOrder },
                    new ProcessorInfo() {Processor = _reviewProc,Status = new List<int>{OrderStatus.PartReviewed,OrderStatus.Reviewed},Step = OrderOptionStep.Review, IsExec=true },
                    new ProcessorInfo() {Processor = _shippingProc,Status = new List<int>{  OrderStatus.PartShipped, OrderStatus.Shipped},Step = OrderOptionStep.Shipping , IsExec=true}
                };
                // Processors run from the highest step down, so shipping is undone before review,
                // review before picking, and picking before allocation. Each undo only acts when
                // the order's current status is in that processor's status list, so an order that
                // is only allocated skips the shipping, review and pick steps.
                foreach (var info in procs.OrderByDescending(o => o.Step))
                {
                    // When the move-order setting is on, allocation and pick are left out of this
                    // loop; their stock is handled further down by resetting pick quantities and
                    // building an inventory move order instead.
                    if (info.IsExec && info.Status.Contains(_order.ORDER_STATUS_SC))
                    {
                        //复核撤销
                        if (info.Step == OrderOptionStep.Review)
                        {
                            // Review undo first clears the packing for the whole wave order, and
                            // only then cancels each detail.
                            if (info.Processor is ReviewProcessor rp)
                            {
                                rp.Init(_waveProc.Order);
                                rp.CancelPacking();
                            }
                        }
                        foreach (var detail in _waveProc.Details)
                        {
                            info.Processor.SetProcessData(detail, true, true, _waveProc.Order, true);
                            if (info.Step == OrderOptionStep.Pick)
                            {
                                //item情况下先取消序列号发运中删除序列号
                                if (info.Processor is PickProcessor pick)
                                {
                                    pick.CancelSerialShip();
                                }
                            }

                            info.Processor.CancelAll();
                        }
                    }
                }
                #endregion
                // With the move-order setting on, the picked stock is not returned through
                // allocation cancel. Each allocation's pick rows have PICKED_QTY set to zero and
                // are cancelled. Then an inventory move order is built from the wave's pick
                // details, and only the order is reopened.
                if (_isCreateMoveOrder)
                {
                    foreach (var detail in _waveProc.Details)
                    {
                        //拣货信息清除
                        _pickProc.SetProcessData(detail, true, true, _waveProc.Order, true);
                        var needRecoversSkuLots = _waveProc.PickDetails.Where(o => o.ALLOCATION_ID == detail.ALLOCATION_ID).ToList();
                        // PICKED_QTY is zeroed before Cancel so that those rows count as unpicked
                        // when the cancel runs.
                        needRecoversSkuLots.ForEach(o => o.PICKED_QTY = 0);
                        _pickProc.CancelSerialShip();
                        _pickProc.Cancel(needRecoversSkuLots);
                    }
                    // The move order is created before its details are added, because AddDetails
                    // reads _invMoveService.Order for the header.
                    _invMoveService.SetData(BuildInvMoveInfo(_waveProc.Order, _cacheOwnerInfo.GetOwner(_waveProc.Order.OWNER_ID, false)), true);
                    _invMoveService.AddDetails(BuildInvMoveDetailInfo(_invMoveService.Order, _waveProc.PickDetails));
                    _invMoveService.AddAllocateDetails(false, false);
                    OnlyOrderToOpen(_waveProc.Order, _waveProc.Details, _waveProc.Process, _waveProc.AllProcess);

                }
                //移除
                CancelRollContainer();
                // With false here, the wave detail row is kept while the order is cancelled out of
                // the wave.
                _waveProc.SetIsDeleteWaveDetail(false);
                _waveProc.CancelShippingOrder(_order.SHIPPING_ORDER_ID);
                _outboundInfoService.CancelOrder(new List<object[]>() { new object[] { _order.SHIPPING_ORDER_ID } },
                    _unity, true, null, null, false, true);

                // The unit of work is committed into the open database transaction first, and only
                // then is the transaction committed. If either call throws, the catch block rolls
                // both back.
                _unitofWork.Commit(true);
                transaction.Commit();

                var task = new TaskContext();
                // Order history is written on a background task only after commit, so a failure
                // there cannot undo the cut.
                new ScopedTask(() => { RecordOrderHistoryInBg(_order.SHIPPING_ORDER_ID); }).Start();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                // The rollback covers every change in this transaction, including the move order
                // and the roll container updates. The exception is then thrown again to the
                // caller.
                Rollback(_unitofWork, transaction);
                throw ex;
            }
        }

        /// <summary>
        /// 撤销滚箱
        /// </summary>
        private void CancelRollContainer()
        {
            var currentudf = OrderUdf;
            // When the order has no roll container bound in SO_UDF18, nothing in the wave is
            // touched.
            if (string.IsNullOrEmpty(currentudf.SO_UDF18))
            {
                return;
            }
            currentudf.SO_UDF18 = null;
            currentudf.SO_UDF20 = null;
            _repo.Update(currentudf);
            var wave = _repo.Get<wave>(q => q.WAVE_ID == _order.WAVE_ID, false);
            if (wave == null)
            {
                return;
            }
            var details = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == _order.WAVE_ID, true);
            var orderids = details.Select(s => s.SHIPPING_ORDER_ID).ToList();
            if (string.IsNullOrEmpty(wave.ROLL_CONTAINER_CODE))
            {
                return;
            }
            var currentrollcontainerids = wave.ROLL_CONTAINER_CODE.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only this order is taken out of the wave's order list. The roll codes still held by
            // the other orders become the wave's new ROLL_CONTAINER_CODE, with duplicates and
            // nulls dropped.
            orderids.Remove(_order.SHIPPING_ORDER_ID);
            var udfs = _repo.GetByQuery<shipping_udf>(q => orderids.Contains(q.SHIPPING_ORDER_ID), true);
            var newrollcontainerids = udfs.Select(s => s.SO_UDF18).RemoveNull().Distinct().ToList();
            wave.ROLL_CONTAINER_CODE = string.Join(",", newrollcontainerids.ToArray());
            // A container whose code no longer appears on any other order in the wave is set back
            // to load status "10".
            var cancelRollIds = currentrollcontainerids.Where(w => !newrollcontainerids.Contains(w)).ToList();
            //待移除的滚箱
            if (cancelRollIds.Any())
            {
                _repo.GetByQuery<container>(q => cancelRollIds.Contains(q.CONTAINER_ID), true).ForEach(
                    f =>
                    {
                        f.CONTAINER_LOAD_STATUS_SC = "10";
                        _repo.Update(f);
                    });
            }
            var currentorders = udfs.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).ToList();
            if (currentorders.Any())
            {
                // details.Count still includes this order, so the count minus one is the rest of
                // the wave. If every other order still has both SO_UDF18 and SO_UDF20, the binding
                // status is 30; if only some do, it is 20; if none do, it is 10. For example, 5
                // wave details with 4 bound orders gives 30, and with 2 bound orders gives 20.
                if (currentorders.Count == (details.Count - 1))
                {
                    wave.ROLL_CONTAINER_BINDING_STATUS = 30;
                }
                else
                {
                    wave.ROLL_CONTAINER_BINDING_STATUS = 20;
                }
            }
            else
            {
                wave.ROLL_CONTAINER_BINDING_STATUS = 10;
            }
            _repo.Update(wave);
        }

        /// <summary>
        /// 判断是否抽单或者已经拆单
        /// </summary>
        /// <returns></returns>
        private bool CheckNotHandle()
        {
            // Anything not flagged IS_CANCEL = "Y" counts as nothing to do, just like cancelled,
            // closed or shipped orders.
            if (_order.IS_CANCEL != "Y" || _order.ORDER_STATUS_SC == CommonStatus.Cancelled || _order.ORDER_STATUS_SC == CommonStatus.Closed
                || _order.ORDER_STATUS_SC == OrderStatus.PartShipped || _order.ORDER_STATUS_SC == OrderStatus.Shipped)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 检查订单的状态
        /// </summary>
        /// <param name="status"></param>
        public void CheckOrderStatus(params int[] status)
        {
            if (_order.ORDER_STATUS_SC == CommonStatus.Cancelled || _order.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(C.R("Processor_ShippingOrderExtraProcessor_000002"));
            }
            // The error message lists only the statuses that the status code setting knows about.
            if (!status.Contains(_order.ORDER_STATUS_SC))
            {
                var codeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                var names = new List<string>();
                foreach (var s in status)
                {
                    if (codeSetting.HasProcess(s))
                    {
                        names.Add(codeSetting.GetDetailName(s.ToString()));
                    }
                }
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000202"), string.Join(",", names)));
            }
        }

        /// <summary>
        /// 波次作业撤销订单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void WaveRecallOrder(string shippingOrderId)
        {
            using QuantumLockManagerProxy qlm = QuantumLockManagerProxy.GetQuantumLockManager("WaveRecallOrder", shippingOrderId);
            qlm.SetWhId(CommonMethod.GetWhGid(_unity));
            qlm.SetDescrType<SonyOrderOperationDesc>();
            qlm.Lock();
            Init(shippingOrderId);
            // Only orders in New, Allocated or Picked status can be recalled. Cancelled or closed
            // orders fail first with their own message.
            CheckOrderStatus(OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked);
            CheckSerialShip();
            CheckWaveInfo();
            DoRecallOrder();
        }

        /// <summary>
        /// 检查订单发运信息
        /// </summary>
        private void CheckWaveInfo()
        {
            var wave = _repo.GetByID<wave>(_order.WAVE_ID);
            if (wave != null && "Y".Equals(wave.WAVE_UDF6))
            {
                throw new BusinessException("非标准波次模板生成的波次单,不能抽单");
            }
            List<string> status = new List<string>() { WaveStatus.Allocated.ToString(), WaveStatus.PartPicked.ToString() };
            // A wave that is Allocated or PartPicked and has WAVE_UDF3 set to "Y" or "P" is
            // blocked, because it holds stock from the automated warehouse.
            if (wave != null && new List<string>() { "Y", "P" }.Contains(wave.WAVE_UDF3) && status.Contains(wave.WAVE_STATUS_SC))// 波次分配包含立库库存，不允许抽单
            {
                throw new BusinessException("波次分配包含立库库存，不允许抽单");
            }
        }

        /// <summary>
        /// 获取序列号历史
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        private List<shipping_serial_detail_history> GetSerialHistorys(string shippingOrderId)
        {
            return _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                        .ToList();
        }

        /// <summary>
        /// 获取订单对应的序列号
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        private List<shipping_pick_detail> GetPickDetails(string shippingOrderId)
        {
            return _repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }


        /// <summary>
        /// 检查序列号发运
        /// </summary>
        private void CheckSerialShip()
        {
            decimal temp = 0;
            // Any serial shipment history, or any pick row whose PICK_UDF2 parses as a number
            // greater than 0, blocks the recall. Values that do not parse are ignored.
            if (GetSerialHistorys(_order.SHIPPING_ORDER_ID).Any() || GetPickDetails(_order.SHIPPING_ORDER_ID).Any(a => decimal.TryParse(a.PICK_UDF2, out temp) && temp > 0))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000203"));
            }
        }

        /// <summary>
        /// 执行撤销订单
        /// </summary>
        private void DoRecallOrder()
        {
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                var waveid = _order.WAVE_ID;
                _waveProc.Init(_order);

                // A picked order has its picks reversed into an inventory move order and then
                // reopens. A new order needs no stock reversal. Any other status goes through
                // CancelToOpen.
                if (_waveProc.Order.ORDER_STATUS_SC == OrderStatus.Picked)
                {
                    foreach (var detail in _waveProc.Details)
                    {
                        _pickProc.SetProcessData(detail, true, true, _waveProc.Order, true);
                        var needRecoversSkuLots = _waveProc.PickDetails.Where(o => o.ALLOCATION_ID == detail.ALLOCATION_ID).ToList();
                        needRecoversSkuLots.ForEach(o => o.PICKED_QTY = 0);
                        // SkipStep is set to New so that this pick cancel takes the order back
                        // only as far as the pick step.
                        _pickProc.SkipStep = OrderOptionStep.New;
                        _pickProc.Cancel(needRecoversSkuLots);
                    }
                    _invMoveService.SetData(BuildInvMoveInfo(_waveProc.Order, _cacheOwnerInfo.GetOwner(_waveProc.Order.OWNER_ID, false)), true);
                    _invMoveService.AddDetails(BuildInvMoveDetailInfo(_invMoveService.Order, _waveProc.PickDetails));
                    _invMoveService.AddAllocateDetails(false, false);
                    OnlyOrderToOpen(_waveProc.Order, _waveProc.Details, _waveProc.Process, _waveProc.AllProcess);
                }
                else if (_waveProc.Order.ORDER_STATUS_SC != OrderStatus.New)
                {
                    _shippingService.CancelToOpen(_order.SHIPPING_ORDER_ID);
                }
                // The wave id was captured before the processors ran, so the order-to-wave
                // relation is recorded against the wave the order was taken from.
                RecordWaveOrderRelation(_order, waveid);
                //移除
                CancelRollContainer();
                _waveProc.CancelShippingOrder(_order.SHIPPING_ORDER_ID);

                _unitofWork.Commit(true);
                transaction.Commit();

                var task = new TaskContext();
                new ScopedTask(() => { RecordOrderHistoryInBg(_order.SHIPPING_ORDER_ID); }).Start();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                Rollback(_unitofWork, transaction);
                throw ex;
            }
        }
        #endregion
    }

}
