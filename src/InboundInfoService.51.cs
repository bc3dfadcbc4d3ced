/*
 * Cancels receiving on inbound receipts and saves palletized (LPN) receiving rows. Both cancel
 * methods run the same flow per receipt: refuse closed, cancelled or EDI-synced receipts, and
 * receipts that fail the status check or the voucher-delete check. They then load the chosen
 * receipt_detail_history lines, split them by SKU and pass each group to CancelReceivingLines
 * together with one shared putaway-task list. When at least one line succeeds, the receipt status
 * and operation log are committed, matching billing vouchers are deleted, and a set IS_BILLING
 * flag is cleared. The save methods read setting SYS-ZC-00003 once, send each converted row to a
 * manual-palletizing routine, return failed rows with their messages and log one receipt
 * operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ResultClass;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Work;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.Other;
using SCM.WebWork.IService;
using SCM.WMS7.Service.Tools.QPS;
using SCM.Contract.Message.DTO;
using SCM.Contract.WebApi;
using Panda.DynamicWebApi.Attributes;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Interface.PGM;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools.Api.Sds;
using System.Net.Http;
using SCM.WMS7.Model.BaseModels;
using SCM.WMS7.DTO.Cache;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Work.Receipt;
using SCM.WMS7.DTO.Edit.Api;
using SCM.WMS7.Service.Tools.Api.Impor;
using SCM.WMS7.DTO.Cache.User;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Tools.Api.PGMMW;
using SCM.WMS7.Service.Common.QPSService;
using SCM.WMS7.Service.Tools.QPSClick;
using SCM.WMS7.Service.Tools.Api;
using SCM.WMS7.DTO.Interface.Reback;
using SCM.WMS7.Service.Tools.QPSClick.JsonOut;
using SCM.WMS7.Service.Tools.QPSClick.JsonIn;
using SCM.WMS7.DTO.Interface;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 根据单据取消收货
        /// </summary>
        /// <param name="id">单据ID</param>
        /// <param name="lineids">明细行ID</param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> PalletizedCancelReceiving(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            // One SyncResult is returned per outcome; a failed pre-check returns a single "N"
            // entry keyed by the receipt id and nothing is changed.
            var syncR = new List<SyncResult>();
            // strError starts empty and each early-return path appends to it only once, so
            // ERROR_MSG holds exactly one message.
            string strError = string.Empty;
            //取得当前工作上下文容器(Unity容器)
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            // The unit of work, repositories and helpers all come from the same container resolved
            // for wh, so the commit further down covers changes tracked through them.
            UnitOfWork<scmwmsContext> Uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<receipt> recRepository = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail_history> recdRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            InboundCommonMethod _inboundCommon = unity.Resolve<InboundCommonMethod>();
            InboundFunction _inboundAssit = unity.Resolve<InboundFunction>();
            receipt rec = new receipt();
            rec = recRepository.GetByID(id);
            // Closed or cancelled receipts are rejected before any line or voucher is touched.
            if (rec.RECEIPT_STATUS_SC == CommonStatus.Closed || rec.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
            {
                strError += C.R("InboundInfoService_000180");
                syncR.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = strError });
                return syncR;
            }
            //Edi收货不允许操作
            if (rec.IS_EDI_SYNC_FLG == SCMConstants.FLAG_Y)
            {
                // EDI-synced receipts are refused here, again before any data is changed.
                strError += C.R("InboundPalletizedService_Check2");
                syncR.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = strError });
                return syncR;
            }
            // Any exception thrown by the status check becomes an "N" result carrying the
            // exception message, so the caller gets a result list instead of an exception.
            try
            {
                //单据状态检查
                _inboundAssit.CheckReceiptStatus(unity, rec.RECEIPT_ID, ReceiptStep.Receiving, true);
            }
            catch (Exception ex)
            {
                strError += ex.Message;
                syncR.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = strError });
                return syncR;
            }


            // The voucher query is built twice with identical conditions: first to check whether
            // deletion is allowed, and later (sp1) to delete once the cancellation has succeeded.
            SearchParameters sp = new SearchParameters();
            // A page size of 9999 lets the check see the receipt's vouchers in one page rather
            // than only the first default page.
            sp.PageInfo.PageSize = 9999;
            // These three conditions share the OrGroup "ORDER_ID" and all match against the
            // receipt id. The business-type condition below has no group and lists both Storage
            // and Inbound.
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.Contains, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });
            var res = unity.Resolve<BillingService>().DeleteVoucherCheck(sp, wh);
            // An "N" from the check stops the whole cancellation and passes the billing service's
            // own message back unchanged.
            if (res.EXEC_RESULT == "N")
            {
                syncR.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = res.ERROR_MSG });
                return syncR;
            }
            List<receipt_detail_history> reclist = new List<receipt_detail_history>();
            // An empty lineids or the literal "0" means all history lines of the receipt;
            // otherwise only lines whose RDL_LINE_ID is in the list are cancelled.
            if (string.IsNullOrEmpty(lineids) || lineids.Equals("0"))
            {
                reclist = recdRepository.GetByQuery(d => d.RECEIPT_ID == id, true);
            }
            else
            {
                // RemoveEmptyEntries drops blanks, so "12,,15" becomes ["12","15"]; a trailing
                // comma adds no empty id.
                List<string> linelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                reclist = recdRepository.GetByQuery(d => d.RECEIPT_ID == id && linelist.Contains(d.RDL_LINE_ID), true);
            }
            List<putaway_task_detail> cancelTasks = new List<putaway_task_detail>();

            // Lines are grouped by SKU, and each group becomes one partition. For example, lines
            // (SKU A, id 1), (A, 3), (B, 2) give partitions [[A3, A1], [B2]].
            var sku = reclist.Select(s => s.SKU_ID).Distinct().ToList();
            var partitions = new List<object>();
            foreach (var item in sku)
            {
                // Within a SKU the lines are ordered by RECEIPT_LINE_ID descending, so the most
                // recently numbered receipt line is handled first.
                var lines = reclist.Where(w => w.SKU_ID == item).OrderByDescending(o => o.RECEIPT_LINE_ID).ToList();
                partitions.Add(lines);
            }
            // Each partition is handed to CancelReceivingLines through MultiTaskFactory, with
            // ThreadExecLimit applied to the partition list. The login user and session id are
            // read in the callback, and every call gets the same cancelTasks list and wh.
            var results = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<receipt_detail_history>(partitions), (item, index) => CancelReceivingLines(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), cancelTasks, wh), null);
            syncR.AddRange(results);

            //根据上架任务更新单据状态
            if (cancelTasks.Count > 0)
            {
                // The putaway status update takes its receipt id from the first collected task and
                // runs only when at least one task was collected.
                var task = cancelTasks.First();
                _inboundAssit.UpdateReceiptPTStatus(task.RECEIPT_ID);
                _inboundCommon.UpdateReceiptStatusAsync(task.RECEIPT_ID, ReceiptStep.Putaway, wh);
            }
            //根据收货更新单据状态
            if (syncR.Count > 0)
            {
                // A single "Y" result is enough to update the receipt status, log the operation
                // and commit; if every line failed, nothing below runs and only the per-line
                // results are returned.
                if (syncR.FirstOrDefault(s => s.IS_OK == "Y") != null)
                {
                    _inboundCommon.UpdateReceiptStatusAsync(rec.RECEIPT_ID, ReceiptStep.Receiving, wh);
                    // The operation log entry is written through the same unity and Uow, so it is
                    // committed together with the status updates on the next line.
                    _inboundCommon.ReceiptOperationNew(rec.RECEIPT_ID, string.Empty, "InboundInfoService_000155", "{1}", "InboundInfoService_000181", unity, Uow);

                    // The vouchers are deleted only after this commit, so the cancellation is
                    // already saved when the voucher deletion starts.
                    Uow.Commit(true);



                    // Same conditions as sp above; a fresh SearchParameters is built for the
                    // delete call.
                    SearchParameters sp1 = new SearchParameters();
                    sp1.PageInfo.PageSize = 9999;
                    sp1.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
                    sp1.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
                    sp1.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.Equal, Value = id, OrGroup = "ORDER_ID" });
                    sp1.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.Contains, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });
                    unity.Resolve<BillingService>().DeleteVoucher(sp1, wh);

                    // The billing flag is checked on the receipt loaded at the start of the
                    // method, not on a reloaded copy.
                    if (rec.IS_BILLING == SCMConstants.FLAG_Y)
                    {
                        //单据费用未计算                
                        using (var childCwc = UnityTool.GetCreateChildContainer(ref wh))
                        {
                            // A child container gives a separate repository and unit of work: the
                            // receipt is reloaded by id, IS_BILLING is set to N and committed
                            // there, and the child is disposed at the end of the using block.
                            var decRepo = childCwc.Resolve<CrudRepositoryBase>();
                            var unitOfWork = childCwc.Resolve<UnitOfWork<scmwmsContext>>();
                            var rRec = decRepo.GetByID<receipt>(id);
                            if (rRec != null)
                            {
                                rRec.IS_BILLING = SCMConstants.FLAG_N;
                                unitOfWork.Commit(true);
                            }
                        }
                    }
                }
            }
            // The list holds early-exit errors or the per-SKU results from CancelReceivingLines;
            // it is empty if no history lines matched.
            return syncR;
        }


        /// <summary>
        /// Runs the single-receipt cancel flow for each id in a comma-separated list, collecting
        /// all results in one list. The first receipt that fails a pre-check ends the call.
        /// </summary>
        public List<SyncResult> PalletizedCancelReceivingList(string id, string lineids, WHConfigQueryDTO wh = null)
        {
            var syncR = new List<SyncResult>();
            string strError = string.Empty;
            //取得当前工作上下文容器(Unity容器)
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<scmwmsContext> Uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<receipt> recRepository = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail_history> recdRepository = unity.Resolve<CrudRepository<receipt_detail_history>>();
            InboundCommonMethod _inboundCommon = unity.Resolve<InboundCommonMethod>();
            InboundFunction _inboundAssit = unity.Resolve<InboundFunction>();
            receipt rec = new receipt();
            // Ids are split with RemoveEmptyEntries, so "R1,,R2" processes R1 then R2, each with
            // its own checks, cancellation and commit.
            foreach (var receiptid in id.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                rec = recRepository.GetByID(receiptid);
                if (rec.RECEIPT_STATUS_SC == CommonStatus.Closed || rec.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                {
                    strError += C.R("InboundInfoService_000180");
                    syncR.Add(new SyncResult() { DATA_ID = receiptid, IS_OK = "N", ERROR_MSG = strError });
                    // Returning here stops at the first refused receipt. Earlier receipts have
                    // already gone through their commit step and keep their results in syncR;
                    // later ids are not processed.
                    return syncR;
                }
                //Edi收货不允许操作
                if (rec.IS_EDI_SYNC_FLG == SCMConstants.FLAG_Y)
                {
                    strError += C.R("InboundPalletizedService_Check2");
                    syncR.Add(new SyncResult() { DATA_ID = receiptid, IS_OK = "N", ERROR_MSG = strError });
                    return syncR;
                }
                try
                {
                    //单据状态检查
                    _inboundAssit.CheckReceiptStatus(unity, rec.RECEIPT_ID, ReceiptStep.Receiving, true);
                }
                catch (Exception ex)
                {
                    strError += ex.Message;
                    syncR.Add(new SyncResult() { DATA_ID = receiptid, IS_OK = "N", ERROR_MSG = strError });
                    return syncR;
                }


                SearchParameters sp = new SearchParameters();
                sp.PageInfo.PageSize = 9999;
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                sp.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.Contains, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });
                var res = unity.Resolve<BillingService>().DeleteVoucherCheck(sp, wh);
                if (res.EXEC_RESULT == "N")
                {
                    syncR.Add(new SyncResult() { DATA_ID = receiptid, IS_OK = "N", ERROR_MSG = res.ERROR_MSG });
                    return syncR;
                }
                List<receipt_detail_history> reclist = new List<receipt_detail_history>();
                // The same lineids filter is applied to every receipt in the list.
                if (string.IsNullOrEmpty(lineids) || lineids.Equals("0"))
                {
                    reclist = recdRepository.GetByQuery(d => d.RECEIPT_ID == receiptid, true);
                }
                else
                {
                    List<string> linelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                    reclist = recdRepository.GetByQuery(d => d.RECEIPT_ID == receiptid && linelist.Contains(d.RDL_LINE_ID), true);
                }
                // A fresh task list per receipt means the putaway status update below sees only
                // this receipt's tasks.
                List<putaway_task_detail> cancelTasks = new List<putaway_task_detail>();
                //取消收货，按SKU分组执行，并收集任务明细(上架任务)
                var sku = reclist.Select(s => s.SKU_ID).Distinct().ToList();
                var partitions = new List<object>();
                foreach (var item in sku)
                {
                    var lines = reclist.Where(w => w.SKU_ID == item).OrderByDescending(o => o.RECEIPT_LINE_ID).ToList();
                    partitions.Add(lines);
                }
                var results = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<receipt_detail_history>(partitions), (item, index) => CancelReceivingLines(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), cancelTasks, wh), null);
                // The start index marks where this receipt's results begin. For example, if an
                // earlier receipt left 2 results, the start is 2 and only entries from index 2 on
                // are tested for a "Y".
                int receiptResultStart = syncR.Count;
                syncR.AddRange(results);

                //根据上架任务更新单据状态
                if (cancelTasks.Count > 0)
                {
                    var task = cancelTasks.First();
                    _inboundAssit.UpdateReceiptPTStatus(task.RECEIPT_ID);
                    _inboundCommon.UpdateReceiptStatusAsync(task.RECEIPT_ID, ReceiptStep.Putaway, wh);
                }
                //根据收货更新单据状态
                if (syncR.Count > 0)
                {
                    // syncR collects results from all receipts so far. Only this receipt's own
                    // results are tested here.
                    if (syncR.Skip(receiptResultStart).FirstOrDefault(s => s.IS_OK == "Y") != null)
                    {
                        _inboundCommon.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Receiving, wh);
                        // Unlike the single-receipt method, string.Empty is passed here where that
                        // method passes "{1}".
                        _inboundCommon.ReceiptOperationNew(rec.RECEIPT_ID, string.Empty, "InboundInfoService_000155", string.Empty, "InboundInfoService_000181", unity, Uow);

                        // Each receipt commits on its own, so a failure on a later receipt does
                        // not undo this one.
                        Uow.Commit(true);



                        SearchParameters sp1 = new SearchParameters();
                        sp1.PageInfo.PageSize = 9999;
                        sp1.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_UDF10", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                        sp1.QueryModel.Items.Add(new ConditionItem() { Field = "PAYABLE_UDF10", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                        sp1.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_ORDER_ID", Method = QueryMethod.Equal, Value = receiptid, OrGroup = "ORDER_ID" });
                        sp1.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = QueryMethod.Contains, Value = new string[] { BillBusinessType.Storage, BillBusinessType.Inbound } });
                        unity.Resolve<BillingService>().DeleteVoucher(sp1, wh);

                        // rec is the receipt loaded in this iteration, so the flag tested belongs
                        // to receiptid.
                        if (rec.IS_BILLING == SCMConstants.FLAG_Y)
                        {
                            //单据费用未计算                
                            using (var childCwc = UnityTool.GetCreateChildContainer(ref wh))
                            {
                                var decRepo = childCwc.Resolve<CrudRepositoryBase>();
                                var unitOfWork = childCwc.Resolve<UnitOfWork<scmwmsContext>>();
                                var rRec = decRepo.GetByID<receipt>(receiptid);
                                if (rRec != null)
                                {
                                    rRec.IS_BILLING = SCMConstants.FLAG_N;
                                    unitOfWork.Commit(true);
                                }
                            }
                        }
                    }
                }
            }
            // Results from all processed receipts are returned in processing order.
            return syncR;
        }


        /// <summary>
        /// 容器收货
        /// 创建库存并生成托盘序列（LPN)
        /// </summary>
        /// <param name="id">单据ID</param>
        /// <param name="operation">为作业类型的ID</param>
        /// <param name="objectList"></param>
        /// <returns></returns>
        public List<object> SavePalletized(string id, string operation, List<object> objectList)
        {
            //取得当前工作上下文容器(Unity容器)
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            // Each entry added to errorList is a two-item list: the row as passed in, followed by
            // the non-empty string returned for it.
            List<object> errorList = new List<object>();

            // An empty input skips everything, including the operation log entry, and returns an
            // empty list.
            if (objectList.Count > 0)
            {
                bool Iso = false;
                //收货作业是否自动生成容器号 
                owner_work_setting SetData = CacheMethod.GetSetting("SYS-ZC-00003", string.Empty, unity);
                // The setting turns on Iso only when it exists, has a non-empty VALUE and that
                // VALUE equals FLAG_Y; a missing setting leaves it false.
                if (SetData != null && !string.IsNullOrEmpty(SetData.VALUE) && SetData.VALUE.Equals(SCMConstants.FLAG_Y))
                {
                    Iso = true;
                }
                foreach (var i in objectList)
                {
                    // A row that is not a ReceiptDetailLpnEditDTO gives null from the as-cast, and
                    // any row whose converted value is null is skipped without being reported in
                    // errorList.
                    ReceiptDetailLpnEditDTO edit = (i as ReceiptDetailLpnEditDTO).ToConvertValue<ReceiptDetailLpnEditDTO>(false, ConvertBindDataMode.CopyNew);
                    if (edit != null)
                    {
                        // Iso decides whether FLAG_Y or FLAG_N goes into the fifth argument; the
                        // other flag arguments are fixed. A non-empty return string is treated as
                        // this row's error.
                        string rLpn = SaveManualPalletized(edit, id, null, SCMConstants.FLAG_Y, Iso ? SCMConstants.FLAG_Y : SCMConstants.FLAG_N, SCMConstants.FLAG_N, SCMConstants.FLAG_Y);
                        if (!string.IsNullOrEmpty(rLpn))
                        {
                            // The row as passed in, not the converted copy, is stored with the
                            // message, so the caller can match the error to its own input.
                            errorList.Add(new List<object>() { i, rLpn });
                        }
                    }
                    
                }
                // The operation is logged once after all rows, even when some or all rows failed.
                ReceiptOperationNew(id, "InboundInfoService_000155", string.Empty, "InboundInfoService_000183", null, null);
            }
            return errorList;
        }

        /// <summary>
        /// 导入码盘(MIVETRO): as SavePalletized, each vReceiptDetailLpnEditDTO row goes through
        /// SaveManualPalletizedForMIVETRO; a failed row comes back as [row, message]
        /// </summary>
        public List<object> SavePalletizedForMIVETRO(string id, string operation, List<object> objectList)
        {
            // No wh is passed here, so the container is the default one for the current context,
            // as in SavePalletized.
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            List<object> errorList = new List<object>();
            if (objectList.Count > 0)
            {
                owner_work_setting setData = CacheMethod.GetSetting("SYS-ZC-00003", string.Empty, unity);
                // Same rule as SavePalletized: true only for a non-empty VALUE equal to FLAG_Y.
                bool iso = setData != null && !string.IsNullOrEmpty(setData.VALUE) && setData.VALUE.Equals(SCMConstants.FLAG_Y);
                foreach (var i in objectList)
                {
                    // Rows of any other type are dropped silently because the as-cast yields null.
                    vReceiptDetailLpnEditDTO edit = (i as vReceiptDetailLpnEditDTO).ToConvertValue<vReceiptDetailLpnEditDTO>(false, ConvertBindDataMode.CopyNew);
                    if (edit != null)
                    {
                        // The flag arguments match SavePalletized's call; only the row type and
                        // the routine differ.
                        string rLpn = SaveManualPalletizedForMIVETRO(edit, id, null, SCMConstants.FLAG_Y, iso ? SCMConstants.FLAG_Y : SCMConstants.FLAG_N, SCMConstants.FLAG_N, SCMConstants.FLAG_Y);
                        if (!string.IsNullOrEmpty(rLpn))
                        {
                            errorList.Add(new List<object>() { i, rLpn });
                        }
                    }
                }
                // One log entry per call, written after the loop regardless of how many rows
                // failed.
                ReceiptOperationNew(id, "InboundInfoService_000155", string.Empty, "InboundInfoService_000183", null, null);
            }
            // An empty list means no row returned an error message.
            return errorList;
        }
    }
}
