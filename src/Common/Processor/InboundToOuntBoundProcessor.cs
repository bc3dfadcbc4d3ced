/*
 * Turns received inbound receipts, or chosen receiving batches, into outbound shipping orders.
 * Each order line is allocated straight against the lot and location that was received, and
 * conversion progress is written back onto the receipts. Callers load data first, through
 * SetReceiptId or SetReceivingInfo, optionally along with SetCustomer, the public flags and custom
 * validators, and then call Create. Create validates the receipts and groups receiving history
 * rows by owner and split-rule key. For each group it builds a header, lines and process steps,
 * saves and allocates them, and marks the history rows as synced. Lazy properties cache query
 * results in fields for the life of the instance, and validation may rewrite owner ids in those
 * cached lists before grouping reads them.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    using Microsoft.EntityFrameworkCore;
    using Quantum.Framework;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Interface;
    using SCM.WMS7.Service.Master.Service;
    using SCM.WMS7.Service.Outbound;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// 入库订单转出库订单
    /// </summary>
    public partial class InboundToOuntBoundProcessor
    {
        /// <summary>
        /// 库内容器
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 仓储层实例
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Owner缓存器
        /// </summary>
        private CacheOwnerInfo _cacheOwner;

        /// <summary>
        /// 入库明细id清单
        /// </summary>
        private List<string> _receiptids;

        /// <summary>
        /// 入库订单list
        /// </summary>
        private List<ReceiptEditDTO> _receiptlist;

        /// <summary>
        /// 收货批次清单
        /// </summary>
        private List<receipt_detail_history> _receiptDetailHistories;

        /// <summary>
        /// 入库明细list
        /// </summary>
        private List<ReceiptDetailEditDTO> _receiptDetails;

        /// <summary>
        /// 默认在拆分入库单时需Process的状态清单
        /// </summary>
        private static readonly List<int> allProcess;

        /// <summary>
        /// UDF值JSON对象
        /// </summary>
        private UDFSettingDTO _udfDetail;

        /// <summary>
        /// 货主
        /// </summary>
        private customer _customer;

        /// <summary>
        /// U线实例
        /// </summary>
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// 货主清单
        /// </summary>
        private List<owner> _owners;

        /// <summary>
        /// 货主标识
        /// </summary>
        private const string flexId = "FLEX";

        /// <summary>
        /// 例外
        /// </summary>
        private const string ExceptionVal = "EXCEPTION";

        /// <summary>
        /// 分配实例
        /// </summary>
        private AllocationProcessor _allocationProcessor;

        /// <summary>
        /// 组合规则处理类
        /// </summary>
        private DataDefaultRule.DataDefaultRuleInboundDetailProcessor _dataDefaultProcessor;

        /// <summary>
        /// WMS配置
        /// </summary>
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// 用户信息
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;

        /// <summary>
        /// 出库订单方法
        /// </summary>
        private OutboundFunction _outfunction;

        /// <summary>
        /// 默认值设置
        /// </summary>
        private Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>> _defSettings;

        /// <summary>
        /// 是否移库动态批次
        /// </summary>
        private List<receipt_detail_history> _newDetailHistories;

        #region 校验属性

        /// <summary>
        /// 是否忽略批次
        /// </summary>
        public bool IgnoreLot { get; set; }

        /// <summary>
        /// 允许转出库的入库单状态
        /// </summary>
        public List<int> RestrictReceiptStatus { get; set; }

        /// <summary>
        /// 是否传递入库单明细UDF1到出库订单UDF3
        /// </summary>
        public bool IsPassOnUdfDetail { get; set; }

        /// <summary>
        /// 入库明细传递到出库单的列表
        /// </summary>
        public List<string> PassOnUdfDetailNames { get; set; }

        /// <summary>
        /// 入库单检验
        /// </summary>
        public List<IValidation> ReceiptValiditions { get; private set; }

        /// <summary>
        /// 入库明细检验字段
        /// </summary>
        private List<string> receiptDetailCheckFields = new List<string>() { "LOT_ATTR13", "LOT_ATTR07", "UNIT_PRICE", "EXTERNAL_RECEIPT_ID", "RD_UDF1", "RD_UDF3" };

        #endregion 校验属性

        /// <summary>
        /// 默认值设置
        /// </summary>
        private Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>> DefSettings
        {
            // Built once on first read and kept. Details added to or changed in ReceiptDetails
            // afterwards do not cause a rebuild. The keys are the detail objects taken from
            // ReceiptDetails at build time.
            get
            {
                if (_defSettings == null)
                {
                    _defSettings = GetdataDefatltSettings();
                }
                return _defSettings;
            }
        }

        /// <summary>
        /// 货主对象
        /// </summary>
        public customer Customer
        {
            // A customer passed to SetCustomer wins. Otherwise the record whose id is flexId is
            // fetched. If that fetch returns null, nothing is cached and every later read queries
            // again.
            get
            {
                if (_customer == null)
                {
                    _customer = _repo.GetByID<customer>(flexId);
                }
                return _customer;
            }
        }

        /// <summary>
        /// 用户信息
        /// </summary>
        public Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            // The login user is read from the session once per instance and reused for every later
            // access.
            get
            {
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return _user;
            }
        }

        /// <summary>
        /// 登录用户sessionId
        /// </summary>
        public string Userssid
        {
            get
            {
                // Unlike LoginUser, this is not cached; each read asks the session again.
                return Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            }
        }

        /// <summary>
        /// 入库单清单
        /// </summary>
        private List<ReceiptEditDTO> ReceiptList
        {
            get
            {
                // There is no lazy load here: the list stays null until SetReceipt runs, so
                // GetOwners and Create depend on that call having happened.
                return _receiptlist;
            }
        }

        /// <summary>
        /// 接收
        /// </summary>
        private List<receipt_detail_history> ReceiptDetailHistories
        {
            get
            {
                if (_receiptDetailHistories == null)
                {
                    // On first use this loads every not-yet-synced history row for the current
                    // receipt ids. SetReceivingInfo pre-fills the field so that only the chosen
                    // batches are used instead.
                    _receiptDetailHistories = GetReceiptDetailHistory();
                    if (_receiptDetailHistories == null || !_receiptDetailHistories.Any())
                    {
                        throw new Exception(C.R("Processor_000045"));
                    }
                }
                return _receiptDetailHistories;
            }
        }

        /// <summary>
        /// 入库明细清单
        /// </summary>
        private List<ReceiptDetailEditDTO> ReceiptDetails
        {
            get
            {
                if (_receiptDetails == null)
                {
                    // On first use this loads every line of the current receipts. An empty result
                    // throws, so a receipt with no lines stops the whole run.
                    _receiptDetails = GetReceiptDetails();
                    if (_receiptDetails == null || !_receiptDetails.Any())
                    {
                        throw new Exception(C.R("Processor_000046"));
                    }
                }
                return _receiptDetails;
            }
        }

        /// <summary>
        /// 货主清单
        /// </summary>
        private List<owner> Owners
        {
            get
            {
                if (_owners == null)
                {
                    // Owners is resolved from the distinct OWNER_ID values on the receipt headers.
                    // Because it is cached, later owner rewrites made by validation do not change
                    // it.
                    _owners = GetOwners();
                    if (_owners == null || !_owners.Any())
                    {
                        throw new Exception(C.R("Processor_000047"));
                    }
                }
                return _owners;
            }
        }

        /// <summary>
        /// 单头拆分
        /// </summary>
        /// <returns> decomposing_in_rule </returns>
        private List<decomposing_in_rule> DecompostingInRule()
        {
            // Collects the distinct split-rule ids configured on the owners and keeps only the
            // active rules. GrpReceiptDetails then loads the matching rule details.
            var decomposingInRuleIds = Owners.Select(n => n.DECOMPOSING_IN_RULE_ID).Distinct().ToList();
            return _repo.GetByQuery<decomposing_in_rule>(n => decomposingInRuleIds.Contains(n.DECOMPOSING_IN_RULE_ID) && n.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取拆分单头用的明细
        /// </summary>
        /// <param name="decomposingInRuleIds">拆分规则列表</param>
        /// <returns>decomposing_in_rule_detail</returns>
        private List<decomposing_in_rule_detail> GetDecompostingInRuleDetails(List<string> decomposingInRuleIds)
        {
            // Active rule details for the given rule ids. Several details can share one rule id,
            // and GrpReceiptDetails takes only the first one per owner.
            return _repo.GetByQuery<decomposing_in_rule_detail>(n => decomposingInRuleIds.Contains(n.DECOMPOSING_IN_RULE_ID) && n.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取订单处理方式
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <param name="typesc">订单类型</param>
        /// <returns></returns>
        private owner_op_setting OpSetting(string ownerid, string typesc)
        {
            // Settings come from the owner cache. The first active entry is returned. A null list
            // and a list with no active entry both throw the same business error.
            List<owner_op_setting> settings = _cacheOwner.GetOwnerOpSettings(ownerid);
            if (settings != null)
            {
                owner_op_setting res = settings.FirstOrDefault(n => n.IS_ACTIVE == "Y");
                if (res == null)
                {
                    throw new BusinessException(C.R("Processor_000048"));
                }
                return res;
            }
            throw new BusinessException(C.R("Processor_000048"));
        }

        /// <summary>
        /// 入库订单转出库订单
        /// </summary>
        /// <param name="unity">SCM.Common.WmsWorkContext</param>
        public InboundToOuntBoundProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            // Every dependency must be resolved before any loading or Create call, because all
            // data access goes through the repository and unit of work set up here.
            InitUnity();
        }

        /// <summary>
        /// 默认需Process的状态
        /// </summary>
        static InboundToOuntBoundProcessor()
        {
            // Only process steps whose execute code is in this list are copied to a new order.
            // Every other configured step is dropped in GenerateShippingProcessList.
            allProcess = new List<int>() { OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed };
        }

        /// <summary>
        /// 初始化object{IWmsWorkContext,CrudRepositoryBase}
        /// </summary>
        private void InitUnity()
        {
            // Create opens its transaction on this unit of work's DataContext, and every
            // intermediate commit goes through the same context.
            _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
            _cacheOwner = (CacheOwnerInfo)_unity.Resolve<IBaseService>("CacheOwnerInfo");
            // The service is resolved without a name and cast. A different registered type makes
            // this cast throw at construction.
            _outfunction = (OutboundFunction)_unity.Resolve<IBaseService>();
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _allocationProcessor = new AllocationProcessor(_unity);
            _dataDefaultProcessor = new DataDefaultRule.DataDefaultRuleInboundDetailProcessor(_unity);
            // The warehouse config has to be read before it is handed to the allocation processor.
            // That processor also derives its trigger template from the same config.
            _whModel = (WHConfigQueryDTO)_unity.GetPara("wh");
            _allocationProcessor.SetWHModel(_whModel);
            _allocationProcessor.SetTriggerTemplateItem(CommonMethod.ConvertTrigger(this._whModel));
        }

        #region 初始化

        /// <summary>
        /// 入库订单ID集合
        /// </summary>
        /// <param name="receiptIds">receipt_id</param>
        public void SetReceiptId(List<string> receiptIds)
        {
            // SetReceipt clears the cached history rows, so ReceiptDetailHistories later reloads
            // every unsynced batch of these receipts.
            SetReceipt(GetReceipt(receiptIds));
        }

        /// <summary>
        /// 新入库单信息
        /// </summary>
        /// <param name="receivingIds">guid</param>
        public void SetReceivingInfo(List<string> receivingIds)
        {
            // Throws if any chosen batch is already synced. It also confirms that every requested
            // GUID maps to a row before the receipts are derived from them.
            List<receipt_detail_history> receivings = GetReceiptDetailHistory(receivingIds);
            SetReceiving(receivings);
            // The chosen batches are grouped by receipt, so the receipt ids come from the batches
            // rather than from the caller.
            Dictionary<string, List<receipt_detail_history>> histories = _receiptDetailHistories.GroupBy(s => s.RECEIPT_ID)
                .ToDictionary(n => n.Key, n => n.ToList());
            _receiptids = histories.Keys.ToList();
            // SetReceipt runs Clear, which nulls the history field set a moment ago. Without the
            // second SetReceiving, the lazy property would reload every unsynced batch of these
            // receipts instead of the chosen ones.
            SetReceipt(GetReceipt(_receiptids));
            SetReceiving(receivings);
            SetReceiptDetail(GetReceiptDetails());
            List<ReceiptDetailEditDTO> details = new List<ReceiptDetailEditDTO>();
            foreach (var item in histories)
            {
                var lineids = item.Value.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
                details.AddRange(_receiptDetails.Where(w => w.RECEIPT_ID == item.Key && lineids.Contains(w.LINE_ID)).ToList());
            }
            _receiptDetails = details;
        }

        /// <summary>
        /// 货主
        /// </summary>
        /// <param name="customer">customer</param>
        public void SetCustomer(customer customer)
        {
            _customer = customer;
        }

        /// <summary>
        /// udf值
        /// </summary>
        /// <param name="udfDetail"></param>
        public void SetUdfDetail(UDFSettingDTO udfDetail)
        {
            _udfDetail = udfDetail;
        }

        /// <summary>
        /// 设置入库单头
        /// </summary>
        /// <param name="receiptlist">List[IBillMaster, ReceiptEditDTO]</param>
        public void SetReceipt(List<ReceiptEditDTO> receiptlist)
        {
            // Empty or null input throws before any state changes, so the previous receipt set
            // stays intact.
            if (receiptlist == null || !receiptlist.Any())
            {
                throw new ArgumentNullException("receipt");
            }
            // Clear resets only headers and history rows. Cached details, owners, customer and
            // default settings from earlier data are kept.
            Clear();

            _receiptids = receiptlist.Select(s => s.RECEIPT_ID).ToList();
            _receiptlist = receiptlist;
        }

        /// <summary>
        /// 设置入库单明细
        /// </summary>
        /// <param name="details">List[IBillDetail, ReceiptDetailEditDTO]</param>
        public void SetReceiptDetail(List<ReceiptDetailEditDTO> details)
        {
            // Empty or null details are rejected, which matches the ReceiptDetails getter, which
            // also refuses an empty list.
            if (details == null || !details.Any())
            {
                throw new ArgumentNullException("receiptDetail");
            }
            _receiptDetails = details;
        }

        /// <summary>
        /// 设置收货批次信息
        /// </summary>
        /// <param name="hisdetails"> List[IBillReceivingInfo, receipt_detail_history] </param>
        public void SetReceiving(List<receipt_detail_history> hisdetails)
        {
            if (hisdetails == null || !hisdetails.Any())
            {
                throw new ArgumentNullException("receiptDetailHistory");
            }
            _receiptDetailHistories = hisdetails;
        }

        /// <summary>
        /// 清空入库订单数据
        /// </summary>
        private void Clear()
        {
            // After this, ReceiptDetailHistories reloads from the database on its next read unless
            // SetReceiving fills it first.
            _receiptlist = null;
            _receiptDetailHistories = null;
        }

        #endregion 初始化

        #region 取数据

        /// <summary>
        /// 取入库单
        /// </summary>
        /// <param name="receiptIds">入库单ID清单</param>
        /// <returns>[IBillMaster, ReceiptEditDTO]</returns>
        private List<ReceiptEditDTO> GetReceipt(List<string> receiptIds)
        {
            // Headers come from the receipt list view and are mapped to edit DTOs.
            var list = AutoMapperTool.Map<List<v_receipt_list>, List<ReceiptEditDTO>>(_repo.GetByQuery<v_receipt_list>(q => receiptIds.Contains(q.RECEIPT_ID)));
            // WritebackReceipt sets R_UDF18 to "C" once every batch of a receipt is synced. Such
            // receipts are rejected here, and every offending id is listed in the message.
            if (list.Count != list.Where(w => w.R_UDF18 != "C").Count())
            {
                throw new BusinessException(string.Format(C.R("Processor_000049"), string.Join(",", list.Where(w => w.R_UDF18 == "C").Select(s => s.RECEIPT_ID).ToArray())));
            }
            return list;
        }

        /// <summary>
        /// 取入库单明细
        /// </summary>
        /// <param name="lineids">入库单明细ID清单</param>
        /// <returns>[IBillDetail, ReceiptDetailEditDTO]</returns>
        private List<ReceiptDetailEditDTO> GetReceiptDetails(List<decimal> lineids = null)
        {
            // With no line ids given, all lines of the current receipt ids are returned. Otherwise
            // the result is restricted to both the receipts and those line ids.
            if (lineids == null)
            {
                return AutoMapperTool.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(
                    _repo.GetByQuery<v_receipt_detail_list>(q => _receiptids.Contains(q.RECEIPT_ID)));
            }
            else
            {
                return AutoMapperTool.Map<List<v_receipt_detail_list>, List<ReceiptDetailEditDTO>>(
                    _repo.GetByQuery<v_receipt_detail_list>(q => _receiptids.Contains(q.RECEIPT_ID) && lineids.Contains(q.LINE_ID)));
            }
        }

        /// <summary>
        /// 查询入库批次信息表
        /// </summary>
        /// <param name="receivingIds">入库批次CIds</param>
        /// <returns>[IBillReceivingInfo, receipt_detail_history]</returns>
        private List<receipt_detail_history> GetReceiptDetailHistory(List<string> receivingIds = null)
        {
            if (receivingIds == null)
            {
                // Only rows not yet marked synced are loaded, so batches already turned into
                // orders are never converted twice. No rows at all raises a business error.
                var results = _repo.GetByQuery<receipt_detail_history>(n => _receiptids.Contains(n.RECEIPT_ID) && n.IS_EDI_SYNC_FLG != "Y");
                if (!results.Any())
                {
                    throw new BusinessException(C.R("Processor_000050"));
                }
                return results;
            }
            else
            {
                var results = _repo.GetByQuery<receipt_detail_history>(n => receivingIds.Contains(n.GUID));
                // The rows are loaded by GUID. If any of them is already synced, the whole call
                // fails, and the message lists the SKU ids of those rows.
                if (results.Count != results.Where(w => w.IS_EDI_SYNC_FLG != "Y").Count())
                {
                    throw new BusinessException(string.Format(C.R("Processor_000051"), string.Join(",", results.Where(w => w.IS_EDI_SYNC_FLG == "Y").Select(s => s.SKU_ID).ToArray())));
                }

                return results;
            }
        }

        /// <summary>
        /// 获取所有入库单货主
        /// </summary>
        /// <returns></returns>
        private List<owner> GetOwners()
        {
            // Owners are looked up in the cache once per distinct OWNER_ID on the receipt headers.
            return ReceiptList.Select(r => r.OWNER_ID).Distinct().ToList().Select(s => _cacheOwner.GetOwner(s)).ToList();
        }

        #endregion 取数据

        /// <summary>
        /// 创建出库订单
        /// </summary>
        /// <returns> SyncResult </returns>
        public SyncResult Create()
        {
            // One transaction spans every group in the loop, so a failure in any group undoes the
            // orders written for earlier groups as well.
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            string valResult = string.Empty;
            string Ress = string.Empty;
            try
            {
                // Status and content checks run inside the try. Their exceptions become an "N"
                // result with the message, not a thrown error.
                CheckReceiptStatus(ReceiptList);
                // This step must run before grouping. It may replace a receipt's owner with
                // R_UDF16 on headers and details and record remapped lots, and grouping and line
                // building read both of these.
                valResult = NewCheckReceiptInfo(ReceiptList);
                if (ReceiptValiditions != null)
                {
                    // Custom validators run after the built-in checks. Any exception they throw
                    // aborts the whole conversion.
                    foreach (var v in ReceiptValiditions)
                    {
                        v.Valid(ReceiptList);
                    }
                }

                // Each group becomes exactly one shipping order. Its rows share an owner and the
                // split-rule key.
                foreach (var item in GrpReceiptDetails())
                {
                    if (item.Value.Any())
                    {
                        // The header receipt, the owner settings and the detail whose UDFs are
                        // copied to the header all come from the group's first history row.
                        var receivingInfo = item.Value.First();
                        var receiptDto = ReceiptList.FirstOrDefault(f => f.RECEIPT_ID == receivingInfo.RECEIPT_ID);
                        if (receiptDto != null)
                        {
                            var opSetting = OpSetting(receiptDto.OWNER_ID, receiptDto.RECEIPT_TYPE_SC);
                            var _shippingOrder = GenerateShippingOrder(receiptDto, opSetting, ReceiptDetails.FirstOrDefault(f => f.RECEIPT_ID == receivingInfo.RECEIPT_ID && f.LINE_ID == receivingInfo.RECEIPT_LINE_ID), item.Value.Select(s => s.RECEIPT_ID).Distinct().ToList());
                            var _shippingOrderDetails = GenerateShippingOrderDetails(_shippingOrder, item.Value);
                            // The process list is built before the process record because
                            // GetOperationFlowStatus inside GenerateShippingProcess reads that
                            // list.
                            var _shippingOrderProcessList = GenerateShippingProcessList(_shippingOrder, opSetting);
                            var _shippingOrderProcess = GenerateShippingProcess(_shippingOrder, opSetting, _shippingOrderProcessList);
                            // Totals are taken from the lines only after the lines exist. This
                            // overwrites the zeros set in GenerateShippingOrder.
                            CalculateTotalFromDetail(_shippingOrder, _shippingOrderDetails);
                            shipping_order so = null; shipping_trade_partner stp = null; shipping_transport st = null;
                            // so, stp and st start null. They are the entities later passed to the
                            // allocation processor and to WritebackReceipt, and _modelsDetails are
                            // the line models that get allocated.
                            var _modelsDetails = Save(_shippingOrder, _shippingOrderDetails, _shippingOrderProcess, _shippingOrderProcessList, ref so, ref stp, ref st);
                            // The same allocation processor is reused for every group and line.
                            // Options are set per group so that it does not reload details and
                            // skips status checks.
                            _allocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                            _allocationProcessor.IgnoreStatus();
                            _allocationProcessor.UpdateWave = false;
                            decimal alQty = default(decimal);
                            List<shipping_pick_detail> pickDetails = new List<shipping_pick_detail>();
                            foreach (var v in _modelsDetails)
                            {
                                // Reset per line: the processor receives the saved order, the
                                // current line and an empty pick list before each manual
                                // allocation.
                                _allocationProcessor.SetProcessData(so, v, new List<shipping_pick_detail>(), true, false, false, false, true, false);
                                _allocationProcessor.SetProcessRelatedData(null, stp, st, null, null, null, null, null, _shippingOrderProcess, _shippingOrderProcessList, null, null, null);
                                // The pick request pins the allocation to the exact location, LPN,
                                // case, lot and receipt line that was received. The allocated
                                // quantity is set to the full order quantity of the line.
                                var entity = new ShippingPickDetailQueryDTO()
                                {
                                    WH_ID = v.WH_ID,
                                    SHIPPING_ORDER_ID = v.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = v.LINE_ID,
                                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                    OWNER_ID = v.OWNER_ID,
                                    SKU_ID = v.SKU_ID,
                                    SKU_NAME = v.SKU_NAME,
                                    PACK_ID = v.PACK_ID,
                                    PACK_QTY = v.PACK_QTY.GetValueOrDefault(),
                                    UOM_ID = v.UOM_ID,
                                    EA_UOM_ID = v.EA_UOM_ID,
                                    ALLOCATED_QTY = v.ORDER_QTY.GetValueOrDefault(),
                                    LOC = v.LOC,
                                    LPN_ID = v.LPN_ID,
                                    CASE_ID = v.CASE_ID,
                                    RECEIPT_ID = v.RECEIPT_ID,
                                    RECEIPT_LINE_ID = v.RECEIPT_LINE_ID,
                                    LOT = v.LOT,
                                    KEY_LOT = v.KEY_LOT
                                };
                                _allocationProcessor.ManualExceute(new List<ShippingPickDetailQueryDTO>() { entity });
                                pickDetails.AddRange(_allocationProcessor.PickDetails);
                                // alQty adds up the picks produced for each line. For example,
                                // lines of 10 and 5 that are fully allocated give 15.
                                alQty += _allocationProcessor.PickDetails.Sum(n => n.ALLOCATED_QTY.GetValueOrDefault());
                            }
                            // The order header is updated with the allocated total against the
                            // ordered total of all lines.
                            _allocationProcessor.UpdateOrderInfo(alQty, _modelsDetails.Sum(s => s.ORDER_QTY).GetValueOrDefault());
                            // Any SQL text the processor accumulated runs on the same context, and
                            // so inside the open transaction.
                            if (!string.IsNullOrEmpty(_allocationProcessor.ExecSqlStr))
                            { _unitOfWork.DataContext.Database.ExecuteSqlRaw(_allocationProcessor.ExecSqlStr); }
                            if (pickDetails.Any())
                            {
                                _unitOfWork.DataContext.shipping_pick_detail.AddRange(pickDetails);
                            }
                            // Picks are committed first so that the following status updates see
                            // them, and the second commit stores those statuses.
                            _unitOfWork.Commit(true);
                            _allocationProcessor.UpdateDetailsStatus();
                            _allocationProcessor.UpdateOrderStatus();
                            _unitOfWork.Commit(true);

                            // The batches of this group are marked synced and the receipt flags
                            // are updated before the next group starts.
                            WritebackReceipt(item.Value, so);
                            Ress += C.R("入库单:" + receiptDto.RECEIPT_ID + "生成出库单成功；");
                        }
                    }
                }
                // Commits everything only after all groups succeed.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // Tracked changes are dropped before rollback. A failure while rolling back is
                    // only logged, so the caller still gets the original error message.
                    _unitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception dbex)
                {
                    LogEx.LogDebug(dbex.Message);
                }
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            finally
            {
                // Runs on both paths, after the commit or after the rollback.
                transaction.Dispose();
            }
            // When valResult is empty, a fixed success message is returned. The per-receipt text
            // in Ress is returned only together with a non-empty valResult.
            return string.IsNullOrEmpty(valResult) ? new SyncResult() { IS_OK = "Y", ERROR_MSG = C.R("Processor_000052") } : new SyncResult() { IS_OK = "N", ERROR_MSG = Ress + valResult };
        }

        /// <summary>
        /// 设置入库单检验内容
        /// </summary>
        /// <param name="receiptValiditions"></param>
        public void SetReceiptCustomizedValidition(List<IValidation> receiptValiditions)
        {
            // Validators are stored for Create, which calls each one's Valid with the receipt
            // list. A null list skips them.
            ReceiptValiditions = receiptValiditions;
        }

        /// <summary>
        /// 回写入库单-已经转出库的批次设置IsEDISync = "Y"
        /// </summary>
        /// <param name="hisList">List[IBillReceivingInfo, receipt_detail_history]</param>
        /// <param name="shippingOrderModel">SCM.WMS.Model.Model.shipping_order</param>
        /// <returns></returns>
        private void WritebackReceipt(List<receipt_detail_history> hisList, shipping_order shippingOrderModel)
        {
            var receiptIds = hisList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // Each converted batch is flagged synced. The flag stops GetReceiptDetailHistory and
            // SetReceivingInfo from picking it again.
            hisList.ForEach(f => f.IS_EDI_SYNC_FLG = "Y");
            var udfs = _repo.GetByQuery<receipt_udf>(f => receiptIds.Contains(f.RECEIPT_ID));
            foreach (var udfitem in udfs)
            {
                // All batches of the receipt are re-read to work out its overall progress, not
                // just the batches of this group.
                var otherReceiptHis = _repo.GetByQuery<receipt_detail_history>(n => n.RECEIPT_ID == udfitem.RECEIPT_ID);
                var noSyncCount = otherReceiptHis.Where(w => w.IS_EDI_SYNC_FLG != "Y").Count();
                // If every batch is synced the value is "C", which makes GetReceipt reject the
                // receipt from now on. If some are, it is "P". If none are, it is null. For
                // example, 3 of 4 batches synced gives "P". A receipt with no batches counts as
                // "C".
                if (noSyncCount == 0)
                {
                    udfitem.R_UDF18 = "C";
                }
                else if (noSyncCount > 0 && noSyncCount < otherReceiptHis.Count())
                {
                    udfitem.R_UDF18 = "P";
                }
                else
                {
                    udfitem.R_UDF18 = null;
                }
                // The new order id is appended to a comma-separated list. For example, "SO1"
                // becomes "SO1,SO2". The text is cut to its first 100 characters, so later ids can
                // be lost.
                udfitem.R_UDF12 = string.IsNullOrEmpty(udfitem.R_UDF12) ? shippingOrderModel.SHIPPING_ORDER_ID : udfitem.R_UDF12 + "," + shippingOrderModel.SHIPPING_ORDER_ID;
                if (udfitem.R_UDF12.Length > 100)
                {
                    udfitem.R_UDF12 = udfitem.R_UDF12.Substring(0, 100);
                }
                _repo.Update(udfitem);
            }
            // Saves the updated receipt UDF records through the unit of work inside the caller's
            // transaction.
            _unitOfWork.Commit(true);
        }

        /// <summary>
        /// 取得默认设置
        /// </summary>
        /// <returns></returns>
        private Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>> GetdataDefatltSettings()
        {
            //限制条件设置默认值
            var skuIds = ReceiptDetails.Select(s => s.SKU_ID).Distinct().ToList();
            // E-book rows for all SKUs in the details are loaded once and then matched per detail
            // by owner and SKU.
            var electronicBooks = _repo.GetByQuery<electronic_book>(n => skuIds.Contains(n.SKU_ID));
            var dccs = new Dictionary<ReceiptDetailEditDTO, List<data_default_rule_setting>>();
            // Going through GetReceipt means that a receipt already marked "C" throws here as
            // well.
            var receipts = GetReceipt(ReceiptDetails.Select(x => x.RECEIPT_ID).Distinct().ToList());
            // The default-rule processor is initialised once per owner and vendor pair, with the
            // constraint tables it may read. The same instance then serves every detail in that
            // pair.
            foreach (var detail in ReceiptDetails.GroupBy(g => new { g.OWNER_ID, g.VENDOR_ID }))
            {
                var ownerid = detail.Key.OWNER_ID;
                _dataDefaultProcessor.Init(ownerid, "CUSTOMSDECLARATION");
                _dataDefaultProcessor.SetConstraintsTableNames(new List<string>() { "SKU", "RECEIPT_DETAIL", "ELECTRONIC_BOOK" });
                foreach (var d in detail)
                {
                    SkuEditDTO sku = null;
                    // The SKU DTO is built in layers: the SKU record first, then its rule and UDF
                    // records mapped onto the same object. An unknown SKU leaves sku null. The
                    // detail's SKU_NAME is also overwritten from the master record.
                    var skuModel = _cacheOwner.GetSku(d.OWNER_ID, d.SKU_ID, false);
                    if (skuModel != null)
                    {
                        d.SKU_NAME = skuModel.SKU_NAME;
                        sku = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sku, SkuEditDTO>(skuModel);
                        var skuRuleModel = _cacheOwner.GetSkuRule(d.OWNER_ID, d.SKU_ID);
                        if (skuRuleModel != null)
                        {
                            WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(skuRuleModel, sku);
                        }
                        var skuUdfModel = _cacheOwner.GetSkuUdf(d.OWNER_ID, d.SKU_ID);
                        if (skuUdfModel != null)
                        {
                            WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(skuUdfModel, sku);
                        }
                    }
                    _dataDefaultProcessor.SetEBookData(WmsAutoMapper.Mapper.Map<electronic_book, ElectronicBookEditDTO>(electronicBooks.FirstOrDefault(f => f.OWNER_ID == d.OWNER_ID && f.SKU_ID == d.SKU_ID)));
                    _dataDefaultProcessor.SetSkuData(sku);
                    _dataDefaultProcessor.SetReceiptDetailData(d);
                    _dataDefaultProcessor.SetReceiptData(receipts.FirstOrDefault(x => x.RECEIPT_ID == d.RECEIPT_ID));
                    // Each detail is a dictionary key. Adding the same detail object twice would
                    // throw.
                    dccs.Add(d, _dataDefaultProcessor.GetDefaultSetting());
                }
            }
            return dccs;
        }

        /// <summary>
        /// ShippingOrder按货主、拆分规则、明细分组
        /// </summary>
        /// <returns>Dictionary string, List receipt_detail_history> 传出单拆分条件:单头 + 明细,收货批号list </returns>
        private Dictionary<string, List<receipt_detail_history>> GrpReceiptDetails()
        {
            // Only active rules of the current owners are considered. A rule with no active detail
            // gives no split keys.
            var decomposingInRules = DecompostingInRule().Select(s => s.DECOMPOSING_IN_RULE_ID).Distinct().ToList();
            var decompostingInRuleDetails = GetDecompostingInRuleDetails(decomposingInRules);
            var receiptGroup = ReceiptDetails.GroupBy(g => g.OWNER_ID);
            var results = new Dictionary<string, List<receipt_detail_history>>();
            foreach (var grp in receiptGroup)
            {
                //依货主
                var owner = _cacheOwner.GetOwner(grp.Key);
                // The owner is looked up by the detail's current OWNER_ID, which may already be
                // the R_UDF16 substitute. Only the first matching rule detail is used.
                var decompostingInRuleDetail = decompostingInRuleDetails.FirstOrDefault(n => n.DECOMPOSING_IN_RULE_ID == owner.DECOMPOSING_IN_RULE_ID);

                var dictKeys = new Dictionary<string, List<ReceiptDetailEditDTO>>();
                foreach (var d in grp)
                {
                    var prefix = "IS_"; const string suffix = "_DECOMPOSING";
                    var keys = new List<string>();
                    if (decompostingInRuleDetail != null)
                        //依单头设置自动生成KEY
                        foreach (var item in decompostingInRuleDetail.GetType().GetPropertyInfosFromCache().Where(n => n.Name.StartsWith(prefix) && n.Name.EndsWith(suffix)))
                        {
                            if ("Y".Equals(Convert.ToString(item.GetValue(decompostingInRuleDetail))))
                            {
                                var receiptPropertyInfo = typeof(ReceiptDetailEditDTO).GetPropertyInfoFromCache(item.Name.CutoutStart(prefix).CutoutEnd(suffix));
                                if (receiptPropertyInfo != null)
                                {
                                    var value = receiptPropertyInfo.GetValue(d);
                                    keys.Add(value == null ? string.Empty : value.ToString());
                                }
                            }
                        }
                    //根据KEY分组
                    var gKey = CommonMethod.GenerateUniqueKey(keys.ToArray());
                    if (!dictKeys.ContainsKey(gKey))
                    {
                        dictKeys.Add(gKey, new List<ReceiptDetailEditDTO>());
                    }
                    dictKeys[gKey].Add(d);
                }

                foreach (var keyItem in dictKeys)
                {
                    var keys = keyItem.Value.Select(s => new { s.RECEIPT_ID, s.LINE_ID }).ToList();
                    // Anonymous objects compare by property names and values, so RECEIPT_LINE_ID
                    // is renamed to LINE_ID to match the detail keys. The owner id is appended to
                    // the group key, which keeps the same split values under different owners
                    // apart.
                    results.Add(keyItem.Key + grp.Key, ReceiptDetailHistories.Where(w => keys.Contains(new { w.RECEIPT_ID, LINE_ID = w.RECEIPT_LINE_ID })).ToList());
                }
            }

            return results;
        }

        /// <summary>
        /// 从OrderDetail计算AllocatedOrder
        /// </summary>
        /// <param name="_shippingOrder">SCM.Model.Models.shipping_order</param>
        /// <param name="_shippingOrderDetails">List[SCM.Model.Model.shipping_order_detail]</param>
        private void CalculateTotalFromDetail(ShippingOrderEditDTO _shippingOrder, List<ShippingOrderDetailEditDTO> _shippingOrderDetails)
        {
            // Sum skips null quantities and amounts. The original quantity is set equal to the
            // order quantity.
            _shippingOrder.TOTAL_ORDER_QTY = _shippingOrderDetails.Sum(n => n.ORDER_QTY);
            _shippingOrder.TOTAL_ORIGINAL_QTY = _shippingOrder.TOTAL_ORDER_QTY;
            _shippingOrder.TOTAL_AMOUNT = _shippingOrderDetails.Sum(n => n.TOTAL_AMOUNT);
        }

        /// <summary>
        /// 生成出库订单单头
        /// </summary>
        /// <param name="receiptDto">SCM.WMS.Model.Model.receipt</param>
        /// <param name="opSetting">SCM.WMS.Model.Model.owner_op_setting</param>
        /// <param name="receiptDetail">ReceiptDetailEditDTO</param>
        /// <param name="receiptIdList">入库订单List</param>
        /// <returns>ShippingOrderEditDTO</returns>
        private ShippingOrderEditDTO GenerateShippingOrder(ReceiptEditDTO receiptDto, owner_op_setting opSetting, ReceiptDetailEditDTO receiptDetail, List<string> receiptIdList)
        {
            var _shippingOrder = new ShippingOrderEditDTO();
            // The id depends on the receipt's owner prefix and the next number in the sequence.
            // See GenerateId.
            _shippingOrder.SHIPPING_ORDER_ID = GenerateId(receiptDto);
            _shippingOrder.ORDER_TYPE_SC = opSetting.ORDER_TYPE_SC;
            _shippingOrder.ORDER_FROM_SC = "FromImport";
            _shippingOrder.ORDER_DATE = DateTime.Now;
            _shippingOrder.OWNER_ID = receiptDto.OWNER_ID;
            _shippingOrder.SKU_OWNER_ID = receiptDto.SKU_OWNER_ID;
            _shippingOrder.SHIPPING_ORDER_SOURCE_SC = string.Empty;
            _shippingOrder.SHIPPING_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.PREALLOCATED_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.STOCKUP_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.SHIPPING_STATUS_SC = OrderStatus.New.ToString();
            _shippingOrder.EXTERNAL_ORDER_ID = receiptDto.EXTERNAL_RECEIPT_ID;
            // A new DTO has no remark yet, so this becomes the group's receipt ids joined by
            // commas. For example, "R1,R2". Anything longer than 300 characters is truncated.
            _shippingOrder.SO_REMARK = string.IsNullOrEmpty(_shippingOrder.SO_REMARK) ? string.Join(",", receiptIdList) : _shippingOrder.SO_REMARK + "," + string.Join(",", receiptIdList);
            if (_shippingOrder.SO_REMARK.Length > 300)
            {
                _shippingOrder.SO_REMARK = _shippingOrder.SO_REMARK.Substring(0, 300);
            }
            // All totals start at zero. CalculateTotalFromDetail later fills the order quantity,
            // the original quantity and the amount from the lines.
            _shippingOrder.TOTAL_ALLOCATED_QTY = _shippingOrder.TOTAL_AMOUNT = _shippingOrder.TOTAL_CASE_QTY = _shippingOrder.TOTAL_GROSS_WGT = _shippingOrder.TOTAL_INVOICE_AMOUNT = _shippingOrder.TOTAL_NET_WGT = _shippingOrder.TOTAL_ORDER_QTY
            = _shippingOrder.TOTAL_ORIGINAL_QTY = _shippingOrder.TOTAL_PICKED_QTY = _shippingOrder.TOTAL_PREALLOCATED_QTY = _shippingOrder.TOTAL_REVIEWED_QTY = _shippingOrder.TOTAL_SHIPPED_QTY = _shippingOrder.TOTAL_STOCKUP_QTY
            = default(decimal);
            _shippingOrder.IS_BILLING = _shippingOrder.IS_WAVE = _shippingOrder.IS_CANCEL = _shippingOrder.IS_EDI_SYNC = _shippingOrder.IS_EDI_SYNC_T = _shippingOrder.IS_INVOICE_PRINT
            = _shippingOrder.IS_RECEIPT_PRINT = "N";
            //货主代码
            if (Customer != null)
            {
                // Every CUSTOMER_ property of the customer is copied onto the order header.
                _shippingOrder.Extend(Customer, string.Empty, false, null, Customer.GetType().GetPropertyInfosFromCache().Where(n => n.Name.StartsWith("CUSTOMER_")).Select(n => n.Name).ToArray());
            }
            // The header UDFs come from the single receipt detail passed in, which is the first
            // history row's line.
            _shippingOrder.SO_UDF1 = receiptDetail.RD_UDF1;
            _shippingOrder.SO_UDF2 = receiptDetail.RD_UDF2;
            _shippingOrder.SO_UDF3 = receiptDetail.RD_UDF3;

            return _shippingOrder;
        }

        /// <summary>
        /// 生成出库订单明细
        /// </summary>
        /// <param name="_shippingOrder">SCM.WMS.Model.Model.shipping_order</param>
        /// <param name="receiptHisList">[IBillReceivingInfo, receipt_detail_history]</param>
        /// <returns>List[ShippingOrderDetailEditDTO]</returns>
        private List<ShippingOrderDetailEditDTO> GenerateShippingOrderDetails(ShippingOrderEditDTO _shippingOrder, List<receipt_detail_history> receiptHisList)
        {
            List<ShippingOrderDetailEditDTO> _shippingOrderDetails = new List<ShippingOrderDetailEditDTO>();
            // Line ids restart at 1 for each order and follow the order of the history rows.
            decimal sodid = decimal.One;
            foreach (var history in receiptHisList)
            {
                var sod = AutoMapperTool.Map<receipt_detail_history, ShippingOrderDetailEditDTO>(history);
                sod.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                sod.OWNER_ID = _shippingOrder.OWNER_ID;
                sod.LINE_ID = sodid++;
                sod.ORDER_STATUS_SC = OrderStatus.New.ToString();
                // The order quantity is the received quantity of the batch.
                sod.ORDER_QTY = history.RECEIVED_QTY;
                sod.ORIGINAL_QTY = sod.ORDER_QTY;
                // Stored totals are kept. Zero or missing totals are derived from unit values, for
                // example a gross weight of 2.5 times a quantity of 4 gives 10.
                sod.TOTAL_GROSS_WGT = sod.TOTAL_GROSS_WGT.GetValueOrDefault() == 0 ? (sod.GROSS_WGT * sod.ORDER_QTY) : sod.TOTAL_GROSS_WGT;
                sod.TOTAL_NET_WGT = sod.TOTAL_NET_WGT.GetValueOrDefault() == 0 ? (sod.NET_WGT * sod.ORDER_QTY) : sod.TOTAL_NET_WGT;
                sod.TOTAL_VOLUME = sod.TOTAL_VOLUME.GetValueOrDefault() == 0 ? (sod.VOLUME * sod.ORDER_QTY) : sod.TOTAL_VOLUME;
                // When SetLot recorded a remapped copy of this batch, its LOT and KEY_LOT replace
                // the received ones, so allocation targets the lot after the transfer.
                if (_newDetailHistories != null)
                {
                    var receiptHistory = _newDetailHistories.FirstOrDefault(f => f.GUID == history.GUID);
                    if (receiptHistory != null)
                    {
                        sod.LOT = receiptHistory.LOT;
                        sod.KEY_LOT = receiptHistory.KEY_LOT;
                    }
                }
                sod.VENDOR_ID = null;
                //批次中的SKU默认值替换
                ReceiptDetailEditDTO rd = ReceiptDetails.FirstOrDefault(f => f.RECEIPT_ID == history.RECEIPT_ID && f.LINE_ID == history.RECEIPT_LINE_ID);
                if (rd != null)
                {
                    // Only the fields named in this detail's default settings are copied from the
                    // receipt detail onto the line, mapping RD fields to SOD fields. Nothing is
                    // copied unless IsPassOnUdfDetail is on.
                    if (IsPassOnUdfDetail && DefSettings.Any() && DefSettings.ContainsKey(rd))
                    {
                        string[] fieldLists = DefSettings[rd].Select(s => s.FIELD_NAME).ToArray();
                        sod.Extend(rd, "SOD", false, "RD", fieldLists);
                    }
                    sod.EXTERNAL_ORDER_ID = rd.EXTERNAL_RECEIPT_ID;
                }
                // Null values on the line are normalised before it is added.
                CommonMethod.ConvertNULL(sod, true);
                _shippingOrderDetails.Add(sod);
            }

            return _shippingOrderDetails;
        }

        /// <summary>
        /// 根据execstep、单头生成该出库单sp
        /// </summary>
        /// <param name="_shippingOrder">SCM.WMS.Model.Model.owner_op_setting_list</param>
        /// <param name="opSetting">List[shipping_process_list]</param>
        /// <returns>List[shipping_process_list]</returns>
        private List<shipping_process_list> GenerateShippingProcessList(ShippingOrderEditDTO _shippingOrder, owner_op_setting opSetting)
        {
            var descrs = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", _unity);
            List<shipping_process_list> result = new List<shipping_process_list>();
            // Steps are taken in SEQ_NO order from the owner's operation setting. A setting with
            // no steps throws a business error naming the owner and order type.
            var processList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == opSetting.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
            if (processList.Count == 0)
            {
                throw new BusinessException(C.R("Processor_000053") + opSetting.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + opSetting.ORDER_TYPE_SC + C.R("Processor_000054"));
            }
            else
            {
                foreach (var o in processList)
                {
                    if (allProcess.Contains(o.EXECUTE_STEP_SC))
                    {
                        var p = new shipping_process_list()
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID,
                            SEQ_NO = o.SEQ_NO,
                            EXECUTE_OPSTEP_SC = o.EXECUTE_STEP_SC,
                            EXECUTE_OPSTEP_DESCR = o.EXECUTE_STEP_DESCR,
                            PROCESS_STATUS = ProcessStatus.New,
                        };

                        // A system-code description for the step replaces the one stored on the
                        // setting, when there is one.
                        if (descrs.ContainsKey(o.EXECUTE_STEP_SC.ToString()))
                        {
                            p.EXECUTE_OPSTEP_DESCR = descrs[o.EXECUTE_STEP_SC.ToString()];
                        }
                        // The creation step counts as already done: it is stamped with start and
                        // end times and marked Complete.
                        if (p.EXECUTE_OPSTEP_SC == OrderStatus.New)
                        {
                            p.EXECUTE_B_DATE = DateTime.Now;
                            p.EXECUTE_E_DATE = DateTime.Now;
                            p.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                        result.Add(p);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 从opsetting生成该出库单sp对象
        /// </summary>
        /// <param name="_shippingOrder">SCM.WMS.Model.Model.shipping_order</param>
        /// <param name="opSetting">SCM.WMS.Model.Model.owner_op_setting</param>
        /// <param name="_shippingOrderProcessList">List[ShippingOrderProcess]</param>
        /// <returns>shipping_process</returns>
        private shipping_process GenerateShippingProcess(ShippingOrderEditDTO _shippingOrder, owner_op_setting opSetting, List<shipping_process_list> _shippingOrderProcessList)
        {
            // The process flags are copied from the owner's operation setting. The operation flow
            // is computed from the process list built just before.
            var _shippingOrderProcess = new shipping_process
            {
                ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID,
                OOPS_GUID = opSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = opSetting.IS_HANDOVER,
                IS_ORDER_LOADING = opSetting.IS_LOADING,
                IS_ORDER_REVIEW = opSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = opSetting.IS_STOCKUP,
                IS_ORDER_WAVE = opSetting.IS_WAVE,
                IS_ORDER_WEIGHT = opSetting.IS_WEIGHT,
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(_shippingOrder.SHIPPING_ORDER_ID, _shippingOrder.ORDER_STATUS_SC, _shippingOrderProcessList, "OT", true)
            };
            return _shippingOrderProcess;
        }

        #region 拆分出入库单验证

        /// <summary>
        /// 检查入库单状态
        /// </summary>
        /// <param name="receiptList">receipt</param>
        private void CheckReceiptStatus(List<ReceiptEditDTO> receiptList)
        {
            //入库单
            if (RestrictReceiptStatus != null && receiptList.Where(w => !RestrictReceiptStatus.Contains(Convert.ToInt32(w.RECEIPT_STATUS_SC))).Any())
            {
                // Only runs when a restriction list is set. The error lists the display names of
                // the allowed statuses, not the offending receipts.
                SysCodeSetting sysCode = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, _unity);
                throw new BusinessException(string.Format(C.R("Processor_000055"), string.Join(",", RestrictReceiptStatus.Select(n => sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// 检查入库单限制条件
        /// </summary>
        /// <param name="list">SCM.WMS.DTO.Edit.ReceiptEditDTO</param>
        private void CheckReceiptInfo(List<ReceiptEditDTO> list)
        {
            // Every selected receipt must share the same R_UDF5 value. That first value then
            // decides whether the e-book and UDF checks apply.
            if (list.Select(l => l.R_UDF5).Distinct().Count() > 1)
            {
                throw new BusinessException(C.R("导入入库订单,勾选的入库单要么全是Y，要么全部不是Y"));
            }
            string udf5val = list.FirstOrDefault().R_UDF5;

            var reg = new Cache.CacheSysSetting(_unity);
            // US10003 虚拟owner
            // 只存在一个虚拟owner
            foreach (var item in list)
            {
                // Unlike NewCheckReceiptInfo, this throws on the first failing receipt instead of
                // collecting messages.
                var receiptDetails = ReceiptDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                if (udf5val != "Y")
                {
                    var ownerIds = receiptDetails.Select(d => d.OWNER_ID).Distinct().ToList();
                    var skuIds = receiptDetails.Select(d => d.SKU_ID).Distinct().ToList();
                    var eleBooks = _repo.GetByQuery<electronic_book>(e => ownerIds.Contains(e.OWNER_ID) && skuIds.Contains(e.SKU_ID));
                    receiptDetails.ForEach(d =>
                    {
                        var eBook = eleBooks.FirstOrDefault(e => e.SKU_ID == d.SKU_ID && e.OWNER_ID == d.OWNER_ID);
                        if (eBook == null)
                        {
                            throw new BusinessException(string.Format(C.R("入库订单{0},入库明细行项{1}无Ebook信息"), d.RECEIPT_ID, d.LINE_ID));
                        }
                        if (eBook.GENERAL_TRADE != d.LOT_ATTR03)
                        {
                            throw new BusinessException(C.R(string.Format("入库订单:{0},入库明细行项:{1},批次属性3与EBook不符", d.RECEIPT_ID, d.LINE_ID)));
                        }
                    });
                    //RD_UDF1：订单类型 RD_UDF2：海关方式  RD_UDF3：监管方式 为空不允许提交
                    if (receiptDetails.Any(d => string.IsNullOrEmpty(d.RD_UDF1) || string.IsNullOrEmpty(d.RD_UDF2) || string.IsNullOrEmpty(d.RD_UDF3)))
                    {
                        throw new BusinessException(string.Format(C.R("入库订单{0},入库明细,{1}或{2}或{3}为空,无法生成出库单"), item.RECEIPT_ID, C.R("RD_UDF1"), C.R("RD_UDF2"), C.R("RD_UDF3")));
                    }
                }

                // Setting SYS-WS-10003 is registered for the receipt's owner and then read. When
                // it is not "Y", owner substitution through R_UDF16 applies.
                reg.Register(item.OWNER_ID, "SYS-WS-10003");
                var model = reg.GetSetting("SYS-WS-10003");
                if (model == null || model.VALUE != "Y")
                {
                    if (item.OWNER_ID == flexId)
                    {
                        if (item.R_UDF17 != "Y" || string.IsNullOrEmpty(item.R_UDF16))
                        {
                            throw new BusinessException(string.Format(C.R("Processor_000057"), item.RECEIPT_ID));
                        }
                    }

                    if (!string.IsNullOrEmpty(item.R_UDF16))
                    {
                        item.OWNER_ID = item.R_UDF16;
                        ReceiptDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList().ForEach(f => f.OWNER_ID = item.R_UDF16);
                        SetLot(ReceiptDetailHistories.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList());
                    }
                }

                if (!string.IsNullOrEmpty(item.R_UDF19) && item.R_UDF19.ToUpper().Contains(ExceptionVal))
                {
                    CheckReceiptDetails(receiptDetails, udf5val);
                }
            }
        }

        /// <summary>
        /// 添加是否移库后新批次
        /// </summary>
        /// <param name="hisdetails"></param>
        private void SetLot(List<receipt_detail_history> hisdetails)
        {
            // Transfer lookup relies on the first row's receipt id. Callers pass rows of one
            // receipt.
            if (!hisdetails.Any())
            {
                return;
            }
            if (_newDetailHistories == null)
            {
                _newDetailHistories = new List<receipt_detail_history>();
            }
            var receiptid = hisdetails.First().RECEIPT_ID;
            // The transfer is the one whose OTR_UDF1 holds the receipt id. Without one, no
            // remapped copies are recorded and lines keep their received lots.
            var invOtransferid = _repo.GetQueryableByQuery<inv_otransfer>(q => q.OTR_UDF1 == receiptid, false).Select(s => s.OTRANSFER_ID).FirstOrDefault();
            if (string.IsNullOrEmpty(invOtransferid))
            {
                return;
            }
            var oTransferPick = _repo.GetByQuery<inv_otransfer_opick_detail>(q => q.OTRANSFER_ID == invOtransferid);
            foreach (var item in hisdetails)
            {
                // A mapped copy is stored, so the cached history rows themselves keep their
                // original lot.
                var newModel = WmsAutoMapper.Mapper.Map<receipt_detail_history, receipt_detail_history>(item);
                // A transfer pick with the same source LOT supplies TO_LOT and TO_KEY_LOT. An
                // unmatched row is still added, unchanged, so GenerateShippingOrderDetails keeps
                // its original lot.
                var otransfer = oTransferPick.FirstOrDefault(f => f.LOT == item.LOT);
                if (otransfer != null)
                {
                    newModel.LOT = otransfer.TO_LOT;
                    newModel.KEY_LOT = otransfer.TO_KEY_LOT;
                }
                _newDetailHistories.Add(newModel);
            }
        }

        /// <summary>
        /// 检查入库单明细
        /// </summary>
        /// <param name="receiptDetailsList">ReceiptDetailEditDTO</param>
        /// <param name="udf5Value">例外入库单标识</param>
        private void CheckReceiptDetails(List<ReceiptDetailEditDTO> receiptDetailsList, string udf5Value)
        {
            if (receiptDetailCheckFields.Count > 0 && receiptDetailsList.Any())
            {
                // Only properties of the detail DTO that are named in receiptDetailCheckFields are
                // checked. Names that match no property are ignored.
                List<PropertyInfo> propertyInfos = typeof(ReceiptDetailEditDTO).GetProperties().Where(w => receiptDetailCheckFields.Contains(w.Name)).ToList();
                foreach (var item in receiptDetailsList)
                {
                    foreach (var p in propertyInfos)
                    {
                        string name = p.Name;
                        // When the exception flag is "Y", RD_UDF1 and RD_UDF3 may be empty. The
                        // other listed fields remain mandatory.
                        if (udf5Value == "Y" && (name == "RD_UDF1" || name == "RD_UDF3"))
                        {
                            //例外入库单不校验RD_UDF1/RD_UDF3
                            continue;
                        }
                        var val = p.GetValue(item, null);
                        // A null value, or one that CheckIsNull rejects, aborts with a message
                        // naming the field.
                        if (val == null || CommonMethod.CheckIsNull(val.ToString()))
                        {
                            throw new BusinessException(string.Format(C.R("Processor_000058"), C.R(p.Name)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 逐张检查入库订单限制条件,汇总所有检查失败的入库单信息
        /// </summary>
        /// <param name="list">SCM.WMS.DTO.Edit.ReceiptEditDTO</param>
        private string NewCheckReceiptInfo(List<ReceiptEditDTO> list)
        {
            var allErrMsg = string.Empty;
            var reg = new Cache.CacheSysSetting(_unity);
            List<ReceiptEditDTO> uncheckedReceipts = new List<ReceiptEditDTO>();
            // US10003 虚拟owner
            // 只存在一个虚拟owner
            foreach (var item in list)
            {
                // Receipts with R_UDF5 "Y" skip all checks here, including the owner substitution.
                if (item.R_UDF5 != "Y")
                {
                    // Each receipt is checked in its own try. One failure does not stop the others
                    // from being checked and reported.
                    try
                    {
                        var receiptDetails = ReceiptDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                        var ownerIds = receiptDetails.Select(d => d.OWNER_ID).Distinct().ToList();
                        var skuIds = receiptDetails.Select(d => d.SKU_ID).Distinct().ToList();
                        var eleBooks = _repo.GetByQuery<electronic_book>(e => ownerIds.Contains(e.OWNER_ID) && skuIds.Contains(e.SKU_ID));
                        receiptDetails.ForEach(d =>
                        {
                            // Every line needs an e-book for its owner and SKU, and its LOT_ATTR03
                            // must equal the e-book's GENERAL_TRADE.
                            var eBook = eleBooks.FirstOrDefault(e => e.SKU_ID == d.SKU_ID && e.OWNER_ID == d.OWNER_ID);
                            if (eBook == null)
                            {
                                throw new BusinessException(string.Format(C.R("入库订单{0},入库明细行项{1}无Ebook信息"), d.RECEIPT_ID, d.LINE_ID));
                            }
                            if (eBook.GENERAL_TRADE != d.LOT_ATTR03)
                            {
                                throw new BusinessException(C.R(string.Format("入库订单:{0},入库明细行项:{1},批次属性3与EBook不符", d.RECEIPT_ID, d.LINE_ID)));
                            }
                        });
                        //RD_UDF1：订单类型 RD_UDF2：海关方式  RD_UDF3：监管方式 为空不允许提交
                        if (receiptDetails.Any(d => string.IsNullOrEmpty(d.RD_UDF1) || string.IsNullOrEmpty(d.RD_UDF2) || string.IsNullOrEmpty(d.RD_UDF3)))
                        {
                            throw new BusinessException(string.Format(C.R("入库订单{0},入库明细,{1}或{2}或{3}为空,无法生成出库单"), item.RECEIPT_ID, C.R("RD_UDF1"), C.R("RD_UDF2"), C.R("RD_UDF3")));
                        }

                        reg.Register(item.OWNER_ID, "SYS-WS-10003");
                        var model = reg.GetSetting("SYS-WS-10003");
                        if (model == null || model.VALUE != "Y")
                        {
                            // When the setting is not "Y", a receipt of the flexId owner must have
                            // R_UDF17 "Y" and a non-empty R_UDF16. Otherwise it fails.
                            if (item.OWNER_ID == flexId)
                            {
                                if (item.R_UDF17 != "Y" || string.IsNullOrEmpty(item.R_UDF16))
                                {
                                    throw new BusinessException(string.Format(C.R("Processor_000057"), item.RECEIPT_ID));
                                }
                            }

                            // A non-empty R_UDF16 becomes the owner of the header and of all its
                            // cached details. Lot remaps are recorded for the receipt's batches,
                            // so grouping and line building use the new owner and lots.
                            if (!string.IsNullOrEmpty(item.R_UDF16))
                            {
                                item.OWNER_ID = item.R_UDF16;
                                ReceiptDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList().ForEach(f => f.OWNER_ID = item.R_UDF16);
                                SetLot(ReceiptDetailHistories.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList());
                            }
                        }

                        // The detail field check runs only when R_UDF19 contains EXCEPTION, in any
                        // letter case.
                        if (!string.IsNullOrEmpty(item.R_UDF19) && item.R_UDF19.ToUpper().Contains(ExceptionVal))
                        {
                            CheckReceiptDetails(receiptDetails, item.R_UDF5);
                        }
                    }
                    catch (Exception ex)
                    {
                        uncheckedReceipts.Add(item);
                        // Messages are concatenated with a full-width semicolon. For example,
                        // failures on R2 and R3 give "msgR2；msgR3；".
                        allErrMsg = allErrMsg + ex.Message + "；";
                    }
                }
            }

            if (uncheckedReceipts.Any())
            {
                // Any failed receipt turns the collected text into a single exception, so a normal
                // return always gives back an empty string.
                throw new BusinessException(allErrMsg);
            }

            return allErrMsg;
        }

        #endregion 拆分出入库单验证

        /// <summary>
        /// 订单ID生成规则:货主的ASN_ALPHA_PREFIX + nnewnumgen configration表GenNumKey="SHIPPING_ORDER" 当前数值 + 1
        /// </summary>
        /// <param name="receiptDto">ReceiptEditDTO</param>
        /// <returns></returns>
        private string GenerateId(ReceiptEditDTO receiptDto)
        {
            var owner = _cacheOwner.GetOwner(receiptDto.OWNER_ID);
            // The owner's ASN_ALPHA_PREFIX, or nothing for an unknown owner, is followed by the
            // next SHIPPING_ORDER sequence value. For example, prefix "SO" and number "000123"
            // give "SO000123".
            return string.Format("{0}{1}", owner != null ? owner.ASN_ALPHA_PREFIX : string.Empty, NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", null));
        }
    }
}
