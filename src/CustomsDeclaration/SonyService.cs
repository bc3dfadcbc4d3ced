/*
 * Handles customs-declaration outbound orders: splitting (cutting) a cancelled order out of its
 * wave, recalling an order from a wave, picking goods into shipping containers, updating carton
 * types on load orders, and turning staged rows of cstms_inv_num into shipping orders.
 * CuttingOrder and WaveRecallOrder first take a named lock, load the order through Init, and check
 * it. They then run their undo steps inside one database transaction that spans the shared
 * processors resolved in the constructor. The two container pick methods take a short check lock,
 * then a retrying named lock, then a read-committed transaction, in that order.
 * SaveTempDataToShippingOrder saves master data once and then saves or cancels each order in its
 * own transaction, collecting one SyncResult per order.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Sony;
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
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Text;
using SCM.WMS7.DTO.Other;
using ReviewProcessor = SCM.WMS7.Service.Common.Processor.ReviewProcessor;
using WaveProcessor = SCM.WMS7.Service.Common.Processor.ShippingOrderExtraProcessor.WaveProcessor;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.AllocationProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.ShippingProcessor;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库业务处理服务
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 私有属性
        /// <summary>
        /// Work context every dependency is resolved from; it is also passed on to cache lookups,
        /// code settings and the services that need it.
        /// </summary>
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

        /// <summary>
        /// Backing field for UserSSID; it stays null until the first read.
        /// </summary>
        private string _ssid;

        private AllocationProcessor _allocationProc;
        private PickProcessor _pickProc;
        private ShippingProcessor _shippingProc;
        private WaveProcessor _waveProc;
        private ReviewProcessor _reviewProc;
        /// <summary>
        /// Warehouse configuration; its WH_GID is written into operation error logs during the
        /// import.
        /// </summary>
        private WHConfigQueryDTO _whModel;
        private NextNumGenService _nextNumberGenService;
        private OutboundCommonMethod _outboundCommonMethod;
        private CacheOwnerInfo _cacheOwnerInfo;
        private ShippingService _shippingService;

        private InvInfoService _invInfoService;
        private InvMoveService _invMoveService;

        #region 系统设置
        /// <summary>
        /// The order that cutting and recall work on. Only Init sets it, and SetSysSetting,
        /// CheckExist, CheckNotHandle, CheckOrderStatus, OrderUdf and CancelRollContainer all read
        /// it.
        /// </summary>
        private shipping_order _order;

        private wave _wave;

        private OutboundInfoService _outboundInfoService;

        /// <summary>
        /// SetSysSetting only ever sets this to true. When true, DoCutting does not undo allocation
        /// and pick through the processors and instead rebuilds the picked goods as an inventory
        /// move order.
        /// </summary>
        private bool _isCreateMoveOrder;

        /// <summary>
        /// Needs _order to be set, because the setting is looked up per owner through
        /// _order.OWNER_ID.
        /// </summary>
        private void SetSysSetting()
        {
            // If the cache returns no setting, _isCreateMoveOrder keeps its current value.
            var cc = CacheMethod.GetSetting("SYS-10105", _order.OWNER_ID, _unity);
            if (cc != null)
            {
                // Only the exact value "Y" switches the move-order path on; any other value leaves
                // the flag as it is.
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
            // The user is fetched once from UserContext and reused for the life of this service
            // instance.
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
            // The session id is likewise fetched once and cached in _ssid.
            get
            {
                if (null == this._ssid)
                    this._ssid = UserContext.GetUserSessionID();
                return this._ssid;
            }
        }

        /// <summary>
        /// Resolves the services and processors the operations below share from the work context.
        /// </summary>
        public SonyService(IWmsWorkContext unity)
        {
            // Each processor and service is resolved once here and shared by all calls on this
            // instance. State held inside them, such as the wave, details and pick details loaded
            // by _waveProc.Init, therefore carries from one step of an operation to the next.
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            _unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            _whModel = unity.Resolve<WHConfigQueryDTO>();
            _allocationProc = unity.Resolve<AllocationProcessor>();
            _pickProc = unity.Resolve<PickProcessor>();
            _shippingProc = unity.Resolve<ShippingProcessor>();
            _waveProc = unity.Resolve<WaveProcessor>();
            _reviewProc = unity.Resolve<ReviewProcessor>();
            // This is the order-level pick processor, a different type from the PickProcessor
            // alias held in _pickProc.
            _orderPickProc = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _shippingService = unity.Resolve<ShippingService>();
            _invInfoService = unity.Resolve<InvInfoService>();
            _invMoveService = unity.Resolve<InvMoveService>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _baseInfoService = unity.Resolve<BaseInfoService>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
            _outboundFunction = unity.Resolve<OutboundFunction>();
            _loadOrderService = unity.Resolve<ILoadOrderService>();
            _skuPackService = unity.Resolve<ISkuPackService>();
        }

        /// <summary>
        /// 初始化订单相关对象
        /// </summary>
        /// <param name="shipingOrderId"></param>
        public void Init(string shipingOrderId)
        {
            // Loads the order by id, then applies the replacement rule of the overload below.
            Init(GetOrder(shipingOrderId));
        }

        /// <summary>
        /// 初始化订单相关对象
        /// </summary>
        /// <param name="order"></param>
        public void Init(shipping_order order)
        {
            // The loaded order is replaced only when none is loaded yet, or when a non-null order
            // with a different id is passed. For example, with order A loaded, Init(B) switches to
            // B, but Init(null) and a fresh copy of A both keep the existing instance.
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
                // Returns an empty string while _invMoveService holds no move order, for example
                // after a path that never called SetData on it.
                return _invMoveService.Order != null ? _invMoveService.Order.MOVE_ID : "";
            }
        }

        /// <summary>
        /// 检查存在
        /// </summary>
        protected void CheckExist()
        {
            // Guards operations that read _order, because Init stores whatever the lookup returns,
            // including null.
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
            // Primary-key lookup; the result may be null, which CheckExist turns into a business
            // error.
            return _repo.GetByID<shipping_order>(shipingOrderId);
        }

        /// <summary>
        /// Cache behind OrderUdf; it is filled on the first read.
        /// </summary>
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
                    // shipping_udf rows share the order's key, so the extension row is fetched by
                    // SHIPPING_ORDER_ID.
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
            // The lock is named per order id and scoped to the current warehouse, so two cuttings
            // of the same order cannot overlap. The using declaration keeps it until the method
            // returns.
            qlm.SetWhId(CommonMethod.GetWhGid(_unity));
            qlm.SetDescrType<SonyOrderOperationDesc>();
            // The lock is taken before the order is loaded, so the status checks below see the
            // state left by any earlier holder.
            qlm.Lock();
            Init(shippingOrderId);
            CheckExist();
            // Reads the per-owner setting, which requires _order, so it must come after Init and
            // CheckExist.
            SetSysSetting();
            //判断是否已经拆单
            if (CheckNotHandle())
            { return; }
            // Reached only for orders flagged IS_CANCEL = "Y" that are not yet cancelled, closed,
            // part-shipped or shipped.
            DoCutting();
        }

        /// <summary>
        /// 由于拆分单证任何操作都会影响库存，故直接做事务处理
        /// </summary>
        private void DoCutting()
        {
            // Every undo step below runs in this single transaction, so a failure in any processor
            // rolls back all of them.
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                var waveid = _order.WAVE_ID;
                // Loads the wave-side order, details and pick details into _waveProc. Every later
                // loop reads them from there, not from _order.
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
                // Entries are processed from the highest Step value down, so later stages are
                // undone before the ones they depend on.
                foreach (var info in procs.OrderByDescending(o => o.Step))
                {
                    // A processor runs only if the order's current status is in its list. For
                    // example, with the setting off, a Picked order matches only the pick entry.
                    if (info.IsExec && info.Status.Contains(_order.ORDER_STATUS_SC))
                    {
                        //复核撤销
                        if (info.Step == OrderOptionStep.Review)
                        {
                            // Packing is cancelled once per order, before the per-detail review
                            // cancels below.
                            if (info.Processor is ReviewProcessor rp)
                            {
                                rp.Init(_waveProc.Order);
                                rp.CancelPacking();
                            }
                        }
                        // Each wave detail is loaded into the processor before CancelAll, so the
                        // cancel always acts on one detail at a time.
                        foreach (var detail in _waveProc.Details)
                        {
                            info.Processor.SetProcessData(detail, true, true, _waveProc.Order, true);
                            if (info.Step == OrderOptionStep.Pick)
                            {
                                //item情况下先取消序列号发运中删除序列号
                                if (info.Processor is PickProcessor pick)
                                {
                                    // Serial-number shipping records are removed before the pick
                                    // is cancelled for that detail.
                                    pick.CancelSerialShip();
                                }
                            }

                            info.Processor.CancelAll();
                        }
                    }
                }
                #endregion
                // In the move-order path, picks are reversed without the allocation and pick
                // processors, and the picked stock is re-recorded as an inventory move order.
                if (_isCreateMoveOrder)
                {
                    foreach (var detail in _waveProc.Details)
                    {
                        //拣货信息清除
                        _pickProc.SetProcessData(detail, true, true, _waveProc.Order, true);
                        // Each detail's own pick lines are matched through ALLOCATION_ID, and
                        // PICKED_QTY is zeroed before Cancel receives them.
                        var needRecoversSkuLots = _waveProc.PickDetails.Where(o => o.ALLOCATION_ID == detail.ALLOCATION_ID).ToList();
                        needRecoversSkuLots.ForEach(o => o.PICKED_QTY = 0);
                        _pickProc.CancelSerialShip();
                        _pickProc.Cancel(needRecoversSkuLots);
                    }
                    // The move header is built from the wave order and its owner (the false
                    // argument is passed to GetOwner). The details come from the same pick lines,
                    // and allocation then runs on the new move.
                    _invMoveService.SetData(BuildInvMoveInfo(_waveProc.Order, _cacheOwnerInfo.GetOwner(_waveProc.Order.OWNER_ID, false)), true);
                    _invMoveService.AddDetails(BuildInvMoveDetailInfo(_invMoveService.Order, _waveProc.PickDetails));
                    _invMoveService.AddAllocateDetails(false, false);
                    // Hands the wave processor's order, details and process state to
                    // OnlyOrderToOpen after the move order is in place.
                    OnlyOrderToOpen(_waveProc.Order, _waveProc.Details, _waveProc.Process, _waveProc.AllProcess);

                }
                //移除
                CancelRollContainer();
                _waveProc.SetIsDeleteWaveDetail(false);
                _waveProc.CancelShippingOrder(_order.SHIPPING_ORDER_ID);
                // After the order is removed from the wave, it is cancelled through the outbound
                // service with the fixed flag arguments shown.
                _outboundInfoService.CancelOrder(new List<object[]>() { new object[] { _order.SHIPPING_ORDER_ID } },
                    _unity, true, null, null, false, true);

                // Tracked changes are saved into the open transaction first. Committing the
                // transaction then makes all steps permanent together.
                _unitofWork.Commit(true);
                transaction.Commit();

                var task = new TaskContext();
                // History is recorded on a background task only after the commit, so it runs
                // outside the transaction and cannot roll it back.
                new ScopedTask(() => { RecordOrderHistoryInBg(_order.SHIPPING_ORDER_ID); }).Start();
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                // Any failure is logged, the unit of work and transaction are rolled back, and the
                // exception is raised again to the caller.
                Rollback(_unitofWork, transaction);
                throw ex;
            }
        }

        /// <summary>
        /// 撤销滚箱
        /// </summary>
        private void CancelRollContainer()
        {
            // OrderUdf loads the extension row of _order on first use.
            var currentudf = OrderUdf;
            // An empty SO_UDF18 means the order holds no roll-container binding, so nothing needs
            // releasing.
            if (string.IsNullOrEmpty(currentudf.SO_UDF18))
            {
                return;
            }
            // Both binding fields are cleared, because the status count below treats an order as
            // bound only when both are set.
            currentudf.SO_UDF18 = null;
            currentudf.SO_UDF20 = null;
            _repo.Update(currentudf);
            // Without a wave record, only the order's own fields are cleared.
            var wave = _repo.Get<wave>(q => q.WAVE_ID == _order.WAVE_ID, false);
            if (wave == null)
            {
                return;
            }
            var details = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == _order.WAVE_ID, true);
            var orderids = details.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // If the wave holds no container codes, there is nothing to rebuild; the cleared udf
            // is still pending save.
            if (string.IsNullOrEmpty(wave.ROLL_CONTAINER_CODE))
            {
                return;
            }
            var currentrollcontainerids = wave.ROLL_CONTAINER_CODE.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // The current order is dropped from the wave's order list, so only the orders that
            // stay in the wave decide the new codes.
            orderids.Remove(_order.SHIPPING_ORDER_ID);
            var udfs = _repo.GetByQuery<shipping_udf>(q => orderids.Contains(q.SHIPPING_ORDER_ID), true);
            // The new code list is the other orders' SO_UDF18 values, with nulls removed by
            // RemoveNull and duplicates dropped.
            var newrollcontainerids = udfs.Select(s => s.SO_UDF18).RemoveNull().Distinct().ToList();
            wave.ROLL_CONTAINER_CODE = string.Join(",", newrollcontainerids.ToArray());
            // Codes that no remaining order uses are released. For example, a wave holding "A,B,C"
            // whose other orders use A and C releases B.
            var cancelRollIds = currentrollcontainerids.Where(w => !newrollcontainerids.Contains(w)).ToList();
            //待移除的滚箱
            if (cancelRollIds.Any())
            {
                _repo.GetByQuery<container>(q => cancelRollIds.Contains(q.CONTAINER_ID), true).ForEach(
                    f =>
                    {
                        // Each released container gets load status "10".
                        f.CONTAINER_LOAD_STATUS_SC = "10";
                        _repo.Update(f);
                    });
            }
            // Counts remaining orders that hold both binding fields. Example: a wave of 4 details
            // leaves 3 other orders; 3 bound gives 30, 1 or 2 bound gives 20, and none gives 10.
            var currentorders = udfs.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).ToList();
            if (currentorders.Any())
            {
                // details.Count - 1 is the number of orders left after removing the current one,
                // so equality means every remaining order is bound.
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
            // Returns true (skip) when the order is not flagged for cancellation, or already
            // cancelled, closed, part-shipped or shipped. CuttingOrder then returns without
            // changing anything.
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
            // Cancelled and closed orders get their own message before the allowed-status check.
            if (_order.ORDER_STATUS_SC == CommonStatus.Cancelled || _order.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(C.R("Processor_ShippingOrderExtraProcessor_000002"));
            }
            // Any status outside the allowed list fails, and the message names the allowed
            // statuses.
            if (!status.Contains(_order.ORDER_STATUS_SC))
            {
                var codeSetting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                var names = new List<string>();
                foreach (var s in status)
                {
                    // Only statuses the code setting knows are named. An allowed status missing
                    // from SHIPPING_ORDER_STATUS is left out of the message but still accepted.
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
            // Same per-order, per-warehouse locking as CuttingOrder, but under a different lock
            // name.
            qlm.SetWhId(CommonMethod.GetWhGid(_unity));
            qlm.SetDescrType<SonyOrderOperationDesc>();
            qlm.Lock();
            Init(shippingOrderId);
            // Recall is allowed only from New, Allocated or Picked.
            CheckOrderStatus(OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked);
            // Runs before any change, so orders with serial-number shipping data are rejected
            // while nothing has been touched yet.
            CheckSerialShip();
            // Blocks recall for waves from the non-standard template and for allocated or
            // part-picked waves that include the WAVE_UDF3 case.
            CheckWaveInfo();
            DoRecallOrder();
        }

        /// <summary>
        /// 检查订单发运信息
        /// </summary>
        private void CheckWaveInfo()
        {
            // If the order has no wave record, both checks are skipped.
            var wave = _repo.GetByID<wave>(_order.WAVE_ID);
            if (wave != null && "Y".Equals(wave.WAVE_UDF6))
            {
                throw new BusinessException("非标准波次模板生成的波次单,不能抽单");
            }
            // The allowed statuses are compared as strings, because WAVE_STATUS_SC is held as a
            // string.
            List<string> status = new List<string>() { WaveStatus.Allocated.ToString(), WaveStatus.PartPicked.ToString() };
            // Recall is blocked only when WAVE_UDF3 is "Y" or "P" and the wave is still Allocated
            // or PartPicked; other statuses pass.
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
            // Any history row for the order counts as serial-number shipping in CheckSerialShip.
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
            // Fails if there is serial history, or if any pick line's PICK_UDF2 parses as a number
            // above zero. For example, "2" blocks the recall, but "", "0" or non-numeric text do
            // not.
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
            // As in DoCutting, all recall steps share one transaction and roll back together.
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                // The wave id is read from _order before any step runs and is passed to
                // RecordWaveOrderRelation afterwards.
                var waveid = _order.WAVE_ID;
                _waveProc.Init(_order);

                // A Picked order has its picks reversed and its stock rebuilt as an inventory move
                // order, the same way as the move-order path of DoCutting.
                if (_waveProc.Order.ORDER_STATUS_SC == OrderStatus.Picked)
                {
                    foreach (var detail in _waveProc.Details)
                    {
                        _pickProc.SetProcessData(detail, true, true, _waveProc.Order, true);
                        var needRecoversSkuLots = _waveProc.PickDetails.Where(o => o.ALLOCATION_ID == detail.ALLOCATION_ID).ToList();
                        // PICKED_QTY is zeroed on the detail's pick lines before Cancel, the same
                        // as in DoCutting.
                        needRecoversSkuLots.ForEach(o => o.PICKED_QTY = 0);
                        // SkipStep is set to New before each Cancel in this recall path.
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
                    // An Allocated order goes back to open through ShippingService. A New order
                    // needs no undo and falls through both branches.
                    _shippingService.CancelToOpen(_order.SHIPPING_ORDER_ID);
                }
                // The order's relation to its former wave is recorded before the order is removed
                // from that wave.
                RecordWaveOrderRelation(_order, waveid);
                //移除
                CancelRollContainer();
                _waveProc.CancelShippingOrder(_order.SHIPPING_ORDER_ID);

                _unitofWork.Commit(true);
                transaction.Commit();

                var task = new TaskContext();
                // Background history recording starts only after both commits.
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

        /// <summary>
        /// 波次界面-批量捡货自动分配存在码单的拣货单
        /// </summary>
        /// <param name="waveQueryDtoList"></param>
        public List<WaveQueryDTO> CalcWaveHasSuit(List<WaveQueryDTO> waveQueryDtoList)
        {
            // Null or empty input is returned as it is.
            if (waveQueryDtoList == null || !waveQueryDtoList.Any())
            {
                return waveQueryDtoList;
            }
            var waveIds = waveQueryDtoList.Select(p => p.WAVE_ID).Distinct().ToList();
            //一次性获取所有出库单、拣货单
            Dictionary<string, List<string>> waveOrderIdsDict = _repo.GetByQuery<wave_detail>(p => waveIds.Contains(p.WAVE_ID)).GroupBy(g => g.WAVE_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());

            List<string> shippingOrderIds = waveOrderIdsDict.Values.SelectMany(p => p).ToList();
            // The lots of every order are also loaded in one query, then filtered in memory per
            // wave.
            var allLots = _repo.GetByQuery<shipping_detail_lot>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID));

            foreach (var wave in waveQueryDtoList)
            {
                // The flag is reset first, so a wave with no details or no lots reports false.
                wave.IS_HAVE_SUIT = false;
                if (waveOrderIdsDict.ContainsKey(wave.WAVE_ID))
                {
                    var tempIds = waveOrderIdsDict[wave.WAVE_ID];
                    var lots = allLots.Where(p => tempIds.Contains(p.SHIPPING_ORDER_ID));
                    if (lots != null && lots.Any())
                    {
                        // A wave counts as holding a suit when any lot of its orders has a
                        // non-empty LOT_ATTR01. For example, two orders with lots "", "" and "",
                        // "X" give true.
                        var suit = lots.Any(h => !string.IsNullOrEmpty(h.LOT_ATTR01));
                        if (suit)
                        {
                            wave.IS_HAVE_SUIT = true;
                        }
                    }
                }
            }
            return waveQueryDtoList;
        }

        /// <summary>
        /// 发货容器操作加全局锁
        /// </summary>
        /// <param name="shippingContainerId"></param>
        private void ShippingContainerAllReviewLock(string shippingContainerId)
        {
            // The lock is named by shipping container and retried once, with expiry 10 and
            // related-condition checking turned on.
            using (var lockMgr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                try
                {
                    lockMgr.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockMgr.SetExpireTime(10);
                    lockMgr.SetRelatedCondition(true);
                    // The lock manager is disposed when the using block ends, right after Lock
                    // returns and before any pick work starts. A lock failure propagates to the
                    // caller.
                    lockMgr.Lock();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 校验扫描数量
        /// </summary>
        private void CheckScanQty()
        {
            // _scanQty, _caseId, _skuId and _orderId must be set before this is called; zero
            // parsed quantity is rejected first.
            if (_scanQty == 0)
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "],序列号解析验证失败"));
            }
            // The remaining quantity is summed over all matching print lines. For example, QTY
            // 10/SCAN 6 plus QTY 5/SCAN 5 leaves 4, so a scan of 5 fails and a scan of 4 passes.
            if (_printDetails.Sum(n => n.QTY - n.SCAN_QTY) < _scanQty)
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "],解析数量大于未扫描数量"));
            }
        }

        /// <summary>
        /// 发货容器关联整箱码单拣货
        /// </summary>
        /// <param name="shippingContainerId">发货容器ID</param>
        public void ShippingContainerSuitPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId)
        {
            // Loads the BOM components of the suit SKU for the given owner; CheckBomDetailExist
            // then validates that list.
            _bomDetailList = _repo.GetByQuery<bom_detail>(p => p.OWNER_ID == pickSku.OwnerID && p.SKU_ID == pickSku.SkuId);
            CheckBomDetailExist(_bomDetailList);//检查下这个套件是否已经维护了子件


            var needPickSkus = new List<ShippingContainerPickSkuDTO>();
            //按照子件 循环找到符合条件的 出库明细码单行
            var lineIds = _repo.GetQueryableByQuery<shipping_detail_lot>(p => p.SHIPPING_ORDER_ID == shippingOrderId && !string.IsNullOrEmpty(p.LOT_ATTR01) && p.LOT_ATTR01 == pickSku.SkuId, false).Select(p => p.LINE_ID).Distinct().ToList();

            // Only pick lines on those order lines are used to match components.
            var shippingPickDetailies = _repo.GetByQuery<shipping_pick_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(p.ORDER_LINE_ID.Value)).ToList();
            foreach (var bomItem in _bomDetailList)
            {
                // Each component is picked at BOM quantity times suit quantity. For example,
                // BOM_QTY 2 for 3 suits picks 6.
                var comPqty = bomItem.BOM_QTY * pickSku.Qty;
                var pickSkuDto = new ShippingContainerPickSkuDTO();
                pickSkuDto.OwnerID = pickSku.OwnerID;
                pickSkuDto.SkuId = bomItem.COMPONENT_SKU_ID;
                pickSkuDto.Qty = comPqty;

                //添加对应套件的OrderLineId
                var tempIds = shippingPickDetailies.Where(p => p.MATERIAL_SKU_ID == bomItem.COMPONENT_SKU_ID).Select(p => p.PICK_DETAIL_GID.ToString()).ToList();
                // A component with no matching pick line fails the whole call before any lock or
                // transaction is taken.
                if (tempIds == null || !tempIds.Any())
                {
                    throw new BusinessException(C.R("主件[" + pickSku.SkuId + "]子件[" + bomItem.COMPONENT_SKU_ID + "]订单" + shippingOrderId + "未找到符合条件的拣货明细"));
                }
                pickSkuDto.PickIds = tempIds;
                needPickSkus.Add(pickSkuDto);
            }
            // The short check lock runs only after all components have been resolved.
            ShippingContainerAllReviewLock(shippingContainerId);
            // The description carries the LPN and ToLPN values, each followed by a comma, for
            // example "LPN:L1,ToLPN:L2,". It is passed into the pick lock below.
            string description = string.Empty;
            if (pickSku != null)
            {
                if (!string.IsNullOrEmpty(pickSku.LPN))
                {
                    description = description + "LPN:" + pickSku.LPN + ",";
                }
                if (!string.IsNullOrEmpty(pickSku.ToLPN))
                {
                    description = description + "ToLPN:" + pickSku.ToLPN + ",";
                }

            }
            var containerService = new ShippingContainerService(_unity);
            // The pick lock is per container with three retries. The suit SKU and order id go into
            // the lock call along with the description.
            using (var lockMgr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, pickSku?.SkuId, shippingOrderId, description))
            {
                lockMgr.SetWhId(CommonMethod.GetWhGid(_unity));
                // With an empty container id, the lock manager is still created but Lock is never
                // called.
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    lockMgr.Lock();
                }
                using (var qAtom = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId, null, 10))
                {
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The atomic counter for the container is initialised and incremented
                            // inside the try, so a failure there also rolls the transaction back.
                            qAtom.Init(shippingContainerId, null, 5);
                            qAtom.SetWhId(CommonMethod.GetWhGid(_unity)); // 设置仓库
                            qAtom.Increment();

                            foreach (var skuQty in needPickSkus)
                            {
                                // The container service is reset for every component, then
                                // attached and picked for that component's quantity.
                                containerService.SetData(shippingContainerId, customerId);
                                if (!string.IsNullOrEmpty(waveId))
                                {
                                    // Wave mode restricts picking to all orders of the wave.
                                    // Without a wave, only the given order is used; with neither,
                                    // no restriction is set.
                                    var pickOrderIds = _unity.Resolve<IShippingWaveService>()
                                        .GetDetails(waveId)
                                        .Select(n => n.SHIPPING_ORDER_ID).ToList();
                                    containerService.SetPickShippingOrderIds(pickOrderIds);
                                }
                                else if (!string.IsNullOrEmpty(shippingOrderId))
                                {
                                    containerService.SetPickShippingOrderIds(new List<string>() { shippingOrderId });
                                }
                                containerService.OnlyAttachContainer();
                                containerService.Pick(skuQty, false);
                            }
                            IShippingOperationService ShippingOperationService = _unity.Resolve<IShippingOperationService>();
                            // One operation record is added for the container, with the resource
                            // keys and format shown, and inserted before the commit.
                            ShippingOperationService.AddOperationInfoNew(
                                   new List<string>() { shippingContainerId },
                                   string.Empty,
                                   "WebApiService_000229",
                                   "{1}:{2}",
                                "WebApiService_000246,WebApiService_000247",
                                "SHIPPING_CONTAINER",
                                CommonMethod.GetWhGid(_unity)
                                );
                            ShippingOperationService.InsertOperation(null);
                            tran.Commit();

                            // Container volume and weight are recomputed on a background task
                            // after the commit, so a slow recompute does not hold the transaction.
                            var task = new TaskContextWithWh(_unity);//处理重算集装箱称重和材积
                            new ScopedTask(() =>
                            {
                                //重算材积
                                ShippingContainersByContainerBusiness.NewInstance(task).CalThradHandle(new List<ShippingContainer>() { new ShippingContainer() { SHIPPING_CONTAINER_ID = shippingContainerId } });
                                //重算重量
                                ShippingContainersByWeightBusiness.NewInstance(task).CalThradHandle(new List<ShippingContainer>() { new ShippingContainer() { SHIPPING_CONTAINER_ID = shippingContainerId } });
                            }).Start();
                        }
                        catch (Exception e)
                        {
                            // A failing rollback is only logged, and the original pick exception
                            // is raised again.
                            try
                            {
                                tran.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogDebug(ex2.Message);
                            }
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 发货容器关联单拣货: the plain-SKU twin of ShippingContainerSuitPickAttach - picks pickSku
        /// into the container from the wave's (or else the order's) picks in one transaction.
        /// </summary>
        public void ShippingContainerPickAttach(string customerId, string waveId, string shippingContainerId, ShippingContainerPickSkuDTO pickSku, string shippingOrderId)
        {
            // Same check-lock, pick-lock and transaction order as the suit variant. It has no
            // atomic counter, operation record or background recompute.
            ShippingContainerAllReviewLock(shippingContainerId);
            var containerService = new ShippingContainerService(_unity);
            using (var lockMgr = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", shippingContainerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, pickSku?.SkuId, shippingOrderId))
            {
                lockMgr.SetWhId(CommonMethod.GetWhGid(_unity));
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    lockMgr.Lock();
                }
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        containerService.SetData(shippingContainerId, customerId);
                        if (!string.IsNullOrEmpty(waveId))
                        {
                            // Wave mode limits picking to all orders in the wave; otherwise only
                            // the given order is used.
                            containerService.SetPickShippingOrderIds(_unity.Resolve<IShippingWaveService>().GetDetails(waveId).Select(n => n.SHIPPING_ORDER_ID).ToList());
                        }
                        else if (!string.IsNullOrEmpty(shippingOrderId))
                        {
                            containerService.SetPickShippingOrderIds(new List<string>() { shippingOrderId });
                        }
                        containerService.OnlyAttachContainer();
                        containerService.Pick(pickSku, false);
                        tran.Commit();
                    }
                    catch (Exception)
                    {
                        // The rollback runs before the rethrow, and throw; keeps the original
                        // exception.
                        tran.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 查询打印关系明细数据
        /// </summary>
        private void GetPrintDetail()
        {
            // Print lines are matched on the order's EXTERNAL_ORDER_ID, the current SKU and the
            // case id held in DETAIL_UDF11. It needs _order, _skuId and _caseId set first.
            _printDetails = _repo.GetByQuery<do_print_detail>(n => n.EXTERNAL_ORDER_ID == _order.EXTERNAL_ORDER_ID && n.SKU_ID == _skuId && n.DETAIL_UDF11 == _caseId);
        }

        /// <summary>
        /// 校验打印明细数据
        /// </summary>
        private void CheckPrindDetail()
        {
            // Run after GetPrintDetail; an empty match means the order, case and SKU combination
            // has no print data.
            if (!_printDetails.Any())
            {
                throw new BusinessException(C.R("订单" + _orderId + ",箱号" + _caseId + ",货品[" + _skuId + "]未找到符合条件的数据"));
            }
        }

        /// <summary>
        /// 装车单修改箱型
        /// </summary>
        /// <param name="loadId">装车ID</param>
        /// <param name="shippingContainerCartonTypeList">集装箱装箱类型列表</param>
        public void UpdateLoadOrderCartonType(string loadId, List<ShippingContainerCartonTypeDTO> shippingContainerCartonTypeList)
        {
            // The load order must exist and be New, Load or PartLoad. LOAD_STATUS is converted to
            // an integer for that check.
            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null)
            {
                throw new BusinessException(C.R("装车单" + loadId + ",数据不存在或已删除"));
            }
            if (!new List<int>() { LoadOrderStatus.New, LoadOrderStatus.Load, LoadOrderStatus.PartLoad }.Contains(Convert.ToInt32(loadOrder.LOAD_STATUS)))
            {
                throw new BusinessException(C.R("只有开放、部分装车、装车状态的装车单才允许执行容器绑定操作"));
            }
            //校验箱型码
            var containerIds = shippingContainerCartonTypeList.Select(n => n.CONTAINER_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            if (containerIds.Count == 0)
            {
                throw new BusinessException(C.R("箱型没有输入,不需要更新"));
            }
            var containers = _repo.GetByQuery<container>(n => containerIds.Contains(n.CONTAINER_ID));
            // A count mismatch means some ids have no container row. For example, ids A, B, C with
            // rows A and C report B as missing.
            if (containerIds.Count != containers.Count)
            {//表示有无效的箱型
                var effectContainerIds = containers.Select(n => n.CONTAINER_ID).ToList();
                var invalidContainerIds = containerIds.Except(effectContainerIds).ToList();
                throw new BusinessException(C.R("箱型" + string.Join(",", invalidContainerIds) + ",不存在"));
            }
            // Every shipping container on the load is visited, including ones the list does not
            // mention; those are left unchanged.
            var loadDetails = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId);
            var shippingContainerIds = loadDetails.Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            var shippingContainers = _repo.GetByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var shippingContreId in shippingContainerIds)
                    {
                        // When one shipping container appears more than once in the list, only its
                        // first entry is applied.
                        var cartonType = shippingContainerCartonTypeList.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContreId);
                        if (cartonType != null && !string.IsNullOrEmpty(cartonType.CONTAINER_ID))
                        {
                            // The carton type is written to LOD_UDF1 on every load detail of that
                            // container and to SCONTAINER_UDF4 on the container itself.
                            loadDetails.Where(n => n.SHIPPING_CONTAINER_ID == shippingContreId).ToList().ForEach(n => n.LOD_UDF1 = cartonType.CONTAINER_ID);
                            var shippingContainer = shippingContainers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == shippingContreId);
                            if (shippingContainer != null)
                            {
                                shippingContainer.SCONTAINER_UDF4 = cartonType.CONTAINER_ID;
                            }
                        }
                    }
                    // The changes made to the loaded entities are saved by the unit-of-work commit
                    // inside the transaction, then the transaction commits.
                    _unitofWork.Commit(true);
                    tran.Commit();
                } catch (Exception e)
                {
                    tran.Rollback();
                    // On failure the transaction rolls back, and the message is raised again as a
                    // BusinessException.
                    throw new BusinessException(e.Message ?? "");
                }
            }



        }

        /// <summary>
        /// 查询打印交付关系明细数据
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<DoPrintDetailQueryDTO> SearchDoPrintDetail(SearchParameters searchParam)
        {
           // Reads one page of print-delivery detail rows for the search parameters and maps them
           // to query DTOs.
           return WmsAutoMapper.Mapper.Map<List<do_print_detail>, List<DoPrintDetailQueryDTO>>(_repo.GetByPage<do_print_detail>(searchParam).ToList(), new List<DoPrintDetailQueryDTO>());
        }

        private static string SqlEscape(string value)
        {
            // Doubles backslashes and single quotes for use inside quoted SQL literals, and
            // returns null for null. For example, O'Neil becomes O''Neil.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Only SKUs not already in the sku table for their owner are inserted, after their pack IDs
        /// through CheckSavePackDatas.
        /// </summary>
        private void CheckSaveSku(List<ShippingOrderEditDTO> datas)
        {
            // Detail lines from all orders are reduced to one per owner and SKU, keeping the
            // first. Lines without a SKU are dropped.
            var details = datas.SelectMany(s => s.ShippingOrderDetailList).Where(w => !string.IsNullOrEmpty(w.SKU_ID))
                .GroupBy(g => new { g.OWNER_ID, g.SKU_ID }).Select(g => g.First()).ToList();
            // Missing packs are created first, then SKUs that reference them.
            CheckSavePackDatas(details.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList());
            var skuIds = details.Select(s => s.SKU_ID).Distinct().ToList();
            // Existing SKUs are found by SKU_ID alone, then compared as "owner|sku". A SKU that
            // exists only under another owner is still inserted for this one.
            var nowSkus = _repo.GetByQuery<sku>(q => skuIds.Contains(q.SKU_ID)).Select(s => s.OWNER_ID + "|" + s.SKU_ID).ToList();
            var saveSkuDatas = details.Where(w => !nowSkus.Contains(w.OWNER_ID + "|" + w.SKU_ID)).Select(s => new sku()
            {
                OWNER_ID = s.OWNER_ID,
                SKU_ID = s.SKU_ID,
                SKU_NAME = s.SKU_NAME,
                PACK_ID = s.PACK_ID,
                IS_ACTIVE = "Y",
            }).ToList();
            // Nothing is written or committed when every SKU already exists.
            if (saveSkuDatas.Any())
            {
                LogEx.LogInfo("货品信息:" + JsonEx.JsonConvert.JsonSerializer(saveSkuDatas, false));
                _repo.BatchInsert(saveSkuDatas.ToArray());
                _unitofWork.Commit();
            }
        }

        private void CheckSavePackDatas(List<string> packids)
        {
            // Pack ids already present are skipped, so only new ids get a header and detail rows.
            var oldDatas = _repo.GetByQuery<pack>(q => packids.Contains(q.PACK_ID));
            var nowPackIds = oldDatas.Select(s => s.PACK_ID).Distinct();
            var nowPackids = packids.Where(w => !nowPackIds.Contains(w)).ToList();

            var savePackDatas = nowPackids.Select(s => new pack()
            {
                PACK_ID = s,
                PACK_NAME = s,
                IS_ACTIVE = "Y",
            }).ToList();

            var saveDetailDatas = new List<pack_detail>();
            // Each new pack gets the nine fixed levels built by GetPackData.
            nowPackids.ForEach(s =>
            {
                saveDetailDatas.AddRange(GetPackData(s));
            });

            // Headers and their details are inserted together, and only when at least one pack is
            // new.
            if (savePackDatas.Any())
            {
                LogEx.LogInfo("包装信息:" + JsonEx.JsonConvert.JsonSerializer(savePackDatas, false));
                _repo.BatchInsert(savePackDatas.ToArray());
                LogEx.LogInfo("包装明细信息:" + JsonEx.JsonConvert.JsonSerializer(saveDetailDatas, false));
                _repo.BatchInsert(saveDetailDatas.ToArray());
                _unitofWork.Commit();
            }
        }

        private List<pack_detail> GetPackData(string pickid)
        {
            var resList = new List<pack_detail>();
            // Its argument is the pack id. Levels 1 to 9 are created: level 1 is EA with quantity
            // 1, level 3 is 箱 with quantity 1, and every other level has no unit and quantity 0.
            for (int i = 1; i < 10; i++)
            {
                resList.Add(new pack_detail()
                {
                    PACK_ID = pickid,
                    PACK_LEVEL = i.ToString(),
                    UOM_ID = i == 3 ? "箱" : i == 1 ? "EA" : null,
                    PACK_QTY = i == 3 || i == 1 ? 1 : 0
                });
            }
            return resList;
        }

        private void ExecSqls(List<string> resList)
        {
            var sqlDatas = new List<string>();
            // Statements are concatenated into batches of at most 200 per raw SQL call. For
            // example, 450 statements give batches of 200, 200 and 50.
            if (resList.Count > 200)
            {
                int times = 0;
                while (true)
                {
                    var subSQL = resList.Skip(times * 200).Take(200).ToList();
                    // Stops on an empty chunk (exactly 400 statements ends on the third pass) or
                    // on a short chunk such as the final 50.
                    if (subSQL.Count == 0) break;
                    var sqlBuilder = new StringBuilder();
                    subSQL.ForEach(f =>
                    {
                        sqlBuilder.Append(f);
                    });
                    sqlDatas.Add(sqlBuilder.ToString());
                    if (subSQL.Count < 200) break;
                    times++;
                }
            }
            else
            {
                var sqlBuilder = new StringBuilder();
                resList.ForEach(f =>
                {
                    sqlBuilder.Append(f);
                });
                // An empty list produces no batch, so no SQL runs and no commit is made.
                if (resList.Any())
                {
                    sqlDatas.Add(sqlBuilder.ToString());
                }
            }
            if (sqlDatas.Any())
            {
                sqlDatas.ForEach(f =>
                {
                    // Each batch is sent as one raw SQL command on the current context, so it
                    // joins whatever transaction the caller has open.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
                _unitofWork.Commit();
            }
        }

        public List<SyncResult> SaveTempDataToShippingOrder()
        {
            var datas = new List<SyncResult>();
            // Only rows not yet created that carry both an invoice number and a product code are
            // staged.
            var allDatas = _repo.SqlQuery<cstms_inv_num>("SELECT * FROM cstms_inv_num WHERE IS_CREATED = 'N' AND (CSTMS_INV_NUM != '' AND CSTMS_INV_NUM IS NOT NULL) AND (PRODUCT_CODE != '' AND PRODUCT_CODE IS NOT NULL)");
            // Finding no staged rows is reported as an error rather than an empty result.
            if (allDatas == null || !allDatas.Any()) throw new BusinessException(C.R("没有可保存的订单临时数据"));
            var user = UserContext.GetLoginUser();
            var saveDatas = new List<ShippingOrderEditDTO>();
            var cancelDatas = new List<ShippingOrderEditDTO>();
            // Each invoice number becomes one shipping order, and its header is mapped from the
            // group's first row.
            foreach (var subOrderData in allDatas.GroupBy(g => g.CSTMS_INV_NUM))
            {
                var orderData = subOrderData.First();
                orderData.CREATED_DATE = null;
                var mainData = WmsAutoMapper.Mapper.Map<cstms_inv_num, ShippingOrderEditDTO>(orderData);
                // Only the first row's CANCEL_FLG decides the group. A cancelled group goes to the
                // cancel list and gets no header or detail processing.
                if (orderData.CANCEL_FLG == "Y")
                {
                    cancelDatas.Add(mainData);
                    continue;
                }
                // Each UDF holds a code and its description joined by a comma, for example
                // "A1,East". Two empty parts give ",".
                mainData.SO_UDF5 = $"{orderData.AREA_CD},{orderData.AREA_NAME}";
                mainData.SO_UDF7 = $"{orderData.FWDR_CODE},{orderData.FWDR_NAME}";
                mainData.SO_UDF8 = $"{orderData.SERVICE_CLASS},{orderData.SERVICE_CLASS_DESC}";
                mainData.SO_UDF9 = $"{orderData.SCHL_TYPE},{orderData.SCHL_TYPE_DESC}";
                mainData.SO_UDF10 = $"{orderData.FREIGHT_PC_CODE},{orderData.FREIGHT_PC_DESC}";
                mainData.SO_UDF16 = $"{orderData.POL},{orderData.POL_DESC}";
                mainData.SO_UDF17 = $"{orderData.POD},{orderData.POD_DESC}";
                mainData.SO_UDF18 = $"{orderData.DELI_PLACE_CODE},{orderData.DELI_PLACE_NAME}";
                mainData.SO_UDF19 = $"{orderData.FINAL_DEST_CODE},{orderData.FINAL_DEST_NAME}";
                mainData.SO_UDF20 = $"{orderData.PACK_MTHD_CODE},{orderData.PACK_MTHD_DESC}";
                mainData.SO_UDF22 = orderData.DO_SOUKU_CODE;
                // A parseable pick-up date becomes ORDER_DATE at 08:00:00 of the same day.
                // Unparseable text leaves the mapped value.
                if (!string.IsNullOrEmpty(orderData.PICK_UP_DATE))
                {
                    DateTime pickTime = DateTime.MinValue;
                    DateTime.TryParse(orderData.PICK_UP_DATE,out pickTime);
                    if(pickTime != DateTime.MinValue)
                    {
                        mainData.ORDER_DATE = DateTime.Parse(pickTime.ToString("yyyy-MM-dd 08:00:00"));
                    }
                }
                // The cut-off date becomes REQUEST_SHIP_DATE at 08:00:00 of the same day by the
                // same rule.
                if (!string.IsNullOrEmpty(orderData.DO_CUT_DATE))
                {
                    DateTime doTime = DateTime.MinValue;
                    DateTime.TryParse(orderData.DO_CUT_DATE, out doTime);
                    if (doTime != DateTime.MinValue)
                    {
                        mainData.REQUEST_SHIP_DATE = DateTime.Parse(doTime.ToString("yyyy-MM-dd 08:00:00"));
                    }
                }
                // Every row of the group becomes a detail line.
                mainData.ShippingOrderDetailList = WmsAutoMapper.Mapper.Map<List<cstms_inv_num>, List<ShippingOrderDetailEditDTO>>(subOrderData.ToList());

                // Line ids are renumbered 1, 2, 3 and so on in row order, whatever the staged data
                // held.
                int lineId = 1;
                mainData.ShippingOrderDetailList.ForEach(f =>
                {
                    f.LINE_ID = lineId++;
                });

                saveDatas.Add(mainData);
            }

            LogEx.LogInfo("cancelDatas:" + JsonEx.JsonConvert.JsonSerializer(cancelDatas, false));
            LogEx.LogInfo("saveDatas:" + JsonEx.JsonConvert.JsonSerializer(saveDatas, false));
            // The first transaction saves only master data (packs, SKUs and customers) for all
            // orders to be created.
            using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    if (saveDatas.Any())
                    {
                        #region 包装及货品
                        // All owners are searched when matching an owner.
                        var owners = _repo.GetQueryableByQuery<owner>(q => true, false).ToList();
                        //获取参数配置的订单类型
                        var typeCode = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, _unity).Details.OrderBy(o => o.SEQ_NO).First();
                        LogEx.LogInfo($"typeCode:{typeCode}");
                        saveDatas.ForEach(f =>
                        {
                            f.ORDER_TYPE_SC = typeCode.SYS_CODE;
                            //处理订单的货主
                            var ownerData = owners.FirstOrDefault(f1 => (string.IsNullOrEmpty(f1.OWNER_UDF1) ? "" : f1.OWNER_UDF1).Contains(f.OWNER_ID));
                            if (ownerData != null)
                            {
                                f.OWNER_ID = ownerData.OWNER_ID;
                                f.OWNER_NAME = ownerData.OWNER_NAME;
                                f.SKU_OWNER_ID = ownerData.OWNER_ID;
                                f.ShippingOrderDetailList.ForEach(f1 =>
                                {
                                    f1.OWNER_ID = ownerData.OWNER_ID;
                                    f1.SKU_OWNER_ID = ownerData.OWNER_ID;
                                });
                            }
                            // A transport mode id is expanded to the tenant-qualified form TTID +
                            // ".PUBLIC." + id; without an id, the mapped GID is kept.
                            f.TRANSPORT_MODE_GID = string.IsNullOrEmpty(f.TRANSPORT_MODE_ID) ? f.TRANSPORT_MODE_GID : user.TTID + ".PUBLIC." + f.TRANSPORT_MODE_ID;
                        });
                        CheckSaveSku(saveDatas);
                        LogEx.LogInfo("包装及货品保存成功");
                        #endregion

                        #region 客户
                        CheckSaveCustomer(saveDatas);
                        LogEx.LogInfo("客户保存成功");
                        #endregion
                        _unitofWork.Commit();
                        dbContextTransaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    Rollback(_unitofWork, dbContextTransaction);
                }
            }
            LogEx.LogInfo("开始处理新建出库订单");
            foreach (var sitem in saveDatas)
            {
                // Each order has its own transaction, so one failure does not undo orders saved
                // before it.
                using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var orderData = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == sitem.SHIPPING_ORDER_ID);
                        if (orderData != null)
                        {
                            LogEx.LogInfo("订单" + sitem.SHIPPING_ORDER_ID + ",存在");
                            #region 校验是否为开放状态,删除开放状态的出库订单
                            // An existing order that is no longer New blocks re-creation. The
                            // error is logged through OrderOperationErrorLog with isCommit set,
                            // then thrown into the catch below.
                            if (orderData.ORDER_STATUS_SC != CommonStatus.New)
                            {
                                string errMsg = $"订单：{sitem.SHIPPING_ORDER_ID}，存在非开放状态订单，不能创建";
                                #region 记录报错
                                var logData = new operation_error_log()
                                {
                                    OPEARTION_MODULE = C.R("出库订单"),
                                    OPEARTION_FUNCTION = C.R("出库订单导入"),
                                    OPEARTION_INTERFACE_NAME = "SaveTempDataToShippingOrder",
                                    OPERATION_DEVICE_TYPE = EnumOperationDeviceType.PDA.ToString(),
                                    OPERATION_ERROR_CONTENT = errMsg,
                                    OPERATION_NAME = C.R("出库订单"),
                                    ORDER_ID = sitem.SHIPPING_ORDER_ID,
                                    OPERATION_TYPE = "SHIPPING_ORDER"
                                };
                                LogEx.LogError(errMsg);
                                CommonMethod.OrderOperationErrorLog(logData, _unity, _unitofWork, _whModel.WH_GID, isCommit: true);
                                #endregion
                                throw new BusinessException(errMsg);
                            }
                            else
                            {
                                // An existing New order is deleted, so the staged data replaces it
                                // in full.
                                _outboundInfoService.DeleteShippingOrder(new List<object[]>() { new object[] { sitem.SHIPPING_ORDER_ID } }, _unity, true);
                                LogEx.LogInfo("订单" + sitem.SHIPPING_ORDER_ID + ",已存在,开放状态删除");
                            }
                            #endregion
                        }

                        #region 保存出库单业务数据
                        var errData = _outboundInfoService.SaveShippingOrder("", new List<object>() { sitem}, _unity);
                        LogEx.LogInfo("_outboundInfoService.SaveShippingOrder结果:" + JsonEx.JsonConvert.JsonSerializer(sitem, false));
                        if (errData.Any())
                        {
                            // The message text is taken from the last element of the first error
                            // entry returned by SaveShippingOrder.
                            string errMsg = $"出库订单：{sitem.SHIPPING_ORDER_ID}，错误信息：{(errData.First() as List<object>).Last().ToString()}";
                            #region 记录报错
                            var logData = new operation_error_log()
                            {
                                OPEARTION_MODULE = C.R("出库订单"),
                                OPEARTION_FUNCTION = C.R("出库订单导入"),
                                OPEARTION_INTERFACE_NAME = "SaveTempDataToShippingOrder",
                                OPERATION_DEVICE_TYPE = EnumOperationDeviceType.PDA.ToString(),
                                OPERATION_ERROR_CONTENT = errMsg,
                                OPERATION_NAME = C.R("出库订单"),
                                ORDER_ID = sitem.SHIPPING_ORDER_ID,
                                OPERATION_TYPE = "SHIPPING_ORDER"
                            };
                            LogEx.LogError(errMsg);
                            CommonMethod.OrderOperationErrorLog(logData, _unity, _unitofWork, _whModel.WH_GID, isCommit: true);
                            #endregion
                            throw new BusinessException(errMsg);
                        }
                        #endregion

                        #region 更新标志
                        // The staged rows of this invoice number are marked IS_CREATED 'Y' by GUID
                        // inside the same transaction, so they are marked only if the order saves.
                        ExecSqls(allDatas.Where(w => w.CSTMS_INV_NUM == sitem.SHIPPING_ORDER_ID).Select(s => $"UPDATE cstms_inv_num SET IS_CREATED='Y' WHERE GUID = '{SqlEscape(s.GUID)}';").ToList());
                        LogEx.LogInfo($"更新cstms_inv_num为Y");
                        #endregion

                        _unitofWork.Commit();
                        dbContextTransaction.Commit();
                        datas.Add(new SyncResult()
                        {
                            IS_CANCEL = false,
                            IS_OK = "Y",
                            DATA_ID = sitem.SHIPPING_ORDER_ID,
                            ERROR_MSG = "保存成功"
                        });
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogError($"_outboundInfoService.SaveShippingOrder抛异常,{ex}");
                        Rollback(_unitofWork, dbContextTransaction);
                        // Failure results carry no DATA_ID; the order id appears only in the
                        // logged message.
                        datas.Add(new SyncResult()
                        {
                            IS_CANCEL = false,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            LogEx.LogInfo("开始处理取消出库订单");
            if (cancelDatas.Any())
            {
                // Cancelled orders and their details are loaded in two queries, then matched per
                // id in memory.
                var needOrderIds = cancelDatas.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                var allShippingOrderData = _repo.GetByQuery<shipping_order>(n => needOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var allShippingOrderDetailData = _repo.GetByQuery<shipping_order_detail>(n => needOrderIds.Contains(n.SHIPPING_ORDER_ID));
                foreach (var orderId in needOrderIds)
                {
                    using (var dbContextTransaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            var temOrderData = allShippingOrderData.FirstOrDefault(n=>n.SHIPPING_ORDER_ID == orderId);
                            // If no shipping order exists for the id, nothing is cancelled, but
                            // the staged rows are still marked 'C'.
                            if(temOrderData != null)
                            {
                                var temOrderDetailist = allShippingOrderDetailData.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                                _outboundInfoService.CancelShippingOrderDetail(_unity, temOrderData, temOrderDetailist);
                            }

                            #region 更新标志
                            // The cancelled rows are marked IS_CREATED 'C' by GUID in the same
                            // transaction as the cancel.
                            ExecSqls(allDatas.Where(w => w.CSTMS_INV_NUM == orderId).Select(s => $"UPDATE cstms_inv_num SET IS_CREATED='C' WHERE GUID = '{SqlEscape(s.GUID)}';").ToList());
                            LogEx.LogInfo($"更新cstms_inv_num为C");
                            #endregion

                            _unitofWork.Commit();
                            dbContextTransaction.Commit();
                            datas.Add(new SyncResult()
                            {
                                IS_CANCEL = true,
                                IS_OK = "Y",
                                DATA_ID = orderId,
                                ERROR_MSG = "取消成功"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                            Rollback(_unitofWork, dbContextTransaction);
                            datas.Add(new SyncResult()
                            {
                                IS_CANCEL = true,
                                IS_OK = "N",
                                ERROR_MSG = $"取消订单异常，{orderId},异常信息：{ex.Message}"
                            });
                        }
                    }
                }
            }
            // The list holds one result per created order, then one per cancelled order, in
            // processing order.
            return datas;
        }
    }

}
