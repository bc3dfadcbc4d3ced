using FunctionStatusProxyService;
using FENLARIA.WMS7.Service.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Fasterflect;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using System.Text;
using Quantum.FrameWorkCore.UserSession;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
using ManualStockGenStockDataProcess = SCM.WMS7.Service.CustomsDeclaration.BRINEZO.ManualStockGenStockDataProcess;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 公共仓API对接保税区（广东自贸区）
    /// </summary>
    public partial class BRINEZOService : AppServiceBase
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitOfWork;

        private InboundInfoService _inboundInfoService;
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _user;
        private List<sys_code_detail> _codeDetails;
        private scmwmsContext dbContext;
        private ReceiptAppService _receiptAppService;
        private InvMoveServiceNew _invMoveServiceNew;

        /// <summary>
        /// 查询入库订单
        /// </summary>
        /// <param name="caseId"></param>
        /// <returns></returns>
        public ReceiptQueryDTO GetReceiptOrderByCaseId(string caseId)
        {
            // The case number is looked up as EQUIPMENT_NO on the equipment details. The receipt
            // of the first match is returned.
            var detaillist = repo.GetByQuery<receipt_equipment_detail>(c => c.EQUIPMENT_NO == caseId, true);
            if (detaillist.Count > 0)
            {
                var receiptId = detaillist.First().RECEIPT_ID;

                var receiptEntity = repo.GetByID<receipt>(receiptId);

                return SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<receipt, ReceiptQueryDTO>(receiptEntity);

            }

            // When no case matches, an empty DTO is returned instead of null.
            return new ReceiptQueryDTO();
        }
        private List<int> GetFormatStatusSysCodes(string codetype, string status)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(status))
            {
                return result;
            }
            var statusArr = status.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            var details = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == codetype, true);
            foreach (var item in statusArr)
            {
                var exist = details.FirstOrDefault(f => f.SYS_CODE == item || f.SYS_CODE_DESCR_CH == item || f.SYS_CODE_DESCR_EN == item);
                if (exist != null)
                {
                    result.Add(Convert.ToInt32(exist.SYS_CODE));
                }
            }
            return result;
        }
        private List<string> GetFormatSysCodes(string codetype, string types)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(types))
            {
                return result;
            }
            var typeArr = types.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            var details = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == codetype, true);
            foreach (var item in typeArr)
            {
                var exist = details.FirstOrDefault(f => f.SYS_CODE == item || f.SYS_CODE_DESCR_CH == item || f.SYS_CODE_DESCR_EN == item);
                if (exist != null)
                {
                    result.Add(exist.SYS_CODE);
                }
            }
            return result;
        }

        /// <summary>
        /// 出库单生成入库单
        /// </summary>
        public void CustomsCreateReceipt(string ownerIds, string orderTypes, string orderStatus, int days, string receiptType)
        {
            if (string.IsNullOrEmpty(receiptType))
            {
                throw new BusinessException(C.R("RECEIPT_TYPE_SC") + C.R("IS_NOT_NULL"));
            }
            //生成时间
            var date = DateTime.Now;
            // Truncates to midnight today, so days = 1 covers orders created after 00:00
            // yesterday. Orders created exactly at that instant are excluded by the strict >
            // comparison.
            date = Convert.ToDateTime(date.ToString("yyyy-MM-dd 00:00:00"));
            var createdate = date.AddDays(-1 * days);
            // An empty owner list, or status and type lists that match no code, leave that filter
            // off, so every owner, status or type passes.
            var ownerIdList = ownerIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var oStatus = GetFormatStatusSysCodes(SysCodeSetting.ORDER_STATUS, orderStatus);
            var oTypes = GetFormatSysCodes(SysCodeSetting.SHIPPING_ORDER_TYPE, orderTypes);
            // Resolves the receipt type by code or by its Chinese or English description. An
            // unknown value gives null here rather than an error.
            var receiptTypeSc = GetFormatSysCodes(SysCodeSetting.RECEIPT_TYPE, receiptType).FirstOrDefault();

            //入库业务层
            var receivingProcessor = unity.Resolve<ReceivingProcessor>();
            var receiptProcessService = unity.Resolve<IReceiptProcessService>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var udfMethod = unity.Resolve<UdfMethod>();
            var inboundCommonMethod1 = unity.Resolve<InboundCommonMethod>();
            //出库单数据
            var shippingOrderQuery = repo.GetQueryableByQuery<shipping_order>(q => q.CREATED_DATE > createdate, true);
            if (ownerIdList.Any())
            {
                shippingOrderQuery = shippingOrderQuery.Where(w => ownerIdList.Contains(w.OWNER_ID));
            }
            if (oStatus.Any())
            {
                shippingOrderQuery = shippingOrderQuery.Where(w => oStatus.Contains(w.ORDER_STATUS_SC));
            }
            if (oTypes.Any())
            {
                shippingOrderQuery = shippingOrderQuery.Where(w => oTypes.Contains(w.ORDER_TYPE_SC));
            }
            var orderIds = shippingOrderQuery.Select(s => s.SHIPPING_ORDER_ID).ToList();
            if (!orderIds.Any())
            {
                LogEx.LogInfo("没有可处理的出库订单");
                return;
            }
            //出库拣货数据
            var pickStatus = OrderStatus.Shipped;
            var pickDatas = repo.GetByQueryAsync<shipping_pick_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC == pickStatus
                                                                        && (q.PICK_UDF1 == null || q.PICK_UDF1 == ""), true).Result;
            if (!pickDatas.Any())
            {
                LogEx.LogInfo("没有可处理的拣货信息");
                return;
            }
            var pickIds = pickDatas.Select(s => s.PICK_ID).ToList();
            //出库历史数据
            var historyDds = repo.GetByQueryAsync<shipping_detail_history>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && pickIds.Contains(q.PICK_ID), true, true).Result
                                .GroupBy(g => g.SHIPPING_ORDER_ID);
            // Narrows the order ids to those that have history rows for the unused shipped picks.
            // Orders whose picks were all marked "Y" drop out here.
            orderIds = historyDds.Select(s => s.Key).ToList();
            //出库订单及其产线
            var shippingOrderDatas = repo.GetByQueryAsync<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true).Result;
            var productlineIds = shippingOrderDatas.Select(s => s.PRODUCT_LINE).Distinct().Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
            var productionlineDatas = repo.GetByQueryAsync<production_line>(q => productlineIds.Contains(q.PRODUCTION_LINE_ID) && q.IS_ACTIVE == "Y", true, true).Result;
            //入库单
            var receiptDatas = repo.GetByQueryAsync<receipt>(q => orderIds.Contains(q.EXTERNAL_RECEIPT_ID), true, true).Result;
            var relatedData = unity.Resolve<CacheReceiptRelatedData>();
            // Each shipping order is handled in its own transaction. One order failing does not
            // stop the others.
            foreach (var item in historyDds)
            {
                var receiptDetails = new List<ReceiptDetailEditDTO>();
                //使用独立事务处理
                try
                {
                    // Stops inner service calls from committing on their own, so the receipt, its
                    // details, the PICK_UDF1 marks and the receiving all commit together at the
                    // end of this iteration. If any step fails, the catch resets the unit of work
                    // and the order is skipped without partial writes.
                    UnitOfWorkWrap.ProhibitCommit();
                    //入库单数据
                    var rt = receiptDatas.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == item.Key);
                    if (rt == null)
                    {
                        //首先保存入库单主表
                        var receiptEntity = GenerateReceipt(receiptTypeSc, item.First());
                        receiptProcessService.SetRelatedData(relatedData);
                        receiptProcessService.Create(receiptEntity);
                        // The production line's PRODUCTION_LOC becomes the receiving location. If
                        // the order has no active line, LOC is set to null.
                        receiptDetails.AddRange(GenerateReceiptDetails(relatedData, item.ToList(), productionlineDatas.FirstOrDefault(p => p.PRODUCTION_LINE_ID == shippingOrderDatas.First(f => f.SHIPPING_ORDER_ID == item.Key).PRODUCT_LINE)));
                        receiptProcessService.AttachReceiptDetails(receiptDetails, "new", false, true);
                    }
                    else
                    {
                        receiptProcessService.SetRelatedData(relatedData);
                        receiptProcessService.Init(rt.RECEIPT_ID);
                        //SYS-10165：入库类型|入库状态
                        var settingValue = CacheSysSetting.GetSettingValue(unity, "SYS-10165", rt.OWNER_ID, false);
                        var typeMatched = true;
                        var statusMatched = false;
                        if (!string.IsNullOrWhiteSpace(settingValue?.Trim()))
                        {
                            // SYS-10165 is "types|statuses", e.g. "10,20|0,5". Without '|' the
                            // whole value is read as the status list and every type is allowed. An
                            // empty type part before '|' also allows every type.
                            var typePart = settingValue.Contains("|") ? settingValue.Split('|').First() : null;
                            if (!string.IsNullOrWhiteSpace(typePart))
                            {
                                typeMatched = typePart.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(rt.RECEIPT_TYPE_SC);
                            }
                            // With '|', empty pieces are dropped before taking the last one, so
                            // "10,20|" yields "10,20" as the status list, not an empty one.
                            var statusPart = !settingValue.Contains("|") ? settingValue : settingValue.Split('|', StringSplitOptions.RemoveEmptyEntries).Last();
                            if (!string.IsNullOrWhiteSpace(statusPart))
                            {
                                statusMatched = statusPart.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(rt.RECEIPT_STATUS_SC.ToString());
                            }
                        }
                        // A receipt still in New always accepts more lines. Any other status needs
                        // both the type and status checks from SYS-10165 to pass. With no setting,
                        // statusMatched stays false, so only New receipts can be extended.
                        if (rt.RECEIPT_STATUS_SC == ReceiptStatus.New || (typeMatched && statusMatched))
                        {
                            receiptDetails.AddRange(GenerateReceiptDetails(relatedData, item.ToList(), productionlineDatas.FirstOrDefault(p => p.PRODUCTION_LINE_ID == shippingOrderDatas.First(f => f.SHIPPING_ORDER_ID == item.Key).PRODUCT_LINE)));
                            receiptProcessService.AttachReceiptDetails(receiptDetails, "new", false, true);
                        }
                        else
                        {
                            throw new BusinessException($"入库单：{rt.RECEIPT_ID},SYS-10165设置非开放状态，不能附加明细");
                        }
                    }
                    //出库单拣货数据
                    var nowPickIds = item.Select(s => s.PICK_ID).ToList();
                    // Marking the picks with "Y" excludes them from the PICK_UDF1 filter on later
                    // runs. This is only persisted if the commit below succeeds, so a failed order
                    // is picked up again next time.
                    pickDatas.Where(w => nowPickIds.Contains(w.PICK_ID)).ToList().ForEach(f => f.PICK_UDF1 = "Y");
                    //处理收货
                    receivingProcessor.SetRelatedData(relatedData);
                    receivingProcessor.SetIsAutoCommit(false);
                    receivingProcessor.SetProcessData(GenerateReceivingDetails(receiptDetails));
                    receivingProcessor.Exceute(relatedData.OrderId);
                    AppServiceCommon.Commit(this);
                }
                catch (Exception e)
                {
                    UnitOfWorkWrap.Reset();
                    LogEx.LogError(e);
                    LogEx.LogInfo($"出库订单:{item.Key},保存入库单失败，失败信息：{e.Message}");
                }
            }
        }
        /// <summary>
        /// 生成入库单
        /// </summary>
        private ReceiptEditDTO GenerateReceipt(string receiptType, shipping_detail_history firstData)
        {
            var receiptEntity = new ReceiptEditDTO
            {
                RECEIPT_TYPE_SC = receiptType,
                EXTERNAL_RECEIPT_ID = firstData.SHIPPING_ORDER_ID,
                OWNER_ID = firstData.OWNER_ID,
                SKU_OWNER_ID = firstData.SKU_OWNER_ID
            };
            return receiptEntity;
        }
        /// <summary>
        /// 生成入库单明细
        /// </summary>
        private List<ReceiptDetailEditDTO> GenerateReceiptDetails(CacheReceiptRelatedData relatedData, List<shipping_detail_history> details, production_line productionData)
        {
            var receiptDetails = new List<ReceiptDetailEditDTO>();
            // Line numbering for a fresh receipt starts at 1. For an existing one it starts one
            // past the value GetDetailMaxLineId returns and increments per line. For example, with 3
            // history rows on a new receipt, lines 1, 2 and 3 are used.
            decimal lineId = !relatedData.IsRegistered ? 1 : relatedData.GetDetailMaxLineId() + 1;
            foreach (var item in details)
            {
                var detailEntity = new ReceiptDetailEditDTO();
                detailEntity.Extend(item);
                detailEntity.LOC = productionData?.PRODUCTION_LOC;
                // Received lines carry no LPN. The carton id comes from the shipment's TO_CASE_ID,
                // which is what GetReceiptOrderByCaseId later searches by.
                detailEntity.LPN_ID = "N/A";
                detailEntity.CASE_ID = item.TO_CASE_ID;
                detailEntity.RECEIPT_ID = relatedData.OrderId;
                detailEntity.ORIGINAL_QTY = item.SHIPPED_QTY;
                // A null shipped quantity becomes an expected quantity of 0. ORIGINAL_QTY keeps
                // the null.
                detailEntity.EXPECTED_QTY = item.SHIPPED_QTY ?? 0;
                detailEntity.LINE_ID = lineId++;
                receiptDetails.Add(detailEntity);
            }
            return receiptDetails;
        }
        /// <summary>
        /// 生成收货明细
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateReceivingDetails(List<ReceiptDetailEditDTO> details)
        {
            var historyDetails = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in details)
            {
                var detailEntity = new ReceiptDetailHistoryEditDTO();
                detailEntity.Extend(item);
                // Each line is received in full at its expected quantity. RECEIPT_LINE_ID ties the
                // receiving row back to the detail line.
                detailEntity.RECEIVED_QTY = item.EXPECTED_QTY;
                detailEntity.RECEIPT_LINE_ID = item.LINE_ID;
                historyDetails.Add(detailEntity);
            }
            return historyDetails;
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
            // Every receipt is locked before any of them is processed, and the locks are held
            // until the method returns. Each Init switches to NoWait, so a receipt that is already
            // locked is not waited for.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Receiving",
                condition: QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            lockManager.SetWhId(unity.GetWhGid());
            foreach (string ReceiptId in ReceiptIds)
            {
                lockManager.Init(ReceiptId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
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
            generateProcess.Init(ReceiptIds, ReceivingInfos);
            // This reads generateProcess.ReceiptCase, so it must stay after generateProcess.Init.
            preReceivingProcess.Init(ReceiptIds, generateProcess.ReceiptCase);
            #endregion

            #region 事务控制
            //先禁止commit再开启事务
            UnitOfWorkWrap.ProhibitCommit();
            // The putaway processor gets the same wrapper whose commit was just prohibited, so its
            // writes are committed together with the receiving writes.
            putawayProcessor.SetNewUnitofWork(UnitOfWorkWrap);
            #endregion

            // The loop runs over the ids kept by generateProcess, not over the ReceiptIds
            // argument.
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

                    // The receiving processor is re-initialised for each receipt before that
                    // receipt's history is set.
                    receivingProcessor.InitProcess(null);
                    // The receipt's header and receiving step are brought up to date with its lines (as PrilalixService's
                    // receiving sets it), so that the putaway made below finds the receiving step done.
                    receivingProcessor.SetIsUpdateOrder(true);
                    receivingProcessor.SetProcessData(history);
                    receivingProcessor.Exceute(receiptId);

                    // This relies on Register having been called for this receipt at the top of
                    // the loop.
                    var process = cacheProcess.GetOrderProcess();
                    // QC wins over putaway. When both flags are "Y", only QC details are created.
                    // When neither is, the receipt is only received.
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
                    // One failed receipt resets the unit of work and throws, so the whole batch is
                    // abandoned. Nothing is committed, because the only commit comes after the
                    // loop.
                    UnitOfWorkWrap.Reset();
                    throw new BusinessException($"入库单{receiptId}收货失败，原因：{ex.Message};日志id:" + LogEx.GetTransactionId());
                }
            }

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

        public void CustomerWhReceiving(string ownerIds, int days)
        {
            // An empty or all-comma ownerIds gives an empty list, so no owner filter is applied. A
            // null ownerIds throws here.
            List<string> ownerIdList = ownerIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            IQueryable<v_receipt_list> query;
            var currentDate = DateTime.Now;
            // The time is cut to midnight of today. With days = 3 the cutoff is midnight three
            // days ago, and because the comparison is strict, receipts created exactly at that
            // instant are left out. A negative days moves the cutoff into the future.
            currentDate = Convert.ToDateTime(currentDate.ToString("yyyy-MM-dd 00:00:00"));
            var createdate = currentDate.AddDays(-1 * days);
            // Only receipts that are new or partly received are picked up.
            List<int> receivingStatus = new List<int> { ReceiptStatus.New, ReceiptStatus.PartReceived, };
            query = repo.GetQueryableByQuery<v_receipt_list>(q => q.CREATED_DATE > createdate && receivingStatus.Contains(q.RECEIPT_STATUS_SC));

            ////如果配置了货主
            if (ownerIdList.Any())
            {
                query = query.Where(w => ownerIdList.Contains(w.OWNER_ID));
            }

            var allList = query.ToList();

            //自定义全部收货、移入暂存区
            var service = unity.Resolve<ReceiptReceivingAppService>();
            var generateProcess = unity.Resolve<DefaultReceivingGenerateDataProcess>();
            // The custom process is set once and applies to every receipt in the loop.
            service.SetCustomizeProcess(unity.Resolve<CusWhReceivingSerLocProcess>());

            // Unlike ReceivingForInspect, a failed receipt is only logged, and the remaining
            // receipts still get received.
            allList.ForEach(f =>
            {
                try
                {

                    //生成历史记录
                    generateProcess.Init(f.RECEIPT_ID, null, CommonMethod.GetDecReduce(f.TOTAL_EXPECTED_QTY, f.TOTAL_REJECTED_QTY, f.TOTAL_RECEIVED_QTY));
                    service.SetGenerateProcess(generateProcess);

                    service.Receiving(f.RECEIPT_ID, null, null, null);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
            });

        }

        public BRINEZOService(IWmsWorkContext unity, InboundInfoService inboundInfoService, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            _inboundInfoService = inboundInfoService;
            repo = unity.Resolve<CrudRepositoryBase>();
            // The login user is captured once, when the service is constructed.
            _user = UserContext.GetLoginUser();
            _codeDetails = new List<sys_code_detail>();
            _receiptAppService = unity.Resolve<ReceiptAppService>();
            _invMoveServiceNew = unity.Resolve<InvMoveServiceNew>();

            dbContext = this.unitOfWork.DataContext;
        }

#if CANNOT_COMPILE // never called (BRINEZOService.21 holds the repeat that is not built); ManualStockedPutawayProcess.Exceute is written nowhere in the tree
        public void StockupAndPutaway(string OrderId, decimal LineId, decimal StockQty, QueryModel SearchQuery)
        {
            var stockupProcess = unity.Resolve<StockupProcessor>();
            var stockupData = unity.Resolve<ShippingOrderRelatedData>();

            var manualStockGenStockDataProcess = unity.Resolve<ManualStockGenStockDataProcess>();
            var manualStockedPutawayService = unity.Resolve<ManualStockedPutawayProcess>();

            #region 加锁
            // The lock covers one order line and does not wait if that line is already locked.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("Stockup", OrderId, LineId,
                condition: QuantumLockManagerProxy.LockCondition.NoWait);
            lockManager.SetWhId(unity.GetWhGid());
            lockManager.Lock();
            #endregion

            manualStockGenStockDataProcess.Init(OrderId, LineId, SearchQuery);
            manualStockGenStockDataProcess.SetStockQty(StockQty);
            // ReceiptHistoryDic is read after Exceute.
            var data = manualStockGenStockDataProcess.Exceute();
            // 缓存下架流水
            var receiptHistoryDic = manualStockGenStockDataProcess.ReceiptHistoryDic;

            // 缓存出库相关数据
            stockupData.Register(OrderId);

            stockupProcess.SetOptions(new StockupOptions());
            stockupProcess.SetRelatedData(stockupData);
            // Auto-commit is off so that the stockup writes and the putaway writes are committed
            // together at the end.
            stockupProcess.SetIsAutoCommit(false);
            stockupProcess.IsUsedNewUpdateOrder = true;
            //跳过一些步骤
            stockupProcess.SkipStep = OrderOptionStep.Stockup;
            stockupProcess.SetOptions(new ShippingOrderOptions { IsCreateStockupDetail = true });

            stockupProcess.SetProcessData(data);
            stockupProcess.Exceute(OrderId);

            manualStockedPutawayService.SetProcessData(receiptHistoryDic);
            manualStockedPutawayService.Exceute();

            // PutawayConfirm is not called directly. It is handed to Commit as the callback, just
            // like the event log in ReceivingForInspect.
            AppServiceCommon.Commit(this, () =>
            {
                manualStockedPutawayService.PutawayConfirm();
            });
        }
#endif
    }
}
