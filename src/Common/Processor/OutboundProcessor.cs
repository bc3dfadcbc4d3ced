/*
 * Base class for one outbound processing step. A subclass supplies the Step code, the Description
 * text and Exceute; this class holds one shipping order and one of its lines, loads their related
 * rows on first use, checks the order's state before the step and recomputes line, order,
 * process-flow and wave status after it. Callers first set data through a SetProcessData,
 * SetOrderData or SetDetailData form, which clear what was cached for the previous order or line.
 * In batch mode, status UPDATEs and touched lines collect in _execSql and _execDetails until
 * ExecSql and UpdateDetailsStatus run. UpdateOrder or UpdateOrderStatus2 then writes status and
 * may send the OMS status message.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SCM.Contract.Message.Configuration.DomainEnum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.ProcessHook;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Config;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Other;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TypeEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameworkModel.ModelManager;
using Quantum.Applications.Infrastructure;
using Quantum.Applications.Infrastructure.ModelManager.OrderModelManager;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Order;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Quantum.Framework.Core.Infrastructure.Service;
using System.Net.Http;
using SCM.WMS7.Service.Common.MessagePublisher;
using SCM.WMS7.Service.IService.Config;
using SCM.WMS7.Service.Common.NSetting;
using SCM.WMS7.Service.Common.Rule.Packing;
using SCM.WMS7.Service.Common.JobInvoker;
using Microsoft.Extensions.Configuration;
using Quantum.FrameworkModel;
using SCM.WMS7.Service.Common.SO;
using Quantum.FrameWorkCore.Config;
using SCM.WMS7.DTO.Config;
using Dapper;
using SCM.Contract.Configration.IService;
using SCM.WMS7.DTO.Interception;

namespace SCM.WMS7.Service.Common.Processor
{
    public abstract partial class OutboundProcessor : IHasSysSetting, IHasOwnerData, IHasRelatedData
    {
        /// <summary>
        /// Work context given to the constructor. Every collaborator below is resolved from it
        /// once, at construction, and the properties that lazily read rows go through those
        /// instances.
        /// </summary>
        protected readonly IWmsWorkContext _context;

        /// <summary>
        /// The work context (_context).
        /// </summary>
        protected IWmsWorkContext aiqh => _context;

        /// <summary>
        /// The unit of work (_unitOfwork).
        /// </summary>
        protected WMSUnitOfWork aiql => _unitOfwork;

        /// <summary>
        /// The repository (_wmsRepository).
        /// </summary>
        protected WMSCrudRepository aiqm => _wmsRepository;

        /// <summary>
        /// The outbound helper (_outboundCommonMethod).
        /// </summary>
        protected OutboundCommonMethod aiqi => _outboundCommonMethod;

        /// <summary>
        /// The order (Order).
        /// </summary>
        protected shipping_order aiqj => _order;

        /// <summary>
        /// The inventory transaction recorder (_invTransRecord).
        /// </summary>
        protected InvTransRecord aiqn => _invTransRecord;

        /// <summary>
        /// The unit of work (_unitOfwork).
        /// </summary>
        protected WMSUnitOfWork _unitOfWork => _unitOfwork;

        /// <summary>
        /// The repository (_wmsRepository).
        /// </summary>
        protected WMSCrudRepository _repository => _wmsRepository;

        /// <summary>
        /// Builds all collaborators up front but loads no order or line. A SetProcessData,
        /// SetOrderData or SetDetailData call must come before any member that reads Order or
        /// Detail, because those properties are dereferenced without a null check.
        /// </summary>
        protected OutboundProcessor(IWmsWorkContext unity)
        {
            _context = unity;
            // BaseService is created here with new rather than resolved from the context, so this
            // processor gets an instance of its own.
            _baseService = new BaseService();
            _outboundfunction = unity.Resolve<OutboundFunction>();
            _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            // IOutboundSql is resolved by a key, the context's database type, so each database
            // kind can have its own SQL implementation.
            _executeSql = unity.Resolve<IOutboundSql>(CommonMethod.GetDatabaseType(unity));
            _unitOfwork = unity.Resolve<WMSUnitOfWork>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _nextNumberGenService = unity.Resolve<NextNumGenService>();
            _wmsRepository = unity.Resolve<WMSCrudRepository>();
            _sysSetting = unity.Resolve<CacheSysSetting>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _invTransRecord = unity.Resolve<InvTransRecord>();
            orderInterceptionManager = unity.Resolve<IOrderInterceptionManager>();
            dataProvide = unity.Resolve<IOutboundProcessDataProvide>();
            // Warehouse configuration is read once from the context and kept for the processor's
            // whole life.
            whModel = unity.GetWh();
            // The step manager is built for the ProcessStepManager.OT flow with the same context.
            // SetProcessData's entity form registers this Step with it, and UpdateOrderStatus2
            // reads it back.
            _stepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
        }
        protected BaseService _baseService;
        protected OutboundFunction _outboundfunction;
        protected OutboundCommonMethod _outboundCommonMethod;
        protected IOutboundSql _executeSql;
        protected shipping_order _order;
        protected shipping_udf _orderUdf;
        protected shipping_trade_partner _orderPartner;
        protected shipping_transport _orderTransport;
        protected shipping_order_detail _detail;
        protected shipping_detail_udf _udf;
        protected shipping_detail_lot _lot;
        protected shipping_process _orderProcess;
        protected List<shipping_process_list> _allProcess;
        protected List<shipping_order_detail> _allDetails;
        protected List<shipping_serial_detail_history> _allShippingSerials;
        protected List<shipping_pick_detail> _allPickDetails;
        protected List<shipping_equipment_detail> _equipmentDetails;
        protected WMSUnitOfWork _unitOfwork;
        protected UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        protected NextNumGenService _nextNumberGenService;
        protected WMSCrudRepository _wmsRepository;
        protected CacheSysSetting _sysSetting;
        protected ShippingOrderRelatedData _relatedData;
        protected owner _owner;
        protected sku _sku;
        protected sku_rule _skuRule;
        /// <summary>
        /// Validation rule lists keyed by the owner's VALIDATION_OT_RULE_ID. Their properties fill
        /// them on first read, and ResetOrder clears them only when it also drops the cached owner.
        /// </summary>
        List<validation_ot_rule_detail> _validationOtRuleDetails;
        List<validation_ot_rule_o_filter> _validationOtRuleOFilters;
        List<validation_ot_rule_sku_filter> _validationOtRuleSkuFilters;
        /// <summary>
        /// Ignore mode is set by IgnoreStatus and cleared by RecoverStatus. While it is on,
        /// CheckShippingOrderStatus skips the flow check and tests the order only against
        /// _ignoreStatus.
        /// </summary>
        bool _isProcessIgnoreStatus;
        int[] _ignoreStatus;
        protected bool _isUpdateOrder;
        /// <summary>
        /// These two flags default to true and only change through the SetProcessData form that
        /// takes pick details.
        /// </summary>
        protected bool _isUpdateStockup = true;
        protected bool _isSaveAllocate = true;
        private DTO_LOGIN_USER_INFO _loginUser;
        private wave _wave;
        protected CacheOwnerInfo _cacheOwnerInfo;
        private CacheRuleInfo _cacheRuleInfo;

        /// <summary>The rule data set by SetRuleData, else the work context's own (as _cacheOwnerInfo is).</summary>
        protected CacheRuleInfo CacheRuleInfo => _cacheRuleInfo ??= _context.Resolve<CacheRuleInfo>();
        protected InvTransRecord _invTransRecord;
        protected bool _isCheckFlow;
        private IOrderInterceptionManager orderInterceptionManager;
        private IOutboundProcessDataProvide dataProvide;
        /// <summary>
        /// Null means "not computed for this line". ExceedQty fills it, and SetDetailData sets it
        /// back to null for each line it finds.
        /// </summary>
        private decimal? _exceedQty;
        protected bool _isAutoCommit;
        /// <summary>
        /// Buffer of SQL text for batch mode. It is created by the batch SetProcessData forms or by
        /// the many-orders UpdateOrderStatus, and the reset methods set it to null again.
        /// </summary>
        protected StringBuilder _execSql;
        protected bool _ismulexecSql;
        protected bool _ismulexecDetailSql;
        protected List<shipping_order_detail> _execDetails;
        protected ShippingOrderOptions _options;
        protected List<lot_attribute> _lotAttritebutes;
        protected WHConfigQueryDTO whModel;
        protected List<shipping_operation> _shippingOperations;
        /// <summary>
        /// When true, UpdateOrder also recomputes the wave totals and wave_status rows through
        /// UpdateWaveStatus.
        /// </summary>
        private bool _updateWave;
        private bool _usedCache;
        protected bool _isEnableUnitWorkWrap;
        /// <summary>
        /// Cache behind LoginUserId. An empty value counts as unset, so the lookup runs again on
        /// the next read.
        /// </summary>
        string userId;
        /// <summary>
        /// Process row of this Step, cached by CurrentOrderProcess. ResetOrder clears it so a new
        /// order finds its own row.
        /// </summary>
        shipping_process_list _currentOrderProcess;
        ProcessStepManager _stepManager;
        /// <summary>
        /// Distinct statuses of the order's lines. AllDetailStatus fills it, Reset and
        /// ResetDetailInfo clear it, and UpdateOrderStatus2 uses it.
        /// </summary>
        List<int> _allDetailStatus;

        /// <summary>
        /// Step code of the subclass. It selects the process row, is passed to the flow check and
        /// the status helpers, and is what gets registered with the step manager.
        /// </summary>
        protected abstract int Step { get; }
        protected abstract string Description { get; }
        /// <summary>
        /// Subclass hook that writes order-level figures. UpdateOrder calls it only when batch SQL
        /// mode is off.
        /// </summary>
        protected abstract void UpdateOrderInfo();
        public abstract void CancelAll();
        public abstract void Exceute();
        protected IOutboundProcessorHook Hook { get; private set; }

        public void SetHook(IOutboundProcessorHook hook) { Hook = hook; }

        /// <summary>
        /// True when no options are set, or when the options do not ask for the stockup-side update
        /// of order info.
        /// </summary>
        protected bool IsAutoFullUpdateInfo()
        {
            return _options == null || !_options.IsUsingStockupUpdateInfo;
        }

        private List<vinventory> _cacheInvList;

        public List<vinventory> CacheInvList
        {
            get => _cacheInvList;
            set => _cacheInvList = value;
        }

        /// <summary>
        /// Returns null rather than an empty string when nothing has been collected, so a caller
        /// can test for null alone.
        /// </summary>
        public string ExecSqlStr
        {
            get
            {
                if (_execSql != null && _execSql.Length > 0)
                {
                    return _execSql.ToString();
                }
                return null;
            }
        }

        protected bool IsForward { get; set; }

        public bool UpdateWave { get => _updateWave; set => _updateWave = value; }

        public string LoginUserId
        {
            get
            {
                if (string.IsNullOrEmpty(userId))
                {
                    userId = Utility.GetLoginUser().UserID;
                }
                return userId;
            }
        }

        public shipping_order Order => _order;

        public shipping_udf OrderUdf
        {
            get
            {
                if (_orderUdf == null)
                {
                    // Keyed by the line's SHIPPING_ORDER_ID, so it needs a line to be set, not
                    // just an order.
                    _orderUdf = _wmsRepository.GetByID<shipping_udf>(Detail.SHIPPING_ORDER_ID);
                }
                return _orderUdf;
            }
        }

        public shipping_trade_partner OrderPartner
        {
            get
            {
                // When related data has registered this order, its partner replaces the cached one
                // on every read. Otherwise the partner is read from the repository once and then
                // reused.
                if (_relatedData != null && _relatedData.IsRegisteredOrder(Order.SHIPPING_ORDER_ID))
                {
                    _orderPartner = _relatedData.GetParter();
                }
                if (_orderPartner == null) { _orderPartner = _wmsRepository.GetByID<shipping_trade_partner>(Detail.SHIPPING_ORDER_ID); }
                return _orderPartner;
            }
        }

        /// <summary>
        /// Setting ids that SetOrderData registers with the system-setting cache for the order's
        /// owner. Subclasses override this to register a different set.
        /// </summary>
        protected virtual string[] GenerateSysIds() { return new[] { "SYS-10010", "SYS-10096", "SYS-10073", "SYS-10068" }; }

        public shipping_transport OrderTransport
        {
            get
            {
                if (_orderTransport == null) { _orderTransport = _wmsRepository.GetByID<shipping_transport>(Detail.SHIPPING_ORDER_ID); }
                return _orderTransport;
            }
        }

        public List<shipping_operation> ShppingOperations => _shippingOperations;

        public shipping_order_detail Detail => _detail;

        public shipping_detail_udf Udf
        {
            get
            {
                if (_udf == null) { _udf = _wmsRepository.GetByID<shipping_detail_udf>(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID); }
                return _udf;
            }
        }

        public shipping_detail_lot Lot
        {
            get
            {
                if (_lot == null) { _lot = _wmsRepository.GetByID<shipping_detail_lot>(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID); }
                return _lot;
            }
            set { _lot = value; }
        }

        public List<shipping_equipment_detail> EquipmentDetails
        {
            get
            {
                // Holds every equipment row of the order, not only those of the current line. It
                // is keyed by the line's order id.
                if (_equipmentDetails == null) { _equipmentDetails = _wmsRepository.GetByQuery<shipping_equipment_detail>(n => n.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID); }
                return _equipmentDetails;
            }
        }

        protected owner Owner
        {
            get
            {
                // The owner is looked up in the owner cache by the line's OWNER_ID, so it follows
                // the line rather than the order.
                if (_owner == null) { _owner = _cacheOwnerInfo.GetOwner(Detail.OWNER_ID); }
                return _owner;
            }
        }

        protected sku Sku
        {
            get
            {
                if (_sku == null)
                {
                    // The SKU owner falls back to the line's owner when SKU_OWNER_ID is null or
                    // empty. The result is cached in _sku, which DetailSku shares.
                    var tmpOwnerId = string.IsNullOrEmpty(Detail.SKU_OWNER_ID) ? Detail.OWNER_ID : Detail.SKU_OWNER_ID;
                    _sku = _cacheOwnerInfo.GetSku(tmpOwnerId, Detail.SKU_ID);
                }
                return _sku;
            }
        }

        /// <summary>
        /// Looks up any SKU id under the line's SKU owner without caching it. The fallback uses ??,
        /// so it applies only when SKU_OWNER_ID is null, unlike Sku where an empty value also falls
        /// back.
        /// </summary>
        protected sku GetSku(string skuId)
        {
            return _cacheOwnerInfo.GetSku(Detail.SKU_OWNER_ID ?? Detail.OWNER_ID, skuId);
        }

        protected sku_rule GetSkuRule(string skuId)
        {
            return _cacheOwnerInfo.GetSkuRule(Detail.SKU_OWNER_ID ?? Detail.OWNER_ID, skuId);
        }

        /// <summary>
        /// Shares the _sku field with Sku, so whichever property is read first fills it for both.
        /// </summary>
        protected sku DetailSku
        {
            get
            {
                if (_sku == null)
                {
                    var tmpOwnerId = string.IsNullOrEmpty(Detail.SKU_OWNER_ID) ? Detail.OWNER_ID : Detail.SKU_OWNER_ID;
                    _sku = _cacheOwnerInfo.GetSku(tmpOwnerId, Detail.SKU_ID);
                }
                return _sku;
            }
        }

        /// <summary>
        /// Shares _skuRule with SkuRule and uses the same owner fallback as Sku.
        /// </summary>
        protected sku_rule DetailSkuRule
        {
            get
            {
                if (_skuRule == null)
                {
                    var tmpOwnerId = string.IsNullOrEmpty(Detail.SKU_OWNER_ID) ? Detail.OWNER_ID : Detail.SKU_OWNER_ID;
                    _skuRule = _cacheOwnerInfo.GetSkuRule(tmpOwnerId, Detail.SKU_ID);
                }
                return _skuRule;
            }
        }

        protected sku_rule SkuRule
        {
            get
            {
                if (_skuRule == null)
                {
                    var tmpOwnerId = string.IsNullOrEmpty(Detail.SKU_OWNER_ID) ? Detail.OWNER_ID : Detail.SKU_OWNER_ID;
                    _skuRule = _cacheOwnerInfo.GetSkuRule(tmpOwnerId, Detail.SKU_ID);
                }
                return _skuRule;
            }
        }

        protected List<validation_ot_rule_detail> ValidationOtRuleDetails
        {
            get
            {
                if (_validationOtRuleDetails == null)
                {
                    // Reading any of the three rule lists first loads Owner, and through it the
                    // current line's OWNER_ID.
                    _validationOtRuleDetails = _cacheOwnerInfo.GetValidationOtRuleDetails(Owner.VALIDATION_OT_RULE_ID);
                }
                return _validationOtRuleDetails;
            }
        }

        protected List<validation_ot_rule_o_filter> ValidationOtRuleOFilters
        {
            get
            {
                if (_validationOtRuleOFilters == null)
                {
                    _validationOtRuleOFilters = _cacheOwnerInfo.GetValidationOtRuleOFilters(Owner.VALIDATION_OT_RULE_ID);
                }
                return _validationOtRuleOFilters;
            }
        }

        protected List<validation_ot_rule_sku_filter> ValidationOtRuleSkuFilters
        {
            get
            {
                if (_validationOtRuleSkuFilters == null)
                {
                    _validationOtRuleSkuFilters = _cacheOwnerInfo.GetValidationOtRuleSkuFilters(Owner.VALIDATION_OT_RULE_ID);
                }
                return _validationOtRuleSkuFilters;
            }
        }

        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                // Comes from UserContext, while LoginUserId comes from Utility. The two are cached
                // separately.
                if (_loginUser == null) { _loginUser = UserContext.GetLoginUser(); }
                return _loginUser;
            }
        }

        /// <summary>
        /// False after SetDetailData found no line. CheckExist turns the same condition into an
        /// exception.
        /// </summary>
        protected bool CanProcess => _detail != null;

        protected bool IsEndProcess { get; private set; }

        protected decimal ExceedQty
        {
            get
            {
                // Computed once per line through CheckOrderExceedDeliver, using the line's
                // ORDER_QTY read through GetDecValue and zero as the second quantity. The value
                // stays until SetDetailData clears it.
                _exceedQty ??= _outboundCommonMethod.CheckOrderExceedDeliver(_context, _detail.OWNER_ID, CommonMethod.GetDecValue(_detail.ORDER_QTY), 0, null, _sysSetting, _detail, null);
                return _exceedQty.Value;
            }
        }

        /// <summary>
        /// Makes the line the one to process. The order is the given one; without it the order set
        /// through SetOrderData stays (it is read by the line's order id when none is set yet).
        /// </summary>
        public virtual void SetProcessData(shipping_order_detail detail, bool isEndProcess = true, bool isUpdateOrder = true, shipping_order order = null, bool isAutoCommit = true)
        {
            IsEndProcess = isEndProcess;
            // The order is loaded when one is given, or when none is held yet and a line is. A
            // later call with only a line keeps the held order and just updates the two flags.
            if (order != null || (_order == null && detail != null))
            {
                SetOrderData(order?.SHIPPING_ORDER_ID ?? detail.SHIPPING_ORDER_ID, order, isUpdateOrder, isAutoCommit);
            }
            else
            {
                _isUpdateOrder = isUpdateOrder;
                _isAutoCommit = isAutoCommit;
            }
            // A given line is used as it is; only a null line triggers a read by key. This step
            // runs after the order step, so Reset clears only line-level caches.
            SetDetailData(detail?.SHIPPING_ORDER_ID, detail?.LINE_ID ?? 0, detail);
        }

        /// <summary>
        /// Registers the order and its line (read from the database).
        /// </summary>
        public void SetProcessData(string shippingOrderId, decimal lineId, bool isEndProcess = true, bool isUpdateOrder = true, shipping_order order = null, bool isAutoCommit = true)
        {
            IsEndProcess = isEndProcess;
            // This form always goes through SetOrderData, which reads the order by id unless one
            // is passed, and then reads the line by its key.
            SetOrderData(shippingOrderId, order, isUpdateOrder, isAutoCommit);
            SetDetailData(shippingOrderId, lineId);
        }

        public void SetProcessData(shipping_order_detail detail, List<shipping_pick_detail> ParamPickDetails, bool isUpdateStockup = true, bool ismulexecSql = false, bool ismulexecDetailSql = false, bool isSaveAllocate = true, bool isAutoSaveOperation = true, bool isUpdateOrder = true)
        {
            // Stores the pick list and the batch flags first. The entity form is then called with
            // isEndProcess false and auto-commit on.
            AllPickDetails = ParamPickDetails;
            _isUpdateStockup = isUpdateStockup;
            _ismulexecSql = ismulexecSql;
            _ismulexecDetailSql = ismulexecDetailSql;
            _isSaveAllocate = isSaveAllocate;
            SetProcessData(detail, false, isUpdateOrder, null, true);
            if (ismulexecSql)
            {
                // The buffers are created after SetProcessData because ResetOrder, run inside it
                // when an order is loaded, sets both to null. ??= keeps a batch that is already
                // being collected.
                _execSql ??= new StringBuilder();
                _execDetails ??= new List<shipping_order_detail>();
            }

            // With isAutoSaveOperation off, operations get a list that UpdateOrderStatus and
            // Operation hand to the outbound helper. If a list already exists it is kept.
            if (!isAutoSaveOperation && _shippingOperations == null)
            {
                _shippingOperations = new List<shipping_operation>();
            }
        }

        /// <summary>
        /// The (order, line, picks) form by key: the order and its line are read as
        /// SetProcessData(string, decimal, ...) reads them, then set up as the entity form does.
        /// </summary>
        public void SetProcessData(string shippingOrderId, decimal lineId, List<shipping_pick_detail> ParamPickDetails, bool ismulexecSql = false, bool isSaveAllocate = true, bool isAutoCommit = true, bool isAutoSaveOperation = true, bool ismulexecDetailSql = false, bool isUpdateOrder = true)
        {
            // Both reads use FirstOrDefault, so either value may be null. A missing order row
            // falls back to the held order, or to the line's order id, inside SetProcessData.
            var order = _repository.GetByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == shippingOrderId).FirstOrDefault();
            var detail = _repository.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == lineId).FirstOrDefault();
            SetProcessData(order, detail, ParamPickDetails, ismulexecSql, isSaveAllocate, isAutoCommit, isAutoSaveOperation, ismulexecDetailSql, isUpdateOrder);
        }

        public void SetProcessData(shipping_order order, shipping_order_detail detail, List<shipping_pick_detail> ParamPickDetails, bool ismulexecSql = false, bool isSaveAllocate = true, bool isAutoCommit = true, bool isAutoSaveOperation = true, bool ismulexecDetailSql = false, bool isUpdateOrder = true)
        {
            _allPickDetails = ParamPickDetails;
            _ismulexecSql = ismulexecSql;
            _isSaveAllocate = isSaveAllocate;
            _ismulexecDetailSql = ismulexecDetailSql;
            SetProcessData(detail, false, isUpdateOrder, order, isAutoCommit);
            if (!isAutoSaveOperation && _shippingOperations == null)
            {
                _shippingOperations = new List<shipping_operation>();
            }
            if (ismulexecSql)
            {
                _execSql ??= new StringBuilder();
                _execDetails ??= new List<shipping_order_detail>();
            }
            // Registers this Step with the step manager, built from every process row of the
            // order: description, step code and sequence number, with a missing SEQ_NO counted as
            // 0. UpdateOrderStatusT2 reads StepProcessStatus from this registration.
            _stepManager.Register(Step, AllProcess.Select(n => new ProcessStatusList { Descr = n.EXECUTE_OPSTEP_DESCR, Status = n.EXECUTE_OPSTEP_SC, SeqNo = n.SEQ_NO ?? 0 }).ToList());
        }

        public void ReloadDetail()
        {
            // Re-reads the current line through the repository, so Detail must be set.
            _wmsRepository.Reload(Detail);
        }

        public void SetOrderData(string shippingOrderId, shipping_order order = null, bool isUpdateOrder = true, bool isAutoCommit = true)
        {
            // Cached rows of the previous order are cleared before the new order is read.
            ResetOrder();
            if (order == null)
            {
                // An order created in this run whose commit is held back is still among the unit of work's inserts.
                _order = _wmsRepository.GetByID<shipping_order>(shippingOrderId) ?? _unitOfWorkWrap.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            }
            else { _order = order; }
            _isUpdateOrder = isUpdateOrder;
            _isAutoCommit = isAutoCommit;
            // Registers the setting ids for the new order's owner. If neither a stored nor a
            // pending order was found, _order is null and reading OWNER_ID fails.
            _sysSetting.Register(_order.OWNER_ID, GenerateSysIds());
        }

        public void SetDetailData(string shippingOrderId, decimal lineId, shipping_order_detail detail = null)
        {
            // Reset clears only the line's udf, lot and status list. The SKU and SKU rule caches
            // are cleared by ResetOrder and ResetDetailInfo.
            Reset();
            if (detail == null)
            {
                _detail = _wmsRepository.GetByID<shipping_order_detail>(shippingOrderId, lineId);
            }
            else { _detail = detail; }
            // When no line is found, the method returns with _detail null, which CanProcess and
            // CheckExist report.
            if (_detail == null)
            {
                return;
            }
            // Forces ExceedQty to recompute for the new line.
            _exceedQty = null;
        }

        public void CheckOrderStatus(params int[] status)
        {
            // A null or empty list accepts any status. Otherwise the order status must be one of
            // the list, or the exception names every allowed status from the SHIPPING_ORDER_STATUS
            // code set, joined with commas.
            if (status != null && status.Any() && !status.Contains(_order.ORDER_STATUS_SC))
            {
                var setting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _context);
                throw new BusinessException(string.Format(C.R("Processor_000072"), string.Join(",", status.Select(s => C.R(setting.GetDetailName(s.ToString()))).ToArray())));
            }
        }

        public void SetProcessRelatedData(shipping_udf udf = null, shipping_trade_partner trade = null, shipping_transport transport = null, shipping_detail_lot lot = null, owner owner = null,
            sku sku = null, sku_rule skuRule = null, List<shipping_order_detail> details = null, shipping_process orderProcess = null, List<shipping_process_list> process = null, List<shipping_equipment_detail> equipmentDetails = null, List<shipping_pick_detail> pickDetails = null, List<shipping_serial_detail_history> allShippingSerials = null)
        {
            // Each argument overwrites its cache, null included, so anything not passed is read
            // lazily again. Pick details and serials are replaced only when given, and the lot
            // goes through the Lot setter.
            _orderPartner = trade;
            _orderTransport = transport;
            _orderUdf = udf;
            Lot = lot;
            _owner = owner;
            _sku = sku;
            _skuRule = skuRule;
            _allDetails = details;
            _orderProcess = orderProcess;
            _allProcess = process;
            _equipmentDetails = equipmentDetails;
            if (pickDetails != null)
            {
                _allPickDetails = pickDetails;
            }
            if (allShippingSerials != null)
            {
                _allShippingSerials = allShippingSerials;
            }
        }

        public void SetOptions(ShippingOrderOptions options)
        {
            _options = options;
        }

        public void SetLotAttributes(List<lot_attribute> lotAttributes)
        {
            _lotAttritebutes = lotAttributes;
        }

        public void IgnoreStatus()
        {
            _isProcessIgnoreStatus = true;
        }

        public void RecoverStatus()
        {
            _isProcessIgnoreStatus = false;
        }

        public void IgnoreStatus(params int[] status)
        {
            // Stores the status list and turns ignore mode on. RecoverStatus later turns the mode
            // off but leaves the list in place.
            _ignoreStatus = status;
            IgnoreStatus();
        }

        public virtual void ResetAllDetailInfo()
        {
            // Clears the line and its udf and lot, then everything ResetDetailInfo clears.
            // ResetDetailInfo alone keeps the line itself.
            _detail = null;
            _udf = null;
            _lot = null;
            ResetDetailInfo();
        }

        public virtual void ResetDetailInfo()
        {
            // Drops the order-wide line lists, picks, serials, SKU caches, batch buffers and
            // operations, but keeps the current line, order and owner.
            _allDetails = null;
            _allPickDetails = null;
            _allShippingSerials = null;
            _sku = null;
            _skuRule = null;
            _execSql = null;
            _execDetails = null;
            _shippingOperations = null;
            _allDetailStatus = null;
        }

        protected virtual void ResetOrder()
        {
            _orderUdf = null;
            _orderPartner = null;
            _orderTransport = null;
            _allProcess = null;
            _orderProcess = null;
            _allDetails = null;
            _currentOrderProcess = null;
            _allPickDetails = null;
            _allShippingSerials = null;
            _isCheckFlow = false;
            // This runs inside SetOrderData before the new order is assigned, so Order here is
            // still the previous order. The owner and its rule lists are kept while their
            // SKU_OWNER_ID matches that order's.
            if (_owner != null && _owner.SKU_OWNER_ID != Order.SKU_OWNER_ID)
            {
                _owner = null;
                _validationOtRuleDetails = null;
                _validationOtRuleOFilters = null;
                _validationOtRuleSkuFilters = null;
            }
            _sku = null;
            _skuRule = null;
            _execSql = null;
            _execDetails = null;
            _shippingOperations = null;
        }

        protected virtual void Reset()
        {
            // Clears only the line-level udf, lot and status list, so SetDetailData can switch
            // lines without reloading order-level data.
            _udf = null;
            _lot = null;
            _allDetailStatus = null;
        }

        protected void CheckExist()
        {
            if (_detail == null)
            {
                // Thrown when SetDetailData found no line.
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        protected virtual void CheckShippingOrderStatus(bool isForward = false)
        {

            // A cancelled or closed order always fails, whatever the options or the ignore mode.
            if (_order.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Cancelled) || _order.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("Processor_000068"), _order.SHIPPING_ORDER_ID));
            }
            if (_options == null || !_options.IsNotCheckOrderCancel)
            {
                // An IS_CANCEL flag of Y blocks the step unless the options switch the check off
                // or the processor is forwarding. The test reads the IsForward property, not the
                // isForward parameter.
                if (_order.IS_CANCEL == "Y" && !IsForward)
                {
                    throw new BusinessException($"{_order.SHIPPING_ORDER_ID},订单已取消,不能{Description}", "OT000003");
                }
            }
            if (!IsProcessIgnoreStatus)
            {
                        try
                        {
                            // Full check of the order against this Step and its process rows. Any
                            // exception is rewrapped as a BusinessException that keeps only the
                            // message.
                            _outboundfunction.CheckShippingOrderStatus(_context, _order.SHIPPING_ORDER_ID, Step, isForward, false, AllProcess, true, SysSetting, _relatedData, true);
                        }
                        catch (Exception e)
                        {
                            throw new BusinessException(e.Message);
                        }
            }
            else
            {
                // In ignore mode the order is refused only when its status is in the ignore list.
                // An empty or missing list lets every status through.
                if (IgnoreStatusCondition != null && IgnoreStatusCondition.Length != 0 && IgnoreStatusCondition.Contains(_order.ORDER_STATUS_SC))
                {
                    var setting = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _context);
                    throw new BusinessException(string.Format("{0}," + C.R("Processor_000073"), _order.SHIPPING_ORDER_ID, setting.GetDetailName(_order.ORDER_STATUS_SC.ToString())));
                }
            }
        }

        public DTO.Enum.InventoryExecuteType InventoryExecuteType { get; set; }
        protected bool IsProcessIgnoreStatus { get => _isProcessIgnoreStatus; set => _isProcessIgnoreStatus = value; }

        protected CacheSysSetting SysSetting => _sysSetting;

        protected List<shipping_process_list> AllProcess
        {
            get
            {
                // All process rows of the order, read once by order id. ResetOrder and
                // SetProcessRelatedData replace them.
                _allProcess ??= _wmsRepository.GetByQuery<shipping_process_list>(n => n.ORDER_ID == Order.SHIPPING_ORDER_ID);
                return _allProcess;
            }
        }

        protected shipping_process_list CurrentOrderProcess
        {
            get
            {
                // The first process row whose step code equals Step. A null result is not kept,
                // because ??= queries the list again on the next read.
                _currentOrderProcess ??= AllProcess.FirstOrDefault(n => n.EXECUTE_OPSTEP_SC == Step);
                return _currentOrderProcess;
            }
        }

        protected shipping_process OrderProcess
        {
            get
            {
                // The single process header row of the order, read once and replaceable through
                // the setter.
                _orderProcess ??= _wmsRepository.Get<shipping_process>(n => n.ORDER_ID == Order.SHIPPING_ORDER_ID);
                return _orderProcess;
            }
            set { _orderProcess = value; }
        }

        /// <summary>
        /// No lazy load here: it stays null unless it is set, and it is passed as it is to the
        /// status helpers.
        /// </summary>
        protected List<shipping_order_detail> AllDetails { get => _allDetails; set => _allDetails = value; }

        protected List<shipping_serial_detail_history> AllShippingSerials { set => _allShippingSerials = value; }

        protected List<shipping_pick_detail> AllPickDetails { get => _allPickDetails; set => _allPickDetails = value; }

        public int[] IgnoreStatusCondition => _ignoreStatus;

        protected wave Wave
        {
            get
            {
                // Read only when the order has a WAVE_ID. A found wave is kept, and an absent one
                // is looked up again on each read.
                if (_wave == null && !string.IsNullOrEmpty(Order.WAVE_ID))
                {
                    _wave = _wmsRepository.GetByID<wave>(Order.WAVE_ID);
                }
                return _wave;
            }
        }

        protected virtual bool HasAsyncMessage => false;

        /// <summary>
        /// Subclasses override this to false to stop the OMS status message sent by
        /// SendOMSStatusMessage.
        /// </summary>
        public virtual bool SendOmsMessage => true;

        protected void UpdateDetailStatus()
        {
            // The status is recomputed by the helper from the line's keys and the in-memory line,
            // then BaseService fills the line's model data.
            _detail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(_detail.SHIPPING_ORDER_ID, _detail.LINE_ID, _context, _detail);
            _baseService.AutoFillModelData(_detail);
        }

        public void ExecSql()
        {
            // Runs the collected SQL as one raw statement through the unit of work's context, then
            // starts an empty buffer. A second call with nothing new does nothing.
            if (_ismulexecSql && _execSql.Length > 0)
            {
                _unitOfwork.DataContext.Database.ExecuteSqlRaw(_execSql.ToString());
                _execSql = new StringBuilder();
            }
        }

        public void UpdateDetailsStatus()
        {
            // Each touched line is reloaded before its status is recomputed, because SQL run
            // through ExecuteSqlRaw does not update entities already tracked in memory. ExecSql
            // therefore has to run first.
            if (_ismulexecSql && _execDetails.Any())
            {
                foreach (var item in _execDetails)
                {
                    _wmsRepository.Reload(item);
                    item.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(item.SHIPPING_ORDER_ID, item.LINE_ID, _context, item);
                    _baseService.AutoFillModelData(item);
                }
            }
        }

        public void UpdateOrder(bool isSendMsg = true)
        {
            // The order info is skipped in batch mode. The status, the wave when UpdateWave is
            // set, and the OMS message follow in that order.
            if (!_ismulexecSql)
            {
                UpdateOrderInfo();
            }
            UpdateOrderStatus();
            if (_updateWave) { UpdateWaveStatus(); }
            if (isSendMsg) { SendMessageToOMS(); }
        }

        void SendMessage()
        {
            // With IsSendMessageEnableSequence on, the message is sent inline on the calling
            // thread and the method returns.
            if (_options != null && _options.IsSendMessageEnableSequence)
            {
                SendAsyncMessage(Order, ProcessData);
                return;
            }
            // Otherwise a TaskContextWithWh is set to the order and a ScopedTask is started for
            // the send. Nothing here waits for that task.
            var task = new TaskContextWithWh(_context);
            task.SetShippingOrderId(Order);
            var scopedTask = new ScopedTask(() =>
            {
                SendAsyncMessage(Order, ProcessData);
            });
            scopedTask.Start();
        }

        /// <summary>
        /// Data passed to SendAsyncMessage. It is null in the base class, and subclasses override
        /// it.
        /// </summary>
        protected virtual object ProcessData => null;

        public bool UsedCache { get => _usedCache; set => _usedCache = value; }

        protected virtual void SendAsyncMessage(shipping_order order, object data)
        {
            // The base class sends only the OMS status. Subclasses override this to send more with
            // ProcessData.
            SendOMSStatusMessage(order);
        }

        /// <summary>
        /// Many-orders form: recomputes each given order's status from its given lines and, where it
        /// changed, sets it and adds the UPDATE to ExecSqlStr (run by the caller).
        /// </summary>
        public void UpdateOrderStatus(List<shipping_order> orders, List<shipping_order_detail> details)
        {
            // Creates the buffer if needed and appends to any SQL already collected, so ExecSqlStr
            // returns all of it.
            _execSql ??= new StringBuilder();
            foreach (var order in orders)
            {
                // Each order's lines are filtered from the one list passed in. An order whose
                // computed status is unchanged adds no SQL.
                var status = _outboundCommonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, _context, details.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList());
                if (status == order.ORDER_STATUS_SC)
                {
                    continue;
                }
                order.ORDER_STATUS_SC = status;
                // Single quotes in the id are doubled for the SQL literal. For example, O'1
                // becomes 'O''1'.
                _execSql.Append($"UPDATE shipping_order SET ORDER_STATUS_SC = {status} WHERE SHIPPING_ORDER_ID = '{order.SHIPPING_ORDER_ID.Replace("'", "''")}';");
            }
        }

        public virtual void UpdateOrderStatus()
        {
            // The old status is kept so the process helper can compare it with the new one.
            var oldstatus = _order.ORDER_STATUS_SC;
            // In full batch mode the touched lines are reloaded before the recount, unless the
            // options turn the reload off, so the batched UPDATEs are seen.
            if (_ismulexecSql && _ismulexecDetailSql)
            {
                                if (_options == null || !_options.IsNotReloadDetail)
                                {
                                    _execDetails.ForEach(f => { _wmsRepository.Reload(f); });
                                }
            }
            // The status is computed from AllDetails as held, which may be null, together with
            // this Step and the forward flag.
            _order.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderStatus(_order.SHIPPING_ORDER_ID, _context, AllDetails, Step, IsForward);
            CommonMethod.AutoFillModelData(_order, _context, true);
            var msg = _outboundCommonMethod.UpdateShippingOrderProcess(_order.SHIPPING_ORDER_ID, _order, oldstatus, _order.ORDER_STATUS_SC, Step, _context, IsForward, 1, AllDetails, OrderProcess, AllProcess, default, default, _shippingOperations);
            // A non-empty message from the process update is thrown as a BusinessException.
            if (!string.IsNullOrEmpty(msg)) { throw new BusinessException(msg); }
        }

        public virtual void UpdateWaveStatus()
        {
            // The wave is found through the order's wave_detail row. An order outside any wave
            // changes nothing.
            var wavedetailModel = _wmsRepository.Get<wave_detail>(w => w.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID);
            if (wavedetailModel != null)
            {
                string waveid = wavedetailModel.WAVE_ID;
                string orderid = _order.SHIPPING_ORDER_ID;
                var wave = _wmsRepository.GetByID<wave>(waveid);
                List<wave_detail> wavedetails = _wmsRepository.GetByQuery<wave_detail>(q => q.WAVE_ID == waveid);
                if (wavedetails.Any())
                {
                    var orderids = wavedetails.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    // The current order is taken out of the id list so that its in-memory objects,
                    // added below, replace the database copies and count its unsaved changes.
                    orderids.Remove(_order.SHIPPING_ORDER_ID);
                    var ArrOrders = _wmsRepository.GetByQuery<shipping_order>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
                    var ArrOrderUdfs = _wmsRepository.GetByQuery<shipping_udf>(q => orderids.Contains(q.SHIPPING_ORDER_ID));

                    ArrOrders.Add(_order);
                    var UpdateModel = _wmsRepository.GetByID<shipping_udf>(orderid);
                    ArrOrderUdfs.Add(UpdateModel);

                    List<shipping_process_list> ArrOrderProcess = _wmsRepository.GetByQuery<shipping_process_list>(q => orderids.Contains(q.ORDER_ID));
                    List<shipping_process_list> ArrCurrentOrderProcess = _wmsRepository.GetByQuery<shipping_process_list>(q => q.ORDER_ID == orderid);
                    ArrOrderProcess.AddRange(ArrCurrentOrderProcess);

                    // The other orders' lines are projected to the quantity columns in the query.
                    // The current order's lines are projected to the same anonymous shape, so both
                    // lists share one type and AddRange works.
                    var ArrOrderDetails = _wmsRepository.GetQueryableByQuery<shipping_order_detail>(n => orderids.Contains(n.SHIPPING_ORDER_ID)).Select(n => new
                    {
                        n.SKU_ID,
                        n.LPN_ID,
                        n.CASE_ID,
                        n.ORDER_QTY,
                        n.PICKED_QTY,
                        n.ALLOCATED_QTY,
                        n.SHIPPED_QTY,
                        n.REVIEWED_QTY,
                        n.STOCKUP_QTY
                    }).ToList();

                    var CurrentOrderDetails = _wmsRepository.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderid);

                    ArrOrderDetails.AddRange(CurrentOrderDetails.Select(n => new
                    {
                        n.SKU_ID,
                        n.LPN_ID,
                        n.CASE_ID,
                        n.ORDER_QTY,
                        n.PICKED_QTY,
                        n.ALLOCATED_QTY,
                        n.SHIPPED_QTY,
                        n.REVIEWED_QTY,
                        n.STOCKUP_QTY
                    }).ToList());

                    // The wave status comes from every order's process rows with no step named,
                    // which gives the furthest step that has any progress.
                    wave.WAVE_STATUS_SC = GetWaveStatus(ArrOrderProcess).ToString();
                    wave.ORDER_COUNT = ArrOrders.Count;
                    // Totals sum every line of every order in the wave. For example, lines with
                    // ORDER_QTY 3 and 5 give TOTAL_ORDER_QTY 8.
                    wave.TOTAL_ORDER_QTY = ArrOrderDetails.Sum(s => s.ORDER_QTY);
                    wave.SKU_COUNT = ArrOrderDetails.Select(n => n.SKU_ID).Distinct().Count();

                    // Case and LPN counts are distinct ids that skip empty values and N/A, so one
                    // case shared by several lines counts once.
                    wave.TOTAL_CASE_COUNT = ArrOrderDetails.Where(n => !string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A").Select(n => n.CASE_ID).Distinct().Count();
                    wave.TOTAL_LPN_COUNT = ArrOrderDetails.Where(n => !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();
                    wave.TOTAL_ALLOCATED_QTY = ArrOrderDetails.Sum(s => s.ALLOCATED_QTY);
                    wave.TOTAL_PICKED_QTY = ArrOrderDetails.Sum(s => s.PICKED_QTY);
                    wave.TOTAL_REVIEWED_QTY = ArrOrderDetails.Sum(s => s.REVIEWED_QTY);
                    wave.TOTAL_SHIPPED_QTY = ArrOrderDetails.Sum(s => s.SHIPPED_QTY);
                    wave.TOTAL_STOCKUP_QTY = ArrOrderDetails.Sum(s => s.STOCKUP_QTY);

                    _wmsRepository.Update(wave);
                    _outboundCommonMethod.UpdateContarner(wave, _wmsRepository);
                    _outboundCommonMethod.UpdateLocConverge(wave.LOC_CONVERGE, _wmsRepository);

                    // Each wave_status row not at New is recomputed for its own step. Rows at New
                    // are left untouched.
                    var childarr = _wmsRepository.GetByQuery<wave_status>(q => q.WAVE_ID == wavedetailModel.WAVE_ID).ToList();
                    foreach (var wavestatus in childarr)
                    {
                        if (wavestatus.STATUS != DTO.Enum.OrderStatus.New)
                        {
                            // The row's STATUS is passed as a string, and GetWaveStatus matches it
                            // against each step code's string form.
                            int ostatus = GetWaveStatus(ArrOrderProcess, wavestatus.STATUS.ToString());
                            if (ostatus != DTO.Enum.OrderStatus.New)
                            {
                                wavestatus.EXECUTE_BY = LoginUser.UserID;
                                wavestatus.EXECUTE_B_DATE = wavestatus.EXECUTE_B_DATE ?? DateTime.Now;
                                // When the returned value is divisible by ten, the end date is set
                                // once and kept. For example, 40 % 10 is 0 and keeps the end date,
                                // while 45 gives 5 and clears it.
                                if (ostatus % 10 == 0)
                                {
                                    wavestatus.EXECUTE_E_DATE = wavestatus.EXECUTE_E_DATE ?? DateTime.Now;
                                }
                                else
                                {
                                    wavestatus.EXECUTE_E_DATE = null;
                                }
                                AutoFillModelData(wavestatus);
                                _wmsRepository.Update(wavestatus);
                            }
                            else
                            {
                                // With no progress for that step, the executor and both dates are
                                // cleared.
                                wavestatus.EXECUTE_BY = "";
                                wavestatus.EXECUTE_B_DATE = null;
                                wavestatus.EXECUTE_E_DATE = null;
                                AutoFillModelData(wavestatus);
                                _wmsRepository.Update(wavestatus);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For one step, all rows Complete give its full status, some Processing or Complete give
        /// its part status, and rows that are all New or absent fall through. A named statusvalue
        /// checks only that step, and New is returned when nothing matches.
        /// </summary>
        int GetWaveStatus(List<shipping_process_list> orderprocessList = null, string statusvalue = "")
        {
            if (!string.IsNullOrEmpty(statusvalue))
            {
                if (statusvalue == DTO.Enum.OrderOptionStep.Shipping.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Shipping).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Shipped;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartShipped;
                        }
                    }
                }
                if (statusvalue == DTO.Enum.OrderOptionStep.Hands.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Hands).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Hands;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartHands;
                        }
                    }
                }
                if (statusvalue == DTO.Enum.OrderOptionStep.Review.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Review).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Reviewed;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartReviewed;
                        }
                    }
                }
                if (statusvalue == DTO.Enum.OrderOptionStep.Pick.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Pick).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Picked;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartPicked;
                        }
                    }
                }
                if (statusvalue == DTO.Enum.OrderOptionStep.Allocate.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Allocate).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Allocated;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartAllocated;
                        }
                    }
                }
                if (statusvalue == DTO.Enum.OrderOptionStep.Stockup.ToString())
                {
                    List<shipping_process_list> ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Stockup).ToList();
                    if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                    {
                        if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                        {
                            return DTO.Enum.WaveStatus.Stockup;
                        }
                        else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                        {
                            return DTO.Enum.WaveStatus.PartStockup;
                        }
                    }
                }
                return DTO.Enum.WaveStatus.New;
            }
            else
            {
                // Without a named step, the steps are tried from last to first: Shipping, Hands,
                // Review, Pick, Allocate, Stockup. For example, Pick rows Complete, Complete and
                // Processing, with no progress on any later step, give PartPicked.
                var ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Shipping).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Shipped;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartShipped;
                    }
                }
                ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Hands).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Hands;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartHands;
                    }
                }
                ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Review).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Reviewed;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartReviewed;
                    }
                }
                ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Pick).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Picked;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartPicked;
                    }
                }
                ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Allocate).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Allocated;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartAllocated;
                    }
                }
                ArrOrderProcess = orderprocessList.Where(f => f.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Stockup).ToList();
                if (ArrOrderProcess != null && ArrOrderProcess.Count > 0)
                {
                    if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() == ArrOrderProcess.Count)
                    {
                        return DTO.Enum.WaveStatus.Stockup;
                    }
                    else if (ArrOrderProcess.Where(w => w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing || w.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete).Count() > 0)
                    {
                        return DTO.Enum.WaveStatus.PartStockup;
                    }
                }
                return DTO.Enum.WaveStatus.New;
            }
        }

        protected virtual void AutoFillModelData<T>(T ora)
        {
            // The common filler runs first, then BaseService's.
            CommonMethod.AutoFillModelData(ora, _context);
            _baseService.AutoFillModelData(ora);
        }

        public void SendMessageToOMS()
        {
            SendMessage();
        }

        /// <summary>
        /// Sends the order's status to the OMS through OutboundFunction.SyncUpdateOMSStatus (as
        /// the order status update does): only for orders from the OMS and while SendOmsMessage
        /// is on; the order's lines, shipping histories and the owner's stock of its SKUs go with it.
        /// </summary>
        public void SendOMSStatusMessage(shipping_order order)
        {
            if (SendOmsMessage)
            {
                // The current work context: in SendMessage's ScopedTask it is the task's own scope.
                SendOMSStatusMessage(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>(), order, IsForward);
            }
        }

        /// <summary>The OMS status message of order (see SendOMSStatusMessage(order)).</summary>
        public static void SendOMSStatusMessage(IWmsWorkContext unity, shipping_order order, bool isForward)
        {
            // A null order, an order not from the OMS, or an empty OUTBOUND_ID sends nothing.
            if (order == null || order.ORDER_FROM_SC != "FromOms" || string.IsNullOrEmpty(order.OUTBOUND_ID))
            {
                return;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            var function = unity.Resolve<OutboundFunction>();
            var details = repo.GetByQuery<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            var histories = repo.GetByQuery<shipping_detail_history>(h => h.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            // SKU ids are made distinct and joined with ',' for the inventory lookup, so lines
            // with SKUs A, A and B give A','B.
            var invs = CommonMethod.GetInvSumByOwnerSkuList(unity, order.OWNER_ID, string.Join("','", details.Select(d => d.SKU_ID).Distinct()));
            var group = function.GetShippingOrderOMSStatusGroup(unity, order.SHIPPING_ORDER_ID);
            // The login user and session id are read through Utility at send time, which in the
            // ScopedTask happens in the task's scope.
            function.SyncUpdateOMSStatus(order, details, histories, isForward, invs, group, Utility.GetLoginUser(), Utility.GetUserSessionID(), unity);
        }

        protected bool IsFromOMS(shipping_order order = null)
        {
            // Same origin test as the static sender. Without an argument it uses the held order.
            if (order != null)
                return order.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(order.OUTBOUND_ID);
            return _order.ORDER_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(_order.OUTBOUND_ID);
        }

        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            // Replaces the constructor's cache so many processors share one. GenerateSysIds are
            // registered with it on the next SetOrderData.
            _sysSetting = sysSetting;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            _cacheOwnerInfo = ownerData;
        }

        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        public void SetRuleData(CacheRuleInfo cacheRuleInfo)
        {
            _cacheRuleInfo = cacheRuleInfo;
        }

        protected void CheckSkuStatus()
        {
            // A SKU whose IS_ACTIVE is anything other than Y blocks the step.
            if (Sku.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("SkuNotEnableStateNoAllowOperator"), Sku.SKU_ID));
            }
        }

        public List<int> AllDetailStatus
        {
            get
            {
                if (_allDetailStatus == null)
                {
                    // Distinct statuses of the order's lines, read from the database and cached
                    // until a reset. The setter lets a caller supply them.
                    _allDetailStatus = _wmsRepository
                        .GetQueryableByQuery(
                            (shipping_order_detail n) => n.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID,
                            false)
                        .Select(n => n.ORDER_STATUS_SC)
                        .Distinct()
                        .ToList();
                }
                return _allDetailStatus;
            }
            set { _allDetailStatus = value; }
        }

        /// <summary>
        /// When null, every step runs the status and operation update. When set, only the step
        /// whose code matches does, while the process row is updated in both cases.
        /// </summary>
        public int? SkipStep { get; set; }
        public void UpdateOrderStatus2()
        {
            if (SkipStep == null || SkipStep == Step)
            {
                // Order status and the operation record come first, then the process row is
                // updated from the line statuses.
                UpdateOrderStatusT2();
                Operation();
            }

            UpdateOrderProcess(AllDetailStatus);
        }

        void UpdateOrderStatusT2()
        {
            // The order's status changes only while the step manager counts it as a part status or
            // a status before this step.
            if (_stepManager.HasPartStausOrBeforeStep(Order.ORDER_STATUS_SC))
            {
                // If every line shares one status that is past this step, the order takes the
                // step's full status. Otherwise it takes the part status, and a step without a
                // part status throws.
                var onlyStatus = AllDetailStatus.Count == 1 &&
                                 !_stepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                var statusInfo = _stepManager.StepProcessStatus;
                if (onlyStatus)
                {
                    Order.ORDER_STATUS_SC = statusInfo.Status;
                }
                else
                {
                    if (!statusInfo.HasPartStatus)
                    {
                        throw new BusinessException("状态错误,无法设置为部分状态");
                    }
                    Order.ORDER_STATUS_SC = statusInfo.PartStatus;
                }
            }
        }

        protected virtual bool IsStepInCompleted(List<int> detailStatus)
        {
            // True while the step manager finds a part or earlier status among the line statuses.
            // Subclasses may override it.
            return _stepManager.HasPartStausOrBeforeStep(detailStatus);
        }

        void UpdateOrderProcess(List<int> detailStatus)
        {
            // The process row of this Step must exist, because its status is written directly.
            var currentProcess = CurrentOrderProcess;
            if (IsStepInCompleted(detailStatus))
            {
                currentProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Processing;
            }
            else
            {
                currentProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
            }

            switch (currentProcess.PROCESS_STATUS)
            {
                case DTO.Enum.ProcessStatus.New:
                    currentProcess.EXECUTE_E_DATE = null;
                    currentProcess.EXECUTE_B_DATE = null;
                    break;
                case DTO.Enum.ProcessStatus.Processing:
                    currentProcess.EXECUTE_E_DATE = null;
                    // The begin date is stamped once and then kept, and the end date stays empty
                    // while the step is processing.
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE ?? DateTime.Now;
                    break;
                case DTO.Enum.ProcessStatus.Complete:
                    currentProcess.EXECUTE_B_DATE = currentProcess.EXECUTE_B_DATE ?? DateTime.Now;
                    // The end date is stamped again each time the step is found complete.
                    currentProcess.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }

            // A flow stored as JSON is updated by the common helper. Otherwise the text flow is
            // rebuilt below.
            if (OrderProcess.ORDER_OPERATION_FLOW.IsJson())
            {
                OrderProcess.ORDER_OPERATION_FLOW = CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.ORDER_OPERATION_FLOW, currentProcess.EXECUTE_OPSTEP_SC, currentProcess.PROCESS_STATUS);
                return;
            }

            OrderProcess.ORDER_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        string GenerateOperationFlowStatus()
        {
            // The text flow is split at --> into segments, and empty segments are dropped.
            var orderFlow = OrderProcess.ORDER_OPERATION_FLOW.Split(new[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var currentProcess = CurrentOrderProcess;

            string flowStatus = null;
            if (currentProcess.PROCESS_STATUS == DTO.Enum.ProcessStatus.New)
            {
                flowStatus = DTO.Enum.FlowStatus.New;
            }
            else if (currentProcess.PROCESS_STATUS == DTO.Enum.ProcessStatus.Processing)
            {
                flowStatus = DTO.Enum.FlowStatus.Processing;
            }
            else if (currentProcess.PROCESS_STATUS == DTO.Enum.ProcessStatus.Complete)
            {
                flowStatus = DTO.Enum.FlowStatus.Complete;
            }
            else
            {
                // Any process status other than New, Processing or Complete stops the update.
                throw new BusinessException("状态图状态不正确" + currentProcess.EXECUTE_OPSTEP_DESCR);
            }

            var sourceflowname = currentProcess.EXECUTE_OPSTEP_DESCR;
            var targetflowname = _stepManager.SysCodeStepName;
            var flowname = !string.IsNullOrEmpty(targetflowname) ? targetflowname : sourceflowname;
            // The step manager's name is searched first and the process row description second. A
            // name is added only if it differs, and empty names never match.
            var allnames = new List<string>() { targetflowname };
            if (!allnames.Contains(sourceflowname))
            {
                allnames.Add(sourceflowname);
            }
            string contain = null;
            foreach (var name in allnames)
            {
                // A segment matches when it contains the name between > and <.
                contain = orderFlow.FirstOrDefault(f => !string.IsNullOrEmpty(name) && f.Contains($">{name}<"));
                if (contain != null) break;
            }
            if (contain != null)
            {
                var index = orderFlow.IndexOf(contain);
                var link = _stepManager.FlowLink;
                // The matched segment becomes FlowLink filled with the order id and the status
                // text. For example, segments s1 and s2, with only s2 matching, join to s1-->new.
                orderFlow[index] = string.Format(link, Detail.SHIPPING_ORDER_ID, string.Format(flowStatus, flowname));
            }

            // With no match the flow comes back unchanged, apart from any empty segments that were
            // dropped.
            return string.Join("-->", orderFlow);
        }

        public void Operation()
        {
            var AddCriteria = Description;
            // Records an operation with Description as both the description and the criteria,
            // passing the operation list, which is null unless batch saving turned it on.
            _outboundCommonMethod.ShippingOrderOperationNew(Order.SHIPPING_ORDER_ID, string.Empty, Description, string.Empty, AddCriteria, _context, _unitOfwork, null, ShppingOperations, "SHIPPING_ORDER", null);
        }

        public void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        public void EnableUnitOfWorkWrap()
        {
            // Only sets the flag; code that reads _isEnableUnitWorkWrap acts on it.
            _isEnableUnitWorkWrap = true;
        }

        protected void SendTask<T>(string stepOptions, T data)
        {
            try
            {
                // The device task is resolved by the Outbound module key. Any failure is only
                // logged and the step goes on.
                _context.Resolve<Common.DeviceInteractiveTask.DeviceInteractiveTaskBase>(DTO.Enum.Module.Outbound.ToString()).SendTask(stepOptions, Order, data);
            }
            catch (Exception e)
            {
                LogEx.LogInfo(C.R("SendTask:" + GetType().Name + "发送任务失败" + e.Message));
            }
        }

        protected virtual void CheckIsShipping(shipping_pick_detail pickInfo)
        {
            // A pick row whose PICK_UDF10 holds the Shipped status text blocks the step.
            if (DTO.Enum.OrderStatus.Shipped.ToString() == pickInfo.PICK_UDF10)
            {
                throw new BusinessException(C.R("正在发货"));
            }
        }

        protected virtual void InterceptOrder()
        {
            // 不是强制推进停止后续的拦截
            if (!IsForward)
            {
                return;
            }
            // The current line is handed to the data provider first, so it is set when the manager
            // intercepts by the order id.
            dataProvide.SetProcessData(new List<shipping_order_detail>() { _detail });
            orderInterceptionManager.Intercept(Order.SHIPPING_ORDER_ID);
        }
    }
}
