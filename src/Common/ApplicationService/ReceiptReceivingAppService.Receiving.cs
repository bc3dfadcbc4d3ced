/*
 * Receives and cancels receipt lines by driving a ReceivingProcessor over receipt_detail_history
 * rows inside named lock managers and one unit of work. Most entry points lock by receipt, SKU or
 * operation key, register each receipt in CacheReceiptRelatedData, and get their rows from the
 * generate field or a generator. They then run the processor, followed by optional serial and
 * additional steps. Finally they call Commit with a callback that sends event logs and starts
 * follow-up flows, mostly on a TaskContextWithWh task. The setters fill the fields these methods
 * read. The AsPossible methods instead hand per-SKU delegates to
 * ReceiptAppService.ReceiptProcessAsPossible.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Mapping;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CodeGenerator;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Expressions;
using Quantum.FrameWorkCore.EFEx.Expressions.Type;
using Quantum.FrameWorkCore.EFEx.SqlBuilder;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Mapping;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Conditions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Singular;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService.CommonLpnTypeService;
using SCM.WMS7.Service.Common.CodeGenerator;
using SCM.WMS7.Service.Common.ConvertQtyByUom;
using SCM.WMS7.Service.Common.ConvertValueByContract;
using SCM.WMS7.Service.Common.Decollator;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ExceptionEx;
using SCM.WMS7.Service.Common.InventoryCheckService;
using SCM.WMS7.Service.Common.LicensePlateNumber;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Deliver;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Putaway;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceiptImport;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Status;
using SCM.WMS7.Service.Common.Processor.PutawayDispatch;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.RandomCode;
using SCM.WMS7.Service.Common.ReceiptImport;
using SCM.WMS7.Service.Common.WebWork;
using SCM.WMS7.Service.Device.ScreenDataProcess;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WorkFlow.ServiceProvider;
using SCM.WMS7.Service.WorkFlowExecute;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using System.Data;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptProcess;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;
using PutawayProcessor = SCM.WMS7.Service.Common.Processor.PutawayProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Receiving and cancel operations for receipts. Each public operation keeps the same order:
    /// take locks, load the receipt cache, block intermediate commits, run the processor, and
    /// commit once with a callback that starts follow-up flows and event messages. The setters swap
    /// in components. SetGenerateProcess must be called before any method that reads generate or
    /// historys, except Receiving, which receives the whole receipt when none was set.
    /// </summary>
    public class ReceiptReceivingAppService : AppServiceBase
    {

        /// <summary>
        /// 数据生成处理器
        /// </summary>
        private IGenerateReceiptDetailHistoryProcess generate;
        /// <summary>
        /// 额外数据处理器
        /// </summary>
        private IDataProcessor<receipt_detail_history> additionalProcess;

        /// <summary>
        /// 自定义数据处理
        /// </summary>
        private ICustomizeReceivingProcess customizeProcess;

        /// <summary>
        /// 前置数据处理器
        /// </summary>
        private ICommandProcessor preReceivingProcess;

        /// <summary>
        /// 入库组件
        /// </summary>
        private ReceivingProcessor receivingProcessor;

        /// <summary>
        /// 入库生成明细处理器
        /// </summary>
        private IGenerateReceiptProcess generateReceiptProcess;

        /// <summary>
        /// 上架推荐缓存dto
        /// </summary>
        private IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess;


        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public ReceiptReceivingAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }


        /// <summary>
        /// 设置生成处理器
        /// </summary>
        /// <param name="generate"></param>
        public void SetGenerateProcess(IGenerateReceiptDetailHistoryProcess generate)
        {
            // Replacing the generator also starts a fresh historys list, so ReceiptDetailHistorys
            // only shows rows appended after the latest call to this setter.
            this.generate = generate;
            historys = new List<receipt_detail_history>();
        }

        /// <summary>
        /// 设置预入库处理
        /// </summary>
        /// <param name="preReceivingProcess"></param>
        public void SetPreReceivingProcess(ICommandProcessor preReceivingProcess)
        {
            // When set, this runs before processor execution in both Receiving overloads, the SKU
            // ManualReceiving overloads for one or many receipt ids, ManualReceivingNew,
            // CancelRecevingWithRdhs, ReceivingPutaway and CreateDetailAndOneClickConfirm; the
            // other entry points ignore it.
            this.preReceivingProcess = preReceivingProcess;
        }


        /// <summary>
        /// 设置额外数据处理器
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(IDataProcessor<receipt_detail_history> additionalProcess)
        {
            // It receives the final history rows: processor.Data in the single-receipt paths, the
            // combined list in the multi-receipt paths and the cancelled rows in the cancel paths.
            // Receiving(operationKeys) and ManualReceiving(receiptIds, options, serialNos) call it
            // once per receipt instead of once per call.
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Unlike the other setters this one is internal. The stored value, possibly null, is
        /// handed to the processor by each receiving path that calls processor.SetCustomizeProcess;
        /// the cancel paths, the AsPossible paths and OneKeyReceivingPutaway do not pass it on.
        /// </summary>
        internal void SetCustomizeProcess(ICustomizeReceivingProcess customizeProcess)
        {
            this.customizeProcess = customizeProcess;
        }

        /// <summary>
        /// 获取入库处理器
        /// </summary>
        /// <returns></returns>
        public ReceivingProcessor GetReceivingProcessor()
        {
            // Resolves a processor from the work context on each call. Callers use it only when
            // SetReceivingProcessor left the field null; several methods resolve
            // ReceivingProcessor directly and never look at the field.
            return this.Unity.Resolve<ReceivingProcessor>();
        }

        /// <summary>
        /// 设置入库处理器
        /// </summary>
        /// <param name="receivingProcessor"></param>
        public void SetReceivingProcessor(ReceivingProcessor receivingProcessor)
        {
            // Takes effect only where a method reads the field through the null-coalescing
            // fallback: both Receiving overloads, ManualReceiving with one receipt and one SKU,
            // ManualReceiving(receiptIds, options, serialNos), the three AsPossible paths,
            // OneKeyReceivingPutaway, ReceivingPutaway and CreateDetailAndOneClickConfirm.
            this.receivingProcessor = receivingProcessor;
        }

        /// <summary>
        /// 设置新建入库单及明细并收货时的入库生成明细处理器
        /// </summary>
        /// <param name="generateReceiptProcess"></param>
        public void SetGenerateReceiptProcess(IGenerateReceiptProcess generateReceiptProcess)
        {
            // Read only by CreateReceiptOneKeyReceiving, which calls Init and the three
            // Get...ProcessData methods on it once per id.
            this.generateReceiptProcess = generateReceiptProcess;
        }
        /// <summary>
        /// 设置上架推荐缓存dto
        /// </summary>
        /// <param name="putawayDetailSuggestLocProcess"></param>
        public void SetCachePutawayDetailSuggestLocProcess(IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess)
        {
            // Passed on to ReceivingDoNextAutoExecFlowSync by Receiving(string) and
            // CreateReceiptOneKeyReceiving, and by the single-receipt ManualReceiving only on its
            // synchronous branch; if it was never set, null is passed.
            this.putawayDetailSuggestLocProcess = putawayDetailSuggestLocProcess;
        }



        /// <summary>
        /// 收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        /// <param name="serialNos"></param>
        /// <remarks>
        /// 开放方法，使用委托方式替换内部组件
        /// </remarks>
        public void Receiving(string receiptId, LotAttributeInfo lotInfo = null, ReceiptOptions options = null, List<string> serialNos = null)
        {
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            // Receipt-level lock named Receiving with the NoWait condition, created before any
            // receipt data is read.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                // The warehouse id is set before Lock, as with every lock manager in this class.
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();
                // The serial lock manager is created for every call, but it is only locked when
                // the options ask for serial receiving; it is disposed at the end of this block,
                // inside the receipt lock's try.
                using (var queslmSerial = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialReceiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    if (options != null && options.IsSerialReceiving)
                    {
                        queslmSerial.SetWhId(CommonMethod.GetWhGid(Unity));
                        queslmSerial.Lock();
                    }

                    // Without a generate process set by the caller, every open line of the receipt is
                    // received for its open quantity (DefaultReceivingGenerateDataProcess.Init).
                    if (generate == null)
                    {
                        var receiveAll = Unity.Resolve<DefaultReceivingGenerateDataProcess>();
                        receiveAll.Init(receiptId);
                        // SetGenerateProcess stores the default generator in the field, so later
                        // calls on the same instance skip this branch and reuse it.
                        SetGenerateProcess(receiveAll);
                    }

                    // Register runs before GetProcessData and before ReceivingSerial, which reads
                    // the receipt's serial rows through GetRSDs on this cache.
                    relatedData.Register(receiptId);

                    var processData = generate.GetProcessData();
                    // Throws a BusinessException naming the receipt when the generator produced no
                    // rows, before the processor is initialised.
                    CheckHasRdhs(processData, receiptId);

                    // InitProcess accepts null options; the order flag, the customize process and
                    // the lot info are all applied after it.
                    processor.InitProcess(options);
                    // The receipt's header and receiving step follow its lines (as a receiving of one
                    // receipt sets it, PrilalixService).
                    processor.SetIsUpdateOrder(true);
                    processor.SetCustomizeProcess(customizeProcess);

                    if (lotInfo != null)
                    {
                        processor.SetLotAttributeInfo(lotInfo);
                    }
                    // Commits are prohibited only after the checks and the processor setup, and
                    // just before preReceivingProcess and Exceute run.
                    UnitOfWorkWrap.ProhibitCommit();

                    preReceivingProcess?.Exceute();
                    processor.SetProcessData(processData);
                    // Exceute turns the process rows into receipt_detail_history rows exposed as
                    // processor.Data, which the serial step, additionalProcess and the commit
                    // callback all read.
                    processor.Exceute(receiptId);

                    // Serial rows are handled after the main receive because they are matched to
                    // the newly created histories by RECEIPT_LINE_ID.
                    ReceivingSerial(receiptId, options, serialNos, processor.Data);

                    additionalProcess?.Exceute(processor.Data);

                    // With IsSyncCreateQcOrPutaway, the follow-up flow runs inside the callback on
                    // the current Unity, with the options and the suggest-loc process. Otherwise
                    // the flow runs only in the background task.
                    this.Commit(() =>
                    {
                        if (options != null && options.IsSyncCreateQcOrPutaway)
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(Unity, receiptId, processor.Data, putawayDetailSuggestLocProcess, options);
                        }

                        // The background task resolves everything from its own taskUnity; the
                        // event log is sent first on both branches.
                        new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                            if (options == null || !options.IsSyncCreateQcOrPutaway)
                            {
                                // The task reads this receiving's histories again, in their order, through its own work context.
                                var guids = processor.Data.Select(n => n.GUID).ToList();
                                // Worked case: processor.Data has GUIDs [g2, g1]. The query
                                // returns both rows, and OrderBy on guids.IndexOf gives g2 index 0
                                // and g1 index 1, so the reloaded rows keep processor order.
                                var histories = taskUnity.Resolve<CrudRepositoryBase>().GetByQuery<receipt_detail_history>(n => guids.Contains(n.GUID)).OrderBy(n => guids.IndexOf(n.GUID)).ToList();
                                CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptId, histories, putawayDetailSuggestLocProcess);
                            }
                        });
                    });
                }
            }
            finally
            {
                // The lock manager is disposed on both the success path and the exception path.
                qlm?.Dispose();
            }
        }



        /// <summary>
        /// 处理序列号收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="options"></param>
        /// <param name="serialNos"></param>
        /// <param name="data"></param>
        private void ReceivingSerial(string receiptId, ReceiptOptions options, List<string> serialNos, List<receipt_detail_history> data)
        {
            // Serial receiving is opt-in: with null options or IsSerialReceiving false, the method
            // returns before touching the cache or the serial service.
            if (options == null || !options.IsSerialReceiving)
            {
                return;
            }

            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var serialService = Unity.Resolve<SerialServiceNew>();

            // Only serial rows whose status is still New take part in this receiving.
            List<receipt_serial_detail> receiptSerialDetails = relatedData.GetRSDs().Where(n => n.SERIAL_STATUS == ReceiptSerialStatus.New).ToList();

            //如果存在没有对应明细的序列号不允许收货
            CheckHasRelatedDetail(receiptId, receiptSerialDetails);

            foreach (var g in data.GroupBy(n => n.RECEIPT_LINE_ID))
            {
                // The first history of the group stands for its line when the serial service is
                // initialised with owner, SKU and SKU owner.
                var modelHistory = g.First();

                //初始化
                serialService.Init(modelHistory.OWNER_ID, modelHistory.SKU_ID, modelHistory.SKU_OWNER_ID);

                List<receipt_serial_detail> serialReceiption;

                //启用序列号且序列号商品或指定忽略
                if (serialService.IsSerialSku() || (options != null && options.IsIgnoreSerialSkuCheck))
                {
                    var lineId = g.Key;
                    // The group key is copied to a local before the lambda. The serial rows taken
                    // are the New ones linked to this line.
                    serialReceiption = receiptSerialDetails.Where(n => n.RECEIPT_LINE_ID == lineId).ToList();

                    var totalSize = g.Sum(n => n.RECEIVED_QTY); //本次生成的序列号总数 == 实收数量
                    // Maps each serial number to its pack quantity, with a null quantity becoming
                    // 0. ToDictionary throws if two New serial rows on the line share a serial
                    // number.
                    Dictionary<string, decimal> serialMap = serialReceiption.ToDictionary(n => n.SERIAL_NO, n => n.PACK_QTY.GetValueOrDefault());
                    // options is non-null here because the method returned early otherwise, so
                    // SerialUdf and SerialFrom come straight from it.
                    var details = serialService.GenerateDetails(g.ToList(), serialMap, options?.SerialUdf, options?.SerialFrom);
                    serialService.SetProcessData(details);
                    // SetProcessData followed by Receiving is the order in which every serial path
                    // in this class drives the serial service.
                    serialService.Receiving();
                }
            }
        }


        /// <summary>
        /// A serial row counts as unlinked when its RECEIPT_LINE_ID is null or not above zero,
        /// because GetValueOrDefault turns null into 0. Example: line ids [5, null, 0] put the
        /// serial numbers of the second and third rows into the exception.
        /// </summary>
        private void CheckHasRelatedDetail(string receiptId, List<receipt_serial_detail> receiptSerialDetails)
        {
            var unlinkedSerialNos = receiptSerialDetails.Where(n => n.RECEIPT_LINE_ID.GetValueOrDefault() <= 0.00M).Select(n => n.SERIAL_NO).ToList();

            if (unlinkedSerialNos.Count > 0)
            {
                throw new BusinessException($"{string.Format(C.R("入库单[{0}]序列号[{1}]没有对应的入库明细"), receiptId, unlinkedSerialNos.Plain())}");
            }
        }


        /// <summary>
        /// 手持收货
        /// </summary>
        /// <param name="receiptId">入库单id</param>
        /// <param name="skuId">收货sku_id</param>
        /// <param name="lotInfo">批次属性</param>
        /// <param name="options">入库参数设置</param>
        /// <param name="serialNos">收货序列号集合</param>
        /// <param name="completedFunc">最终提交回调函数</param>
        /// <param name="serialEntities">序列号实体</param>
        /// <param name="additionalSerialProcess">序列号额外处理方法</param>
        /// <remarks>
        /// 开放方法，使用委托方式替换内部组件
        /// </remarks>
        public void ManualReceiving(string receiptId, string skuId, LotAttributeInfo lotInfo = null,
            ReceiptOptions options = null, List<string> serialNos = null, Action completedFunc = null, List<SerialEntity> serialEntities = null, Action<List<SerialDetail>> additionalSerialProcess = null)
        {
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            // This receipt lock is keyed by skuId as well as receiptId and uses RetryOneTimes,
            // unlike the whole-receipt NoWait lock in Receiving(string).
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                using (var queslmSerial = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialReceiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
                {
                    queslmSerial.SetWhId(CommonMethod.GetWhGid(Unity));

                    // Register comes first because GetOrder reads the receipt header from the
                    // cache; when GetOrder returns null, the serial supplement block is skipped.
                    relatedData.Register(receiptId);

                    //序列号补充
                    if (options != null && options.IsSerialReceiving && relatedData.GetOrder() != null)
                    {
                        // When no serial numbers are passed, the distinct SERIAL_NO values of
                        // serialEntities are used instead; if both are null, serialNos stays null.
                        if (serialNos == null || !serialNos.Any())
                        {
                            serialNos = serialEntities?.Select(n => n.SERIAL_NO).Distinct().ToList();
                        }

                        //初始化
                        var order = relatedData.GetOrder();
                        serialService.Init(order.OWNER_ID, skuId, order.SKU_OWNER_ID);

                        //支持手工收序列号商品和指定不检查
                        if (serialService.IsSerialSku() || (options != null && options.IsIgnoreSerialSkuCheck))
                        {
                            // The numbers are checked against the SKU before the serial lock is
                            // taken.
                            serialService.CheckHasSerialNo(skuId, serialNos);
                            queslmSerial.Lock();
                        }
                        else
                        {
                            // For a non-serial SKU, the caller's options object is changed in
                            // place. This turns serial receiving off for the rest of this call and
                            // for any later use of the same options instance.
                            options.IsSerialReceiving = false;
                        }
                    }

                    // Lines in Cancelled or Closed status are left out when the SKU's lines are
                    // registered in the cache.
                    var invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));

                    var processData = generate.GetProcessData();
                    CheckHasRdhs(processData);

                    processor.InitProcess(options);
                    processor.SetCustomizeProcess(customizeProcess);

                    if (lotInfo != null)
                    {
                        processor.SetLotAttributeInfo(lotInfo);
                    }

                    // Commits are prohibited only after the checks and the processor setup, just
                    // before preReceivingProcess runs.
                    UnitOfWorkWrap.ProhibitCommit();

                    preReceivingProcess?.Exceute();
                    processor.SetProcessData(processData);
                    processor.Exceute(receiptId);

                    if (options != null && options.IsSerialReceiving)
                    {
                        // Without entities, each serial number becomes one entity with pack
                        // quantity 1, so ["S1", "S2"] becomes two entries of 1.
                        if (serialEntities == null)
                        {
                            serialEntities = new List<SerialEntity>();
                            serialNos.ForEach(n =>
                            {
                                decimal packQty = 1;
                                serialEntities.Add(new SerialEntity()
                                {
                                    SERIAL_NO = n,
                                    PACK_QTY = packQty
                                });
                            });
                        }

                        // Grouping by SERIAL_NO before ToDictionary sums repeated numbers instead
                        // of failing. Entities S1 with 1 and S1 with 2 give S1 → 3, and Sum skips
                        // null pack quantities.
                        Dictionary<string, decimal> serialMap = serialEntities.GroupBy(n => n.SERIAL_NO).ToDictionary(n => n.Key, n => n.Sum(v => v.PACK_QTY).GetValueOrDefault());
                        var details = serialService.GenerateDetails(processor.Data, serialMap, options.SerialUdf, options.SerialFrom);

                        // The optional callback runs on the generated details before they are
                        // handed to the serial service.
                        additionalSerialProcess?.Invoke(details);
                        serialService.SetProcessData(details);
                        serialService.Receiving();
                    }

                    additionalProcess?.Exceute(processor.Data);

                    // The two branches differ in which Commit is used and where the follow-up flow
                    // runs. A non-null completedFunc replaces the default callback on both
                    // branches, so this method then starts no ReceivingDoNextAutoExecFlowSync
                    // itself.
                    if (options != null && options.IsSyncCreateQcOrPutaway)
                    {
                        // The default callback runs the follow-up flow synchronously on the
                        // current Unity, passing the options and the suggest-loc process.
                        AppServiceCommon.Commit(completedFunc != null ? completedFunc : () =>
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(Unity, receiptId, processor.Data, putawayDetailSuggestLocProcess, options);
                        }, this);

                        // The event log task starts after AppServiceCommon.Commit returns and
                        // outside its callback, so it is queued even when completedFunc is
                        // supplied.
                        new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    }
                    else
                    {
                        // Here the default callback moves both the follow-up flow and the event
                        // log into a background task, and the flow gets neither options nor a
                        // suggest-loc process.
                        this.Commit(completedFunc != null ? completedFunc : () =>
                        {
                            new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                            {
                                CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptId, processor.Data);
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });

                        });
                    }
                }
            }
            finally
            {
                qlm?.Dispose();
            }
        }


        /// <summary>
        /// 手持收货
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <param name="skuId"></param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        /// <param name="serialNos"></param>
        public void ManualReceiving(List<string> receiptIds, string skuId, LotAttributeInfo lotInfo = null, ReceiptOptions options = null, List<string> serialNos = null)
        {
            // This overload resolves the processor from Unity and ignores any processor set
            // through SetReceivingProcessor. The one instance serves every receipt in the list.
            var processor = Unity.Resolve<ReceivingProcessor>();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            // The manager is created without a receipt id and is pointed at each receipt in turn
            // below.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));

                foreach (var receiptId in receiptIds)
                {
                    // Init points the manager at this receipt and SKU and Lock follows, so every
                    // receipt goes through Init and Lock before any data is loaded.
                    qlm.Init(receiptId, skuId: skuId);
                    qlm.Lock();
                }

                processor.InitProcess(options);
                processor.SetCustomizeProcess(customizeProcess);

                var receips = new List<receipt>();
                // Fill is handed the empty receips list, which CheckOwnerUnqiue reads next; the
                // other arguments are null or empty lists.
                relatedData.Fill(receiptIds, receips, null, null, null, null, new List<receipt_process>(),new List<receipt_process_list>(), null, null);

                // Throws when the receipts have more than one owner; the serial step below relies
                // on the first receipt's owner.
                CheckOwnerUnqiue(receips);

                using (var queslmSerial = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialReceiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
                {
                    queslmSerial.SetWhId(CommonMethod.GetWhGid(Unity));
                    // Unlike the single-receipt overload, IsIgnoreSerialSkuCheck is not consulted
                    // here. A non-serial SKU turns serial receiving off on the caller's options.
                    if (options != null && options.IsSerialReceiving && receips.Count > 0)
                    {
                        var order = receips.First();
                        serialService.Init(order.OWNER_ID, skuId, order.SKU_OWNER_ID);
                        if (serialService.IsSerialSku())
                        {
                            serialService.CheckHasSerialNo(skuId, serialNos);
                            queslmSerial.Lock();
                        }
                        else
                        {
                            options.IsSerialReceiving = false;
                        }
                    }

                    UnitOfWorkWrap.ProhibitCommit();

                    preReceivingProcess?.Exceute();

                    List<receipt_detail_history> data = new List<receipt_detail_history>();

                    foreach (var receiptId in receiptIds)
                    {
                        relatedData.Register(receiptId);

                        // GetProcessData is called once per receipt, right after Register for that
                        // receipt. Each call's result must be non-empty, or the whole call throws
                        // before Commit.
                        var processData = generate.GetProcessData();
                        CheckHasRdhs(processData, receiptId);

                        if (lotInfo != null)
                        {
                            // Lot info is reapplied to the shared processor before each receipt.
                            processor.SetLotAttributeInfo(lotInfo);
                        }

                        processor.SetProcessData(processData);
                        processor.Exceute(receiptId);

                        // data collects each receipt's processor.Data, so the serial step,
                        // additionalProcess and the callback see all receipts together.
                        data.AddRange(processor.Data);
                    }

                    if (options != null && options.IsSerialReceiving)
                    {
                        // Serial details are generated once from all receipts' rows with the plain
                        // serial number list, not from a pack-quantity map.
                        var details = serialService.GenerateDetails(data, serialNos);
                        serialService.SetProcessData(details);
                        serialService.Receiving();
                    }

                    additionalProcess?.Exceute(data);

                    // In the background task, the event log and the follow-up flows each have
                    // their own try/catch that only logs the message. A failure in the first
                    // therefore does not stop the second, and the flow runs once per RECEIPT_ID in
                    // data.
                    this.Commit(() =>
                    {
                        new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                        {
                            try
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                                LogEx.LogError("消息写入完成");
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogError("SendEventLog出现异常:" + ex.Message);
                            }

                            try
                            {
                                foreach (var receiptHistoryIds in data.GroupBy(m => m.RECEIPT_ID))
                                {
                                    CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptHistoryIds.Key, receiptHistoryIds.ToList());
                                }
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogError("ReceivingDoNextAutoExecFlowSync出现异常:" + ex.Message);
                            }
                        });
                    });
                }
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// Differs from the overload above in calling GetProcessData once for all receipts and
        /// splitting the result by RECEIPT_ID. Receipts that get no rows are locked and loaded but
        /// not received, and an empty result throws.
        /// </summary>
        public void ManualReceivingNew(List<string> receiptIds, string skuId, LotAttributeInfo lotInfo = null, ReceiptOptions options = null, List<string> serialNos = null)
        {
            var processor = Unity.Resolve<ReceivingProcessor>();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));

                foreach (var receiptId in receiptIds)
                {
                    qlm.Init(receiptId, skuId: skuId);
                    qlm.Lock();
                }

                processor.InitProcess(options);
                processor.SetCustomizeProcess(customizeProcess);

                var receips = new List<receipt>();
                relatedData.Fill(receiptIds, receips, null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), null, null);

                CheckOwnerUnqiue(receips);

                using (var queslmSerial = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialReceiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
                {
                    queslmSerial.SetWhId(CommonMethod.GetWhGid(Unity));
                    if (options != null && options.IsSerialReceiving && receips.Count > 0)
                    {
                        var order = receips.First();
                        serialService.Init(order.OWNER_ID, skuId, order.SKU_OWNER_ID);
                        if (serialService.IsSerialSku())
                        {
                            serialService.CheckHasSerialNo(skuId, serialNos);
                            queslmSerial.Lock();
                        }
                        else
                        {
                            options.IsSerialReceiving = false;
                        }
                    }
                    UnitOfWorkWrap.ProhibitCommit();

                    preReceivingProcess?.Exceute();

                    //获取入库单对应的数据
                    var processData = generate.GetProcessData();
                    // No receipt id is passed, so the message for an empty result names no
                    // receipt.
                    CheckHasRdhs(processData);

                    List<receipt_detail_history> data = new List<receipt_detail_history>();

                    // Example: rows for R1, R2, R1 give groups R1 with two rows and R2 with one,
                    // processed in order of first appearance, each right after Register for its
                    // receipt.
                    foreach (var historyDatas in processData.GroupBy(n => n.RECEIPT_ID))
                    {
                        var receiptId = historyDatas.Key;
                        relatedData.Register(receiptId);

                        if (lotInfo != null)
                        {
                            processor.SetLotAttributeInfo(lotInfo);
                        }

                        processor.SetProcessData(historyDatas.ToList());
                        processor.Exceute(receiptId);

                        data.AddRange(processor.Data);
                    }

                    if (options != null && options.IsSerialReceiving)
                    {
                        // SerialFrom is passed but SerialUdf is not; the first multi-receipt
                        // overload passes neither.
                        var details = serialService.GenerateDetails(data, serialNos, null, options?.SerialFrom);
                        serialService.SetProcessData(details);
                        serialService.Receiving();
                    }

                    additionalProcess?.Exceute(data);

                    this.Commit(() =>
                    {
                        new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                            // Unlike the other multi-receipt overload, the event log and the flows
                            // are not wrapped in try/catch here.
                            foreach (var receiptHistoryIds in data.GroupBy(m => m.RECEIPT_ID))
                            {
                                CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptHistoryIds.Key, receiptHistoryIds.ToList());
                            }
                        });
                    });
                }
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// Counts distinct OWNER_ID values: an empty list or a single owner passes, while two or
        /// more owners throw a BusinessException.
        /// </summary>
        private void CheckOwnerUnqiue(List<receipt> receips)
        {
            if (receips.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
            {
                throw new BusinessException(string.Format(C.R("入库单存在多个货主")));
            }
        }


        /// <summary>
        /// 取消收货
        /// </summary>
        /// <param name="id"></param>
        /// <param name="guids"></param>
        /// <param name="lineIds"></param>
        /// <param name="options"></param>
        public void CancelReceving(string id, List<decimal> lineIds, List<string> guids, ReceiptOptions options = null)
        {
            var processor = Unity.Resolve<ReceivingProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            // With no line ids the whole receipt is locked by id; otherwise lockStr is null and
            // each line is locked separately below.
            var lockStr = lineIds == null || !lineIds.Any() ? id : null;
            // The lock name is the method name, and RetyThreeTimes applies when the whole receipt
            // is locked.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(CancelReceving), lockStr, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));

                if (!string.IsNullOrEmpty(lockStr))
                {
                    qlm.Lock();
                }
                else
                {
                    foreach (var lineId in lineIds)
                    {
                        // Each line lock uses RetryOneTimes. For lineIds [1, 2] the manager is
                        // initialised and locked twice, once per line of this receipt.
                        qlm.Init(id, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        qlm.Lock();
                    }
                }

                relatedData.Register(id);

                // The filter starts with RECEIPT_ID == id, and each non-empty list of line ids or
                // GUIDs adds a Contains condition on its column.
                var lambda = new DefaultLambdaExpression<receipt_detail_history>(n => n.RECEIPT_ID == id);
                if (!StringHelper.IsEmpty(lineIds))
                {
                    lambda.Contains(nameof(receipt_detail_history.RECEIPT_LINE_ID), lineIds);
                }

                if (!StringHelper.IsEmpty(guids))
                {
                    lambda.Contains(nameof(receipt_detail_history.GUID), guids);
                }

                var expression = lambda.GetExpression();

                // The expression is compiled to a delegate and applied to the receipt's histories
                // held in relatedData.
                var rdhs = relatedData.GetRDHs(expression.Compile());

                // An empty match throws before ProhibitCommit or any processor call.
                if (!rdhs.Any())
                {
                    throw new BusinessException("没有需要取消收货的数据");
                }

                processor.InitProcess(options);
                // The receipt's header and receiving step follow its lines, as on Receiving.
                processor.SetIsUpdateOrder(true);

                UnitOfWorkWrap.ProhibitCommit();
                processor.SetCancelProcessData(rdhs);
                // Cancel works on the rows given to SetCancelProcessData and uses the receipt id
                // for the order side.
                processor.Cancel(id);

                // The extra processor gets the cancelled rows, not processor.Data.
                additionalProcess?.Exceute(rdhs);

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// 手持收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuIds"></param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        public void ManualReceiving(string receiptId, List<string> skuIds, LotAttributeInfo lotInfo = null, ReceiptOptions options = null)
        {
            var processor = Unity.Resolve<ReceivingProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var ownerInfoCache = Unity.Resolve<CacheOwnerInfo>();

            // The manager starts without a receipt id; each SKU gets its own Init and Lock on this
            // receipt.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                // When IsNolock from the base class is true, no lock is taken at all.
                if (!IsNolock)
                {
                    foreach (var skuId in skuIds)
                    {
                        qlm.Init(receiptId, skuId: skuId);
                        qlm.Lock();
                    }
                }

                relatedData.Register(receiptId);

                if (relatedData.GetOrder() != null)
                {
                    var order = relatedData.GetOrder();
                    // Outbound SKU info is cached for all SKUs up front under the SKU owner, or
                    // under the receipt owner when SKU_OWNER_ID is null. The AsPossible methods
                    // use the same fallback.
                    ownerInfoCache.CacheOutboundSkuInfos(order.SKU_OWNER_ID ?? order.OWNER_ID, skuIds.ToArray());
                }

                // In this overload ProhibitCommit comes before GetProcessData, and there is no
                // preReceivingProcess or serial step.
                UnitOfWorkWrap.ProhibitCommit();

                var processData = generate.GetProcessData();
                CheckHasRdhs(processData);

                processor.InitProcess(options);
                processor.SetCustomizeProcess(customizeProcess);

                if (lotInfo != null)
                {
                    processor.SetLotAttributeInfo(lotInfo);
                }
                processor.SetProcessData(processData);
                processor.Exceute(receiptId);

                additionalProcess?.Exceute(processor.Data);

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptId, processor.Data);
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// Throws only on an empty list. With a receipt id, the message gets a "{0}[{1}]" prefix
        /// filled with the translated RECEIPT_ID label and the id; without one, the format
        /// arguments have no placeholders to fill.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                var message = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    message = "{0}[{1}]" + message;
                }

                throw new BusinessException($"{string.Format(C.R(message), C.R("RECEIPT_ID"), receiptId)}");
            }
        }


        /// <summary>
        /// 尽可能收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="palletizedlineIds"></param>
        /// <returns></returns>
        public List<SyncResult> AutoReceivingAsPossible(string receiptId, List<decimal> lineIds = null, List<string> palletizedlineIds = null)
        {
            // The receipt is registered with filters, and then either the palletized path or the
            // detail path is chosen.
            var receiptRelatedData = Unity.Resolve<CacheReceiptRelatedData>();

            receiptRelatedData.Register(receiptId: receiptId,
                                     detailFilter: d => lineIds == null || lineIds.Contains(d.LINE_ID),
                                     lpnDetailFilter: p => palletizedlineIds == null || palletizedlineIds.Contains(p.LINE_ID),
                                     serialDetailFilter: s => lineIds == null || lineIds.Contains(s.RECEIPT_LINE_ID.Value)
                                     );

            // Only an IS_RECEIPT_PALLETIZED value of exactly "Y" takes the palletized path; any
            // other value takes the detail path.
            if (receiptRelatedData.GetOrderProcess().IS_RECEIPT_PALLETIZED == "Y")
            {
                return AutoPalletizedReceivingAsPossible(receiptRelatedData, palletizedlineIds);
            }
            return AutoDetailReceivingAsPossible(receiptRelatedData, lineIds);
        }

        public List<SyncResult> AutoDetailReceivingAsPossible(CacheReceiptRelatedData receiptRelatedData, List<decimal> lineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repository = Unity.Resolve<CrudRepositoryBase>();
            var processor = this.receivingProcessor ?? GetReceivingProcessor();

            var receiptId = receiptRelatedData.OrderId;
            // Lines in Cancelled or Closed status are excluded. A line counts as open only while
            // EXPECTED_QTY exceeds REJECTED_QTY + RECEIVED_QTY: with 10 expected and 1 rejected, 9
            // received is not open but 8 received is.
            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // This local generate shadows the field, so this path ignores SetGenerateProcess and
            // feeds its own quantity map per group.
            var generate = Unity.Resolve<DefaultReceivingGenerateDataProcess>();
            var inboundFunction = Unity.Resolve<InboundFunction>();

            // Arguments in order: receipt id, operation label, a query for the line ids to
            // process, a grouping of cached lines by SKU, a pre-step over the lines, a per-group
            // receiving delegate that returns a quantity, the processor, and whether lineIds was
            // null.
            return service.ReceiptProcessAsPossible<receipt_detail, decimal>(
                    receiptId,
                    "批量收货",
                    () =>
                    service.GetProcessLineIds<receipt_detail, decimal, decimal>(n =>
                                                                              n.RECEIPT_ID == receiptId
                                                                              && n.EXPECTED_QTY > n.REJECTED_QTY + n.RECEIVED_QTY
                                                                              && !invalidStatus.Contains(n.RECEIPT_STATUS_SC),
                                                                              q => q.LINE_ID, lineIds),
                    (lineIds) => receiptRelatedData.GetDetails().Where(w => lineIds.Contains(w.LINE_ID)).GroupBy(n => n.SKU_ID),
                    details =>
                    {
                        // With no lines there is nothing to cache; otherwise the distinct SKUs are
                        // cached under the SKU owner, falling back to the receipt owner.
                        if (!details.Any())
                        {
                            return;
                        }
                        var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
                        Unity.Resolve<CacheOwnerInfo>()
                            .CacheOutboundSkuInfos(receiptRelatedData.GetOrder().SKU_OWNER_ID ?? receiptRelatedData.GetOrder().OWNER_ID, skuIds);
                    },
                    data =>
                    {
                        // data is one SKU group, so its first line supplies the SKU owner and SKU
                        // for the lock key; the lock is disposed when the group finishes.
                        var model = data.First();
                        using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy
                            .GetQuantumLockManager("Receiving", model.SKU_OWNER_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: model.SKU_ID))
                        {
                            qlm.SetExpireTime(3 * 1000);
                            qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                            qlm.Lock();

                            // Each line of the group maps to the quantity GetDecReduce derives
                            // from its expected, rejected and received quantities; that map is
                            // what generate turns into process rows.
                            generate.SetDetailReceivedQtyMap(data.ToDictionary(k => k, v => CommonMethod.GetDecReduce(v.EXPECTED_QTY, v.REJECTED_QTY, v.RECEIVED_QTY)));
                            processor.SetProcessData(generate.GetProcessData());

                            // Order update and auto commit are switched off on the shared
                            // processor for each group, and they stay off for the groups after it.
                            processor.SetIsUpdateOrder(false);
                            processor.SetIsAutoCommit(false);
                            processor.Exceute(receiptId);

                            //处理序列号
                            inboundFunction.SerialReceiving(Unity, processor.Data, receiptRelatedData);

                            //自动上架收货
                            AddQcDataAndPutawayData(receiptRelatedData, processor.Data);

                            // TotalReceivingQty is handed back to ReceiptProcessAsPossible as this
                            // group's result.
                            return processor.TotalReceivingQty;
                        }
                    },
                    processor, lineIds == null);
        }

        public List<SyncResult> AutoPalletizedReceivingAsPossible(CacheReceiptRelatedData receiptRelatedData, List<string> lineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repository = Unity.Resolve<CrudRepositoryBase>();
            var inboundFunction = Unity.Resolve<InboundFunction>();
            var processor = this.receivingProcessor ?? GetReceivingProcessor();

            var receiptId = receiptRelatedData.OrderId;
            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            var generate = Unity.Resolve<DefaultReceivingGenerateDataProcess>();

            // The palletized path lists the receipt's LPN lines with IS_RECEIVED "N", optionally
            // limited to the given line ids, and groups the cached LPN rows by SKU.
            return service.ReceiptProcessAsPossible<receipt_detail_lpn, string>(
                   receiptId,
                   "码盘批量收货",
                   () =>
                   service.GetProcessLineIds<receipt_detail_lpn, string, string>(n =>
                                                                             n.RECEIPT_ID == receiptId && n.IS_RECEIVED == "N", q => q.LINE_ID, lineIds
                                                                             ),
                   (lineIds) => receiptRelatedData.GetRDLs().Where(w => lineIds.Contains(w.LINE_ID)).GroupBy(n => n.SKU_ID),
                   details => { if (!details.Any()) return; var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray(); Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(receiptRelatedData.GetOrder().SKU_OWNER_ID ?? receiptRelatedData.GetOrder().OWNER_ID, skuIds); },
                     data =>
                     {
                         var model = data.First();
                         // Unlike the detail path, this lock is keyed by the group's OWNER_ID
                         // rather than SKU_OWNER_ID.
                         using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy
                              .GetQuantumLockManager("Receiving", model.OWNER_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: model.SKU_ID))
                         {
                             qlm.SetExpireTime(3 * 1000);
                             qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                             qlm.Lock();

                             // Each LPN line is received for the quantity GetDecValue returns for
                             // its PALLETIZED_QTY.
                             generate.SetDetailReceivedQtyMap(data.ToDictionary(k => k, v => CommonMethod.GetDecValue(v.PALLETIZED_QTY)));

                             processor.SetProcessData(generate.GetProcessData());

                             processor.SetIsUpdateOrder(false);
                             processor.SetIsAutoCommit(false);
                             processor.Exceute(receiptId);

                             //处理序列号
                             inboundFunction.SerialReceiving(Unity, processor.Data, receiptRelatedData);

                             //自动上架收货
                             AddQcDataAndPutawayData(receiptRelatedData, processor.Data);

                             return processor.TotalReceivingQty;
                         }
                     }, processor, lineIds == null);
        }

        /// <summary>
        /// Runs inside each AsPossible receiving group after the processor and the serial step;
        /// null or empty rows do nothing.
        /// </summary>
        private void AddQcDataAndPutawayData(CacheReceiptRelatedData relatedData, List<receipt_detail_history> rdhDatas)
        {
            if (rdhDatas == null || !rdhDatas.Any())
            {
                return;
            }

            var op = relatedData.GetOrderProcess();
            var order = relatedData.GetOrder();

            // QC takes precedence over putaway: when both flags are "Y", only QC details are
            // created.
            if (op.IS_RECEIPT_QC == "Y")
            {
                Unity.Resolve<ReceiptQcAppService>().AutoCreateReceivingQcDetails(relatedData, rdhDatas);
            }
            else if (op.IS_RECEIPT_PUTAWAY == "Y")
            {
                // The putaway processor works on the shared relatedData and this service's
                // UnitOfWorkWrap with status checks ignored, and the details it creates are stored
                // back on relatedData.
                var putawayProcessor = Unity.Resolve<PutawayProcessor>();
                putawayProcessor.SetProcessData(relatedData, false);
                putawayProcessor.SetNewUnitofWork(this.UnitOfWorkWrap);
                putawayProcessor.SetIsProcessIgnoreStatus(true);
                relatedData.SetPutawayDetail(putawayProcessor.CreatePutaway(rdhDatas));
            }
        }

        /// <summary>
        /// 尽可能取消收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="palletizedlineIds"></param>
        /// <returns></returns>
        public List<SyncResult> AutoCancelReceivingAsPossible(string receiptId, List<decimal> lineIds = null, List<string> palletizedlineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var receiptRelatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var inboundFunction = Unity.Resolve<InboundFunction>();
            var processor = this.receivingProcessor ?? GetReceivingProcessor();

            // No serial filter is registered for cancelling, unlike AutoReceivingAsPossible.
            receiptRelatedData.Register(receiptId: receiptId,
                detailFilter: d => lineIds == null || lineIds.Contains(d.LINE_ID),
                lpnDetailFilter: p => palletizedlineIds == null || palletizedlineIds.Contains(p.LINE_ID)
                );

            // Items are history GUIDs; the matching cached histories are grouped by SKU, and each
            // group is cancelled under its own lock.
            return service.ReceiptProcessAsPossible<receipt_detail_history, string>(
                    receiptId,
                    "取消收货",
                     () =>
                     {
                         var queryModel = new QueryModel();
                         // lineIds takes precedence: when both lists are given, only the line-id
                         // condition is added, and with neither, every history of the receipt is a
                         // candidate.
                         if (lineIds != null)
                         {
                             queryModel.Items.Add(new ConditionItem()
                             {
                                 Field = nameof(receipt_detail_history.RECEIPT_LINE_ID),
                                 Method = QueryMethod.In,
                                 Value = lineIds.ToArray()
                             });
                         }
                         else if (palletizedlineIds != null)
                         {
                             queryModel.Items.Add(new ConditionItem()
                             {
                                 Field = nameof(receipt_detail_history.RDL_LINE_ID),
                                 Method = QueryMethod.In,
                                 Value = palletizedlineIds.ToArray()
                             });
                         }

                         // The id-list argument is null; any restriction comes from queryModel.
                         return service.GetProcessLineIds<receipt_detail_history, string, string>(n =>
                             n.RECEIPT_ID == receiptId,
                             q => q.GUID,
                             null,
                             queryModel);
                     },
                    (guids) => receiptRelatedData.GetRDHs(guids.ToArray()).GroupBy(n => n.SKU_ID),
                    details =>
                    {
                        if (!details.Any()) return; var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray(); Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(receiptRelatedData.GetOrder().SKU_OWNER_ID ?? receiptRelatedData.GetOrder().OWNER_ID, skuIds);
                    },
                    data =>
                    {
                        // The group's first history supplies OWNER_ID and SKU_ID for the lock key.
                        var model = data.First();
                        using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy
                           .GetQuantumLockManager("Receiving", model.OWNER_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: model.SKU_ID))
                        {
                            qlm.SetExpireTime(3 * 1000);
                            qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                            qlm.Lock();

                            // Cancel runs per SKU group with order update and auto commit off, and
                            // TotalReceivingQty is returned as the group's result.
                            processor.SetCancelProcessData(data);
                            processor.SetIsUpdateOrder(false);
                            processor.SetIsAutoCommit(false);
                            processor.Cancel(receiptId);

                            return processor.TotalReceivingQty;
                        }
                    }, processor, lineIds == null);
        }

        /// <summary>
        /// 按收货记录取消收货
        /// </summary>
        /// <param name="rdhs"></param>
        /// <param name="options"></param>
        public void CancelRecevingWithRdhs(List<receipt_detail_history> rdhs, ReceiptOptions options = null)
        {
            // Cancels histories that may span several receipts. Every history row triggers an Init
            // and a Lock on its receipt and line before anything is loaded.
            var processor = Unity.Resolve<ReceivingProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            // The manager is created with a null OrderDetailAction list, cast to select that
            // overload, and is pointed at each row below.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(CancelReceving), (List<OrderDetailAction>)null))
            {
                // receiptGroups is a deferred GroupBy, so it is evaluated again at each of its
                // three uses; the groups stay the same as long as rdhs does not change.
                var receiptGroups = rdhs.GroupBy(x => x.RECEIPT_ID);
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));

                foreach (var receiptGroup in receiptGroups)
                {
                    var receiptId = receiptGroup.Key;
                    foreach (var rdh in receiptGroup.ToList())
                    {
                        qlm.Init(receiptId, rdh.RECEIPT_LINE_ID, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        qlm.Lock();
                    }
                }

                var receiptIds = receiptGroups.Select(x => x.Key).ToList();
                // All receipts are filled into the cache in one call, and each loop step below
                // then calls Register for its receipt.
                relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), null, null);

                processor.InitProcess(options);

                UnitOfWorkWrap.ProhibitCommit();
                preReceivingProcess?.Exceute();
                // Auto commit is switched off on the processor before the first Cancel.
                processor.SetIsAutoCommit(false);

                foreach (var receiptGroup in receiptGroups)
                {
                    relatedData.Register(receiptGroup.Key);
                    processor.SetCancelProcessData(receiptGroup.ToList());
                    processor.Cancel(receiptGroup.Key);
                }

                // The extra processor sees all input rows at once, not per receipt.
                additionalProcess?.Exceute(rdhs);

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
        }

        /// <summary>
        /// 一键收货上架
        /// </summary>
        /// <param name="operationKeys">操作Keys</param>
        /// <param name="putawayLoc">上架库位</param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        public void OneKeyReceivingPutaway(List<string> operationKeys, string putawayLoc, LotAttributeInfo lotInfo = null, ReceiptOptions options = null)
        {
            // Receives the generated rows and, for receipts with putaway enabled, also creates and
            // confirms putaway to one given location before the single Commit.
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var putawayProcessor = Unity.Resolve<PutawayProcessor>();
            var cmProcessor = Unity.Resolve<ConfirmProcessor>();
            var receiptProcessService = Unity.Resolve<IReceiptProcessService>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                // Each operation key gets its own lock with RetyThreeTimes, which replaces the
                // NoWait the manager was created with.
                foreach (var operationKey in operationKeys)
                {
                    qlm.Init(operationKey, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlm.Lock();
                }

                var processData = generate.GetProcessData();
                CheckHasRdhs(processData);

                // Rows are split by receipt into a dictionary. Example: rows for R1, R2, R1 give
                // R1 → two rows and R2 → one row.
                var receiptDatas = processData.GroupBy(p => p.RECEIPT_ID).ToDictionary(k => k.Key, v => v.ToList());
                relatedData.Fill(receiptDatas.Keys.ToList(), new List<receipt>(), null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), null, null);

                UnitOfWorkWrap.ProhibitCommit();

                processor.InitProcess(options);
                processor.SetIsAutoCommit(false);

                foreach (var receiptData in receiptDatas)
                {
                    var receiptId = receiptData.Key;
                    relatedData.Register(receiptData.Key);

                    if (lotInfo != null)
                    {
                        processor.SetLotAttributeInfo(lotInfo);
                    }

                    processor.SetProcessData(receiptData.Value);
                    processor.Exceute(receiptId);
                    // The received rows go into the historys field, where ReceiptDetailHistorys
                    // exposes them after the call.
                    historys.AddRange(processor.Data);

                    // Putaway runs only when the current receipt's IS_RECEIPT_PUTAWAY is "Y"; a
                    // null order process skips it.
                    if (relatedData.GetOrderProcess()?.IS_RECEIPT_PUTAWAY == "Y")
                    {
                        putawayProcessor.SetIsAutoCommit(false);
                        putawayProcessor.SetProcessData(relatedData, false);
                        putawayProcessor.SetNewUnitofWork(this.UnitOfWorkWrap);
                        putawayProcessor.SetIsProcessIgnoreStatus(true);

                        relatedData.SetPutawayDetail(putawayProcessor.CreatePutaway(processor.Data));
                        List<putaway_detail> putawayDetails = relatedData.GetPutawayDetails();
                        // Throws before Commit when putaway creation produced no details.
                        CheckPutawayDetailsExists(putawayDetails);

                        // Every putaway detail of this receipt is mapped to the single putawayLoc
                        // given by the caller.
                        var locWithPutawayDetails = new Dictionary<List<putaway_detail>, string>
                        {
                            { putawayDetails, putawayLoc }
                        };
                        // Tasks built from the location map are stored on relatedData, and the
                        // confirm processor reads them from there.
                        List<putaway_task_detail> putawayTaskDetails = putawayProcessor.CreateTasks(locWithPutawayDetails, receiptId);
                        relatedData.SetPutawayTaskDetail(putawayTaskDetails);

                        // The confirm processor shares the cache, has auto commit disabled and
                        // does not ignore putaway details; it then confirms under
                        // relatedData.OrderId.
                        cmProcessor.SetRelatedData(relatedData);
                        cmProcessor.DisabledAutoCommit();
                        cmProcessor.SetProcessData(relatedData.GetPutawayTaskDetails());
                        cmProcessor.NotIgnorePutawayDetail();
                        cmProcessor.Exceute(relatedData.OrderId);
                    }
                }

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        private void CheckPutawayDetailsExists(List<putaway_detail> putawayDetails)
        {
            if (putawayDetails == null || !putawayDetails.Any())
            {
                throw new BusinessException(C.R("上架明细不存在,请检查!"));
            }
        }

        /// <summary>
        /// Collects the histories received by OneKeyReceivingPutaway and ReceivingPutaway;
        /// SetGenerateProcess replaces it with an empty list.
        /// </summary>
        private List<receipt_detail_history> historys;

        /// <summary>
        /// Returns the field itself, so callers see later appends.
        /// </summary>
        public List<receipt_detail_history> ReceiptDetailHistorys { get { return historys; } }


        /// <summary>
        /// 安卓收货
        /// </summary>
        /// <param name="operationKeys">操作Keys</param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        /// <param name="serialNos"></param>
        /// <remarks>
        /// 开放方法，使用委托方式替换内部组件
        /// </remarks>
        public void Receiving(List<string> operationKeys, LotAttributeInfo lotInfo = null, ReceiptOptions options = null, List<string> serialNos = null)
        {
            // Operation keys are locked instead of receipt ids, and receipts come from the
            // RECEIPT_ID values that the generated rows carry.
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var operationKey in operationKeys)
                {
                    qlm.Init(operationKey, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlm.Lock();
                }

                var data = new List<receipt_detail_history>();
                // preReceivingProcess runs before ProhibitCommit is first called, which happens
                // inside the per-receipt loop below.
                preReceivingProcess?.Exceute();

                //获取入库单对应的数据
                var processData = generate.GetProcessData();

                // If GetProcessData returns no rows, the loop body never runs, CheckHasRdhs is
                // never reached, and Commit is still called with an empty data list.
                foreach (var g in processData.GroupBy(p => p.RECEIPT_ID))
                {
                    relatedData.Register(g.Key);

                    // This repeats the filter the group already applied, so historyDatas holds the
                    // same rows as g.
                    var historyDatas = processData.Where(c => c.RECEIPT_ID == g.Key).ToList();

                    CheckHasRdhs(historyDatas, g.Key);
                    // InitProcess, SetCustomizeProcess and ProhibitCommit are all repeated for
                    // each receipt on the one processor.
                    processor.InitProcess(options);
                    processor.SetCustomizeProcess(customizeProcess);

                    if (lotInfo != null)
                    {
                        processor.SetLotAttributeInfo(lotInfo);
                    }

                    UnitOfWorkWrap.ProhibitCommit();

                    processor.SetProcessData(historyDatas);
                    processor.Exceute(g.Key);

                    // Serial receiving runs per receipt, against only that receipt's rows.
                    ReceivingSerial(g.Key, options, serialNos, processor.Data);

                    additionalProcess?.Exceute(processor.Data);

                    data.AddRange(processor.Data);
                }

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                        foreach (var receiptHistoryIds in data.GroupBy(m => m.RECEIPT_ID))
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptHistoryIds.Key, receiptHistoryIds.ToList());
                        }
                    });

                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// 多单收货
        /// </summary>
        /// <param name="receiptIds">入库单id集合</param>
        /// <param name="options">入库参数设置</param>
        /// <param name="serialNos">收货序列号集合</param>
        public void ManualReceiving(List<string> receiptIds, ReceiptOptions options = null, List<string> serialNos = null)
        {
            // No preReceivingProcess or lot info is used here. Receipts come from the generated
            // rows' RECEIPT_ID values, and receiptIds serves only for locking.
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var receiptId in receiptIds)
                {
                    // Each receipt lock is reinitialised with the NoWait condition.
                    qlm.Init(receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    qlm.Lock();
                }

                UnitOfWorkWrap.ProhibitCommit();

                var processData = generate.GetProcessData();
                var data = new List<receipt_detail_history>();

                foreach (var historyDatas in processData.GroupBy(c => c.RECEIPT_ID))
                {
                    relatedData.Register(historyDatas.Key);

                    // A group from GroupBy is never empty, so this check cannot fail here; an
                    // empty generate result makes the method commit without receiving.
                    CheckHasRdhs(historyDatas.ToList(), historyDatas.Key);
                    processor.InitProcess(options);
                    processor.SetCustomizeProcess(customizeProcess);

                    processor.SetProcessData(historyDatas.ToList());
                    processor.Exceute(historyDatas.Key);

                    ReceivingSerial(historyDatas.Key, options, serialNos, processor.Data);

                    additionalProcess?.Exceute(processor.Data);

                    data.AddRange(processor.Data);
                }

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                        foreach (var receiptHistoryIds in data.GroupBy(m => m.RECEIPT_ID))
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptHistoryIds.Key, receiptHistoryIds.ToList());
                        }
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// 新建入库单及明细并一键收货
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="relatedData"></param>
        /// <param name="options"></param>
        public void CreateReceiptOneKeyReceiving(List<string> ids, CacheReceiptRelatedData relatedData, ReceiptOptions options = null)
        {
            // Creates receipts and their lines and receives them before one Commit; ids are both
            // the lock keys and the inputs to generateReceiptProcess.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var id in ids)
                {
                    qlm.Init(id, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    qlm.Lock();
                }

                UnitOfWorkWrap.ProhibitCommit();

                // The receipt process service gets the options and the caller's relatedData once
                // and is reused for every id.
                var receiptProcessService = Unity.Resolve<IReceiptProcessService>();
                receiptProcessService.SetReceiptOptions(options);
                receiptProcessService.SetRelatedData(relatedData);

                var processor = Unity.Resolve<ReceivingProcessor>();
                processor.InitProcess(options);
                processor.SetCustomizeProcess(customizeProcess);
                // Auto commit is off on the one processor that serves every id.
                processor.SetIsAutoCommit(false);

                // This local shadows the historys field, so ReceiptDetailHistorys is not filled by
                // this method; the callback reads this local.
                var historys = new List<receipt_detail_history>();

                foreach (var id in ids)
                {
                    generateReceiptProcess.Init(id);
                    var receiptData = generateReceiptProcess.GetReceiptProcessData();
                    // An empty RECEIPT_ID means a new receipt is created from receiptData;
                    // otherwise the existing receipt is initialised.
                    if (string.IsNullOrEmpty(receiptData.RECEIPT_ID))
                    {
                        receiptProcessService.Create(receiptData);
                    }
                    else
                    {
                        receiptProcessService.Init(receiptData.RECEIPT_ID);
                    }

                    var receiptDetails = generateReceiptProcess.GetReceiptDetailProcessData();
                    receiptProcessService.CreateDetail(receiptDetails);
                    // The created details, lots and UDFs are put into relatedData before the
                    // processor runs.
                    relatedData.SetDetail(receiptProcessService.Details, receiptProcessService.DetailLots, receiptProcessService.DetailUdfs);

                    processor.SetProcessData(generateReceiptProcess.GetReceiptDetailHistoryProcessData());
                    // Exceute gets relatedData.OrderId rather than id.
                    processor.Exceute(relatedData.OrderId);
                    historys.AddRange(processor.Data);
                }

                additionalProcess?.Exceute(historys);

                this.Commit(() =>
                {
                    // With IsSyncCreateQcOrPutaway the per-receipt follow-up flow runs in the
                    // callback on the current Unity; otherwise the same per-receipt flow runs in
                    // the background task after the event log.
                    if (options != null && options.IsSyncCreateQcOrPutaway)
                    {
                        foreach (var receiptHistoryIds in historys.GroupBy(n => n.RECEIPT_ID))
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(Unity, receiptHistoryIds.Key, receiptHistoryIds.ToList(), putawayDetailSuggestLocProcess);
                        }
                    }

                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);

                        if (options == null || !options.IsSyncCreateQcOrPutaway)
                        {
                            foreach (var receiptHistoryIds in historys.GroupBy(n => n.RECEIPT_ID))
                            {
                                CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptHistoryIds.Key, receiptHistoryIds.ToList(), putawayDetailSuggestLocProcess);
                            }
                        }
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// 手持收货
        /// </summary>
        /// <param name="receiptId">入库单id</param>
        /// <param name="skuId">收货sku_id</param>
        /// <param name="lotInfo">批次属性</param>
        /// <param name="options">入库参数设置</param>
        /// <remarks>
        /// 开放方法，使用委托方式替换内部组件
        /// </remarks>
        public void ReceivingPutaway(string receiptId, string skuId, LotAttributeInfo lotInfo = null, ReceiptOptions options = null)
        {
            // Single-SKU receiving on one receipt that can also create, task and confirm putaway
            // before the single Commit.
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            var putawayProcessor = Unity.Resolve<PutawayProcessor>();
            var cmProcessor = Unity.Resolve<ConfirmProcessor>();

            // The receipt lock includes skuId and uses RetryOneTimes.
            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();
                using (var queslmSerial = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SerialReceiving", condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId))
                {
                    queslmSerial.SetWhId(CommonMethod.GetWhGid(Unity));

                    relatedData.Register(receiptId);

                    var invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));

                    var processData = generate.GetProcessData();
                    CheckHasRdhs(processData);

                    processor.InitProcess(options);
                    processor.SetCustomizeProcess(customizeProcess);

                    if (lotInfo != null)
                    {
                        processor.SetLotAttributeInfo(lotInfo);
                    }

                    UnitOfWorkWrap.ProhibitCommit();

                    preReceivingProcess?.Exceute();
                    processor.SetProcessData(processData);
                    processor.Exceute(receiptId);
                    // The received rows are appended to the historys field.
                    historys.AddRange(processor.Data);

                    // Putaway needs both an IS_RECEIPT_PUTAWAY flag of "Y" and
                    // options.IsPutawayConfirm true; null options skip it.
                    if ((relatedData.GetOrderProcess()?.IS_RECEIPT_PUTAWAY == "Y") && options?.IsPutawayConfirm == true)
                    {
                        putawayProcessor.SetIsAutoCommit(false);
                        putawayProcessor.SetProcessData(relatedData, false);
                        putawayProcessor.SetNewUnitofWork(this.UnitOfWorkWrap);
                        putawayProcessor.SetIsProcessIgnoreStatus(true);

                        relatedData.SetPutawayDetail(putawayProcessor.CreatePutaway(processor.Data));
                        List<putaway_detail> putawayDetails = relatedData.GetPutawayDetails();
                        CheckPutawayDetailsExists(putawayDetails);

                        // Details are grouped by LOC, and each group's list becomes a key with its
                        // location as the value. Two details at L1 and one at L2 give two entries,
                        // so each task keeps its detail's own location.
                        Dictionary<List<putaway_detail>, string> locWithPutawayDetails = putawayDetails.GroupBy(a => a.LOC).ToDictionary(v => v.ToList(), k => k.Key);
                        List<putaway_task_detail> putawayTaskDetails = putawayProcessor.CreateTasks(locWithPutawayDetails, receiptId);
                        relatedData.SetPutawayTaskDetail(putawayTaskDetails);

                        // The confirm processor is set up the same way as in
                        // OneKeyReceivingPutaway and confirms under relatedData.OrderId.
                        cmProcessor.SetRelatedData(relatedData);
                        cmProcessor.DisabledAutoCommit();
                        cmProcessor.SetProcessData(relatedData.GetPutawayTaskDetails());
                        cmProcessor.NotIgnorePutawayDetail();
                        cmProcessor.Exceute(relatedData.OrderId);
                    }

                    additionalProcess?.Exceute(processor.Data);

                    this.Commit(() =>
                    {
                        new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    });
                }
            }
            finally
            {
                qlm?.Dispose();
            }
        }


        /// <summary>
        /// 创建明细并一键收货
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="generateProcessor"></param>
        /// <param name="lotInfo"></param>
        /// <param name="options"></param>
        public void CreateDetailAndOneClickConfirm(string receiptId, string skuId,
            IGenerateReceiptProcessor generateProcessor, LotAttributeInfo lotInfo = null, ReceiptOptions options = null)
        {
            // Creates the receipt header if needed, adds its lines and then receives the SKU
            // before one Commit.
            var receiptProcessService = Unity.Resolve<IReceiptProcessService>();
            var processor = this.receivingProcessor ?? GetReceivingProcessor();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();

            var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: skuId);
            try
            {
                qlm.SetWhId(CommonMethod.GetWhGid(Unity));
                qlm.Lock();

                UnitOfWorkWrap.ProhibitCommit();
                preReceivingProcess?.Exceute();

                // generateProcessor supplies the header with its ReceiptDetailList. The cast on
                // the next line throws if relatedData does not implement IUnitWorkCache; the ?.
                // only guards against null.
                var data = generateProcessor.GetProcessData();
                ((IUnitWorkCache)relatedData)?.EnableUnitWorkCache(); //使用缓存减少数据库操作

                receiptProcessService.SetRelatedData(relatedData);
                receiptProcessService.SetReceiptOptions(options);
                // With no RECEIPT_ID a receipt is created from data; Init then runs on
                // data.RECEIPT_ID either way.
                if (string.IsNullOrEmpty(data.RECEIPT_ID))
                {
                    receiptProcessService.Create(data);
                }

                receiptProcessService.Init(data.RECEIPT_ID);
                receiptProcessService.CreateDetail(data.ReceiptDetailList);
                receiptProcessService.UpdateSkuCount();

                // The receiptId argument is overwritten with data.RECEIPT_ID, so Exceute and the
                // callback use that id, while the lock was taken with the value passed in.
                receiptId = data.RECEIPT_ID;

                // Register uses the service's ReceiptId, and RegisterSku here applies no status
                // filter.
                relatedData.Register(receiptProcessService.ReceiptId);
                relatedData.RegisterSku(skuId);

                var processData = generate.GetProcessData();
                CheckHasRdhs(processData);

                processor.InitProcess(options);
                processor.SetCustomizeProcess(customizeProcess);

                if (lotInfo != null)
                {
                    processor.SetLotAttributeInfo(lotInfo);
                }

                processor.SetProcessData(processData);
                processor.Exceute(receiptId);

                additionalProcess?.Exceute(processor.Data);

                this.Commit(() =>
                {
                    new TaskContextWithWh(Unity).RunAsync(taskUnity =>
                    {
                        // In the task, the follow-up flow runs before the event log, with a null
                        // suggest-loc process.
                        CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, receiptId, processor.Data, null);
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            finally
            {
                qlm?.Dispose();
            }
        }

        /// <summary>
        /// Queues SendMessageProcess with code 2 on a TaskContextWithWh task. The message process
        /// is taken from the service's Unity, and the task's context is passed as the argument.
        /// </summary>
        private void SendChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                u =>
                {
                    Unity.GetPubMessageProcess().SendMessageProcess(2, u);
                });
        }

        /// <summary>
        /// Same pattern as SendChannel, with code 4.
        /// </summary>
        private void SendCompleteNoReceivedChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
              u =>
              {
                  Unity.GetPubMessageProcess().SendMessageProcess(4, u);
              });
        }

        /// <summary>
        /// Same pattern as SendChannel, with code 5.
        /// </summary>
        private void SendDoAsnStatusIsCompletedChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                u =>
                {
                    Unity.GetPubMessageProcess().SendMessageProcess(5, u);
                });
        }
    }
}
