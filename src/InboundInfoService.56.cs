/*
 * Receives goods against a receipt order and returns null on success or a message on failure.
 * Receiving feeds each receipt line and its history entries through one shared ReceivingProcessor.
 * If any line succeeds, it updates the receipt header, commits and sends the receiving message. It
 * may then run the next step automatically: putaway plus receiving QC, or whatever step the
 * processor reports. ManualReceivingWithLock takes a lock, then calls ManualReceiving, which loads
 * one line and wraps it as a one-entry dictionary for Receiving.
 */
using SCM.WMS7.DTO;
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.Log;
using Quantum.Applications.MessageManage;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Common.Utility;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WMSException;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <param name="detailLots">明细及批次属性</param>
        /// <param name="lotModels">批次属性Model</param>
        public string Receiving(IWmsWorkContext unity, string receiptId, Dictionary<receipt_detail, LotAttributeEditDTO> detailLots, List<ReceiptDetailHistoryEditDTO> detailrdhs, ReceivingParameter para, string opertionName, List<receipt_detail_lot> lotModels = null, CacheReceiptInfo receiptInfo = null, bool needWorkUnit = true)
        {
            LogEx.LogInfo("按订单收货开始");
            // Null or empty input returns null, which callers cannot tell apart from success;
            // nothing is initialized or written.
            if (detailLots == null || detailLots.Count() == 0)
            {
                return null;
            }
            // The receipt process service is set up for this receipt and its Receiving step runs
            // once, before any line is processed.
            var receiptProcessService = unity.Resolve<IReceiptProcessService>();
            receiptProcessService.Init(receiptId);
            receiptProcessService.Receiving();

            var processor = new ReceivingProcessor(unity);
            var repo = unity.Resolve<CrudRepositoryBase>();
            // One processor serves every line, so its options are set once; the ReloadAllDetails
            // delegate reloads every detail row of the order by RECEIPT_ID.
            processor.SetOptions(new ReceiptOptions
            {
                TrackDetail = true,
                ReloadAllDetails = _order => repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == _order.RECEIPT_ID, true, true)
            });
            var instance = unity.Resolve<InboundFunction>();
            var wmsUow = unity.Resolve<WMSUnitOfWork>();
            var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var receiptRepo = unity.Resolve<CrudRepository<receipt_process>>();
            // The receipt_process row is read before the loop, and its IS_RECEIPT_PUTAWAY and
            // IS_RECEIPT_PTQC flags later choose the automatic follow-up.
            var receiptModel = receiptRepo.GetByID(receiptId);

            bool flag = false;
            string errorMessage = null;
            List<receipt_detail_history> historyList = new List<receipt_detail_history>();
            LogEx.LogInfo("遍历批次开始");
            foreach (var dic in detailLots)
            {
                var detail = dic.Key;
                var lotDto = dic.Value;
                // Each line takes only the history DTOs whose receipt id and line id match it, so
                // unrelated entries in detailrdhs are ignored.
                List<ReceiptDetailHistoryEditDTO> rdhDtoList = detailrdhs.Where(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.RECEIPT_LINE_ID == detail.LINE_ID).ToList();
                // Lot models are optional; with none, or no match for this line, null is passed to
                // the processor.
                var lotModel = lotModels == null ? null : lotModels.FirstOrDefault(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.LINE_ID == detail.LINE_ID);

                LogEx.LogInfo("设置当前收货行数据开始");
                processor.SetProcessData(detail, lotModel, receiptInfo, false, needWorkUnit, false, false, false, false, false);
                LogEx.LogInfo("设置当前收货行数据结束");

                LogEx.LogInfo("设置当前收货的参数开始");
                // With no lot DTO, the overload taking a LotAttributeDTO is chosen by casting
                // null, so the call is not ambiguous.
                if (lotDto == null)
                {
                    processor.SetPara(false, para, opertionName, (LotAttributeDTO)null);
                }
                else
                {
                    processor.SetPara(lotDto, para, opertionName);
                }
                LogEx.LogInfo("设置当前收货的参数结束");
                // A failing line does not stop the loop, and only the first failure's message is
                // kept. With three lines where the second fails, lines one and three are still
                // received and flag is true.
                try
                {
                    LogEx.LogInfo("执行收货，收货数据" + rdhDtoList.JsonSerializer());
                    processor.Exceute(rdhDtoList);
                    LogEx.LogInfo("收货完毕");
                    if (!flag)
                    {
                        flag = true;
                    }
                    // The processor's Data is collected after each successful line; the list later
                    // becomes the input for putaway creation.
                    historyList.AddRange(processor.Data);
                }
                catch (Exception exce)
                {
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = exce.Message;
                    }

                }
            }
            LogEx.LogInfo("遍历批次结束");
            // If lines both succeed and fail, the receipt is still updated and committed. The
            // first failure surfaces only inside an automatic-flow error message; otherwise null
            // is returned.
            if (flag)
            {
                try
                {
                    LogEx.LogInfo("有成功的行更新主表开始");
                    // The header update and commit come before the receiving message, so the
                    // message is sent only after the data is saved. A failure here returns its
                    // message and skips the automatic flow.
                    processor.UpdateReceipt();
                    uow.Commit();
                    LogEx.LogInfo("有成功的行更新主表结束");
                    processor.SendReceivingMessage();
                }
                catch (Exception e)
                {
                    return e.Message;
                }
                LogEx.LogInfo("盘点是否需要自动执行下个流程开始");
                var autoFlow = processor.NextAutoExecFlow;
                // The automatic flow opens its own transaction only when the WMS context has none
                // active.
                bool inTrans = wmsUow.DataContext.Database.CurrentTransaction != null;
                // When both putaway and PTQC flags are "Y", this branch wins over
                // NextAutoExecFlow. It always opens its own transaction.
                if (receiptModel.IS_RECEIPT_PUTAWAY.Equals("Y") && !string.IsNullOrEmpty(receiptModel.IS_RECEIPT_PTQC) && receiptModel.IS_RECEIPT_PTQC.Equals("Y"))
                {
                    var autoFlowTrans = wmsUow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        var inboundInstance = unity.Resolve<InboundFunction>();
                        var commonInstance = unity.Resolve<InboundCommonMethod>();
                        // Putaway data is built from the histories received in this call. The
                        // wmsUow.Commit calls between steps flush work inside the still-open
                        // transaction.
                        var putawayDataList = inboundInstance.CreatePutaway(historyList, unity, wmsUow);
                        wmsUow.Commit();
                        inboundInstance.CreateReceivingQc(receiptModel.RECEIPT_ID, unity, "Y");
                        wmsUow.Commit();
                        inboundInstance.UpdateReceiptPTStatus(receiptModel.RECEIPT_ID, unity.Resolve<WHConfigQueryDTO>());
                        // The receipt status is advanced to Putaway before the transaction
                        // commits, so it commits together with the putaway and QC records.
                        commonInstance.UpdateReceiptStatus(receiptId, ReceiptStep.Putaway, false, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), unity.Resolve<WHConfigQueryDTO>(), unity, false);
                        wmsUow.Commit();
                        autoFlowTrans.Commit();
                        // Putaway tasks are generated only after the transaction commits, from the
                        // data CreatePutaway returned.
                        var puProcessor = new PutawayProcessor(unity);
                        puProcessor.SetProcessData(receiptId, false);
                        puProcessor.AutoGeneratePutawayTask(putawayDataList);
                    }
                    catch (Exception e)
                    {
                        // A rollback error is only logged at debug level, so the formatted message
                        // is still returned.
                        try
                        {
                            autoFlowTrans.Rollback();
                        }
                        catch (Exception rollbackEx)
                        {
                            LogEx.LogDebug(rollbackEx.Message);
                        }
                        // The message names the receiving and putaway steps. If some lines had
                        // failed earlier, resource InboundInfoService_000212 and a period are put
                        // before the exception text.
                        var msg = string.Format(C.R("InboundInfoService_000211"), C.R("BaseInfoService_000062"), C.R("BaseInfoService_000064"),
                            (!string.IsNullOrEmpty(errorMessage) ? C.R("InboundInfoService_000212") + "." + e.Message : e.Message) ?? "");
                        return msg;
                    }
                    finally
                    {
                        // The event log is sent through ScopedTask.Run with its own resolved
                        // context, whether the flow succeeded or not.
                        ScopedTask.Run(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    }
                }
                else if (autoFlow != null)
                {
                    // Only a Qc step gets its own label; any other next step uses the same label
                    // as the putaway branch.
                    var nextFlowText = autoFlow == ReceiptStep.Qc ? C.R("InboundInfoService_000210") : C.R("BaseInfoService_000064");
                    var trans = default(IDbContextTransaction);
                    // transCommitted stops a rollback of an already committed transaction when
                    // task generation or QC creation fails afterwards.
                    var transCommitted = false;
                    if (!inTrans)
                    {
                        trans = wmsUow.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    }
                    try
                    {
                        LogEx.LogInfo("AutoExecuteNextFlowAfterReceiving开始");
                        // The helper runs the next step for the received histories and returns the
                        // putaway data used for task generation below.
                        var putawayDataList = AutoExecuteNextFlowAfterReceiving(unity, wmsUow, receiptId, autoFlow.Value, instance, historyList, receiptModel.IS_RECEIPT_PTQC);
                        uow.Commit();
                        LogEx.LogInfo("AutoExecuteNextFlowAfterReceiving结束");
                        // A transaction started by the caller is left for the caller to commit or
                        // roll back.
                        if (!inTrans)
                        {
                            trans.Commit();
                            transCommitted = true;
                        }
                        LogEx.LogInfo("AutoGeneratePutawayTask开始");
                        var puProcessor = new PutawayProcessor(unity);
                        puProcessor.SetProcessData(receiptId, false);
                        puProcessor.AutoGeneratePutawayTask(putawayDataList);
                        LogEx.LogInfo("AutoGeneratePutawayTask结束");
                        // This branch runs only when the combined putaway-and-PTQC branch did not.
                        // Receiving QC is therefore created here after putaway tasks when the next
                        // step is Putaway and PTQC is "Y".
                        if (autoFlow.Value == ReceiptStep.Putaway && "Y".Equals(receiptModel.IS_RECEIPT_PTQC))
                        {
                            instance.CreateReceivingQc(receiptId, unity, "Y");
                            wmsUow.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        // Only a transaction this method opened, and has not yet committed, is
                        // rolled back.
                        if (!inTrans && !transCommitted)
                        {
                            trans.Rollback();
                        }
                        var msg = string.Format(C.R("InboundInfoService_000211"), C.R("BaseInfoService_000062")
                            , C.R(nextFlowText),
                            (!string.IsNullOrEmpty(errorMessage) ? C.R("InboundInfoService_000212") + "." + e.Message : e.Message) ?? "");
                        return msg;
                    }
                    finally
                    {
                        ScopedTask.Run(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                    }
                }
                LogEx.LogInfo("盘点是否需要自动执行下个流程结束");
            }
            else
            {
                // No line succeeded, so the first line's exception message is returned and nothing
                // is committed.
                return errorMessage;
            }
            // Null means received, with any automatic step done or not needed.
            return null;
        }

        public string ManualReceivingWithLock(IWmsWorkContext unity, ReceiptDetailHistoryEditDTO rdhDto, LotAttributeDTO lotAttrDto, string receiptId, decimal lineId, ReceivingParameter para)
        {
            // The lock is keyed by the "Receiving" function, the receipt id and the SKU, and
            // retries once. The using block disposes it when ManualReceiving returns or throws.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, rdhDto.SKU_ID))
            {
                // The warehouse id is set before Lock, so the lock is scoped to the current
                // warehouse.
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                return ManualReceiving(unity, rdhDto, lotAttrDto, receiptId, lineId, para);
            }
        }

        /// <summary>Manual receiving of one receipt line, looked up by receipt id and line id.</summary>
        public string ManualReceiving(IWmsWorkContext unity, ReceiptDetailHistoryEditDTO rdhDTO, LotAttributeDTO lotAttrDTO, string receiptId, decimal lineId, ReceivingParameter para = null)
            => ManualReceiving(unity, unity.Resolve<CrudRepository<receipt_detail>>().GetByID(receiptId, lineId), rdhDTO, lotAttrDTO, para, "手工收货");

        public string ManualReceiving(IWmsWorkContext unity, receipt_detail detail, ReceiptDetailHistoryEditDTO rdhDTO, LotAttributeDTO lotAttrDTO, ReceivingParameter para, string opertionName)
        {
            // A line that cannot be found returns null, the same value as a successful receipt.
            if (detail == null)
                return null;
            // A single-line receipt passes the given para, no lot models and no cached receipt
            // info, and it asks for the work unit.
            return Receiving(unity, detail.RECEIPT_ID, new Dictionary<receipt_detail, LotAttributeEditDTO>() { { detail, WmsAutoMapper.Mapper.Map<LotAttributeDTO, LotAttributeEditDTO>(lotAttrDTO) } }, new List<ReceiptDetailHistoryEditDTO>() { rdhDTO }, para, opertionName, null, null, true);
        }
    }
}
