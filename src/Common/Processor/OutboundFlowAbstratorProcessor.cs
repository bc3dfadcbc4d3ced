/*
 * Runs one step of a shipping order's outbound flow, forward or as a cancel, and keeps the order
 * header, the step's process row and the flow string in step with the order lines. The public
 * entry points (Exceute, Cancel, OnlyFlagExceute, ExceuteAfterFlag) all go through Prepare, then a
 * step hook that a subclass supplies, then Complete. Prepare loads the order, runs the checks and
 * the interception, and loads serials. Complete updates the header unless the options forbid it,
 * sends the event log and commits when auto-commit is on. Order, lines, process rows and lot
 * attributes are read through a shared ShippingOrderRelatedData, so SetRelatedData must be called
 * before any run. Owner and SKU data come from CacheOwnerInfo, and the status rules come from a
 * ProcessStepManager.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.App.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Image;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Allocation;
using SCM.WMS7.Service.Common.Behavior;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInstructionReport;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Response;
using SCM.WMS7.Service.Defines;
using SCM.WMS7.Service.Event;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.InMemory;
using SCM.WMS7.Service.InventoryQuery.InventoryTransactionActionProcessor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.RF;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Variables;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 出库流程处理器基类
    /// </summary>
    public abstract partial class OutboundFlowAbstratorProcessor : IOutboundFlowProcessor, IFlowProcessor, IProcessor, ICancelProcessor, IHasOwnerData
    {
        /// <summary>
        /// Step code this processor handles. It selects this step's process row (Process,
        /// PreviousProcess), is passed to the status checks and the step manager, and is compared
        /// with SkipStep to decide whether the header status is touched.
        /// </summary>
        public abstract int Step { get; }

        /// <summary>
        /// Work context from which every service in the constructor is resolved. It is also passed
        /// into the shared outbound helpers and AutoFillModelData.
        /// </summary>
        protected readonly Quantum.Framework.IWmsWorkContext unity;

        private BaseService baseService;

        protected OutboundFunction outboundfunction;

        /// <summary>
        /// 出库公共方法
        /// </summary>
        protected SCM.WMS7.Service.Outbound.OutboundCommonMethod outcommonmethod;

        /// <summary>
        /// Unit of work that Commit finally commits. Operations adds buffered operation rows
        /// straight into its context.
        /// </summary>
        protected WMSUnitOfWork unitofWork;

        /// <summary>
        /// Wrapper that receives the timestamp UPDATE statements and the process-row deletes.
        /// Commit calls its OnlyCommitToUnitOfWork before unitofWork.Commit, so that order must
        /// stay.
        /// </summary>
        protected UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Built per processor for the outbound step set (OT), not resolved from the context.
        /// UpdateOrderStatus registers this order's steps in it before any partial, before or after
        /// status question is asked.
        /// </summary>
        protected ProcessStepManager processStepManager;

        protected CrudRepositoryBase repo;

        protected CacheSysSetting sysSetting;

        /// <summary>
        /// Per-order cache behind Order, details, process rows, transport and lot attributes. Apart
        /// from AllDetails and Init, the accessors dereference it directly, so a run without
        /// SetRelatedData fails at the first Order read.
        /// </summary>
        protected ShippingOrderRelatedData relatedData;
        protected ShippingOrderRelatedData RelatedData => relatedData;

        protected CacheOwnerInfo ownerData;

        protected CacheRuleInfo _cacheRuleInfo;

        /// <summary>
        /// Set by Init and kept after the run ends. ResetWhenChange compares the next order id with
        /// it to decide whether cached serials can be reused.
        /// </summary>
        protected string orderId;

        /// <summary>
        /// Distinct SKU ids of AllDetails. They are filled on first use by GetAllSkuIds and cleared
        /// by Reset and Clear.
        /// </summary>
        private List<string> skuIds;

        /// <summary>
        /// False on forward runs (PreProcessor) and true on cancel runs (PreCancelProcess). When
        /// true, the status and process updates take their cancel branches.
        /// </summary>
        private bool isForward;

        /// <summary>
        /// When true, CheckShippingOrderStatus skips the shared step-order check. Reset and Clear
        /// keep the value while IsUsedNewUpdateOrder is set.
        /// </summary>
        private bool isProcessIgnoreStatus;

        /// <summary>
        /// Starts false and is turned on only through SetIsAutoCommit. Commit writes nothing unless
        /// this is true or forceCommit is passed.
        /// </summary>
        private bool isAutoCommit;

        /// <summary>
        /// Null unless BatchOperations was called. When set, it is handed to
        /// ShippingOrderOperationNew and later flushed by Operations.
        /// </summary>
        private List<shipping_operation> operations;

        /// <summary>
        /// May be null. Every option check in this class treats null as all flags off, except
        /// Prepare(options), which falls back to InitOption.
        /// </summary>
        protected ShippingOrderOptions orderOptions;

        /// <summary>
        /// The order options (the same value as orderOptions and Options).
        /// </summary>
        protected ProcessStepManager aiqb => processStepManager;

        /// <summary>The quantity processed by this run (the same value as AllProccessQty).</summary>
        protected decimal aiqd { get => _allProccessQtyCount; set => _allProccessQtyCount = value; }

        /// <summary>
        /// Reads and writes orderOptions directly, the same field behind SetOptions and Options.
        /// </summary>
        protected ShippingOrderOptions aiqc
        {
            get { return orderOptions; }
            set { orderOptions = value; }
        }

        protected SerialOptions serialOptions;

        /// <summary>
        /// When not null, LoadSerials keeps only serial histories whose SERIAL_NO is in this list.
        /// </summary>
        protected List<string> serialNos;

        /// <summary>
        /// Null means not loaded. LoadSerials fills it once, and ResetWhenChange sets it back to
        /// null when a different order id comes in.
        /// </summary>
        protected List<shipping_serial_detail_history> serials;

        /// <summary>
        /// Snapshot of status and quantities per detail, taken before a change.
        /// AppendDetailTimestamp reads it to build a conditional UPDATE.
        /// </summary>
        private Dictionary<shipping_order_detail, object> orderDetailOrginalInfos;

        /// <summary>
        /// 本次流程处理的总数量
        /// </summary>
        protected decimal _allProccessQtyCount = 0;

        /// <summary>
        /// Backing field of SkipStep. It is null when no step is skipped.
        /// </summary>
        private int? skipStep;

        /// <summary>
        /// 定义系统的自动拦截器
        /// </summary>
        private IOrderInterceptionManager orderInterceptionManager;

        /// <summary>
        /// 系统自动的数据抛出 订单流程的数据 拦截中继
        /// </summary>
        private IOutboundProcessDataProvide dataProvide;

        /// <summary>
        /// 消息工具
        /// </summary>
        private MessageTool messageTool;

        /// <summary>
        /// Resolved from the work context on first use and reused afterwards.
        /// </summary>
        protected MessageTool MessageTool => messageTool ?? (messageTool = unity.Resolve<MessageTool>());

        /// <summary>
        /// A processor working in the current work context.
        /// </summary>
        protected OutboundFlowAbstratorProcessor() : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Resolves the shared services once from the given context. The detail snapshot dictionary
        /// and the step manager are created here and not from the context.
        /// </summary>
        protected OutboundFlowAbstratorProcessor(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.baseService = new BaseService();
            this.outboundfunction = unity.Resolve<OutboundFunction>();
            this.outcommonmethod = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            this.unitofWork = unity.Resolve<WMSUnitOfWork>();
            this.unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            this.processStepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.sysSetting = unity.Resolve<CacheSysSetting>();
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.orderDetailOrginalInfos = new Dictionary<shipping_order_detail, object>();
            this.orderInterceptionManager = unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager>();
            this.dataProvide = unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide>();
            this.waveRelatedData = unity.Resolve<WaveRelatedData>();
            this.waveTemplateData = unity.Resolve<CacheWaveTemplateData>();
        }

        /// <summary>
        /// bom子件
        /// </summary>
        protected List<bom_detail> _bomDetials;

        /// <summary>
        /// bom父件
        /// </summary>
        protected List<bom_detail> _bomMainDetials;

        /// <summary>
        /// lpn_bom
        /// </summary>
        protected List<lpn_bom> _lpnBomDatas;

        private string _isOracle = null;

        protected WaveRelatedData waveRelatedData;

        protected CacheWaveTemplateData waveTemplateData;

        private WHConfigQueryDTO wh;

        /// <summary>
        /// The warehouse of the work context.
        /// </summary>
        protected WHConfigQueryDTO Wh => wh ?? (wh = unity.GetWh());

        /// <summary>
        /// 是否Oracle数据库
        /// </summary>
        protected string IsOracle
        {
            get
            {
                // Only the first read asks the database provider. Later reads return the cached
                // "Y" or "N", which AppendDetailTimestamp uses to choose the date literal format.
                if (string.IsNullOrEmpty(_isOracle))
                {
                    _isOracle = unitofWork.DataContext.Database.IsOracle() ? "Y" : "N";
                }
                return _isOracle;
            }
        }

        /// <summary>
        /// 每单流程处理器
        /// </summary>
        protected virtual OutboundProcessor DetailProcessor => null;

        /// <summary>
        /// 当前订单
        /// </summary>
        public shipping_order Order => relatedData.GetOrder();

        /// <summary>
        /// 自动执行下一流程
        /// </summary>
        public virtual bool IsAutoExceuteNext => false;

        /// <summary>
        /// 当前处理是正序还是反序
        /// </summary>
        protected bool IsForward
        {
            get { return isForward; }
            set { isForward = value; }
        }


        /// <summary>
        /// 跳过的步骤
        /// </summary>
        public int? SkipStep
        {
            get
            {
                return skipStep;
            }
            set
            {
                skipStep = value;
                // Setting SkipStep at once pushes a matching inventory execute type down to the
                // detail processor, so it must be set before the run that should use it.
                SetDetailProcessInventoryExecuteType();
            }
        }

        /// <summary>
        /// Does nothing while SkipStep is null. For example, with Step 30 and SkipStep 30 the type
        /// becomes AllowBackwardHasStockup, while SkipStep 20 gives AllowForwardHasStockup.
        /// </summary>
        private void SetDetailProcessInventoryExecuteType()
        {
            if (SkipStep.HasValue)
            {
                InventoryExecuteType inventoryExecuteType = InventoryExecuteType.AllowOrgHasStockup;
                if (SkipStep != Step)
                {
                    inventoryExecuteType = InventoryExecuteType.AllowForwardHasStockup;
                }
                else
                {
                    inventoryExecuteType = InventoryExecuteType.AllowBackwardHasStockup;
                }
                SetDetailProcessInventoryExecuteType(inventoryExecuteType);
            }
        }

        /// <summary>
        /// DetailProcessor is null in this class, so the type only reaches a detail processor in
        /// subclasses that override it.
        /// </summary>
        protected virtual void SetDetailProcessInventoryExecuteType(InventoryExecuteType inventoryExecuteType)
        {
            if (DetailProcessor != null)
            {
                DetailProcessor.InventoryExecuteType = inventoryExecuteType;
            }
        }

        /// <summary>
        /// 是否已经进阶使用的修改订单
        /// </summary>
        public bool IsUsedNewUpdateOrder { get; set; }

        /// <summary>
        /// 当前处理器描述
        /// </summary>
        public virtual string Description
        {
            get
            {
                // Prefers the localized description of this order's process row. Without such a
                // row, it falls back to the system code name for the step number.
                if (Process != null)
                {
                    return Process.EXECUTE_OPSTEP_DESCR.R();
                }
                else
                {
                    SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.OUTBOUND_OPERATE_STEP, unity);
                    return setting.GetDetailName(Step.ToString());
                }
            }
        }

        /// <summary>
        /// 是否执行忽略状态判断 这个属性不要使用的太滥
        /// </summary>
        protected bool IsProcessIgnoreStatus
        {
            get { return isProcessIgnoreStatus; }
            set { isProcessIgnoreStatus = value; }
        }


        /// <summary>
        /// 当前货主
        /// </summary>
        protected owner Owner
        {
            get
            {
                // Null when relatedData has no order. Otherwise the owner comes from the owner
                // cache by OWNER_ID.
                if (Order == null)
                {
                    return null;
                }
                else
                {
                    return ownerData.GetOwner(Order.OWNER_ID);
                }
            }
        }


        /// <summary>
        /// 明细信息
        /// </summary>
        public List<shipping_order_detail> AllDetails
        {
            get
            {
                // This is the one accessor here that tolerates a missing relatedData, returning
                // null instead of throwing.
                if (relatedData == null)
                {
                    return null;
                }
                else
                {
                    return relatedData.GetDetails();
                }
            }
        }

        /// <summary>
        /// Lines this step works on. It is all lines unless a subclass narrows it; the checks,
        /// interception, BOM loading and AllDetailStatus all use this subset.
        /// </summary>
        protected virtual List<shipping_order_detail> ProcessDetails => AllDetails;

        public shipping_process OrderProcess => relatedData.GetOrderProcess();

        /// <summary>
        /// 当前步骤的上一步
        /// </summary>
        public shipping_process_list PreviousProcess => relatedData.GetPreviousProcess(Step);

        /// <summary>
        /// 流程步骤数据
        /// </summary>
        public shipping_process_list Process => relatedData.GetProcess(Step);

        /// <summary>
        /// 流程步骤数据
        /// </summary>
        public List<shipping_process_list> AllProcess => relatedData.GetAllProcess();

        /// <summary>
        /// 加固明细
        /// </summary>
        public List<shipping_equipment_detail> EquipmentDetails
        {
            get
            {
                return relatedData.GetEquipmentDetails();
            }
        }

        public List<shipping_stockup_detail> StockupDetails
        {
            get
            {
                // Returns a new empty list when the order's process header does not have stock-up
                // enabled ("Y"), so callers never get null here.
                if (OrderProcess.IS_ORDER_STOCKUP != "Y")
                {
                    return new List<shipping_stockup_detail>();
                }
                return relatedData.GetStockupDetails();
            }
        }

        protected virtual List<lot_attribute> LotAttrs
        {
            get
            {
                return relatedData.GetLotAttrs();
            }
        }

        /// <summary>
        /// 获取订单明细
        /// </summary>
        /// <param name="conditions">数据查询条件</param>
        /// <returns>订单明细集合</returns>
        protected List<shipping_order_detail> GetDetails(Func<shipping_order_detail, bool> conditions)
        {
            return relatedData.GetDetails(conditions);
        }

        /// <summary>
        /// 数据库访问
        /// </summary>
        protected CrudRepositoryBase Repo => repo;

        /// <summary>
        /// 当前订单产品
        /// </summary>
        protected List<sku> AllSkus
        {
            get
            {
                // Preloads all SKUs of the order's lines into the owner cache in one call, then
                // reads them back one by one. The list follows the distinct SKU id order of the
                // lines.
                List<string> skuIds = GetAllSkuIds();
                ownerData.AddSkus(Order.SKU_OWNER_ID, skuIds.ToArray());
                return skuIds.Select(n => ownerData.GetSku(Order.SKU_OWNER_ID, n)).ToList();
            }
        }

        /// <summary>
        /// 当前订单规则
        /// </summary>
        protected List<sku_rule> AllSkuRules
        {
            get
            {
                List<string> skuIds = GetAllSkuIds();
                ownerData.AddSkuRules(Order.SKU_OWNER_ID, skuIds.ToArray());
                return skuIds.Select(n => ownerData.GetSkuRule(Order.SKU_OWNER_ID, n)).ToList();
            }
        }

        protected sku GetSku(string skuId)
        {
            if (Order == null)
            {
                return null;
            }
            return ownerData.GetSku(Order.SKU_OWNER_ID, skuId);
        }

        protected List<lot_attribute> GetLotAttributes(List<string> lotIds)
        {
            // Returns null rather than an empty list when no lot attributes are registered for the
            // order or when no ids are given.
            if (!relatedData.HasRegLotAttrs())
            {
                return null;
            }
            if (lotIds == null)
            {
                return null;
            }
            return lotIds.Select(p => relatedData.GetLotAttr(p)).ToList();
        }

        protected sku_rule GetSkuRule(string skuId)
        {
            if (Order == null)
            {
                return null;
            }
            return ownerData.GetSkuRule(Order.SKU_OWNER_ID, skuId);
        }

        /// <summary>
        /// 获取出货地
        /// </summary>
        /// <returns></returns>
        protected shipping_transport GetTransport()
        {
            return relatedData.GetTransport();
        }

        public shipping_trade_partner GetParter()
        {
            return relatedData.GetParter();
        }

        protected shipping_udf GetUdf()
        {
            return relatedData.GetUdf();
        }

        private List<string> GetAllSkuIds()
        {
            if (skuIds == null)
            {
                // Computed once per order. Reset and Clear null it so the next order recomputes
                // it.
                skuIds = AllDetails.Select(n => n.SKU_ID).Distinct().ToList();
            }
            return skuIds;
        }


        /// <summary>
        /// 初始化订单数据
        /// </summary>
        /// <param name="orderId"></param>
        public virtual void Init(string orderId)
        {
            // Reset runs first so values from the previous order are gone before the new id is
            // registered. Registration only happens when relatedData has already been set.
            Reset();
            this.orderId = orderId;
            if (relatedData != null)
            {
                relatedData.Register(orderId);
            }
        }

        /// <summary>
        /// 初始化订单
        /// </summary>
        /// <returns></returns>
        public ShippingOrderOptions InitOption()
        {
            // Batch preset: it keeps loaded details, stops Complete from updating the header and
            // auto-calculates stock-up. It is the default used by Prepare(options).
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
                ProhibitUpdateOrder = true,
                IsAutoCalcHasStockup = true
            };
        }

        /// <summary>
        /// Same as InitOption but with header updates and stock-up calculation left at their
        /// defaults.
        /// </summary>
        public ShippingOrderOptions InitOptionNew()
        {
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true
            };
        }


        /// <summary>
        /// 初始化取消反向订单
        /// </summary>
        /// <returns></returns>
        public ShippingOrderOptions InitCancelOption()
        {
            // Cancel preset: it uses the new update path and ignores stock-up and serials, so
            // LoadSerials yields an empty list.
            return new ShippingOrderOptions()
            {
                IsNewUpdateOrder = true,
                IsIgnoreHasStockup = true,
                IsIgnoreSerial = true
            };
        }


        /// <summary>
        /// Empty hook that subclasses may fill to record per-line results.
        /// </summary>
        public virtual void RecordDetailResult()
        {

        }

        /// <summary>
        /// 正向流程执行
        /// </summary>
        /// <param name="id">订单编码</param>
        public void Exceute(string id)
        {
            // Forward run. It shares DoProcess with Cancel, differing only in the isCancel flag.
            DoProcess(id, false);
        }

        /// <summary>
        /// Runs the step (or, with isCancel, its cancel) on the order: the checks, the step itself,
        /// the header update and, with auto-commit, the commit.
        /// </summary>
        private void DoProcess(string id, bool isCancel)
        {
            // Prepare must finish before the step hook because it sets direction, serial step and
            // serials. Complete then writes the header and commits.
            Prepare(id, isCancel);
            if (isCancel)
            {
                CancelProcessor();
            }
            else
            {
                Processor();
            }
            Complete();
        }

        /// <summary>
        /// Only marks the step on the order (OnlyFlagProcessor), with the checks and the header update.
        /// </summary>
        private void DoOnlyFlagProcess(string id)
        {
            Prepare(id, false);
            OnlyFlagProcessor();
            Complete();
        }

        /// <summary>
        /// Runs the rest of a step that was marked before (ProcessorAfterFlag).
        /// </summary>
        private void DoProcessAfterFlag(string id)
        {
            Prepare(id, false);
            ProcessorAfterFlag();
            Complete();
        }

        private void Prepare(string id, bool isCancel)
        {
            // Cached serials are dropped before Init forgets the previous order id.
            ResetWhenChange(id);
            Init(id);
            // The order must exist before anything reads Order fields below.
            CheckExist();
            if (isCancel)
            {
                // The Pre hooks run before the status check because they set IsForward, which
                // CheckShippingOrderStatus and the interception read.
                PreCancelProcess();
            }
            else
            {
                PreProcessor();
            }
            CheckShippingOrderStatus();
            CheckProcessDetails();
            // Interception runs after the checks, so only orders that passed them are handed to
            // the interception manager.
            InterceptOrder(isCancel);
            // Last in Prepare so SerialStep, set by PreProcessor, is already known.
            LoadSerials();
        }

        /// <summary>
        /// Commit comes last, so the header update and event log go in the same commit when
        /// auto-commit is on.
        /// </summary>
        private void Complete()
        {
            // With ProhibitUpdateOrder the caller updates the header once for all its lines
            // (ResetToUpdateOrder, then UpdateOrder), as the batch options (InitOption) say.
            if (orderOptions == null || !orderOptions.ProhibitUpdateOrder)
            {
                // When the header update is skipped here, the caller must run it later or the
                // order header keeps its old status.
                UpdateOrder();
            }
            SendEventLog();
            Commit();
        }

        public void OnlyFlagExceute(string id)
        {
            DoOnlyFlagProcess(id);
        }

        public void ExceuteAfterFlag(string id)
        {
            DoProcessAfterFlag(id);
        }

        /// <summary>
        /// 清理数据
        /// </summary>
        public virtual void Clear()
        {
            orderId = null;
            skuIds = null;
            isForward = false;
            // Same resets as Reset; neither touches relatedData, options, serials or the snapshot
            // dictionary.
            if (!IsUsedNewUpdateOrder)
            {
                isProcessIgnoreStatus = false;
            }
            allDetailStatus = null;
            _allProccessQtyCount = 0;
            _bomDetials = null;
            _bomMainDetials = null;
            _lpnBomDatas = null;
        }

        /// <summary>
        /// 重置系统状态 类似构造函数
        /// </summary>
        protected virtual void Reset()
        {
            // Called by Init at the start of every run. The ignore-status flag survives here when
            // IsUsedNewUpdateOrder is set, so a flag set through SetIsProcessIgnoreStatus lasts
            // across runs.
            orderId = null;
            skuIds = null;
            isForward = false;
            if (!IsUsedNewUpdateOrder)
            {
                isProcessIgnoreStatus = false;
            }
            allDetailStatus = null;
            _allProccessQtyCount = 0;
            _bomDetials = null;
            _bomMainDetials = null;
            _lpnBomDatas = null;
        }

        protected virtual void ResetWhenChange(string id)
        {
            // Serials stay cached only when the same order id is processed again. A first run (no
            // previous id) or a new id drops them.
            if (string.IsNullOrEmpty(orderId) || id != orderId)
            {
                serials = null;
            }
        }

        /// <summary>
        /// 更新订单数据
        /// </summary>
        public virtual void UpdateOrder()
        {
            // The optional caller hook runs before any header field is changed. The step-specific
            // detail update then comes before the status update, which reads those details.
            if (BeforeUpdateOrderFunc != null)
            {
                BeforeUpdateOrderFunc();
            }
            UpdateOrderInfo();
            UpdateOrderStatus();
            SaveOtherInfo();
        }

        protected virtual void SaveOtherInfo()
        {

        }

        /// <summary>
        /// 更新订单详细信息
        /// </summary>
        protected abstract void UpdateOrderInfo();

        /// <summary>
        /// 流程处理
        /// </summary>
        protected abstract void Processor();

        /// <summary>
        /// 只做标记的流程处理
        /// </summary>
        protected virtual void OnlyFlagProcessor()
        {
            // Only subclasses that support a mark-only step override this; otherwise
            // OnlyFlagExceute fails here after Prepare.
            throw new NotSupportedException();
        }

        /// <summary>
        /// 标记后执行的流程处理
        /// </summary>
        protected virtual void ProcessorAfterFlag()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// 流程处理
        /// </summary>
        protected virtual void CancelProcessor()
        {
        }

        /// <summary>
        /// Must be called before Init or any run. Several processors may share one related-data
        /// object.
        /// </summary>
        public void SetRelatedData(
            ShippingOrderRelatedData relatedData
            )
        {
            this.relatedData = relatedData;
        }

        public void SetOwnerData(CacheOwnerInfo ownerData)
        {
            this.ownerData = ownerData;
        }

        public void SetRuleData(CacheRuleInfo cacheRuleInfo)
        {
            _cacheRuleInfo = cacheRuleInfo;
        }


        protected virtual void SendEventLog()
        {

        }

        /// <summary>
        /// The new path hands the step manager this order's steps before the status questions in
        /// UpdateOrderStatus2. The old path asks the shared helper for a status. Both end by
        /// filling audit fields on the order.
        /// </summary>
        protected virtual void UpdateOrderStatus()
        {
            if (IsUsedNewUpdateOrder)
            {
                // The step manager learns this order's steps first, as OutboundProcessor.SetProcessData does for its own.
                processStepManager.Register(Step, AllProcess.Select(n => new ProcessStatusList { Descr = n.EXECUTE_OPSTEP_DESCR, Status = n.EXECUTE_OPSTEP_SC, SeqNo = n.SEQ_NO ?? 0 }).ToList());
                UpdateOrderStatus2();
            }
            else
            {
                // The status before the change is kept so the process update can compare old and
                // new.
                int orgStatus = Order.ORDER_STATUS_SC;

                int? newstatus = GetShippingOrderStatus();
                // A null result leaves the header status unchanged, but the process update still
                // runs.
                if (newstatus != null)
                {
                    Order.ORDER_STATUS_SC = newstatus.Value;
                }
                UpdateShippingOrderProcess(orgStatus);
            }
            CommonMethod.AutoFillModelData(Order, unity, true, false, null);
        }

        protected virtual int? GetShippingOrderStatus()
        {
            return outcommonmethod.GetShippingOrderStatus(Order.SHIPPING_ORDER_ID, unity, AllDetails, Step, IsForward);
        }

        protected virtual void UpdateShippingOrderProcess(int orgStatus)
        {
            // The helper reports failure as a message string. Any non-empty message aborts the
            // run.
            string errMsg = outcommonmethod.UpdateShippingOrderProcess(Order.SHIPPING_ORDER_ID, Order, orgStatus, Order.ORDER_STATUS_SC, Step, unity, IsForward, 1, AllDetails, OrderProcess, AllProcess);
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new BusinessException(errMsg);
            }
        }
        protected void CheckExist()
        {
            // Thrown before any other check, so the later checks can read Order without a null
            // test.
            if (Order == null)
            {
                throw new BusinessException("AssetsManager_000018".R());
            }
        }

        /// <summary>
        /// 校验出库订单状态
        /// </summary>
        protected virtual void CheckShippingOrderStatus()
        {
            // Cancelled or closed orders are rejected in both directions.
            if (Order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || Order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("Outbound_001245".R(), Order.SHIPPING_ORDER_ID, Description));
            }

            // This status gets its own message. It is also rejected in both directions.
            if (200 == Order.ORDER_STATUS_SC)
            {
                throw new BusinessException(string.Format("Outbound_001246".R(), Order.SHIPPING_ORDER_ID, Description));
            }

            if (orderOptions == null || !orderOptions.IsNotCheckOrderCancel)
            {
                // Only forward runs (IsForward false) are blocked on an order flagged as
                // cancelled, and the IsNotCheckOrderCancel option turns this check off. The error
                // carries code OT000003.
                if (Order.IS_CANCEL == "Y" && !IsForward)
                {
                    throw new BusinessException(string.Format("Outbound_001247".R(), Order.SHIPPING_ORDER_ID, Description), "OT000003");
                }
            }
            if (!IsProcessIgnoreStatus)
            {
                // Shared check of whether this step may run from the current state.
                // IsLastFlowCanPart and IsCancelAllowNextPartProcess let subclasses relax partial
                // handling.
                outboundfunction.CheckShippingOrderStatus(unity, Order.SHIPPING_ORDER_ID, Step, IsForward, IsLastFlowCanPart, AllProcess, true, sysSetting, relatedData, IsCancelAllowNextPartProcess);
            }
        }

        /// <summary>
        /// 校验订单的明细是否存在
        /// </summary>
        protected virtual void CheckProcessDetails()
        {
            // Steps that work on the whole order by id can skip the line check by overriding
            // IsNotProcessDetail.
            if (IsNotProcessDetail)
            {
                return;
            }
            if (ProcessDetails == null || ProcessDetails.Count == 0)
            {
                throw new BusinessException("Processor_000042".R());
            }
        }

        protected List<shipping_order_detail> GetDetails(ICollection<decimal> lineIds, string shippingOrderId)
        {
            // Uses the cached lines when the order is registered in relatedData. Otherwise it
            // queries the database for those line ids.
            if (relatedData != null && relatedData.IsRegisteredOrder(shippingOrderId))
            {
                return relatedData.GetDetails(lineIds);
            }

            return repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId
            && lineIds.Contains(n.LINE_ID), true);
        }
        /// <summary>
        /// 最后的流程是否允许部分处理
        /// </summary>
        protected virtual bool IsLastFlowCanPart => false;

        /// <summary>
        /// 是否自动提交流程 将对数据库的操作放到一起执行 这样减少过多的查询
        /// </summary>
        protected bool IsAutoCommit => isAutoCommit;

        /// <summary>
        /// Virtual so subclasses can pass the setting on to their detail processors.
        /// </summary>
        public virtual void SetIsAutoCommit(bool isAutoCommit)
        {
            this.isAutoCommit = isAutoCommit;
        }

        /// <summary>
        /// 设置是否忽略状态判断
        /// </summary>
        public void SetIsProcessIgnoreStatus(bool isProcessIgnoreStatus)
        {
            this.isProcessIgnoreStatus = isProcessIgnoreStatus;
        }

        /// <summary>
        /// 订单操作流水
        /// </summary>
        protected void Operation()
        {
            // Writes one operation record for this step. Forward runs use the Processor_000070
            // wording and cancel runs Processor_000071. When BatchOperations was called, the
            // operations list is passed along.
            outcommonmethod.ShippingOrderOperationNew(
                 Order.SHIPPING_ORDER_ID
                 , "", "Outbound_000112", "{1}{2}{3}", "Outbound_000112," + (!IsForward ? "Processor_000070," : "Processor_000071,") + this.Process.EXECUTE_OPSTEP_DESCR
                 , unity, unitofWork, Wh.WH_GID, operations, "SHIPPING_ORDER"
            );
        }

        /// <summary>
        /// Starts buffering operation records. Operations must be called afterwards to add them to
        /// the context.
        /// </summary>
        public void BatchOperations()
        {
            operations = new List<shipping_operation>();
        }

        public void Operations()
        {
            // Adds the buffered rows to the context and empties the list, so a second call adds
            // nothing twice. Nothing is saved until a commit.
            if (operations != null && operations.Count > 0)
            {
                unitofWork.DataContext.shipping_operation.AddRange(operations);
                operations.Clear();
            }
        }

        /// <summary>
        /// 是不是序列号的处理
        /// </summary>
        protected bool HasSerialStep => SerialStep != null;

        /// <summary>
        /// 是否序列号的步骤
        /// </summary>
        protected int? SerialStep { get; set; }

        public void SetOptions(ShippingOrderOptions options)
        {
            orderOptions = options;
        }

        /// <summary>
        /// Readies the processor for a run inside the caller's unit of work, as the inbound flow's
        /// Prepare does: the options (default InitOption) are set and auto-commit is turned off, its
        /// detail processors joining that unit of work (DisabledAutoCommit).
        /// </summary>
        public virtual void Prepare(ShippingOrderOptions options)
        {
            SetOptions(options ?? InitOption());
            DisabledAutoCommit();
        }

        public ShippingOrderOptions Options => orderOptions;

        /// <summary>
        /// 反向流程执行
        /// </summary>
        /// <param name="id">订单编码</param>
        public void Cancel(string id)
        {
            DoProcess(id, true);
        }

        /// <summary>
        /// Forward runs set IsForward false and look for serials in Shipped status. Subclasses that
        /// override this should set both.
        /// </summary>
        protected virtual void PreProcessor()
        {
            IsForward = false;
            SerialStep = ShippingOrderSerialStatus.Shipped;
        }

        /// <summary>
        /// Cancel runs set IsForward true. SerialStep is not set here, so serial loading depends on
        /// the subclass.
        /// </summary>
        protected virtual void PreCancelProcess()
        {
            IsForward = true;
        }

        /// <summary>
        /// 是否处理数量 这种情况就直接传入id
        /// </summary>
        protected virtual bool IsNotProcessDetail => false;

        /// <summary>
        /// Cancels are never intercepted. The data provider gets the step (Review when none is
        /// given) and the processed lines before Intercept runs, since the manager reads them
        /// during interception.
        /// </summary>
        protected virtual void InterceptOrder(bool isCancel, int? step = default(int?))
        {
            if (isCancel)
            {
                return;
            }
            dataProvide.Step = step == null ? (int)OrderOptionStep.Review : step;
            dataProvide.SetProcessData(ProcessDetails);
            orderInterceptionManager.Intercept(orderId);
        }

        /// <summary>
        /// Runs once per cached order. It queries history for this order in the SerialStep status,
        /// narrowed by serialNos. With no serial step, or with IsIgnoreSerial, it stores an empty
        /// list so later uses need no null check.
        /// </summary>
        private void LoadSerials()
        {
            if (serials == null)
            {
                if (HasSerialStep)
                {
                    if (orderOptions == null || !orderOptions.IsIgnoreSerial)
                    {
                        IQueryable<shipping_serial_detail_history> query = repo.GetQueryableByQuery<shipping_serial_detail_history>(d => d.SHIPPING_ORDER_ID == orderId && d.SHIPPING_SERIAL_STATUS == SerialStep, false);
                        if (serialNos != null)
                        {
                            query = query.Where(n => serialNos.Contains(n.SERIAL_NO));
                        }
                        serials = query.ToList();
                        return;
                    }
                }
                serials = new List<shipping_serial_detail_history>();
            }
        }

        /// <summary>
        /// Only active with IsExecuteDetailTimestamp. Recording the same detail twice makes
        /// Dictionary.Add throw, so call it once per detail per processor, before changing the
        /// detail.
        /// </summary>
        protected void RecordOrginalDetailInfo(shipping_order_detail d)
        {
            if (orderOptions != null && orderOptions.IsExecuteDetailTimestamp)
                orderDetailOrginalInfos.Add(
                    d, new
                    {
                        d.ORDER_STATUS_SC,
                        d.ALLOCATED_QTY,
                        d.PICKED_QTY,
                        d.SHIPPED_QTY,
                        d.REVIEWED_QTY
                    }
                    );
        }

        /// <summary>
        /// Builds an UPDATE that stamps UPDATED_DATE only if the row still holds the recorded
        /// status and quantities, and queues it on the wrapper. A row changed elsewhere meanwhile
        /// keeps its old stamp.
        /// </summary>
        protected void AppendDetailTimestamp(shipping_order_detail d)
        {
            if (orderOptions != null && orderOptions.IsExecuteDetailTimestamp)
            {
                if (!orderDetailOrginalInfos.ContainsKey(d))
                {
                    // A detail changed without a prior RecordOrginalDetailInfo call stops the run
                    // here.
                    throw new BusinessException(string.Format("订单[{0}]行号[{1}]没有记录原始信息,无法生成时间戳", d.SHIPPING_ORDER_ID, d.LINE_ID));
                }
                dynamic oginfo = orderDetailOrginalInfos[d];
                unitOfWorkWrap.AppendTimestampSql((string)string.Format(
                    @"UPDATE SHIPPING_ORDER_DETAIL 
                        SET UPDATED_DATE = {0}
                        WHERE SHIPPING_ORDER_ID = '{1}' AND LINE_ID = {2} AND ORDER_STATUS_SC= {3} 
                        AND ALLOCATED_QTY = {4} AND PICKED_QTY= {5} AND SHIPPED_QTY = {6} AND REVIEWED_QTY = {7}"
            , CommonMethod.ConventDateForSql(DateTime.Now.ToDateTime(), "Y" == IsOracle), d.SHIPPING_ORDER_ID?.Replace("'", "''"), d.LINE_ID, oginfo.ORDER_STATUS_SC, oginfo.ALLOCATED_QTY, oginfo.PICKED_QTY, oginfo.SHIPPED_QTY, oginfo.REVIEWED_QTY));
            }

        }

        /// <summary>
        /// Links serials to new shipping history rows. It relies on serials having been loaded
        /// during Prepare. For each history, unlinked serials of the same order line are tried from
        /// the largest pack down.
        /// </summary>
        public void ProcessSerail(List<shipping_detail_history> histories)
        {
            if (serials.Any())
            {
                foreach (shipping_detail_history item in histories)
                {
                    decimal reduce = item.SHIPPED_QTY ?? 0;
                    foreach (shipping_serial_detail_history s in serials
                        .Where(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == item.ORDER_LINE_ID
                        && string.IsNullOrEmpty(n.SDH_GUID))
                        .OrderByDescending(n => n.PACK_QTY).ToList())
                    {
                        // Serials larger than what is left are skipped, not split. For example,
                        // with 2 left and packs 3 then 2, the pack of 3 stays unlinked and the
                        // pack of 2 is linked.
                        if (reduce >= s.PACK_QTY)
                        {
                            s.SDH_GUID = item.SHIPPING_HISTORY_ID;
                            reduce = CommonMethod.GetDecReduce(reduce, s.PACK_QTY);
                            if (reduce == 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void SetSerialInfos(List<string> serialNos, SerialOptions serialOptions = null)
        {
            this.serialNos = serialNos;
            this.serialOptions = serialOptions;
        }

        /// <summary>
        /// Returns the processor itself so the call can be chained. Prepare(options) uses it to run
        /// inside the caller's unit of work.
        /// </summary>
        public virtual IOutboundFlowProcessor DisabledAutoCommit()
        {
            isAutoCommit = false;
            return this;
        }

        /// <summary>
        /// Runs the wrapper's OnlyCommitToUnitOfWork first, then commits the unit of work. With
        /// auto-commit off and no force, the caller owns the commit.
        /// </summary>
        protected virtual void Commit(bool forceCommit = false)
        {
            if (isAutoCommit || forceCommit)
            {
                unitOfWorkWrap.OnlyCommitToUnitOfWork();
                unitofWork.Commit();
            }
        }

        private List<int> allDetailStatus;

        /// <summary>
        /// 获取这次明细修改过后的明细状态
        /// </summary>
        /// <returns></returns>
        public virtual List<int> AllDetailStatus
        {
            get
            {
                // Computed once per run and cleared by Reset. Callers can also set it directly
                // through the setter.
                if (allDetailStatus == null)
                {
                    // With IsDealWhloleDetail, the in-memory statuses of all lines are used and no
                    // query runs.
                    if (orderOptions != null && orderOptions.IsDealWhloleDetail)
                        allDetailStatus = AllDetails.Select(n => n.ORDER_STATUS_SC).Distinct().ToList();
                    else
                    {
                        // Without auto-commit on the new update path, the lines changed in this
                        // run may differ from what the database holds. Their in-memory status is
                        // merged with the stored status of the other lines.
                        if (!isAutoCommit && IsUsedNewUpdateOrder)
                        {
                            if ((orderOptions == null) || (!orderOptions.ProhibitUpdateOrder))
                            {
                                List<decimal> lineIds = ProcessDetails.Select(n => n.LINE_ID).Distinct().ToList();
                                allDetailStatus = repo.GetQueryableByQuery<shipping_order_detail>(n =>
                                n.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID && !lineIds.Contains(n.LINE_ID), false)
                                    .Select(n => n.ORDER_STATUS_SC).Distinct().ToList();
                                int[] dns = ProcessDetails.Select(n => n.ORDER_STATUS_SC).Distinct().ToArray();
                                allDetailStatus = allDetailStatus.Union(dns).ToList();
                                return allDetailStatus;
                            }
                        }
                        // Otherwise every line's stored status is read from the database.
                        allDetailStatus = repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == Order.SHIPPING_ORDER_ID, false).Select(n => n.ORDER_STATUS_SC).Distinct().ToList();
                    }
                }
                return allDetailStatus;
            }
            set
            {
                this.allDetailStatus = value;
            }
        }


        /// <summary>
        /// Total processed by this run. Reset sets it to 0, and ResetToUpdateOrder sets it for a
        /// deferred header update.
        /// </summary>
        public virtual decimal AllProccessQty
        {
            get
            {
                return _allProccessQtyCount;
            }
            set
            {
                this._allProccessQtyCount = value;
            }
        }


        /// <summary>
        /// 更改状态之前事件
        /// </summary>
        public Action BeforeUpdateOrderFunc { get; set; }

        /// <summary>
        /// Passed into the shared status check. Subclasses return false to refuse partial follow-up
        /// after a cancel.
        /// </summary>
        public virtual bool IsCancelAllowNextPartProcess => true;

        #region 新的流程方式
        /// <summary>
        /// 整理成新的订单处理流程
        /// </summary>
        public virtual void UpdateOrderStatus2()
        {
            // The header status and the operation record are only touched when no step is skipped,
            // or when the skipped step is this one. The process row below is updated in every
            // case.
            if (!SkipStep.HasValue || SkipStep == Step)
            {
                if (IsForward)
                {
                    UpdateCancelOrderStatusT2();
                }
                else
                {
                    UpdateOrderStatusT2();

                }

                Operation();
            }

            if (IsForward)
            {
                UpdateCancelOrderProcess(AllDetailStatus);
            }
            else
            {
                UpdateOrderProcess(AllDetailStatus);
            }
        }

        /// <summary>
        /// Leaves the header alone for ignored steps. It only moves the status when the header is
        /// still partial for this step or before it.
        /// </summary>
        private void UpdateOrderStatusT2()
        {
            if (processStepManager.IsIgnoneProcess(Step))
            {
                return;
            }
            if (processStepManager.HasPartStausOrBeforeStep(Order.ORDER_STATUS_SC))
            {
                //明细只有一种状态且该状态已不处于部分状态或之前的步骤
                bool isFinal = AllDetailStatus.Count == 1 && !processStepManager.HasPartStausOrBeforeStep(AllDetailStatus.First());
                ProcessStepManager.ProcessStepStatus nps = processStepManager.StepProcessStatus;
                if (isFinal)
                {
                    Order.ORDER_STATUS_SC = nps.Status;
                }
                else
                {
                    if (!nps.HasPartStatus)
                    {
                        // A step without a partial status cannot represent mixed lines, so the run
                        // stops rather than writing a wrong status.
                        throw new BusinessException("状态错误,无法设置为部分状态");
                    }
                    Order.ORDER_STATUS_SC = nps.PartStatus;
                }
            }
        }

        /// <summary>
        /// Cancel side: the header is only lowered when it is not already past this step. It goes
        /// to the step's partial status while some lines remain in this step, and to the previous
        /// step's status otherwise.
        /// </summary>
        private void UpdateCancelOrderStatusT2()
        {
            if (processStepManager.IsIgnoneProcess(Step))
            {
                return;
            }
            if (!processStepManager.HasAfterStep(Order.ORDER_STATUS_SC))
            {
                if (HasCurrentStep())
                {
                    Order.ORDER_STATUS_SC = processStepManager.StepProcessStatus.PartStatus;
                }
                else
                {
                    Order.ORDER_STATUS_SC = processStepManager.GetPreviousStatus(Step, relatedData.GetAllProcess(), OrderProcess, ownerData);
                }
            }
        }

        /// <summary>
        /// Virtual so subclasses can judge "lines still in this step" their own way.
        /// </summary>
        protected virtual bool HasCurrentStep()
        {
            return processStepManager.HasCurrentStatus(AllDetailStatus);
        }

        /// <summary>
        /// After a cancel, the step row stays Processing while the header is past it or lines
        /// remain in it; otherwise it returns to New. The detailStatus argument is not read here.
        /// </summary>
        private void UpdateCancelOrderProcess(List<int> detailStatus)
        {
            shipping_process_list process = Process;
            if (processStepManager.HasAfterStep(Order.ORDER_STATUS_SC) || HasCurrentStep())
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                process.PROCESS_STATUS = ProcessStatus.New;
            }
            switch (process.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    process.EXECUTE_E_DATE = null;
                    // The first start time is kept, and only the end time is cleared.
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    break;
            }

            CommonMethod.AutoFillModelData(process, unity, true, true, null);
            OrderProcess.ORDER_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        /// <summary>
        /// Asks whether a status value has a partial form. UpdateOrderProcess passes Step as that
        /// value.
        /// </summary>
        private bool IsSupportPartStatus(int orderStatus)
        {
            return !processStepManager.IsNonePartStatus(orderStatus);
        }

        /// <summary>
        /// Virtual so a subclass can change what counts as unfinished lines for this step.
        /// </summary>
        protected virtual bool IsStepInCompleted(List<int> detailStatus)
        {
            return processStepManager.HasPartStausOrBeforeStep(detailStatus);
        }
        private void UpdateOrderProcess(List<int> detailStatus)
        {
            shipping_process_list process = Process;
            // The row stays Processing only when the step has a partial form and some lines are
            // still partial or before it. Otherwise the step is Complete.
            if (IsSupportPartStatus(Step) && IsStepInCompleted(detailStatus))
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                process.PROCESS_STATUS = ProcessStatus.Complete;
            }
            UpdateOrderProcess(process);
        }

        /// <summary>
        /// New clears both dates. Processing keeps any start and clears the end. Complete keeps any
        /// start and stamps the end. Any other status leaves the dates untouched before the flow
        /// string is rebuilt.
        /// </summary>
        protected void UpdateOrderProcess(shipping_process_list process)
        {
            switch (process.PROCESS_STATUS)
            {
                case ProcessStatus.New:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = null;
                    break;
                case ProcessStatus.Processing:
                    process.EXECUTE_E_DATE = null;
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    break;
                case ProcessStatus.Complete:
                    process.EXECUTE_B_DATE = process.EXECUTE_B_DATE == null ? DateTime.Now : process.EXECUTE_B_DATE;
                    process.EXECUTE_E_DATE = DateTime.Now;
                    break;
            }
            CommonMethod.AutoFillModelData(process, unity, true, true, null);
            OrderProcess.ORDER_OPERATION_FLOW = GenerateOperationFlowStatus();
        }

        /// <summary>
        /// The flow string may be stored as JSON or as "--&gt;" joined segments, and each form is
        /// rewritten by its own routine.
        /// </summary>
        private string GenerateOperationFlowStatus()
        {
            if (OrderProcess.ORDER_OPERATION_FLOW.IsJson())
            {
                return CommonMethod.JsonGenerateOperationFlowStatus(OrderProcess.ORDER_OPERATION_FLOW, Process.EXECUTE_OPSTEP_SC, Process.PROCESS_STATUS);
            }
            else
            {
                return StrGenerateOperationFlowStatus();
            }
        }

        /// <summary>
        /// Splits the flow on "--&gt;", finds the segment for this step and replaces it with the
        /// step manager's link template. The order id and the status-formatted step name are filled
        /// into that template.
        /// </summary>
        private string StrGenerateOperationFlowStatus()
        {
            List<string> flows = OrderProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            shipping_process_list sourceFlow = Process;
            string flowstatustemplate = null;
            if (sourceFlow.PROCESS_STATUS == ProcessStatus.New)
            {
                flowstatustemplate = FlowStatus.New;
            }
            else if (sourceFlow.PROCESS_STATUS == ProcessStatus.Processing)
            {
                flowstatustemplate = FlowStatus.Processing;
            }
            else if (sourceFlow.PROCESS_STATUS == ProcessStatus.Complete)
            {
                flowstatustemplate = FlowStatus.Complete;
            }
            else
            {
                // A status outside New, Processing and Complete cannot be drawn in the flow, so
                // the run stops.
                throw new BusinessException("状态图状态不正确" + sourceFlow.EXECUTE_OPSTEP_DESCR);
            }

            string sourceflowname = sourceFlow.EXECUTE_OPSTEP_DESCR;
            string syscodeflowname = processStepManager.SysCodeStepName;
            // The system code name is shown when it exists; the row's own description is used only
            // when it does not.
            string flowname = !string.IsNullOrEmpty(syscodeflowname) ? syscodeflowname : sourceflowname;

            // Both names are tried, system name first, so a flow written with either name is still
            // found.
            List<string> codes = new List<string>() { syscodeflowname };

            //兼容前端页面 暂时不该 描述中的流程描述和系统流程步骤描述是一致的，所以兼容的话 暂时支持两种描述
            if (!codes.Contains(sourceflowname))
            {
                codes.Add(sourceflowname);
            }


            string flow = null;
            foreach (string code in codes)
            {
                // Each pass searches for the current candidate name.
                flow = flows.FirstOrDefault(f => !string.IsNullOrEmpty(code) && f.Contains(string.Format(">{0}<", code)));
                if (flow != null)
                {
                    break;
                }
            }

            // When no segment matches, the flow is rejoined unchanged.
            if (flow != null)
            {
                int index = flows.IndexOf(flow);
                string linktemplate = processStepManager.FlowLink;
                flows[index] = string.Format(linktemplate, Order.SHIPPING_ORDER_ID, string.Format(flowstatustemplate, flowname));
            }
            return string.Join("-->", flows.ToArray());
        }

        /// <summary>
        /// Drops every segment that contains the description of one of the given steps. Steps
        /// without a process row are ignored.
        /// </summary>
        private string GenerateRemoveOperationFlowStatus(List<int> status)
        {
            List<string> flows = OrderProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> flowName = new List<string>();
            foreach (int n in status)
            {
                shipping_process_list process = relatedData.GetProcess(n);
                if (process != null)
                {
                    flowName.Add(process.EXECUTE_OPSTEP_DESCR);
                }
            }
            return string.Join("-->", flows.Where(n => !flowName.Any(m => n.Contains(m))));
        }
        #endregion

        /// <summary>
        /// Used with ProhibitUpdateOrder before a single later UpdateOrder. It can reload the
        /// header first and sets the processed total, for example the sum over all lines handled in
        /// the batch.
        /// </summary>
        public virtual void ResetToUpdateOrder(decimal totalQty, bool isRefreshOrder = false)
        {
            if (isRefreshOrder)
            {
                if (relatedData != null)
                {
                    relatedData.ReloadOrder();
                }
            }
            _allProccessQtyCount = totalQty;
        }

        /// <summary>
        /// 删除流程
        /// </summary>
        /// <param name="processStatus"></param>
        public void DeleteProcessList(List<int> processStatus)
        {
            // An empty list changes nothing.
            if (processStatus.Count == 0)
            {
                return;
            }
            processStatus = processStepManager.ConvertProcessStep(processStatus);
            Dictionary<int, string> nameMaps = new Dictionary<int, string>()
            {
                {(int) OrderOptionStep.Review,"IS_ORDER_REVIEW"}
                ,{(int) OrderOptionStep.Weight,"IS_ORDER_WEIGHT"}
                ,{(int) OrderOptionStep.Hands,"IS_ORDER_HANDOVER"}
            };
            shipping_process order = relatedData.GetOrderProcess();
            List<shipping_process_list> waitDeleteProcesses = new List<shipping_process_list>();
            foreach (int n in processStatus)
            {
                if (!nameMaps.ContainsKey(n))
                {
                    // Only review, weight and handover steps can be removed. Any other step stops
                    // the whole call before any row is queued for deletion.
                    throw new BusinessException(string.Format("订单不支持删除流程[{0}]", n));
                }
                shipping_process_list process = relatedData.GetProcess(n);
                if (process == null)
                {
                    // A step the order does not have is skipped silently.
                    continue;
                }
                waitDeleteProcesses.Add(process);
                // Clears the matching IS_ORDER_* flag on the process header by property name, so
                // the names in the map must match shipping_process properties.
                typeof(shipping_process).GetProperty(nameMaps[n]).SetValue(order, "N");
            }
            // The flow string is rebuilt before the rows are handed to Delete, while their
            // descriptions can still be looked up.
            OrderProcess.ORDER_OPERATION_FLOW = GenerateRemoveOperationFlowStatus(processStatus);
            unitOfWorkWrap.Delete(waitDeleteProcesses);
        }

        protected List<bom_detail> BomDetails
        {
            get
            {
                if (_bomDetials == null)
                {
                    List<string> bomIds = ProcessDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                    // Loaded once per run by waiting on the async query. It covers the BOM ids of
                    // the processed lines that have a BOM_SKU.
                    _bomDetials = Repo.GetByQueryAsync<bom_detail>(
                      q => bomIds.Contains(q.BOM_ID), true, true).Result;
                }
                return _bomDetials;

            }
        }

        protected List<bom_detail> BomMainDetails
        {
            get
            {
                if (_bomMainDetials == null)
                {
                    // One main component per BOM: among the rows flagged "Y", the lowest SEQ_NO
                    // wins, with SKU_ID breaking ties.
                    _bomMainDetials = BomDetails.Where(w => w.IS_MAIN_CONPONENT == "Y")
                        .GroupBy(g => g.BOM_ID)
                        .Select(s => s.OrderBy(o => o.SEQ_NO).ThenBy(o => o.SKU_ID).First()).ToList();
                }
                return _bomMainDetials;
            }
        }

        //非整装的scm_lpn_bom子件
        protected List<lpn_bom> LpnBomDatas
        {
            get
            {
                if (_lpnBomDatas == null)
                {
                    List<string> bomIds = ProcessDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                    // Same BOM ids as BomDetails, but only LPN BOM rows whose complete-set status
                    // is not Uniform.
                    _lpnBomDatas = Repo.GetByQueryAsync<lpn_bom>(
                      q => bomIds.Contains(q.BOM_ID) && q.COMPLETE_SET_STATUS != CompleteSetStatus.Uniform, true, false).Result;
                }
                return _lpnBomDatas;
            }
        }

    }
}
