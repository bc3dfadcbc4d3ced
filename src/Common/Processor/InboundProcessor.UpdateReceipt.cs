/*
 * Holds the shared state and the roll-up logic for processors that work on one inbound receipt
 * line at a time. Concrete subclasses supply Step, Description and CancelAll. Callers bind a line
 * through SetProcessData, which loads the parent receipt and its cache only when the receipt
 * changes, and resets the lazily loaded process rows. After a step changes line quantities,
 * UpdateReceipt re-reads all lines, recomputes the receipt totals and status, updates this step's
 * process row and the operation flow text, and then calls SendMessage unless message batching is
 * on. SendMessage queues transfer, OMS and standard post events on background tasks and lets no
 * exception escape, while GenerateOperationFlowStatus rewrites the current step's segment of the
 * stored flow string.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.Common.Processor
{
    public abstract class InboundProcessor
    {
        /// <summary>
        /// Receipt-level process row, filled on the first read of Process and cleared by Reset.
        /// </summary>
        private receipt_process _process;
        /// <summary>
        /// All step rows for the receipt, loaded lazily by AllProcess and cleared by Reset.
        /// </summary>
        private List<receipt_process_list> _allProcess;
        /// <summary>
        /// Set by Reset from GetAutoExecNextFlow, so it stays null unless a subclass overrides that
        /// method.
        /// </summary>
        private int? _nextAutoExecFlow;

        protected IWmsWorkContext _unity;

        protected InboundFunction _inboundfunction;

        protected InboundCommonMethod _incommonmethod;

        /// <summary>
        /// Receipt of the bound line; SetProcessData compares its RECEIPT_ID with the new line's to
        /// decide whether to reload it.
        /// </summary>
        protected receipt _order;
        protected receipt_detail _detail;
        protected receipt_detail_lot _detailLot;
        protected WMSUnitOfWork _unitofWork;

        protected UnitOfWorkWrap<scmwmsContext> newUnitofWork;

        protected CacheReceiptInfo _cacheReceiptInfo;

        protected CacheOwnerInfo _cacheOwnerInfo;

        private bool _isForward;

        private receipt_process_list _currentProcess;

        /// <summary>
        /// Guards InitUnity so the shared services are resolved once per instance.
        /// </summary>
        private bool _isInit = false;
        private bool _changeUnity;
        protected ReceiptOptions _options;
        protected IOutboundSql _executeSql;

        /// <summary>
        /// Buffer exposed through Sql; only the constructor taking a work context creates it.
        /// </summary>
        protected StringBuilder _execSql;

        /// <summary>
        /// Taken from the ismulexecsql argument of SetProcessData on each binding.
        /// </summary>
        protected bool _ismulexecSql = false;

        /// <summary>
        /// When true, UpdateReceipt skips its own SendMessage call, so the caller sends messages
        /// later.
        /// </summary>
        private bool _ismulexecSendMessage = false;

        /// <summary>
        /// Resolved in InitUnity, and SetProcessData registers the owner on it, so InitUnity must
        /// have run before a line is bound.
        /// </summary>
        private CacheSysSetting _sysSetting;

        protected CrudRepositoryBase aips;

        protected bool _isAutoCommit;

        /// <summary>
        /// Resolves the owner cache, then the shared services through InitUnity, and creates the
        /// SQL buffer and the repository that UpdateReceipt writes through.
        /// </summary>
        public InboundProcessor(IWmsWorkContext unity)
        {
            _unity = unity;
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            InitUnity();
            _execSql = new StringBuilder();
            aips = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Takes the global container and the supplied owner cache only. InitUnity, the SQL buffer
        /// and aips are not set here, so InitUnity has to be called before SetProcessData.
        /// </summary>
        public InboundProcessor(CacheOwnerInfo cacheOwnerInfo)
        {
            _unity = UnityTool.GetUnityContainer();
            _cacheOwnerInfo = cacheOwnerInfo;
        }

        private CacheReceiptRelatedData _relatedData;

        /// <summary>
        /// Resolved on first access unless SetRelatedData supplied one. GetProcesses and
        /// GetCurrentProcess fall back to it when no receipt cache is set.
        /// </summary>
        protected CacheReceiptRelatedData RelatedData
        {
            get
            {
                if (_relatedData is null)
                {
                    _relatedData = _unity.Resolve<CacheReceiptRelatedData>();
                }
                return _relatedData;
            }
        }

        public void SetRelatedData(CacheReceiptRelatedData relatedData)
        {
            _relatedData = relatedData;
        }

        /// <summary>
        /// Returns true only on the first run and false on later calls, which keep the services
        /// already resolved. The SQL service is resolved by the database type key of the current
        /// context.
        /// </summary>
        public virtual bool InitUnity()
        {
            if (_unity == null)
            {
                _unity = UnityTool.GetUnityContainer();
            }
            if (!_isInit)
            {
                _inboundfunction = _unity.Resolve<InboundFunction>();
                _incommonmethod = _unity.Resolve<InboundCommonMethod>();
                _unitofWork = _unity.Resolve<WMSUnitOfWork>();
                _executeSql = _unity.Resolve<IOutboundSql>(CommonMethod.GetDatabaseType(_unity));
                _sysSetting = _unity.Resolve<CacheSysSetting>();
                _isInit = true;
                return true;
            }
            return false;
        }

        protected List<receipt_detail_history> NewData { get; set; }

        public CacheOwnerInfo CacheOwnerInfo
        {
            get
            {
                return _cacheOwnerInfo;
            }
        }


        public StringBuilder Sql
        {
            get
            {
                return _execSql;
            }
        }

        /// <summary>
        /// Reads _detail directly, so it throws when no line is bound.
        /// </summary>
        public string DealId => _detail.RECEIPT_ID;

        public receipt_detail Detail
        {
            get
            {
                return _detail;
            }
        }

        public int? NextAutoExecFlow
        {
            get
            {
                return _nextAutoExecFlow;
            }
        }

        public bool IsForward
        {
            get
            {
                return _isForward;
            }
            set
            {
                _isForward = value;
            }
        }

        public virtual void SetIsAutoCommit(bool isAutoCommit)
        {
            _isAutoCommit = isAutoCommit;
        }

        /// <summary>
        /// Loads the line by receipt id and line id and binds it with default flags. A line that
        /// isn't found leaves the processor with a null detail.
        /// </summary>
        public void SetProcessData(string receiptId, decimal lineId, bool syncUpdateOrder = true)
        {
            var detail = _unity.Resolve<CrudRepository<receipt_detail>>().GetByID(receiptId, lineId);
            SetProcessData(detail, null, null, syncUpdateOrder, false, false, false, false, false);
        }

        /// <summary>
        /// Order and receipt cache are replaced, and the lazy process caches cleared, only
        /// when the line belongs to a different receipt. For another line of the same receipt the
        /// earlier order is kept. The lot is replaced for every line.
        /// </summary>
        public void SetProcessData(receipt_detail detail, receipt_detail_lot detailLot = null, CacheReceiptInfo receiptInfo = null, bool syncUpdateOrder = true, bool needWorkUnit = false, bool changeUnity = false, bool reloadData = false, bool ismulexecsql = false, bool ismulexecsendMessage = false, bool reloadDataIsNoTracking = false)
        {
            _detail = detail;
            // A null detail stops here and leaves the order, flags and lot of the previous binding
            // in place; CheckExist later raises the business error for this case.
            if (_detail == null)
            {
                return;
            }
            this.SyncUpdateOrder = syncUpdateOrder;
            this.NeedWorkUnit = needWorkUnit;
            // A supplied cache is used as it stands: its Receipt becomes the order with no
            // comparison against the line's RECEIPT_ID.
            if (_order == null || _order.RECEIPT_ID != _detail.RECEIPT_ID)
            {
                if (receiptInfo == null)
                {
                    receiptInfo = _unity.Resolve<CacheReceiptInfo>();
                    receiptInfo.Set(detail.RECEIPT_ID);
                    _cacheReceiptInfo = receiptInfo;
                    _order = receiptInfo.Receipt;
                }
                else
                {
                    _cacheReceiptInfo = receiptInfo;
                    _order = receiptInfo.Receipt;
                }
                // Reset runs after _order is assigned, so a GetAutoExecNextFlow override sees the
                // new receipt.
                Reset();
            }
            _detailLot = detailLot;
            _changeUnity = changeUnity;

            _ismulexecSql = ismulexecsql;

            _ismulexecSendMessage = ismulexecsendMessage;

            // Registers the line's owner with the ids from GenerateSysIds, which is an empty array
            // unless a subclass overrides it.
            _sysSetting.Register(detail.OWNER_ID, GenerateSysIds());

            // Installs a loader so that UpdateReceipt fetches every line of the order it passes in
            // through the repository, tracked or untracked as reloadDataIsNoTracking says.
            if (reloadData)
            {
                var repo = _unity.Resolve<CrudRepositoryBase>();
                if (_options == null)
                {
                    _options = new ReceiptOptions();
                }
                _options.TrackDetail = true;
                _options.ReloadAllDetails = _order => repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == _order.RECEIPT_ID, true, reloadDataIsNoTracking);
            }
        }

        protected virtual string[] GenerateSysIds()
        {
            return new string[] { };
        }

        /// <summary>
        /// A null options object clears earlier options. SyncUpdateOrder is overwritten only when
        /// the options carry a value.
        /// </summary>
        public void SetOptions(ReceiptOptions options)
        {
            _options = options;
            if (_options == null)
            {
                return;
            }
            if (options.SyncUpdateOrder != null)
            {
                SyncUpdateOrder = options.SyncUpdateOrder.Value;
            }
        }

        /// <summary>
        /// Called when the bound receipt changes, so process rows loaded for the previous receipt
        /// are not reused.
        /// </summary>
        protected virtual void Reset()
        {
            _nextAutoExecFlow = GetAutoExecNextFlow();
            _allProcess = null;
            _process = null;
            _currentProcess = null;
        }

        /// <summary>
        /// Derives the line status from its data through the common method, passing the receipt
        /// process row, then fills the line's model fields.
        /// </summary>
        protected void UpdateDetailStatus()
        {
            _detail.RECEIPT_STATUS_SC = _incommonmethod.GetReceiptDetailStatus(_detail.RECEIPT_ID, _detail.LINE_ID, _unity, _detail, Process);
            CommonMethod.AutoFillModelData(_detail, _unity, true, true);
        }

        /// <summary>
        /// Needs a bound order. Reads use the given context, or the processor's own when null,
        /// while the receipt and process writes go through aips.
        /// </summary>
        public void UpdateReceipt(IWmsWorkContext unity = null)
        {
            if (unity == null)
            {
                unity = _unity;
            }
            var receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var putawayDetailCrud = unity.Resolve<CrudRepository<putaway_detail>>();
            var receiptDetailCrud = unity.Resolve<CrudRepository<receipt_detail>>();
            var qcCrud = unity.Resolve<CrudRepository<qc_detail>>();
            var processCrud = unity.Resolve<CrudRepository<receipt_process>>();
            var processListCrud = unity.Resolve<CrudRepository<receipt_process_list>>();
            List<receipt_detail> receiptDetails = null;
            // The loader from the options wins. Otherwise lines come from the repository, and any
            // line without a ROW_VERSION is reloaded from the database.
            if (_options != null && _options.ReloadAllDetails != null)
            {
                receiptDetails = _options.ReloadAllDetails(_order);
            }
            else
            {
                receiptDetails = receiptDetailCrud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID);
                receiptDetails.ForEach(f =>
                {
                    if (f.ROW_VERSION == null)
                    {
                        receiptDetailCrud.Reload(f);
                    }
                });
            }
            var receipt = receiptCrud.Get(n => n.RECEIPT_ID == _order.RECEIPT_ID);
            var process = processCrud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID).FirstOrDefault();
            var processList = processListCrud.GetByQuery(n => n.RECEIPT_ID == _order.RECEIPT_ID);
            CommonMethod.CheckQty(receipt);
            CommonMethod.CheckQty(receiptDetails.ToList());
            // Totals are sums over all lines, cancelled or closed ones included. Example: lines
            // expecting 10 and 5 and receiving 10 and 2 give expected 15 and received 12.
            receipt.TOTAL_EXPECTED_QTY = receiptDetails.Sum(d => d.EXPECTED_QTY);
            receipt.TOTAL_RECEIVED_QTY = receiptDetails.Sum(d => d.RECEIVED_QTY);
            receipt.TOTAL_REJECTED_QTY = receiptDetails.Sum(d => d.REJECTED_QTY);
            // Only the receiving step moves the receipt date. It becomes the latest line receipt
            // date, or null when no line has one, and the expense charge date follows it.
            if (Step == ReceiptStep.Receiving)
            {
                receipt.RECEIPT_DATE = receiptDetails.Where(n => n.RECEIPT_DATE != null).Max(n => n.RECEIPT_DATE);
                receipt.EXPENSE_CHARGE_DATE = receipt.RECEIPT_DATE;
            }
            //入库单的状态
            receipt.RECEIPT_STATUS_SC = GetReceiptStatus(receiptDetails, receipt.RECEIPT_STATUS_SC);
            // Updates the process row of the step this processor handles, then rebuilds the
            // operation flow text from all step rows.
            UpdateCurrentProcess(processList.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == Step), receipt, receiptDetails);
            process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receipt.RECEIPT_ID, process.RECEIPT_OPERATION_FLOW, processList, "IN", false);
            aips.Update(receipt);
            aips.Update(process);
            // Batched callers set ismulexecsendMessage and send messages themselves.
            if (!_ismulexecSendMessage)
            {
                SendMessage(unity);
            }
        }

        /// <summary>
        /// With no context given, it takes the current work context. Any exception inside, lookups
        /// included, is caught and ignored, so message sending never fails the caller's update.
        /// </summary>
        public void SendMessage(IWmsWorkContext unity = null)
        {
            if (unity == null)
            {
                unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            }
            try
            {
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var receiptCrud = unity.Resolve<CrudRepositoryBase>();
                // Re-reads the receipt and its lines, so the messages carry the values
                // UpdateReceipt just wrote.
                var receipt = receiptCrud.GetByID<receipt>(_order.RECEIPT_ID);
                var details = receiptCrud.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == _order.RECEIPT_ID);
                MessageTool messageTool;

                //发MQ消息
                if (!string.IsNullOrEmpty(_order.FROM_WH_GID))
                {
                    // Line ids and received quantities are joined in the same order, so the nth
                    // value of each list refers to the same line.
                    var lineids = string.Join(",", details.Select(s => s.LINE_ID).ToArray());
                    var receivingqtys = string.Join(",", details.Select(s => s.RECEIVED_QTY).ToArray());
                    var intransitStatus = string.Empty;

                    //支持关闭后继续转入的操作
                    bool needsync = false;
                    // In the normal direction, PartReceived and Received map to the matching
                    // transfer status, any other status sends an empty one, and the receipt date
                    // is included.
                    if (!_isForward)
                    {
                        string receiptDate = receipt.RECEIPT_DATE?.ToString("yyyy-MM-dd HH:mm:ss");
                        if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                        {
                            intransitStatus = IntransitStatus.PartReceived;
                        }
                        else if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                        {
                            intransitStatus = IntransitStatus.Received;
                        }

                        // The log is written on a scoped task with its own context. The login user
                        // and session are read beforehand and reach the task through the closure.
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"),
                  new[] { receipt.RECEIPT_ID, receipt.FROM_WH_GID, intransitStatus, lineids, receivingqtys, receiptDate }.JsonSerializer(),
                  loginUser, userssid, wh: taskUnity.GetWh());
                        });

                    }
                    else
                    {
                        // In the reverse direction, an event is sent only for the receiving step
                        // with a status at or below PartReceived. A status below PartReceived
                        // sends Submit, and no receipt date is sent.
                        if (Step == ReceiptStep.Receiving && receipt.RECEIPT_STATUS_SC <= ReceiptStatus.PartReceived)
                        {
                            needsync = true;
                        }
                        //只有关闭之后修改了接收数量，才会触发回调
                        if (needsync)
                        {
                            if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                            {
                                intransitStatus = IntransitStatus.PartReceived;
                            }
                            else if (receipt.RECEIPT_STATUS_SC < ReceiptStatus.PartReceived)
                            {
                                intransitStatus = IntransitStatus.Submit;
                            }
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS转仓状态更新"),
                    new[] { receipt.RECEIPT_ID, receipt.FROM_WH_GID, intransitStatus, lineids, receivingqtys, null }.JsonSerializer(),
                    loginUser, userssid, wh: taskUnity.GetWh());
                            });
                        }
                    }
                }
                //针对OMS道合并,发送操作信息给OMS
                //多线程会有实体版本监控问题，导致回调更新时获取不多问题
                if (receipt.RECEIPT_FROM_SC.Equals("FromOms") && !string.IsNullOrEmpty(receipt.INBOUND_ID))
                {
                    if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.Received || receipt.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived || Step == ReceiptStep.Receiving)
                    {
                        //不能判断关闭状态，有可能是关闭后修改接收数量
                        List<receipt_detail_history> wmsHistoryList = null;
                        List<receipt_detail_history> newWmsHistoryList = null;
                        // Without multithread support the history rows are read here. With it, the
                        // rows held in NewData are passed instead, so exactly one of the two lists
                        // is non-null.
                        if (_options == null || !_options.SupportMulitThread)
                        {
                            var crud = unity.Resolve<CrudRepository<receipt_detail_history>>();
                            wmsHistoryList = crud.GetByQuery(q => q.RECEIPT_ID == receipt.RECEIPT_ID);
                        }
                        else
                        {
                            newWmsHistoryList = this.NewData;
                        }

                        // The OMS sync runs on a background task with the receipt, lines and
                        // forward flag captured as they are now.
                        ScopedTask.Run(taskUnity =>
                        {
                            taskUnity.Resolve<InboundCommonMethod>().SyncUpdateOMSStatus(taskUnity, receipt, details, wmsHistoryList, IsForward, wmsNewHistoryList:newWmsHistoryList);
                        });
                    }

                }
                // The standard post event maps the in-memory order to a DTO. IsForward chooses
                // between the receiving and the cancel-receiving event code.
                messageTool = _unity.Resolve<MessageTool>();
                if (Step == ReceiptStatus.Received)
                {
                    ReceiptEditDTO receiptDto = AutoMapperTool.Map<receipt, ReceiptEditDTO>(_order);
                    if (!IsForward)
                    {
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_RECEIVING);
                    }
                    else
                    {
                        messageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CANCEL_RECEIVING);
                    }
                    messageTool.SaveStandardPostEventLog(receiptDto, receiptDto.RECEIPT_ID);
                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Delegates to the common method with the bound order.
        /// </summary>
        public void SendReceivingMessage()
        {
            _incommonmethod.SendReceivingMessage(Order);
        }


        /// <summary>
        /// Sets the step row's status from quantities, then stamps its dates. New clears both
        /// dates; Processing keeps or sets the begin date and clears the end date; Complete keeps
        /// or sets the begin date and sets the end date to now.
        /// </summary>
        private void UpdateCurrentProcess(receipt_process_list process, receipt receipt, List<receipt_detail> details)
        {
            switch (process.EXECUTE_RPSTEP_SC)
            {
                case ReceiptStep.Putaway:
                    // Example: 0 palletized gives New, 4 of 10 expected gives Processing, and 10
                    // or more gives Complete.
                    var putawayQty = details.Sum(n => n.PALLETIZED_QTY);
                    if (putawayQty <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        if (putawayQty > 0 && putawayQty < receipt.TOTAL_EXPECTED_QTY)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Processing;
                        }
                        else
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                    }
                    break;
                case ReceiptStep.Receiving:
                    // A PartReceived receipt stays Processing even when received reaches expected.
                    // Example: 10 of 10 received with status PartReceived gives Processing.
                    if (receipt.TOTAL_RECEIVED_QTY <= 0)
                    {
                        process.PROCESS_STATUS = ProcessStatus.New;
                    }
                    else
                    {
                        if ((receipt.TOTAL_RECEIVED_QTY > 0 && receipt.TOTAL_RECEIVED_QTY < receipt.TOTAL_EXPECTED_QTY) || receipt.RECEIPT_STATUS_SC == ReceiptStatus.PartReceived)
                        {
                            process.PROCESS_STATUS = ProcessStatus.Processing;
                        }
                        else
                        {
                            process.PROCESS_STATUS = ProcessStatus.Complete;
                        }
                    }
                    break;
                case ReceiptStep.QcCheck:
                    // QC steps copy the receipt's PT_STATUS_SC directly.
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                case ReceiptStep.QcUnload:
                    process.PROCESS_STATUS = receipt.PT_STATUS_SC;
                    break;
                // Other steps keep their current status, and only their dates are adjusted below.
                default:
                    break;
            }
            // A status other than these three leaves both dates unchanged.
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
            // Fills the model fields and then writes through aips. UpdateReceipt calls this before
            // it updates the receipt process row.
            CommonMethod.AutoFillModelData(process, _unity, true, true);
            aips.Update(process);
        }

        /// <summary>
        /// When the owner's setting SYS-10148 is Y, a receipt that is already Received or Closed
        /// stays Closed without looking at its lines. Otherwise cancelled and closed lines are
        /// ignored. No live lines takes the first line's status, or New when there are no lines.
        /// One distinct status is used as it is. Mixed statuses give PartReceived when the highest
        /// is Received or PartReceived, and PartPalletized otherwise.
        /// </summary>
        private int GetReceiptStatus(ICollection<receipt_detail> details, int oldstatus)
        {
            //要设置初始化为最后状态
            if (CacheSysSetting.GetSettingValue(_unity, "SYS-10148", details.FirstOrDefault()?.OWNER_ID) == "Y")
            {
                if (oldstatus == ReceiptStatus.Received
                    || oldstatus == CommonStatus.Closed)
                {
                    return CommonStatus.Closed;
                }
            }
            var result = 0;
            var noCancelAndClosedDetailStatus = details
            .Where(w => !new[] { CommonStatus.Cancelled, CommonStatus.Closed }.Contains(w.RECEIPT_STATUS_SC))
            .Select(s => s.RECEIPT_STATUS_SC).Distinct().ToList();
            if (noCancelAndClosedDetailStatus.Count == 0)
            {
                // Example: when every line is cancelled, the result is the first line's cancelled
                // status, not New.
                result = details.Count > 0 ? details.First().RECEIPT_STATUS_SC : ReceiptStatus.New;
            }
            else if (noCancelAndClosedDetailStatus.Count == 1)
            {
                result = noCancelAndClosedDetailStatus.First();
            }
            else
            {
                // Example: live line statuses New and Received give a maximum of Received, so the
                // result is PartReceived.
                var max = noCancelAndClosedDetailStatus.Max();
                if (max == ReceiptStatus.Received || max == ReceiptStatus.PartReceived)
                {
                    result = ReceiptStatus.PartReceived;
                }
                else
                {
                    result = ReceiptStatus.PartPalletized;
                }
            }
            return result;
        }

        //提供给实际处理流程类调用，更新整单状态?
        protected void UpdateOperation(string operate)
        {
            // Records an operation entry for the receipt with this step's Description and the
            // given operation text, using the processor's unit of work.
            _incommonmethod.ReceiptOperationNew(_detail.RECEIPT_ID, string.Empty, this.Description, string.Empty, operate, _unity, _unitofWork);
        }

        /// <summary>
        /// Set on each binding, and overwritten by SetOptions when the options carry a value.
        /// </summary>
        protected bool SyncUpdateOrder { get; set; }

        /// <summary>
        /// Step code matched against EXECUTE_RPSTEP_SC to find this processor's process row.
        /// </summary>
        protected abstract int Step { get; }

        protected abstract string Description { get; }

        public abstract void CancelAll(string id);

        protected bool NeedWorkUnit
        {
            get; private set;
        }

        public receipt Order
        {
            get
            {
                return _order;
            }
        }


        /// <summary>
        /// Loaded lazily and cached until Reset. It is taken from the receipt cache first, then
        /// from related data, then from the database.
        /// </summary>
        protected receipt_process Process
        {
            get
            {
                if (_process == null)
                {
                    _process = GetCurrentProcess();
                }
                return _process;
            }
        }

        protected List<receipt_process_list> AllProcess
        {
            get
            {
                if (_allProcess == null)
                {
                    _allProcess = GetProcesses();
                }
                return _allProcess;
            }
        }


        /// <summary>
        /// Uses the lot passed to SetProcessData, or on first read loads the lot with the line's
        /// receipt id and line id.
        /// </summary>
        protected receipt_detail_lot DetailLot
        {
            get
            {
                if (_detailLot == null)
                {
                    _detailLot = GetLot();
                }
                return _detailLot;
            }
        }

        /// <summary>
        /// Prefers the receipt cache, then related data when that holds an order. Only the last
        /// branch queries the database by receipt id.
        /// </summary>
        private List<receipt_process_list> GetProcesses()
        {
            if (_cacheReceiptInfo != null)
            {
                return _cacheReceiptInfo.ProcessList;
            }
            else if (this.RelatedData != null && this.RelatedData.GetOrder() != null)
            {
                return this.RelatedData.GetAllProcess();
            }
            else
            {
                var processListCrud = _unity.Resolve<CrudRepository<receipt_process_list>>();
                return processListCrud.GetByQuery(d=>d.RECEIPT_ID == _order.RECEIPT_ID,true);
            }
        }

        /// <summary>
        /// The setter lets a caller substitute a step row. Reset clears it, so a new receipt goes
        /// back to the lookup by Step.
        /// </summary>
        public receipt_process_list CurrentProcess
        {
            get
            {
                if (_currentProcess == null)
                {
                    _currentProcess = AllProcess.FirstOrDefault(d => d.EXECUTE_RPSTEP_SC == Step);
                }
                return _currentProcess;
            }
            set
            {
                _currentProcess = value;
            }
        }


        /// <summary>
        /// Same source order as GetProcesses; the database fallback loads the row keyed by the
        /// receipt id.
        /// </summary>
        private receipt_process GetCurrentProcess()
        {
            if (_cacheReceiptInfo != null)
            {
                return _cacheReceiptInfo.Process;
            }
            else if (this.RelatedData != null && this.RelatedData.GetOrder() != null)
            {
                return this.RelatedData.GetOrderProcess();
            }
            var processCrud = _unity.Resolve<CrudRepository<receipt_process>>();
            return processCrud.GetByID(_order.RECEIPT_ID);
        }


        private receipt_detail_lot GetLot()
        {
            var lotCrud = _unity.Resolve<CrudRepository<receipt_detail_lot>>();
            return lotCrud.Get(d => d.RECEIPT_ID == _detail.RECEIPT_ID && d.LINE_ID == _detail.LINE_ID);
        }

        public bool ChangeUnity { get => _changeUnity; set => _changeUnity = value; }
        protected CacheSysSetting SysSetting { get => _sysSetting; }

        /// <summary>
        /// Throws a business error when no line is bound, for example after SetProcessData got a
        /// null line.
        /// </summary>
        protected void CheckExist()
        {
            if (_detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// Hook for subclasses; Reset stores its result in NextAutoExecFlow.
        /// </summary>
        protected virtual int? GetAutoExecNextFlow()
        {
            return null;
        }

        /// <summary>
        /// Copies an entity through the repository of the chosen context, by default the
        /// processor's own, with TDTO as the mapping type.
        /// </summary>
        public T CopyUnityData<T, TDTO>(T t, IWmsWorkContext unity = null) where T : class, new()
        {
            if (unity == null)
            {
                unity = _unity;
            }
            return unity.Resolve<CrudRepository<T>>().Copy<T, TDTO>(t);
        }

        public void SetNewUnitofWork(UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            this.newUnitofWork = newUnitofWork;
        }

        /// <summary>
        /// Builds the flow string with the current step's segment rewritten. Segments are split on
        /// --&gt;. The segment that contains &gt;name&lt;, for the system step name or else the
        /// step row's description, is replaced by the manager's link format filled with the receipt
        /// id and the status text that names the step.
        /// </summary>
        protected string GenerateOperationFlowStatus()
        {
            var manager = new ProcessStepManager(ProcessStepManager.IN, _unity);
            manager.Register(Step, AllProcess.Select(n => new ProcessStatusList { Descr = n.EXECUTE_RPSTEP_DESCR, Status = n.EXECUTE_RPSTEP_SC, SeqNo = n.SEQ_NO.GetValueOrDefault() }).ToList());
            var flows = Process.RECEIPT_OPERATION_FLOW.Split(new[] { @"-->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var process = CurrentProcess;
            string msg = null;
            // The step status selects a flow message template; any other status throws with the
            // step description.
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                msg = FlowStatus.New;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Processing)
            {
                msg = FlowStatus.Processing;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Complete)
            {
                msg = FlowStatus.Complete;
            }
            else
            {
                throw new BusinessException(C.R("Processor_000040") + process.EXECUTE_RPSTEP_DESCR);
            }
            //硬编码中文匹配
            var sourceflowname = process.EXECUTE_RPSTEP_DESCR;
            var sysCodeStepName = manager.SysCodeStepName;
            // The shown name prefers the system code name and falls back to the row description
            // when that name is empty.
            string targetflowname = !string.IsNullOrEmpty(sysCodeStepName) ? sysCodeStepName : sourceflowname;
            List<string> flownames = new List<string> { sysCodeStepName };
            if (!flownames.Contains(sourceflowname))
            {
                flownames.Add(sourceflowname);
            }
            string flow = null;
            // Empty names are skipped, so a missing system name still lets the description match.
            foreach (var x in flownames)
            {
                flow = flows.FirstOrDefault(f => !string.IsNullOrEmpty(x) && f.Contains($">{x}<"));
                if (flow != null)
                {
                    break;
                }
            }
            // Example: with three segments and a match in the second, only the second is replaced
            // before the three are rejoined with -->. With no match, the string is rejoined
            // unchanged.
            if (flow != null)
            {
                var index = flows.IndexOf(flow);
                var flowLink = manager.FlowLink;
                flows[index] = string.Format(flowLink, _order.RECEIPT_ID, string.Format(msg, targetflowname));
            }
            return string.Join(@"-->", flows);
        }
    }
}
