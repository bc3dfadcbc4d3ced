/*
 * Runs warehouse work around a wave or a shipping order, and lets a quantity already picked on one
 * customer's lines in a wave be borrowed for another customer. The constructor resolves every
 * collaborator from the work context. InitWave or InitShippingOrder then fixes the current wave or
 * order, and the lazy properties load and cache its related rows until Reset clears them. The
 * private Get* helpers return filtered IQueryables and refuse to run without conditions.
 * WavePickBorrow picks which borrowable pick lines to use, has SplitPickDatas reduce and reverse
 * them inside one database transaction, hands the result to BorrowPick, and after commit refreshes
 * the wave status on a background task.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DataEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// SCM业务MLILY服务类
    /// </summary>
    public partial class MIVETROService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IMLILYService
    {
        #region AOP注入工具

        /// <summary>
        /// Container from which the constructor resolves every service; SplitPickDatas also
        /// resolves InvTransRecord from it on each call.
        /// </summary>
        private IWmsWorkContext _unity;

        #endregion

        #region SCM内部通用业务类

        private IBaseDataServiceEx _baseDataEx;





        private CacheOwnerInfo _cacheOwnerInfo;

        private PutawayService _putawayService;

        private List<ReceiptUdfDetailDTO> _receivingDatas;

        #endregion

        #region 收入业务类

        private ReceivingProcessor _receivingProcessor;

        private PutawayProcessor _putawayProcessor;

        private InboundFunction _inboundfunction;

        private InboundCommonMethod _incommonmethod;

        /// <summary>
        /// Code setting for the RECEIPT_STATUS code set, built in the constructor with the
        /// container rather than resolved from it.
        /// </summary>
        private SysCodeSetting _receiptStatusCode;
        private InboundInfoService _inboundService;
        private OutboundInfoService _outboundService;

        #endregion

        #region 发货业务类

        private OutboundCommonMethod _outboundCommonMethod;

        private SysCodeSetting _shippingStatusCode;

        #endregion

        #region 库存转移

        private InvTransferService _invTransferService;

        #endregion

        /// <summary>
        /// 获取商品信息服务
        /// </summary>
        private ISkuPackService _skuPackService;

        /// <summary>
        /// 收货服务
        /// </summary>
        private IReceiptService _IReceiptService;

        /// <summary>
        /// 供应商服务
        /// </summary>
        private IVendorService _vendorService;

        /// <summary>
        /// 客户服务
        /// </summary>
        private ICustomersService _customerService;

        private string _cartonNo;

        private wave_pick_task _canPickTaskData;

        private wave_template _waveTemplate;

        private string _ssid;

        private List<wave_pick_task_detail> _canPickTaskDetails;

        private List<wave_pick_task_detail> _allPickTaskDetails;

        private QueryModel _query;

        private wave _wave;

        private DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// Stays null until SetMivetroServiceOptions is called.
        /// </summary>
        private MivetroServiceOptions _serviceOptions;

        private decimal _orignalPickQty;

        private List<wave_pick_task_detail> _wavePickTaskDetailList;

        private List<wave_pick_task> _wavePickTaskList;

        private List<vinventory> _invReadDatas;
        private AllocationProcessor _allocationProc;
        private PickProcessor _pickProc;
        private shipping_order _shippingOrder;
        private List<shipping_order_detail> _shippingOrderDetailList;
        private List<shipping_pick_detail> _shippingPickDetailList;
        private OutboundFunction _outboundFunction;
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWarp;
        private bool _isBom;
        private bool _isExceedReceiving;
        private QueryModel filterQuery;
        private int batchCount;
        private Dictionary<string, List<wave_pick_task_detail>> allTaskDetails;
        private List<string> skipPickGroupIds;
        private bool isGetAll;
        private string pickGroup;
        private Func<wave_pick_task_detail, string> pickGroupFunc;
        private Stack<string> pickGroupKeys;
        private string currPickGroupKey;
        private OutboundDataPrepare dataPrepare;
        private List<inv_lot> invLots;

        /// <summary>
        /// Fixed names of the lot attribute fields, together with external lot, produce and expire
        /// dates, SKU property and vendor.
        /// </summary>
        private readonly List<string> lotAttrFileds = new List<string>()
        {
            "LOT_ATTR01", "LOT_ATTR02", "LOT_ATTR03", "LOT_ATTR04","LOT_ATTR05","LOT_ATTR06",
            "LOT_ATTR07","LOT_ATTR08", "LOT_ATTR09", "LOT_ATTR10","LOT_ATTR11","LOT_ATTR12",
            "LOT_ATTR13","LOT_ATTR14", "LOT_ATTR15", "EXTERNAL_LOT","PRODUCE_DATE","EXPIRE_DATE",
            "SKU_PROPERTY","VENDOR_ID"
        };

        /// <summary>
        /// Fixed names of the ten RDH user-defined fields.
        /// </summary>
        private readonly List<string> recevingUdfFileds = new List<string>()
        {
            "RDH_UDF1","RDH_UDF2", "RDH_UDF3","RDH_UDF4",
            "RDH_UDF5", "RDH_UDF6", "RDH_UDF7","RDH_UDF8",
            "RDH_UDF9", "RDH_UDF10"
        };

        private readonly List<string> shippingUdfFileds = new List<string>()
        {
            "SDH_UDF1", "SDH_UDF2", "SDH_UDF3","SDH_UDF4",
            "SDH_UDF5", "SDH_UDF6", "SDH_UDF7", "SDH_UDF8",
            "SDH_UDF9", "SDH_UDF10"
        };
        /// <summary>
        /// Field name lists that start with the EDI sync flag, followed by the user-defined fields
        /// of their kind.
        /// </summary>
        private readonly List<string> InvOtransFileds = new List<string>()
        {
            "IS_EDI_SYNC_FLG", "OTR_UDF1", "OTR_UDF2",
            "OTR_UDF3", "OTR_UDF4", "OTR_UDF5", "OTR_UDF6",
            "OTR_UDF7", "OTR_UDF8", "OTR_UDF9" ,"OTR_UDF10"
        };

        private readonly List<string> invMoveFileds = new List<string>()
        {
            "IS_EDI_SYNC_FLG", "MOVE_UDF1", "MOVE_UDF2",
            "MOVE_UDF3", "MOVE_UDF4", "MOVE_UDF5", "MOVE_UDF6",
            "MOVE_UDF7", "MOVE_UDF8","MOVE_UDF9", "MOVE_UDF10"
        };

        private readonly List<string> InvTransferFileds = new List<string>()
        {
            "IS_EDI_SYNC_FLG", "TR_UDF1", "TR_UDF2",
            "TR_UDF3", "TR_UDF4", "TR_UDF5", "TR_UDF6",
            "TR_UDF7", "TR_UDF8", "TR_UDF9" ,"TR_UDF10"
        };

        private readonly List<string> ShippingOrderFileds = new List<string>()
        {
            "IS_EDI_SYNC", "SO_UDF1", "SO_UDF2",
            "SO_UDF3", "SO_UDF4", "SO_UDF5", "SO_UDF6","SO_UDF7", "SO_UDF8",
            "SO_UDF9", "SO_UDF10", "SO_UDF10", "SO_UDF11",
            "SO_UDF12", "SO_UDF13", "SO_UDF14", "SO_UDF15",
            "SO_UDF16", "SO_UDF17", "SO_UDF18", "SO_UDF19",
            "SO_UDF20", "SO_UDF21", "SO_UDF22", "SO_UDF23",
            "SO_UDF24", "SO_UDF25"
        };

        private readonly List<string> invHoldFileds = new List<string>()
        {
            "IS_EDI_SYNC", "HOLD_UDF1", "HOLD_UDF2", "HOLD_UDF3",
            "HOLD_UDF4", "HOLD_UDF5", "HOLD_UDF6","HOLD_UDF7",
            "HOLD_UDF8", "HOLD_UDF9", "HOLD_UDF10"
        };

        private readonly List<string> receiptOrderFileds = new List<string>()
        {
            "IS_EDI_SYNC_FLG", "R_UDF1", "R_UDF2", "R_UDF3",
            "R_UDF4", "R_UDF5", "R_UDF6","R_UDF7",
            "R_UDF8", "R_UDF9", "R_UDF10", "R_UDF10",
            "R_UDF11", "R_UDF12", "R_UDF13", "R_UDF14",
            "R_UDF15", "R_UDF16", "R_UDF17", "R_UDF18",
            "R_UDF19", "R_UDF20", "R_UDF21", "R_UDF22",
            "R_UDF23", "R_UDF24", "R_UDF25"
        };

        /// <summary>
        /// MLILY服务构造函数
        /// </summary>
        /// <param name="unity"></param>
        public MIVETROService(IWmsWorkContext unity)
        {
            // Assigned first, because every Resolve below goes through this context.
            _unity = unity;
            _baseDataEx = _unity.Resolve<IBaseDataServiceEx>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _whModel = _unity.Resolve<WHConfigQueryDTO>();
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            _putawayService = _unity.Resolve<PutawayService>();
            _receivingProcessor = _unity.Resolve<ReceivingProcessor>();
            _inboundfunction = _unity.Resolve<InboundFunction>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _incommonmethod = unity.Resolve<InboundCommonMethod>();
            // The two code settings are built directly around the context, one for receipt status
            // and one for order status.
            _receiptStatusCode = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, _unity);
            _inboundService = _unity.Resolve<InboundInfoService>();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            _outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            _shippingStatusCode = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, _unity);
            _invTransferService = _unity.Resolve<InvTransferService>();
            _putawayProcessor = _unity.Resolve<PutawayProcessor>();
            _skuPackService = _unity.Resolve<ISkuPackService>();
            _IReceiptService = _unity.Resolve<IReceiptService>();
            _vendorService = _unity.Resolve<IVendorService>();
            _customerService = _unity.Resolve<ICustomersService>();
            _allocationProc = _unity.Resolve<AllocationProcessor>();
            // The allocation processor is switched with SetWavePickTask(true) right after it is
            // resolved, so every instance of this service holds an already switched processor.
            _allocationProc.SetWavePickTask(true);
            _pickProc = _unity.Resolve<PickProcessor>();
            // Login user is read once at construction; LoginUser returns this snapshot for the
            // lifetime of the instance.
            _user = UserContext.GetLoginUser();
            // Only skipPickGroupIds gets an empty list here; allTaskDetails, pickGroupKeys and the
            // other pick group fields are left null by this constructor.
            skipPickGroupIds = new List<string>();
            _outboundFunction = _unity.Resolve<OutboundFunction>();
            _unitofWorkWarp = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public void SetMivetroServiceOptions(MivetroServiceOptions mivetroServiceOptions)
        {
            _serviceOptions = mivetroServiceOptions;
        }

        /// <summary>
        /// 当前请求登录用户
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser => _user;

        /// <summary>
        /// 波次状态值
        /// </summary>
        public wave Wave => _wave;

        /// <summary>
        /// 波次模板信息
        /// </summary>
        public wave_template WaveTemplate
        {
            get
            {
                // Loaded on first read and then cached until Reset; it relies on _wave already
                // being set by InitWave.
                if (_waveTemplate == null)
                {
                    _waveTemplate = _repo.Get<wave_template>(p => p.WAVE_TEMPLATE_ID == _wave.WAVE_TEMPLATE_ID,
                        false);
                }

                return _waveTemplate;
            }
        }

        public List<wave_pick_task> WavePickTaskList
        {
            get
            {
                if (_wavePickTaskList == null)
                {
                    // Cached list of pick tasks for the current wave; a new InitWave clears it
                    // through Reset.
                    _wavePickTaskList =
                        _repo.GetByQuery<wave_pick_task>(p => p.WAVE_ID == _wave.WAVE_ID, true, false);
                }

                return _wavePickTaskList;
            }
        }

        public shipping_order ShippingOrder => _shippingOrder;

        public List<shipping_order_detail> ShippingOrderDetailList
        {
            get
            {
                if (_shippingOrderDetailList == null)
                {
                    // Detail lines of the current shipping order, cached after the first read;
                    // _shippingOrder must be set by InitShippingOrder first.
                    _shippingOrderDetailList = _repo.GetByQuery<shipping_order_detail>(
                        p => p.SHIPPING_ORDER_ID == _shippingOrder.SHIPPING_ORDER_ID, true, false);
                }

                return _shippingOrderDetailList;
            }
        }

        public List<shipping_pick_detail> ShippingPickDetailList
        {
            get
            {
                if (_shippingPickDetailList == null)
                {
                    // Pick detail rows of the current shipping order, cached the same way as the
                    // order details.
                    _shippingPickDetailList = _repo.GetByQuery<shipping_pick_detail>(
                        p => p.SHIPPING_ORDER_ID == _shippingOrder.SHIPPING_ORDER_ID, true, false);
                }

                return _shippingPickDetailList;
            }
        }

        private void InitWave(string waveId)
        {
            // Loads the wave and then calls Reset, so cached rows from an earlier wave or order
            // are not served for the new one.
            _wave = _repo.Get<wave>(p => p.WAVE_ID == waveId, false);
            Reset();
        }

        private void InitShippingOrder(string shippingOrderId)
        {
            // Same pattern as InitWave; Reset also drops the wave caches, so one instance works on
            // one current context at a time.
            _shippingOrder = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId, false);
            Reset();
        }

        /// <summary>
        /// Clears only the cached lists and template; _wave and _shippingOrder stay as they are, so
        /// the lazy properties reload against whichever is current.
        /// </summary>
        private void Reset()
        {
            _canPickTaskDetails = null;
            _allPickTaskDetails = null;
            _waveTemplate = null;
            _wavePickTaskList = null;
            _shippingOrderDetailList = null;
            _shippingPickDetailList = null;
        }

        /// <summary>
        /// 读取大于0的库存数据
        /// </summary>
        /// <returns></returns>
        private IQueryable<vinventory> GetReadInvDatas(QueryModel query)
        {
            // A null query becomes an empty one, so the inventory filter below still applies.
            if (query == null)
            {
                query = new QueryModel();
            }

            // The INV_QTY > 0 condition is appended to the caller's own QueryModel, so the caller
            // sees it afterwards, and passing the same object again adds it a second time.
            query.Items.Add(new ConditionItem
            {
                Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0
            });

            // Where(query) is the dynamic search extension that turns the ConditionItems into a
            // filter over the whole vinventory view.
            return _repo.GetQueryableByQuery<vinventory>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取收货订
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<receipt> GetReceipts(QueryModel query)
        {
            // Rejects a null or empty query with a BusinessException, so an empty filter never
            // becomes a read of the whole receipt table; the helpers below use the same guard.
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000146"));
            }

            return _repo.GetQueryableByQuery<receipt>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取收货明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<v_receipt_detail_list> GetReceiptDetails(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000147"));
            }

            return _repo.GetQueryableByQuery<v_receipt_detail_list>(q => true, false).Where(query);
        }

        /// <summary>
        /// 收货托盘明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<receipt_detail_lpn> GetReceiptDetailLpns(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000148"));
            }

            return _repo.GetQueryableByQuery<receipt_detail_lpn>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取收货明细历史
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<receipt_detail_history> GetReceiptDetailHistorys(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000149"));
            }

            return _repo.GetQueryableByQuery<receipt_detail_history>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取发货历史
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<shipping_detail_history> GetShippingDetailHistorys(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000150"));
            }

            return _repo.GetQueryableByQuery<shipping_detail_history>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取出库订单
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<shipping_order> GetShippingOrders(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000151"));
            }

            return _repo.GetQueryableByQuery<shipping_order>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取出库订单明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<shipping_order_detail> GetShippingOrderDetails(QueryModel query)
        {
            // Shares its message key with GetShippingOrders and GetShippingPickDetails, so the
            // error text alone does not show which query was empty.
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000151"));
            }

            return _repo.GetQueryableByQuery<shipping_order_detail>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取出库单拣货明细
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<shipping_pick_detail> GetShippingPickDetails(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000151"));
            }

            return _repo.GetQueryableByQuery<shipping_pick_detail>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<vinv_lot_loc_lpn_case> GetInvLotLocLpnCase(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                // Unlike the helpers above, this one passes a literal text instead of a message
                // key.
                throw new BusinessException(C.R("查询库存表信息必须传入条件"));
            }
            return _repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(q => true, false).Where(query);
        }

        /// <summary>
        /// 获取货位信息
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private IQueryable<location> GetLocation(QueryModel query)
        {
            if (query == null || !query.Items.Any())
            {
                throw new BusinessException(C.R("查询货位表信息必须传入条件"));
            }
            return _repo.GetQueryableByQuery<location>(q => true, false).Where(query);
        }

        public void SetRecevingType(string type)
        {
            _recevingType = type;
        }

        private void CheckRecevingType()
        {
            // Only the receipt detail and palletized detail receiving types pass; any other value,
            // null included, throws.
            if (!new string[]
                {
                    MIVETROReceivingType.RECEIPT_DETAIL,
                    MIVETROReceivingType.PALLETIZED_DETAIL,
                }.Contains(_recevingType))
                throw new BusinessException(C.R("CustomsDeclaration_000152"));
        }

        /// <summary>
        /// 借用拣货库存
        /// </summary>
        /// <param name="data"></param>
        public void WavePickBorrow(MIVETROWavePickBorrowDTO data)
        {
            //检查
            CheckWavePickBorrow(data);

            // Candidate lines are the wave's pick rows for this SKU and the lending CUSTOMER_ID
            // with PICK_UDF5 "Y". Lot attributes 01 and 02 are compared in memory, where null and
            // empty count as equal on both sides.
            var waveBorrowDetailList = _repo.GetByQuery<v_shipping_pick_list>(q => q.WAVE_ID == data.WAVE_ID
               && q.SKU_ID == data.SKU_ID && q.PICK_UDF5 == "Y" && q.CUSTOMER_ID == data.CUSTOMER_ID, true, true).Where(w => (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                    && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))).ToList();

            if (!waveBorrowDetailList.Any())
            {
                throw new BusinessException(C.R("拣货信息不存在"));
            }

            // Shared out variables for the parses below; a value that fails to parse or is
            // negative counts as 0.
            decimal useTemp = -1, shPickTemp = -1;
            // Borrowable amount of a row is PICK_UDF1 minus PICK_UDF2, both parsed from text; only
            // rows with a positive remainder are kept. For example "10" and "4" leave 6, and "abc"
            // and "2" give -2, so that row is dropped.
            var stockBorrowPickList = waveBorrowDetailList.Where(w => (decimal.TryParse(w.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(w.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0) > 0).ToList();


            //可借用数量
            decimal canUseQty = data.BORROW_QTY;
            // Total borrowable over the kept rows; the same formula is repeated in the loop below.
            var pickQty = stockBorrowPickList.Sum(s => (decimal.TryParse(s.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(s.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0));

            // A request larger than the total is refused before any row is touched.
            if (canUseQty > pickQty)
            {
                throw new BusinessException(C.R("借用数量不能大于可借用数量"));
            }

            //实际拣货
            var actSetPickQty = new List<v_shipping_pick_list>();
            // Greedy pass in list order. With BORROW_QTY 7 and rows holding 5 and 4, the first row
            // gives all 5 (PICKED 5, ALLOCATED 0, 2 left) and the second gives 2 (PICKED 2,
            // ALLOCATED 2, 0 left), then the loop stops.
            foreach (var up in stockBorrowPickList)
            {
                var curPickQty = (decimal.TryParse(up.PICK_UDF1, out useTemp) && useTemp > -1 ? useTemp : 0) - (decimal.TryParse(up.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0); //当前拣货数量（可用数量-已拣货量）
                if (canUseQty >= curPickQty) //第N-1次
                {
                    // PICKED_QTY and ALLOCATED_QTY of these view rows are overwritten in memory
                    // only, to carry the borrowed amount and the borrowable rest into
                    // SplitPickDatas. ALLOCATED_QTY 0 marks a row as used up.
                    up.ALLOCATED_QTY = 0; //实际配货数量
                    up.PICKED_QTY = curPickQty; //实际拣货
                    actSetPickQty.Add(up);
                    canUseQty = CommonMethod.GetDecReduce(new decimal?[] { canUseQty, curPickQty });
                }
                else //第N次
                {
                    // Partial row: what stays borrowable is the row's remainder minus the rest of
                    // the request.
                    up.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { curPickQty, canUseQty });//实际配货数量
                    up.PICKED_QTY = canUseQty; //实际拣货数量
                    actSetPickQty.Add(up);
                    canUseQty = 0;
                }

                // Rows after the request is covered are left out of actSetPickQty entirely.
                if (canUseQty == 0)
                {
                    break;
                }
            }

            // Transaction on the same DataContext used by _unitofWork, so the writes and inventory
            // calls in SplitPickDatas and BorrowPick commit or roll back together.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Reduces the lent pick rows and reverses their inventory, and returns copies that
                // carry the borrowed amounts.
                var stockupSplitPickData = SplitPickDatas(actSetPickQty);

                //缺货量
                var stockExceData = _repo.GetByQuery<shipping_stockup_detail>(q => q.WAVE_ID == data.WAVE_ID
                    && q.SKU_ID == data.SKU_ID && q.CUSTOMER_ID == data.TO_CUSTOMER_ID && q.STOCKUP_STATUS_SC < 30, true, true).Where(w => (w.LOT_ATTR01 == data.LOT_ATTR01 || (string.IsNullOrEmpty(w.LOT_ATTR01) && string.IsNullOrEmpty(data.LOT_ATTR01)))
                    && (w.LOT_ATTR02 == data.LOT_ATTR02 || (string.IsNullOrEmpty(w.LOT_ATTR02) && string.IsNullOrEmpty(data.LOT_ATTR02)))).ToList();

                // The split rows and the receiving customer's stockup lines are handed to
                // BorrowPick together, still inside the transaction.
                BorrowPick(stockupSplitPickData, stockExceData);

                // Commit comes before the status refresh, so the background task reads the
                // committed rows.
                tran.Commit();

                TaskContext task = new TaskContext();
                // Refreshes the wave status off the request thread in a child container built from
                // _whModel, with its own work context rather than this instance's.
                ScopedTask scopedTask = new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var scope = UnityTool.GetCreateChildContainer(_whModel))
                    {
                        try
                        {
                            UpdateWaveStatus(null, data.WAVE_ID, null, scope.WorkContext as IWmsWorkContext, true);
                        }
                        catch (Exception ex)
                        {
                            // Failures of the status refresh are only logged at debug level; the
                            // borrow has already been committed and the caller is not told.
                            LogEx.LogDebug(ex.Message);
                        }
                    }

                });
                scopedTask.Start();
            }
            catch (Exception ex)
            {
                // Logs the full exception, then tries a rollback; a failing rollback is only
                // logged, so the original exception is the one rethrown.
                LogEx.LogInfo("StockupPick:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                try
                {
                    tran.Rollback();
                }
                catch (Exception exi)
                {
                    LogEx.LogDebug(exi.Message);
                }
                throw ex;
            }
            finally
            {
                // Disposed on every path, after either commit or rollback.
                if (tran != null)
                {
                    tran.Dispose();
                }
            }

        }

        /// <summary>
        /// For each chosen pick row, subtracts the borrowed amount from the stored pick detail, its
        /// order line and the order header, then reverses pick and allocation inventory by that
        /// amount. It returns copies of the view rows with their in-memory PICKED_QTY and
        /// ALLOCATED_QTY.
        /// </summary>
        private List<v_shipping_pick_list> SplitPickDatas(List<v_shipping_pick_list> datas)
        {
            var invTransRecord = _unity.Resolve<InvTransRecord>();
            List<v_shipping_pick_list> splitDatas = new List<v_shipping_pick_list>();
            List<shipping_pick_detail> splitPcikDetailDatas = new List<shipping_pick_detail>();
            // Pick IDs of the chosen rows; only these pick details are loaded and changed.
            var pickIds = datas.Select(s => s.PICK_ID).ToList();
            //预拣货明细
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID), true, false);
            //订单信息
            var orderIds = pickDetailList.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // Order lines and headers for every order the chosen pick details belong to, loaded
            // once and looked up in memory in the loop.
            var detailList = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);
            var masterList = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);

            decimal shPickTemp = -1;
            foreach (var item in pickDetailList)
            {
                // The matching view row always exists, because pickDetailList was loaded from
                // these same PICK_IDs.
                var pickDetail = datas.First(f => f.PICK_ID == item.PICK_ID);
                // Same-type copy of the view row, taken before any change, so the returned list
                // keeps the borrowed amount and the borrowable rest.
                var mapMasterData = WmsAutoMapper.Mapper.Map<v_shipping_pick_list, v_shipping_pick_list>(pickDetail);
                splitDatas.Add(mapMasterData);//记录原始库存信息
                // Copy of the stored pick detail with PICKED_QTY set to the borrowed amount. It is
                // taken before the stored row is reduced, and the inventory reversal after the
                // loop uses it.
                var mapPickData = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);
                mapPickData.PICKED_QTY = pickDetail.PICKED_QTY;
                splitPcikDetailDatas.Add(mapPickData);//记录原始库存信息
                //预拣货计算数量与插入分开，要保证GetDecReduce含义
                item.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { item.PICKED_QTY, pickDetail.PICKED_QTY });

                #region 部分拣货量叠加
                // PICK_UDF2 adds up the borrowed amounts as text; for example "3" plus 5 becomes
                // "8", which lowers the borrowable remainder in later calls.
                item.PICK_UDF2 = (CommonMethod.GetDecPlus(new decimal?[] { (decimal.TryParse(item.PICK_UDF2, out shPickTemp) && shPickTemp > -1 ? shPickTemp : 0), pickDetail.PICKED_QTY }).ToString());
                // When the row is used up, PICK_UDF5 is cleared, so it no longer matches the "Y"
                // filter in WavePickBorrow.
                if (pickDetail.ALLOCATED_QTY == 0)
                {
                    item.PICK_UDF5 = null;
                }
                #endregion

                // With stored PICKED_QTY 10 and 5 borrowed, 5 remain and the row is updated; with
                // 5 and 5 nothing remains and the row is deleted.
                if (item.PICKED_QTY > 0)
                {
                    _repo.Update(item);
                }
                else
                {
                    _repo.Delete<shipping_pick_detail>(d => d.PICK_ID == item.PICK_ID);
                }
                // The order line matching by order ID and ORDER_LINE_ID, and the order header
                // below, both have their picked totals lowered by the same borrowed amount.
                var updateShippingOrderDatail = detailList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);
                if (updateShippingOrderDatail != null)
                {
                    updateShippingOrderDatail.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { updateShippingOrderDatail.PICKED_QTY, pickDetail.PICKED_QTY });
                    _repo.Update(updateShippingOrderDatail);
                }
                var updateShippingOrderMaster = masterList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (updateShippingOrderMaster != null)
                {
                    updateShippingOrderMaster.TOTAL_PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { updateShippingOrderMaster.TOTAL_PICKED_QTY, pickDetail.PICKED_QTY });
                    _repo.Update(updateShippingOrderMaster);
                }
            }
            // Inventory reversal uses the copies made before the stored rows were reduced, in this
            // order: pick reversal, cancel-pick record, allocation reversal.
            foreach (var item in splitPcikDetailDatas)
            {
                // The quantity is 0 minus the borrowed amount, i.e. a negative Pick movement for
                // this row's inventory.
                invTransRecord.ExecuteSpInventory(_unitofWork, item, "shipping_pick_detail", "N", InvOperationType.Pick, CommonMethod.GetDecReduce(new decimal?[]
                {
                    0,
                    item.PICKED_QTY
                }));

                // Records a cancel-pick inventory transaction for the borrowed amount; a null
                // PICKED_QTY becomes 0.
                invTransRecord.SaveCancelPickInvTrans(_unity, _unitofWork, item, item.PICKED_QTY.GetValueOrDefault());

                // Negative Allocate movement of the same size, so allocation is also given back.
                invTransRecord.ExecuteSpInventory(_unitofWork, item, "shipping_pick_detail", "N", InvOperationType.Allocate, CommonMethod.GetDecReduce(new decimal?[] { 0, item.PICKED_QTY }));
            }

            // Runs while the transaction begun in WavePickBorrow on the same DataContext is still
            // open, so that transaction's commit or rollback decides the outcome.
            _unitofWork.Commit(true);
            // The copies are returned in the order of pickDetailList, not the order of the input
            // list.
            return splitDatas;
        }
    }
}
