/*
 * Creates put-away tasks for a receipt's put-away details and books the matching inventory moves.
 * Init registers the receipt with the cached receipt data, and Order and OrderDTO are read from
 * that cache. CreateTask first checks the target location. It then builds one task for the
 * remaining or requested quantity, applies owner-specific default values, inserts the task,
 * updates inventory, raises the detail's put-away quantity and logs a post event per task. The
 * default-rule processor is static, so every instance shares it, and a lock serialises its use.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    public partial class PutawayProcessService : IPutawayProcessService, IHasReceiptRelatedData, IHasWhService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Legacy unit of work: it is passed to the inventory procedure and supplies the SQL
        /// dialect, while unitOfWork performs inserts and SQL execution.
        /// </summary>
        private UnitOfWork<scmwmsContext> oldUnitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CacheLocationData locData;
        private ReceiptRelatedData relatedData;
        /// <summary>
        /// Resolves the cached receipt data on first use unless SetRelatedData has already supplied
        /// an instance.
        /// </summary>
        private ReceiptRelatedData RelatedData => relatedData ??= unity.Resolve<CacheReceiptRelatedData>();
        private BaseService baseService;
        /// <summary>
        /// Cached mapping of the current receipt; Init resets it to null so the next OrderDTO read
        /// rebuilds it for the new receipt.
        /// </summary>
        private ReceiptEditDTO orderDTO;
        private InvTransRecord invTransRecord;
        private ILocationManager locationManager;
        private MessageTool messageTool;
        private MessageTool MessageTool => messageTool ??= unity.Resolve<MessageTool>();

        /// <summary>
        /// Resolves every collaborator once from the work context; only the receipt cache and
        /// message tool are resolved lazily.
        /// </summary>
        public PutawayProcessService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.oldUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.baseService = unity.Resolve<BaseService>();
            this.invTransRecord = unity.Resolve<InvTransRecord>();
            this.locationManager = unity.Resolve<ILocationManager>();
        }

        /// <summary>
        /// Static, so a processor set through any instance applies to all instances.
        /// </summary>
        private static DataDefaultRulePutawayTaskDetailProcessor _dataDefaultRulePutawayTaskDetailProcessor;
        private static readonly object _dataDefaultRuleLock = new object();
        /// <summary>
        /// Replaces the shared processor for every instance; passing null turns off default-value
        /// filling in SetPutawayTaskDetailDefalut.
        /// </summary>
        public void SetDataDefaultRulePutawayTaskDetailProcessor(DataDefaultRulePutawayTaskDetailProcessor dataDefaultRulePutawayTaskDetailValueProcess)
        {
            _dataDefaultRulePutawayTaskDetailProcessor = dataDefaultRulePutawayTaskDetailValueProcess;
        }

        /// <summary>
        /// 初始化基础数据
        /// </summary>
        /// <param name="receiptId">入库单</param>
        public void Init(string receiptId)
        {
            ReceiptId = receiptId;
            // Registering the receipt is what lets Order and the detail, UDF and lot lookups below
            // return this receipt's data.
            RelatedData.Register(receiptId);
            orderDTO = null;
        }

        public void InitPutAwayDetails(List<putaway_detail> putAwayDetails)
        {
            PutAwayDetails = putAwayDetails;
        }

        public ReceiptRelatedData GetReceiptRelatedData()
        {
            return RelatedData;
        }

        #region 基础数据
        public string ReceiptId { get; private set; }
        public List<putaway_task_detail> Tasks { get; private set; }
        public List<putaway_detail> PutAwayDetails { get; private set; }

        private receipt Order
        {
            get { return RelatedData.GetOrder(); }
        }

        private ReceiptEditDTO OrderDTO
        {
            get
            {
                // Yields null while the receipt has no order, and only builds the DTO once per
                // Init.
                if (orderDTO == null && Order != null)
                {
                    // The receipt list view row is preferred because it maps in a single step.
                    var order = repo.Get<v_receipt_list>(n => n.RECEIPT_ID == this.ReceiptId, true);
                    if (order != null)
                    {
                        orderDTO = WmsAutoMapper.Mapper.Map<v_receipt_list, ReceiptEditDTO>(order);
                    }
                    else if (RelatedData != null)
                    {
                        // Fallback when the view has no row: order, UDF, partner and transport
                        // data are mapped onto the same DTO in turn, so a later source overwrites
                        // same-named properties set by an earlier one.
                        orderDTO = new ReceiptEditDTO();
                        WmsAutoMapper.Mapper.Map(Order, orderDTO);
                        orderDTO = WmsAutoMapper.Mapper.Map(RelatedData.GetUdf(), orderDTO);
                        orderDTO = WmsAutoMapper.Mapper.Map(RelatedData.GetPartner(), orderDTO);
                        orderDTO = WmsAutoMapper.Mapper.Map(RelatedData.GetTransports(), orderDTO);
                    }
                }
                return orderDTO;
            }
        }

        /// <summary>
        /// Not cached: each read logs and queries the warehouse configuration again.
        /// </summary>
        public WHConfigQueryDTO WhConfig
        {
            get
            {
                LogEx.LogInfo("PutawayProcessService.WhConfig.GetWh");
                return CommonMethod.GetWh(unity);
            }
        }
        #endregion

        public void CreateTask(putaway_detail detail, string actualLoc, decimal? qty = null)
        {
            // Fails before any work is done when no target location is given.
            CheckToLocIsEmpty(actualLoc);

            // Primes the location manager with the receipt owner so that the inventory update in
            // UpdateInventory uses it.
            locationManager.Initialize(Order.OWNER_ID);

            // A null or zero qty means the full remainder: received 10, already put away 4 gives
            // 6. An explicit qty of 3 gives 3, and GenerateTasks later caps it at the remainder.
            var pqty = qty == 0 || qty == null ? (detail.RECEIVED_QTY ?? 0) - (detail.PUTAWAY_QTY ?? 0) : qty ?? 0;
            var tempTask = GenerateTemporaryTask(detail, actualLoc, pqty);
            Tasks = GenerateTasks(detail, new List<putaway_task_detail> { tempTask });

            // Validation runs on the generated tasks because TO_LPN_ID and the other target fields
            // are only settled in GenerateTasks.
            CheckToLocVaild(Tasks);

            // Defaults are applied before the insert so that the inserted rows carry them.
            SetPutawayTaskDetailDefalut(detail, Tasks);

            unitOfWork.Insert(Tasks);

            // Inventory and the detail are updated only after the insert, and UpdateDetail adds
            // the sum of Tasks to the detail's put-away quantity.
            UpdateInventory(Tasks);
            UpdateDetail(detail);
            SaveMessage(Tasks);
        }

        /// <summary>
        /// 创建批量任务: one put-away task per detail to the same location, each for what is left
        /// to put away.
        /// </summary>
        public void CreateTasks(List<putaway_detail> details, string actualLoc)
        {
            // Each call re-primes the location manager and replaces Tasks, so after the loop Tasks
            // holds only the last detail's tasks.
            foreach (var detail in details)
            {
                CreateTask(detail, actualLoc);
            }
        }

        /// <summary>
        /// Every task's target location must pass the inbound put-away location strategy for its
        /// quantity, LPN, case and SKU (as InboundFunction does before booking stock).
        /// </summary>
        private void CheckToLocVaild(List<putaway_task_detail> tasks)
        {
            var locationService = unity.Resolve<ILocationService>();
            foreach (var task in tasks)
            {
                // Checks each task's target location against the inbound put-away strategy with
                // that task's quantity, LPN, case, SKU, owner and lot.
                locationService.LocValidateCheck(task.TO_LOC, LocStrategyOperationType.Putaway, LocStrategyBusinessType.Inbound, new LocStrategyData()
                {
                    Qty = task.PUTAWAY_QTY,
                    LpnId = task.TO_LPN_ID,
                    CaseId = task.TO_CASE_ID,
                    SkuId = task.SKU_ID,
                    OwnerId = task.OWNER_ID,
                    Loc = task.TO_LOC,
                    KeyLot = task.KEY_LOT,
                    OrderId = task.RECEIPT_ID
                });
            }
        }

        private void CheckToLocIsEmpty(string toLoc)
        {
            if (string.IsNullOrEmpty(toLoc))
            {
                throw new BusinessException("上架货位不能为空");
            }
        }

        /// <summary>
        /// Leaves the tasks unchanged when no processor is set or the owner has no default-rule
        /// settings.
        /// </summary>
        public void SetPutawayTaskDetailDefalut(putaway_detail detail, List<putaway_task_detail> putawayTaskDetails)
        {
            if (_dataDefaultRulePutawayTaskDetailProcessor == null)
            {
                return;
            }

            // The processor is shared and keeps per-call state through Init and the Set calls, so
            // the whole sequence runs under one lock.
            lock (_dataDefaultRuleLock)
            {
                // Reading OrderDTO goes through Order and RelatedData, which also fills the
                // relatedData field that the lookups below read directly.
                _dataDefaultRulePutawayTaskDetailProcessor.Init(OrderDTO.OWNER_ID);
                if (_dataDefaultRulePutawayTaskDetailProcessor.HasSetting)
                {
                    _dataDefaultRulePutawayTaskDetailProcessor.SetPutawayDetailData(WmsAutoMapper.Mapper.Map(detail, new PutawayDetailEditDTO()));
                    _dataDefaultRulePutawayTaskDetailProcessor.SetReceiptData(OrderDTO);
                    ReceiptDetailEditDTO receiptDetailEditDTO = new ReceiptDetailEditDTO();
                    // The receipt line, its UDF row and its lot row are matched by RECEIPT_LINE_ID
                    // and merged into one DTO in that order.
                    WmsAutoMapper.Mapper.Map(relatedData.GetDetails().FirstOrDefault(n => n.LINE_ID == detail.RECEIPT_LINE_ID), receiptDetailEditDTO);
                    WmsAutoMapper.Mapper.Map(relatedData.GetDetailUdfs().FirstOrDefault(n => n.LINE_ID == detail.RECEIPT_LINE_ID), receiptDetailEditDTO);
                    WmsAutoMapper.Mapper.Map(relatedData.GetDetailLots().FirstOrDefault(n => n.LINE_ID == detail.RECEIPT_LINE_ID), receiptDetailEditDTO);
                    _dataDefaultRulePutawayTaskDetailProcessor.SetReceiptDetailData(receiptDetailEditDTO);
                    // Every task of this detail gets defaults from the same put-away detail,
                    // receipt and receipt-line data.
                    foreach (var putawayTaskDetail in putawayTaskDetails)
                    {
                        _dataDefaultRulePutawayTaskDetailProcessor.SetDataDefault(putawayTaskDetail);
                    }
                }
            }
        }

        public void InitTasks()
        {
            Tasks = new List<putaway_task_detail>();
        }

        /// <summary>
        /// Registers the create-put-away-task event code once, then logs one event per task under
        /// the order's RECEIPT_ID.
        /// </summary>
        public void SaveMessage(List<putaway_task_detail> taskDetails)
        {
            MessageTool.RegisterStandardPostEventCode(StandardPostEventCode.IN_POST_CREATE_PUTAWAY_TASK);
            foreach (var task in taskDetails)
            {
                MessageTool.SaveStandardPostEventLog(WmsAutoMapper.Mapper.Map<putaway_task_detail, PutawayTaskDetailEditDTO>(task), Order.RECEIPT_ID);
            }
        }

        /// <summary>
        /// Builds a carrier that is never saved. GenerateTasks reads only its quantity, locations,
        /// TO_LPN_ID, assignment fields and device-task flag. TO_LPN_ID is left unset, so the real
        /// task falls back to the detail's LPN.
        /// </summary>
        private putaway_task_detail GenerateTemporaryTask(putaway_detail putawaydetail, string actualLoc, decimal putawayQty)
        {
            var model = new putaway_task_detail()
            {
                RECEIPT_ID = putawaydetail.RECEIPT_ID,
                RECEIPT_LINE_ID = putawaydetail.RECEIPT_LINE_ID,
                PT_LINE_ID = putawaydetail.LINE_ID,
                LOC = putawaydetail.LOC,
                SUGGEST_LOC = actualLoc,
                TO_LOC = actualLoc,
                PUTAWAY_QTY = putawayQty,
                LOT = putawaydetail.LOT,
                KEY_LOT = putawaydetail.KEY_LOT,
                LPN_ID = putawaydetail.LPN_ID,
                CASE_ID = putawaydetail.CASE_ID,
                OWNER_ID = putawaydetail.OWNER_ID,
                SKU_OWNER_ID = putawaydetail.SKU_OWNER_ID,
                SKU_ID = putawaydetail.SKU_ID,
                IS_CREATE_DEVICE_TASK = putawaydetail.IS_GENERATE_DEVICE_TASK
            };
            return model;
        }

        /// <summary>
        /// Builds a complete task straight from the detail. Its target LPN, case and lot mirror the
        /// source, so the stock stays on the same container while it moves to actualLoc.
        /// </summary>
        private putaway_task_detail GeneratePutTask(putaway_detail putawaydetail, string actualLoc, decimal putawayQty)
        {
            var model = new putaway_task_detail();
            WmsAutoMapper.Mapper.Map(putawaydetail, model);
            model.GUID = Guid.NewGuid().ToString("N");
            model.RECEIPT_ID = putawaydetail.RECEIPT_ID;
            model.RECEIPT_LINE_ID = putawaydetail.RECEIPT_LINE_ID;
            model.PT_LINE_ID = putawaydetail.LINE_ID;
            model.PT_STATUS_SC = PutawayStatus.Processing;
            model.OWNER_ID = putawaydetail.OWNER_ID;
            model.SKU_OWNER_ID = putawaydetail.SKU_OWNER_ID;
            model.SKU_ID = putawaydetail.SKU_ID;
            model.PUTAWAY_QTY = putawayQty;
            model.LOC = putawaydetail.LOC;
            model.LPN_ID = putawaydetail.LPN_ID;
            model.CASE_ID = putawaydetail.CASE_ID;
            model.LOT = putawaydetail.LOT;
            model.KEY_LOT = putawaydetail.KEY_LOT;
            model.SUGGEST_LOC = actualLoc;
            model.TO_LOC = actualLoc;
            model.TO_LPN_LOC = actualLoc;
            model.TO_LPN_ID = putawaydetail.LPN_ID;
            model.TO_CASE_ID = putawaydetail.CASE_ID;
            model.TO_LOT = putawaydetail.LOT;
            model.TO_KEY_LOT = putawaydetail.KEY_LOT;
            CommonMethod.ClearInDtoUserInfo(model);
            baseService.AutoFillModelData(model);
            return model;
        }


        public void CreateTask(putaway_detail detail, putaway_detail ptmodel, List<putaway_task_detail> detailTasks, decimal? qty = null)
        {

        }

        /// <summary>
        /// Turns each carrier task into a saved-ready task capped at the detail's remainder. The
        /// detail's PUTAWAY_QTY is not changed here, so every carrier is compared against the same
        /// remainder.
        /// </summary>
        private List<putaway_task_detail> GenerateTasks(putaway_detail detail, List<putaway_task_detail> detailTasks)
        {
            List<putaway_task_detail> taskDetails = new List<putaway_task_detail>();
            // The logged-in user is read once and stamped as creator and updater on every task.
            DTO_LOGIN_USER_INFO logUser = UserContext.GetLoginUser();
            foreach (var task in detailTasks)
            {
                var putawayQty = CommonMethod.GetDecValue(task.PUTAWAY_QTY);

                // An empty target falls back to the source location, and an empty suggestion falls
                // back to the target.
                string toLoc = !string.IsNullOrEmpty(task.TO_LOC) ? task.TO_LOC : task.LOC;
                string sugGestLoc = !string.IsNullOrEmpty(task.SUGGEST_LOC) ? task.SUGGEST_LOC : toLoc;
                decimal qty = 0;
                // A missing quantity on the detail is read as 0 when working out the remainder.
                if (putawayQty > (CommonMethod.GetDecValue(detail.RECEIVED_QTY) - CommonMethod.GetDecValue(detail.PUTAWAY_QTY)))
                {
                    qty = CommonMethod.GetDecValue(detail.RECEIVED_QTY) - CommonMethod.GetDecValue(detail.PUTAWAY_QTY);
                    putawayQty -= qty;
                }
                else
                {
                    qty = putawayQty;
                    putawayQty = 0;
                }

                // Nothing remains to put away, so no further task is built and the returned list
                // may be empty.
                if (qty == 0)
                    break;

                putaway_task_detail task_Detail = new putaway_task_detail();
                // Maps the detail first and then overrides the task-specific fields, so the
                // detail's values remain for everything not set below.
                WmsAutoMapper.Mapper.Map(detail, task_Detail);
                task_Detail.GUID = Guid.NewGuid().ToString("N");
                task_Detail.PT_LINE_ID = detail.LINE_ID;
                task_Detail.PT_STATUS_SC = PutawayStatus.Processing;
                task_Detail.PUTAWAY_QTY = qty;
                task_Detail.SUGGEST_LOC = sugGestLoc;
                task_Detail.TO_LOC = toLoc;
                task_Detail.TO_LPN_LOC = toLoc;
                task_Detail.TO_CASE_ID = detail.CASE_ID;
                task_Detail.TO_KEY_LOT = detail.KEY_LOT;
                task_Detail.TO_LOT = detail.LOT;
                // A target LPN taken from the carrier wins; otherwise the stock stays on the
                // detail's LPN.
                task_Detail.TO_LPN_ID = !string.IsNullOrEmpty(task.TO_LPN_ID) ? task.TO_LPN_ID : detail.LPN_ID;
                task_Detail.CREATED_BY = logUser.UserID;
                task_Detail.CREATED_DATE = DateTime.Now;
                task_Detail.UPDATED_BY = logUser.UserID;
                task_Detail.UPDATED_DATE = DateTime.Now;
                task_Detail.IS_ASSIGN = task.IS_ASSIGN;
                task_Detail.ASSIGN_BY = task.ASSIGN_BY;
                task_Detail.ASSIGN_DATE = task.ASSIGN_DATE;
                task_Detail.IS_CREATE_DEVICE_TASK = task.IS_CREATE_DEVICE_TASK;
                // Clears user info taken over from the mapping before auto-fill runs.
                CommonMethod.ClearInDtoUserInfo(task_Detail);
                baseService.AutoFillModelData(task_Detail);
                taskDetails.Add(task_Detail);

                // Compares the detail as it stands before UpdateDetail adds the new quantity.
                if (detail.PUTAWAY_QTY > detail.RECEIVED_QTY)
                    throw new BusinessException("上架量超过可上架量");
            }
            return taskDetails;
        }

        private void UpdateInventory(List<putaway_task_detail> tasks)
        {
            foreach (var detail in tasks)
            {
                // Books each task separately as a put-away-task inbound move of its quantity. SQL
                // runs through unitOfWork and the location manager primed in CreateTask is used.
                invTransRecord.ExecuteSpInventory(oldUnitOfWork, detail, "putaway_task_detail", "Y", InvOperationType.PutawayTask, CommonMethod.GetDecValue(detail.PUTAWAY_QTY), null, true, unitOfWork.ExecuteSql, null, InventoryExecuteType.InBound, null, locationManager);
            }
        }

        private void UpdateDetail(putaway_detail detail)
        {
            // Adds up all current Tasks. A null detail quantity counts as 0, so 4 put away plus a
            // 6 task gives 10, and the status becomes Processing.
            var putawayQty = Tasks.Sum(n => n.PUTAWAY_QTY);
            detail.PUTAWAY_QTY = (detail.PUTAWAY_QTY ?? 0) + putawayQty;
            detail.PT_STATUS_SC = PutawayStatus.Processing;
            baseService.AutoFillModelData(detail);
        }

        private void UpdateDetail(putaway_detail detail, List<putaway_task_detail> tasks)
        {
            var putawayQty = tasks.Sum(n => n.PUTAWAY_QTY);
            // Here the lifted += leaves a null PUTAWAY_QTY null, unlike the overload that reads
            // Tasks.
            detail.PUTAWAY_QTY += putawayQty;
            detail.PT_STATUS_SC = PutawayStatus.Processing;
            baseService.AutoFillModelData(detail);
        }

        private void UpdateDetail(putaway_detail detail, putaway_detail ptmodel, List<putaway_task_detail> tasks)
        {
            ISqlDialect sqlDialect = SqlDialectFactory.CreateInstance(oldUnitOfWork.DataContext);
            var user = UserContext.GetLoginUser();
            var putawayQty = tasks.Sum(n => n.PUTAWAY_QTY);
            // The in-memory change goes to detail, while the SQL below is keyed on ptmodel's
            // receipt and line.
            detail.PUTAWAY_QTY += putawayQty;
            detail.PT_STATUS_SC = PutawayStatus.Processing;
            // The WHERE clause makes the statement match no row when the new total would exceed
            // RECEIVED_QTY. Text values are escaped, the quantity and line id are formatted
            // directly, and the date comes from the dialect.
            unitOfWork.AppendTimestampSql(string.Format("UPDATE PUTAWAY_DETAIL SET PT_STATUS_SC='{0}',PUTAWAY_QTY=PUTAWAY_QTY+{1},UPDATED_DATE='{2}', UPDATED_BY='{3}',TRANSACTION_ID='{4}' where RECEIPT_ID='{5}' AND LINE_ID={6} AND RECEIVED_QTY >=PUTAWAY_QTY+{1};", 
                PutawayStatus.Processing, 
                putawayQty, sqlDialect.GetDateValue(DateTime.Now.ToDateTime("-", ":")),
                EscapeSqlLiteral(user.UserID), EscapeSqlLiteral(ptmodel.TRANSACTION_ID),
                EscapeSqlLiteral(ptmodel.RECEIPT_ID),
                ptmodel.LINE_ID));
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles backslashes and single quotes, so a'b becomes a''b. A null input returns
            // null, which string.Format writes as empty text.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        public void SetRelatedData(ReceiptRelatedData relatedData)
        {
            // Because the RelatedData getter only resolves when the field is null, an instance set
            // here is used from then on.
            this.relatedData = relatedData;
        }
    }
}
