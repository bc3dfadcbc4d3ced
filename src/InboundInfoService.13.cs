/*
 * Puts received goods away in one of two ways. ManualPutaway creates a single putaway task line
 * for one receipt line, with a caller-chosen location and quantity. AutoPutaway walks a list of
 * receipts and hands their putaway lines to InboundFunction.GeneratePutawayTask. Both resolve
 * their repositories and helpers from the work context returned by UnityTool.GetUnityContainer,
 * save through a unit of work and then refresh the receipt's putaway and overall status. Both
 * finish by passing a callback to ScopedTask.Run that restores the warehouse context and calls
 * SendPutawayTaskMessage, which writes an event log entry keyed by the receipt id.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.FillData;
using SCM.WMS7.Service.Common.Processor.InvSplicit;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Common.Processor.CheckData;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Quantum.FrameWorkCore.Metadata.ColumnMetadata;
using Quantum.FrameWorkCore.RefEx;
using Quantum.FrameWorkCore.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.DTO.Received;


namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库service类.
    /// 创建日期:2016-12-12
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 手动上架
        /// </summary>
        /// <param name="id">收货单Id</param>
        /// <param name="lineid">收货单明细Id</param>
        /// <param name="loc">建议上架库位</param>
        /// <param name="qty">上架数量</param>
        public string ManualPutaway(string id, string lineid, string loc, string qty, WHConfigQueryDTO wh = null, PutawayTaskOptions options = null, string fromguid="",string lpn="")
        {
            // Stays empty unless the transaction's catch appends an exception message, so an empty
            // return means the task line was saved.
            string result = string.Empty;
            // wh is passed by ref, so whatever value the call leaves in it is what later reaches
            // UpdateReceiptStatusAsync.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            WMSUnitOfWork uow = unity.Resolve<WMSUnitOfWork>();
            var PutawayCrud = unity.Resolve<CrudRepository<putaway_detail>>();
            var putawayTaskCrud = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            // function and inboundFuntion resolve the same type: function updates the putaway
            // status at the end, and inboundFuntion runs the receipt status check.
            var function = unity.Resolve<InboundFunction>();
            var common = unity.Resolve<InboundCommonMethod>();
            var invTrans = unity.Resolve<InvTransRecord>();
            var inboundFuntion = unity.Resolve<InboundFunction>();
            var crud_location = unity.Resolve<CrudRepository<location>>();
            var putawayprocess = unity.Resolve<IPutawayProcessService>();
            var crud = unity.Resolve<WMSCrudRepository>();
            var locService = unity.Resolve<ILocationService>();

            // Looked up by receipt id plus line number; lineid must convert to a decimal, or
            // Convert throws before any check runs.
            putaway_detail putawaymodel = PutawayCrud.GetByID(id, Convert.ToDecimal(lineid));
            // A closed putaway line returns a localized message at once, and nothing is written.
            if (putawaymodel.PT_STATUS_SC == PutawayStatus.Closed)
            {
                return C.R("VAS_000069");
            }

            // The default-rule processor is attached before the process is initialised.
            var ptdata = unity.Resolve<DataDefaultRulePutawayTaskDetailProcessor>();
            putawayprocess.SetDataDefaultRulePutawayTaskDetailProcessor(ptdata);

            // The process is prepared for this receipt, then given only this one putaway line,
            // then its tasks, all before the transaction calls SetPutawayTaskDetailDefalut.
            putawayprocess.Init(id);
            putawayprocess.InitPutAwayDetails(new List<putaway_detail>() { putawaymodel });
            putawayprocess.InitTasks();

            try
            {
                // Both checks turn any exception into the returned text, so a receipt not at the
                // putaway step or an appointment on loc ends the call before any write.
                inboundFuntion.CheckReceiptStatus(unity, putawaymodel.RECEIPT_ID, ReceiptStep.Putaway);
                unity.Resolve<IReceiptLocAppointmentService>().CheckLocIsAppointmented(loc);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            // The receipt is read with the same id, and its WH_ID is copied onto the new task
            // line.
            receipt receiptmodel = receiptCrud.GetByID(id);
            if (putawaymodel != null)
            {
                // Stock identity fields come from the putaway line, while SUGGEST_LOC, TO_LOC and
                // TO_LPN_LOC all take loc. fromguid and lpn replace FROM_GUID and TO_LPN_ID only
                // when they are non-empty; for example, lpn "" keeps the line's own LPN_ID.
                var ptdmodel = new putaway_task_detail
                {
                    WH_ID = receiptmodel.WH_ID,
                    GUID = Guid.NewGuid().ToString("N"),
                    RECEIPT_ID = putawaymodel.RECEIPT_ID,
                    PT_LINE_ID = putawaymodel.LINE_ID,
                    RECEIPT_LINE_ID = putawaymodel.RECEIPT_LINE_ID,
                    FROM_GUID = string.IsNullOrEmpty(fromguid) ? putawaymodel.FROM_GUID : fromguid,
                    FROM_TABLE = "",
                    PT_STATUS_SC = PutawayStatus.Processing,
                    OWNER_ID = putawaymodel.OWNER_ID,
                    SKU_OWNER_ID = putawaymodel.SKU_OWNER_ID,
                    SKU_ID = putawaymodel.SKU_ID,
                    SKU_NAME = putawaymodel.SKU_NAME,
                    PACK_ID = putawaymodel.PACK_ID,
                    UOM_ID = putawaymodel.UOM_ID,
                    EA_UOM_ID = putawaymodel.EA_UOM_ID,
                    PACK_QTY = putawaymodel.PACK_QTY,
                    LOT = putawaymodel.LOT,
                    KEY_LOT = putawaymodel.KEY_LOT,
                    PUTAWAY_QTY = Convert.ToDecimal(qty),
                    LOC = putawaymodel.LOC,
                    LPN_ID = putawaymodel.LPN_ID,
                    CASE_ID = putawaymodel.CASE_ID,
                    LOT_ATTR01 = putawaymodel.LOT_ATTR01,
                    LOT_ATTR02 = putawaymodel.LOT_ATTR02,
                    LOT_ATTR03 = putawaymodel.LOT_ATTR03,
                    LOT_ATTR04 = putawaymodel.LOT_ATTR04,
                    LOT_ATTR05 = putawaymodel.LOT_ATTR05,
                    LOT_ATTR06 = putawaymodel.LOT_ATTR06,
                    LOT_ATTR07 = putawaymodel.LOT_ATTR07,
                    LOT_ATTR08 = putawaymodel.LOT_ATTR08,
                    LOT_ATTR09 = putawaymodel.LOT_ATTR09,
                    LOT_ATTR10 = putawaymodel.LOT_ATTR10,
                    LOT_ATTR11 = putawaymodel.LOT_ATTR11,
                    LOT_ATTR12 = putawaymodel.LOT_ATTR12,
                    LOT_ATTR13 = putawaymodel.LOT_ATTR13,
                    LOT_ATTR14 = putawaymodel.LOT_ATTR14,
                    LOT_ATTR15 = putawaymodel.LOT_ATTR15,
                    LOT_ATTR16 = putawaymodel.LOT_ATTR16,
                    LOT_ATTR17 = putawaymodel.LOT_ATTR17,
                    LOT_ATTR18 = putawaymodel.LOT_ATTR18,
                    LOT_ATTR19 = putawaymodel.LOT_ATTR19,
                    LOT_ATTR20 = putawaymodel.LOT_ATTR20,
                    LOT_ATTR21 = putawaymodel.LOT_ATTR21,
                    LOT_ATTR22 = putawaymodel.LOT_ATTR22,
                    LOT_ATTR23 = putawaymodel.LOT_ATTR23,
                    LOT_ATTR24 = putawaymodel.LOT_ATTR24,
                    LOT_ATTR25 = putawaymodel.LOT_ATTR25,
                    LOT_ATTR26 = putawaymodel.LOT_ATTR26,
                    LOT_ATTR27 = putawaymodel.LOT_ATTR27,
                    LOT_ATTR28 = putawaymodel.LOT_ATTR28,
                    LOT_ATTR29 = putawaymodel.LOT_ATTR29,
                    LOT_ATTR30 = putawaymodel.LOT_ATTR30,
                    FACTORY_CODE = putawaymodel.FACTORY_CODE,
                    STORAGE_LOCATION = putawaymodel.STORAGE_LOCATION,
                    EXTERNAL_LOT = putawaymodel.EXTERNAL_LOT,
                    PRODUCE_DATE = putawaymodel.PRODUCE_DATE,
                    EXPIRE_DATE = putawaymodel.EXPIRE_DATE,
                    SKU_PROPERTY = putawaymodel.SKU_PROPERTY,
                    RECEIPT_DATE = putawaymodel.RECEIPT_DATE,
                    VENDOR_ID = putawaymodel.VENDOR_ID,
                    VOLUME = putawaymodel.VOLUME,
                    GROSS_WGT = putawaymodel.GROSS_WGT,
                    NET_WGT = putawaymodel.NET_WGT,
                    UNIT_PRICE = putawaymodel.UNIT_PRICE,
                    SUGGEST_LOC = loc,
                    TO_LOC = loc,
                    TO_LPN_LOC=loc,
                    TO_CASE_ID = putawaymodel.CASE_ID,
                    TO_KEY_LOT = putawaymodel.KEY_LOT,
                    TO_LOT = putawaymodel.LOT,
                    TO_LPN_ID =  string.IsNullOrEmpty(lpn) ?putawaymodel.LPN_ID:lpn,
                    ASSIGN_BY = "",
                    ASSIGN_DATE = DateTime.Now,
                    CONFIRM_BY = "",
                    CONFIRM_DATE = DateTime.Now,
                    GET_BY = "",
                    GET_DATE = DateTime.Now,
                    IS_ASSIGN = "",
                    IS_GET_TASK = "",
                    PRIORITY = "",
                    REQUIRED_PUTAWAY_DATE = DateTime.Now
                };
                // With options null, no device task flag is set.
                if (options!=null && options.IsCreateDeviceTask)
                {
                    ptdmodel.IS_CREATE_DEVICE_TASK = "Y";
                }
                // Both calls run before the location checks, so LocStrategyData and the insert see
                // the values they produce.
                CommonMethod.ConvertNULL(ptdmodel, true);
                AutoFillModelData(ptdmodel);

                // This throws a BusinessException instead of returning a message, and nothing here
                // catches it, so the caller receives it.
                if (crud_location.GetByID(ptdmodel.TO_LOC) == null)
                {
                    throw new BusinessException(C.R("InboundInfoService_000279"));
                }

                // Validates loc for a PUT using the task's quantity, target LPN and case, SKU,
                // owner, key lot and receipt. It runs before the transaction opens, so a rejection
                // leaves nothing written.
                locService.LocValidateCheck(loc, LocStrategyOperationType.PUT, LocStrategyBusinessType.PUT,
                    new LocStrategyData
                    {
                        Qty = ptdmodel.PUTAWAY_QTY,
                        LpnId = ptdmodel.TO_LPN_ID,
                        CaseId = ptdmodel.TO_CASE_ID,
                        SkuId = ptdmodel.SKU_ID,
                        OwnerId = ptdmodel.OWNER_ID,
                        Loc = ptdmodel.TO_LOC,
                        KeyLot = ptdmodel.KEY_LOT,
                        OrderId = ptdmodel.RECEIPT_ID
                    }
                );

                // The task insert, the inventory procedure, the putaway line changes and the
                // sku_loc upsert all run inside this one database transaction.
                var tran = uow.DataContext.Database.BeginTransaction();
                try
                {
                    putawayprocess.SetPutawayTaskDetailDefalut(putawaymodel, new List<putaway_task_detail> { ptdmodel });
                    crud.Insert(ptdmodel);
                    // Records the inventory effect of the new task as a PutawayTask operation for
                    // its putaway quantity.
                    invTrans.ExecuteSpInventory(uow, ptdmodel, "putaway_task_detail",
                        "Y", InvOperationType.PutawayTask, CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY), null);
                    // The putaway line's status and quantity are changed on the loaded entity
                    // before uow.Commit runs.
                    putawaymodel.PT_STATUS_SC = ProcessStatus.Processing;
                    // The quantity is cumulative per line: an existing PUTAWAY_QTY of 10 plus a
                    // manual qty of "5" gives 15.
                    putawaymodel.PUTAWAY_QTY = putawaymodel.PUTAWAY_QTY + ptdmodel.PUTAWAY_QTY;

                    // The SKU owner wins when set. For example, SKU_OWNER_ID "" with OWNER_ID "A"
                    // keys the sku_loc row on "A".
                    var ownerId = !string.IsNullOrEmpty(ptdmodel.SKU_OWNER_ID) ? ptdmodel.SKU_OWNER_ID : ptdmodel.OWNER_ID;
                    // One sku_loc row per SKU and owner holds the last putaway location, and it is
                    // created on first use.
                    var skuLoc = crud.Get<sku_loc>(p => p.SKU_ID == ptdmodel.SKU_ID && p.OWNER_ID == ownerId);
                    if (skuLoc == null)
                    {
                        skuLoc = new sku_loc
                        {
                            OWNER_ID = ownerId,
                            SKU_ID = ptdmodel.SKU_ID,
                            LAST_PT_LOC = ptdmodel.SUGGEST_LOC
                        };
                        AutoFillModelData(skuLoc);
                        crud.Insert(skuLoc);
                    }
                    else
                    {
                        skuLoc.LAST_PT_LOC = ptdmodel.SUGGEST_LOC;
                        crud.Update(skuLoc);
                    }

                    // The unit of work saves inside the open transaction first, then the
                    // transaction commits, so a failure in either leads to the rollback below.
                    uow.Commit();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // A failure is rolled back, and its message becomes the result. The status
                    // updates and the message task below still run.
                    tran.Rollback();
                    result += ex.Message;
                }
                finally
                {
                    tran.Dispose();
                }
            }

            // These run whether the save succeeded or not, so the receipt status reflects whatever
            // is in the database.
            function.UpdateReceiptPTStatus(receiptmodel.RECEIPT_ID);
            common.UpdateReceiptStatusAsync(receiptmodel.RECEIPT_ID, ReceiptStep.Putaway, wh);

            // 生成任务，推送MQ消息
            var task = new TaskContextWithWh(unity);
            // The TaskContextWithWh captured above is applied inside the callback by
            // SetTaskContext, before GetCurrentWorkContxt reads the work context that
            // SendPutawayTaskMessage uses.
            ScopedTask.Run(taskUnity =>
            {
                task.SetTaskContext();
                var taskWork = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                SendPutawayTaskMessage(taskWork, receiptmodel.RECEIPT_ID);
            });
            // An empty string on success, otherwise the exception text from the failed save.
            return result;
        }

        /// <param name="unity">依赖注入</param>
        /// <param name="receiptId">上架的订单Id</param>
        public void SendPutawayTaskMessage(IWmsWorkContext unity,string receiptId)
        {
            // The current login user and session id are read here, and the warehouse id comes from
            // the given context.
            var loginUser = Utility.GetLoginUser();
            string sessionId = Utility.GetUserSessionID();
            var whId = CommonMethod.GetWhGid(unity);

            // Logs a "WMS" event whose JSON payload holds receiptId and whId, with the receipt id
            // also passed as the bill id.
            MessageTool.SaveEventLog("WMS", "生成上架任务",
                new
                {
                    receiptId,
                    whId
                }.JsonSerializer(),
                loginUser,
                sessionId,
                billId: receiptId);
        }

        /// <summary>
        /// 自动上架
        /// </summary>
        /// <param name="ids">收货单Id</param>
        /// <param name="lineids">收货单明细Id</param>
        /// <param name="isSameSkuLpnToSameLoc">按照ASN上每个LPN原本的储位进行自动上架（整托上架优先同SKU同LPN分配到相同库位，整箱上架优先同SKU、同LPN、同箱按整箱PICK要求分配到相同库位）</param>
        /// <param name="isSameLpnToSameLoc">按照ASN上每个LPN原本的储位进行自动上架（按LPN+SKU+批次分配库位）</param>
        /// <returns>上架失败原因</returns>
        public List<SyncResult> AutoPutaway(string ids, string lineids, WHConfigQueryDTO wh = null, bool removeYFlagWhenError = false, bool isSameSkuLpnToSameLoc = false, bool isSameLpnToSameLoc = false)
        {
            // Collects one or more rows per receipt; IS_OK "Y" or "N" tells success, and ERROR_MSG
            // holds the reason.
            List<SyncResult> syncResults = new List<SyncResult>(); //返回结果
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh); //服务容器
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var putawaydetailCrud = unity.Resolve<CrudRepository<putaway_detail>>();
            var putawaytaskdetailCrud = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            var function = unity.Resolve<InboundFunction>();
            var common = unity.Resolve<InboundCommonMethod>();
            var inboundFuntion = unity.Resolve<InboundFunction>();

            // Splits on commas and drops empty entries, so "R1,,R2" yields R1 and R2. Each id is
            // wrapped in a one-element array and unwrapped again below.
            List<object[]> arrIDs = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s=> new object[]{ s}).ToList();
            // A single task context is captured once and reused by every receipt's message
            // callback.
            var task = new TaskContextWithWh(unity);
            foreach (var id in arrIDs)
            {
                string receiptid = id[0].ToString();
                receipt receiptmodel = receiptCrud.GetByID(receiptid);
                // An unknown receipt id ends the whole call with the results so far, so any later
                // ids are not processed.
                if (receiptmodel == null)
                {
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = receiptid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000170")
                    });
                    return syncResults;
                }

                try
                {
                    // A status check failure adds an "N" row and moves on to the next receipt.
                    inboundFuntion.CheckReceiptStatus(unity, receiptid, ReceiptStep.Putaway);
                }
                catch (Exception ex)
                {
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = receiptid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                    continue;
                }

                List<putaway_detail> putawaydetailList = new List<putaway_detail>();
                // Empty or "0" selects every New or Processing line of the receipt. Otherwise the
                // listed line numbers are used for every receipt, whatever their status.
                if (string.IsNullOrEmpty(lineids) || lineids.Equals("0"))
                {
                    putawaydetailList = putawaydetailCrud.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid)
                                                                          && (d.PT_STATUS_SC == PutawayStatus.New ||
                                                                          d.PT_STATUS_SC == PutawayStatus.Processing), true);
                }
                else
                {
                    // Each entry goes through Convert.ToInt32, so "3" becomes 3m, while a
                    // non-integer entry such as "3.5" throws outside any try.
                    var linelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                        .Select(s => new decimal(Convert.ToInt32(s))).ToList();
                    putawaydetailList = putawaydetailCrud.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) &&
                                                                          linelist.Contains(d.LINE_ID), true);
                }
                if (putawaydetailList != null && putawaydetailList.Count > 0)
                {
                    try
                    {
                        // All distinct SKUs are checked against the owner of the first line only.
                        inboundFuntion.CheckSkuEnableStatu(putawaydetailList.Select(p => p.SKU_ID).Distinct().ToList(),
                            putawaydetailList.FirstOrDefault().OWNER_ID, wh);
                        PutawayTaskInfo putawayTaskInfo = new PutawayTaskInfo();
                        putawayTaskInfo.UnityContainer = unity;
                        putawayTaskInfo.WH = wh;
                        putawayTaskInfo.PutawayDetailList = putawaydetailList;
                        // "putaway_task_detail" is passed as the generate type, with task
                        // generation switched on for this receipt.
                        putawayTaskInfo.GenerateType = "putaway_task_detail";
                        putawayTaskInfo.IsGenerateTask = true;
                        putawayTaskInfo.Receipt_Id = receiptid;


                        putawayTaskInfo.IsSameSkuLpnToSameLoc = isSameSkuLpnToSameLoc;
                        putawayTaskInfo.IsSameLpnToSameLoc = isSameLpnToSameLoc;

                        // When ptOptions is set, it supplies the unit-of-work wrapping and passage
                        // priority for generation.
                        if (ptOptions != null)
                        {
                            putawayTaskInfo.IsUnitOfWorkWrap = ptOptions.IsUnitOfWorkWrap;
                            putawayTaskInfo.PriorityPassage = ptOptions.PriorityPassage;
                        }

                        // Generation returns its own result rows, and removeYFlagWhenError is
                        // passed through unchanged.
                        var rst = function.GeneratePutawayTask(putawayTaskInfo, removeYFlagWhenError);
                        syncResults.AddRange(rst);
                        // The operation record gains the extra message key
                        // "BaseInfoService_000216" only when no line succeeded; the catch below
                        // uses that same form.
                        if (rst.Any(n => n.IS_OK == "Y"))
                        {
                            common.ReceiptOperationNew(receiptid, string.Empty, "BaseInfoService_000064", string.Empty, "InboundInfoService_000280", unity, uow);
                        }
                        else
                        {
                            common.ReceiptOperationNew(receiptid, "BaseInfoService_000216", "BaseInfoService_000064", string.Empty, "InboundInfoService_000280", unity, uow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged as info with its stack trace and as an error,
                        // then becomes an "N" row, and the loop continues.
                        LogEx.LogInfo(string.Format("自动上架失败:{0}堆栈{1}{2}", ex.Message, ex.StackTrace, ex.InnerException));
                        LogEx.LogError(ex);
                        syncResults.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = receiptid,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        common.ReceiptOperationNew(receiptid, "BaseInfoService_000216", "BaseInfoService_000064", string.Empty, "InboundInfoService_000280", unity, uow);
                    }
                    // Commits whether generation succeeded or failed, so the operation record
                    // written above is always saved.
                    uow.Commit(true);

                    // The putaway status is refreshed first, then the receipt status is read back
                    // into receiptmodel before the asynchronous status update.
                    function.UpdateReceiptPTStatus(receiptmodel.RECEIPT_ID, wh);
                    receiptmodel.RECEIPT_STATUS_SC =
                        common.GetReceiptStatus(receiptmodel.RECEIPT_ID, unity,null);
                    common.UpdateReceiptStatusAsync(receiptmodel.RECEIPT_ID, ReceiptStep.Putaway, wh);

                    // This checks the whole result list, including rows from earlier receipts, so
                    // an earlier success also sends a message for this receipt.
                    if (syncResults.Any(n => n.IS_OK == "Y"))
                    {
                        // 上架推送MQ消息
                        AutoFillModelData(receiptmodel);
                        // Same pattern as the manual path: the shared task context is restored
                        // inside the callback before the work context is read.
                        ScopedTask.Run(taskUnity =>
                        {
                            task.SetTaskContext();
                            var taskWork = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                            SendPutawayTaskMessage(taskWork, receiptmodel.RECEIPT_ID);
                        });
                    }
                }
                else
                {
                    // A receipt with no matching putaway lines gets a single "N" row, and nothing
                    // is generated for it.
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = receiptid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("InboundInfoService_000281")
                    });
                }

            }

            // Holds the rows from every receipt processed, in the order they were handled.
            return syncResults;
        }
    }
}
