/*
 * Runs warehouse receiving and stockup work over a shared repository, dependency container and
 * unit of work that the constructor sets up. One method finds a receipt by an equipment number.
 * Another bulk-receives recent open receipts. A third receives receipts after inspection, taking a
 * lock for each receipt, deferring the commit until every receipt succeeds, then sending an event
 * log. A fourth does a manual stockup of one order line and confirms the putaway in its commit
 * callback. Two private helpers turn comma-separated codes or descriptions into system code
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum.Framework;
using SCM.WMS7.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.ExceptionEx;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.CustomsDeclaration.LANRATIX;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ApplicationService.Query;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.CustomsDeclaration.BRINEZO;
using Quantum.FrameWorkCore.Extensions;
using SCM.WMS7.Service.CustomsDeclaration.NORVOTIA;
using System.Data;
using SCM.WMS7.Model.Models.wms6;
using SCM.WMS7.DTO.QO.Expression;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.CustomsDeclaration.BRIVIFEN;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Message;
using SCM.Contract.RoleManage.WMS;
using SCM.WMS7.Service.Common.ApplicationService.Impl.ReceiptReceiving;
using SCM.WMS7.Service.Common.ApplicationService.Impl.ManualStock;
using SCM.WMS7.Service.Common.ApplicationService.Impl.Stockup;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        UnitOfWork<scmwmsContext> unitOfWork;
        InboundInfoService _inboundInfoService;
        DTO_LOGIN_USER_INFO _user;
        List<sys_code_detail> _codeDetails;
        /// <summary>
        /// Set in the constructor to the unit of work's DataContext, so it is the same context that
        /// this service's unit of work commits.
        /// </summary>
        scmwmsContext dbContext = null;
        ReceiptAppService _receiptAppService;
        InvMoveServiceNew _invMoveServiceNew;

        /// <summary>
        /// Resolves the repository, receipt service and inventory-move service from the container,
        /// and reads the login user once, at construction time.
        /// </summary>
        public BRINEZOService(IWmsWorkContext unity, InboundInfoService inboundInfoService, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            _inboundInfoService = inboundInfoService;
            repo = unity.Resolve<CrudRepositoryBase>();
            _user = UserContext.GetLoginUser();
            _codeDetails = new List<sys_code_detail>();
            _receiptAppService = unity.Resolve<ReceiptAppService>();
            _invMoveServiceNew = unity.Resolve<InvMoveServiceNew>();

            dbContext = this.unitOfWork.DataContext;
        }

        /// <summary>
        /// Takes the receipt of the first equipment detail whose EQUIPMENT_NO matches caseId. If
        /// nothing matches, it returns an empty DTO rather than null, so callers get a blank object
        /// for an unknown case.
        /// </summary>
        public ReceiptQueryDTO GetReceiptOrderByCaseId(string caseId)
        {
            var receiptCase = repo.GetByQuery<receipt_equipment_detail>(q => q.EQUIPMENT_NO == caseId);
            if (receiptCase.Count > 0)
            {
                var receiptId = receiptCase.First().RECEIPT_ID;
                var receipt = repo.GetByID<receipt>(receiptId);
                return WmsAutoMapper.Mapper.Map<receipt, ReceiptQueryDTO>(receipt);
            }
            return new ReceiptQueryDTO();
        }


        /// <summary>
        /// ownerIds is a comma-separated list, and an empty or all-comma string applies no owner
        /// filter. days sets how far back receipts are picked up.
        /// </summary>
        public void CustomerWhReceiving(string ownerIds, int days)
        {
            List<string> ownerIdList = ownerIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            IQueryable<v_receipt_list> query;
            var currentDate = DateTime.Now;
            // Cuts the time to midnight by formatting and parsing it. With days = 3, a run at
            // 15:30 sets the cutoff to midnight three days earlier, and only receipts created
            // strictly after that cutoff are taken.
            currentDate = Convert.ToDateTime(currentDate.ToString("yyyy-MM-dd 00:00:00"));
            var createdate = currentDate.AddDays(-1 * days);
            // Only receipts that are New or PartReceived qualify, so receipts that are already
            // fully received are skipped.
            List<int> receivingStatus = new List<int> { ReceiptStatus.New, ReceiptStatus.PartReceived, };
            query = repo.GetQueryableByQuery<v_receipt_list>(q => q.CREATED_DATE > createdate && receivingStatus.Contains(q.RECEIPT_STATUS_SC));

            ////如果配置了货主
            if (ownerIdList.Any())
            {
                query = query.Where(w => ownerIdList.Contains(w.OWNER_ID));
            }

            // The query is materialized before the loop, so receiving each receipt does not run
            // while the query is still being enumerated.
            var allList = query.ToList();

            //自定义全部收货、移入暂存区
            var service = unity.Resolve<ReceiptReceivingAppService>();
            // One generate process and one receiving service are reused for every receipt. The
            // customize process is attached once and applies to all of them.
            var generateProcess = unity.Resolve<DefaultReceivingGenerateDataProcess>();
            service.SetCustomizeProcess(unity.Resolve<CusWhReceivingSerLocProcess>());

            allList.ForEach(f =>
            {
                // Failures are logged and swallowed for each receipt, so one bad receipt does not
                // stop the others from being received.
                try
                {
                   
                    //生成历史记录
                    generateProcess.Init(f.RECEIPT_ID, null, CommonMethod.GetDecReduce(f.TOTAL_EXPECTED_QTY, f.TOTAL_REJECTED_QTY, f.TOTAL_RECEIVED_QTY));
                    // The generate process was just re-initialized with this receipt's id, and it
                    // is attached again on every iteration before Receiving runs.
                    service.SetGenerateProcess(generateProcess);

                    service.Receiving(f.RECEIPT_ID, null, null, null);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
            });

        }

        /// <summary>
        /// 入库单验货收货
        /// </summary>
        /// <param name="ReceiptIds"></param>
        /// <param name="ReceivingInfos"></param>
        /// <returns></returns>
        public string ReceivingForInspect(List<string> ReceiptIds, List<ReceivingForInspectDTO> ReceivingInfos)
        {
            StringBuilder ExceptionContent = new StringBuilder();
            #region 加独享锁
            // Every receipt id is locked under the "Receiving" name, scoped to the current
            // warehouse. All locks are taken before any data is generated, and each per-receipt
            // Init uses the NoWait condition.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Receiving",
                condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            lockManager.SetWhId(unity.GetWhGid());
            foreach (string ReceiptId in ReceiptIds)
            {
                lockManager.Init(ReceiptId, condition: QuantumLockManagerProxy.LockCondition.NoWait);
                lockManager.Lock();
            }
            #endregion
            var receivingProcessor = unity.Resolve<ReceivingProcessor>();
            var putawayProcessor = unity.Resolve<PutawayProcessor>();
            var qcService = unity.Resolve<ReceiptQcAppService>();

            var cacheProcess = unity.Resolve<CacheReceiptRelatedData>();
            var generateProcess = unity.Resolve<InspectReceivingGenerateDataProcess>();
            var preReceivingProcess = unity.Resolve<InspectPreReceivingProcess>();

            #region 用于验货收货后生成计费单
            // Order matters here: preReceivingProcess reads generateProcess.ReceiptCase, which
            // exists only after generateProcess.Init has run.
            generateProcess.Init(ReceiptIds, ReceivingInfos);
            preReceivingProcess.Init(ReceiptIds, generateProcess.ReceiptCase);
            #endregion

            #region 事务控制
            //先禁止commit再开启事务
            UnitOfWorkWrap.ProhibitCommit();
            // Commit is prohibited first. The putaway processor is then given the wrapped unit of
            // work, so its writes join the same deferred commit instead of committing on their
            // own.
            putawayProcessor.SetNewUnitofWork(UnitOfWorkWrap);
            #endregion

            // The loop iterates generateProcess.ReceiptIds, not the ReceiptIds parameter directly.
            foreach (var receiptId in generateProcess.ReceiptIds)
            {
                try
                {
                    // 缓存相关数据
                    cacheProcess.Register(receiptId);

                    // 生成流水表数据
                    var history = generateProcess.GetProcessData();

                    #region 生成费用相关
                    preReceivingProcess.Exceute();
                    #endregion

                    // The receiving processor is re-initialized for each receipt, then fed that
                    // receipt's history before it executes.
                    receivingProcessor.InitProcess(null);
                    receivingProcessor.SetProcessData(history);
                    receivingProcessor.Exceute(receiptId);

                    var process = cacheProcess.GetOrderProcess();
                    // QC takes precedence over putaway. When both flags are "Y", only the QC
                    // details are created and no putaway is generated.
                    if (process.IS_RECEIPT_QC == "Y")
                    {
                        qcService.AutoCreateReceivingQcDetails(cacheProcess, receivingProcessor.Data);

                        // 注：自动化质检中不能写事务操作
                    }
                    else if (process.IS_RECEIPT_PUTAWAY == "Y")
                    {
                        // 生成上架数据
                        putawayProcessor.SetProcessData(receiptId, false);
                        putawayProcessor.CreatePutaway(receivingProcessor.Data);
                    }
                }
                catch (Exception ex)
                {
                    // Pending work is reset and the exception is rethrown, so a single failing
                    // receipt aborts the whole batch and nothing is committed. The message carries
                    // the receipt id and the log transaction id.
                    UnitOfWorkWrap.Reset();
                    throw new BusinessException($"入库单{receiptId}收货失败，原因：{ex.Message};日志id:" + LogEx.GetTransactionId());
                }
            }

            // Runs once after every receipt has succeeded. The callback sends the event log
            // asynchronously in a new warehouse-scoped task context.
            AppServiceCommon.Commit(this, () =>
            {
                //发送事件日志
                new TaskContextWithWh(this.Unity).RunAsync(taskUnity =>
                {
                    var messageTool = taskUnity.Resolve<MessageTool>();
                    messageTool.SendEventLog(taskUnity);
                });
            });
            return ExceptionContent.ToString();
        }


        public void StockupAndPutaway(string OrderId, decimal LineId, decimal StockQty, QueryModel SearchQuery)
        {
            var stockupProcess = unity.Resolve<StockupProcessor>();
            var stockupData = unity.Resolve<ShippingOrderRelatedData>();

            var manualStockGenStockDataProcess = unity.Resolve<ManualStockGenStockDataProcess>();
            var manualStockedPutawayService = unity.Resolve<ManualStockedPutawayProcess>();

            #region 加锁
            // The lock is keyed by order and line with the NoWait condition, so concurrent
            // stockups of the same line are kept apart.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Stockup", OrderId, LineId,
                condition: QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(unity.GetWhGid());
            lockManager.Lock();
            #endregion

            // Init and SetStockQty must run before Exceute. ReceiptHistoryDic is read only after
            // Exceute has built it, and the putaway step uses it later.
            manualStockGenStockDataProcess.Init(OrderId, LineId, SearchQuery);
            manualStockGenStockDataProcess.SetStockQty(StockQty);
            var data = manualStockGenStockDataProcess.Exceute();
            // 缓存下架流水
            var receiptHistoryDic = manualStockGenStockDataProcess.ReceiptHistoryDic;

            // 缓存出库相关数据
            stockupData.Register(OrderId);

            // SetOptions is called twice, first with StockupOptions and later with
            // ShippingOrderOptions that ask for stockup detail to be created.
            stockupProcess.SetOptions(new StockupOptions());
            stockupProcess.SetRelatedData(stockupData);
            // Auto-commit is off, so the stockup writes wait for the Commit call at the end,
            // together with the putaway data.
            stockupProcess.SetIsAutoCommit(false);
            stockupProcess.IsUsedNewUpdateOrder = true;
            //跳过一些步骤
            stockupProcess.SkipStep = OrderOptionStep.Stockup;
            stockupProcess.SetOptions(new ShippingOrderOptions { IsCreateStockupDetail = true });

            stockupProcess.SetProcessData(data);
            stockupProcess.Exceute(OrderId);

            // The putaway step consumes the receipt history that the stock data generation step
            // cached.
            manualStockedPutawayService.SetProcessData(receiptHistoryDic);
            manualStockedPutawayService.Exceute();

            // PutawayConfirm runs in the commit callback, so confirmation happens only through the
            // commit path.
            AppServiceCommon.Commit(this, () =>
            {
                manualStockedPutawayService.PutawayConfirm();
            });
        }


        #region 私有方法
        /// <summary>
        ///根据状态描述和代码获取对应的状态编码
        /// </summary>
        /// <param name="codetype"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        List<int> GetFormatStatusSysCodes(string codetype, string status)
        {
            // The system codes of the given type are queried once per call. Each comma-separated
            // item is matched against the code, the Chinese description or the English
            // description. For example, "10,Received" can yield two codes, items with no match are
            // dropped silently, duplicates are kept, and Convert.ToInt32 throws if a matched code
            // is not numeric.
            List<int> vs = new List<int>();
            if (string.IsNullOrWhiteSpace(status))
            {
                return vs;
            }

            var statusArr = status.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var sysCodes = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == codetype);
            foreach (var item in statusArr)
            {
                var code = sysCodes.FirstOrDefault(f => f.SYS_CODE == item || f.SYS_CODE_DESCR_CH == item || f.SYS_CODE_DESCR_EN == item);
                if (code != null)
                {
                    vs.Add(Convert.ToInt32(code.SYS_CODE));
                }
            }
            return vs;
        }

        /// <summary>
        ///根据字段描述和代码获取对应的状态编码
        /// </summary>
        /// <param name="codetype"></param>
        /// <param name="types"></param>
        /// <returns></returns>
        List<string> GetFormatSysCodes(string codetype, string types)
        {
            // Matches items the same way as GetFormatStatusSysCodes but keeps SYS_CODE as a
            // string, so non-numeric codes are returned rather than converted. Empty input gives
            // an empty list.
            List<string> vs = new List<string>();
            if (string.IsNullOrWhiteSpace(types))
            {
                return vs;
            }

            var statusArr = types.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var sysCodes = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == codetype);
            foreach (var item in statusArr)
            {
                var code = sysCodes.FirstOrDefault(f => f.SYS_CODE == item || f.SYS_CODE_DESCR_CH == item || f.SYS_CODE_DESCR_EN == item);
                if (code != null)
                {
                    vs.Add(code.SYS_CODE);
                }
            }
            return vs;
        }


        #endregion
    }



}
