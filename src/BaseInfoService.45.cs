/*
 * Updates receipt appointment details from a batch of edited entries, and moves the receipts
 * behind them toward Arrival when an entry's operation status is 30. ExecAppoinment loads the
 * stored appointment details and receipt details, then looks up any given dock ids through the
 * SCMAMSClinet dock list. It then checks each entry, maps it onto its stored row and commits the
 * unit of work once per entry. Rows moved to status 30 are grouped by appointment id, and each
 * group yields one combined message model that a ScopedTask registers together with an operation
 * log (through WriteLogDetail) for each of its receipts. Afterwards receipts still below Arrival
 * get a status update, and ReceiptOperationNew runs once for each receipt id of the loaded
 * appointments.
 */
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TypeEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiDataDTO;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns Y when no entry fails a check and no exception escapes. It returns N with a
        /// message when the list is empty, when no stored detail matches, or when entries fail
        /// checks, and N with a transaction id after an exception. Entries that pass are committed
        /// one by one before any of these N results, so an N result can follow partial writes.
        /// </summary>
        public WebApiResult ExecAppoinment( List<ReceiptAppointmentDetailEditDTO> editdata, WHConfigQueryDTO wh)
        {
             // The warehouse config is passed by ref, so the call may replace it; the later
             // message step reads WH_ID and CustomerId from it.
             IWmsWorkContext unitOfWorkRepository = UnityTool.GetUnityContainer(ref wh);
             CrudRepository<receipt_appointment_detail> repReceiptAppointDetail = unitOfWorkRepository.Resolve<CrudRepository<receipt_appointment_detail>>();
             CrudRepository<receipt_detail> repReceiptDetail = unitOfWorkRepository.Resolve<CrudRepository<receipt_detail>>();
             CrudRepositoryBase repReceipt = unitOfWorkRepository.Resolve<CrudRepositoryBase>();
             InboundCommonMethod inboundCommonMethod = unitOfWorkRepository.Resolve<InboundCommonMethod>();
             UnitOfWork< scmwmsContext> uow = unitOfWorkRepository.Resolve<UnitOfWork<scmwmsContext>>();
            // With automatic change detection off, edits to tracked rows are saved only through
            // the explicit Update calls below.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;




            try
            {
                // A null list would throw here and reach the outer catch, which returns N with a
                // transaction id.
                if(editdata.Count == 0)
                {
                    return new WebApiResult() { EXEC_RESULT = TMSEnums.N.ToString(), ERROR_MSG = C.R("预约单号不能为空") };
                }
                List<string> showmessage = new List<string>();
                var appoinmentids = editdata.Select(s=>s.APPOINTMENT_ID).Distinct().ToList();
                // This loads every stored detail of the named appointments, including rows for
                // receipts that no entry edits.
                var apppintdetails = repReceiptAppointDetail.GetByQuery(q => appoinmentids.Contains(q.APPOINTMENT_ID)).ToList();
                if(apppintdetails.Count == 0)
                {
                    return new WebApiResult() { EXEC_RESULT = TMSEnums.N.ToString(), ERROR_MSG = C.R("没有可操作的预约单号") };
                }
                // These receipt ids cover all receipts under the loaded appointments. They drive
                // the receipt detail query, the trade partner query and the final
                // ReceiptOperationNew loop.
                var receiptids = apppintdetails.Select(s=>s.RECEIPT_ID).Distinct().ToList();
                var  receiptdetails = repReceiptDetail.GetByQuery(q=> receiptids.Contains(q.RECEIPT_ID)).ToList() ;
                // Receipt ids that reached status 30, each recorded once; they feed the header
                // status update after the loop.
                var execStatus = new List<string>();
                // Committed status-30 rows grouped by appointment id, used to build one message
                // per appointment.
                var appointreceiptdic = new Dictionary<string, List<receipt_appointment_detail>>();
                // Dock ids are gathered from every entry that carries one, whatever its operation
                // status.
                var dockids = editdata.Where(w=>!string.IsNullOrEmpty(w.ACTUAL_DOCK_ID)).Select(s => s.ACTUAL_DOCK_ID).ToList();
                var docks = new List<AMSDockQuertDTO>();
                if (dockids.Count > 0)
                {
                    var dokcquery = new SearchParameters();
                    // A page size of 9999 lets one call return every requested dock as long as
                    // fewer than that match.
                    dokcquery.PageInfo.PageSize = 9999;
                    dokcquery.QueryModel.Items.Add(new ConditionItem() { Field = "DockId", Method = QueryMethod.IN, Value = dockids.ToArray() });
                    docks = SCMAMSClinet.GetInstance().GetDockList(dokcquery);
                }
                
                // The checks run in this order: query status, operation status, dock. An entry
                // that fails one adds a message and is skipped, but the loop goes on, so later
                // valid entries are still committed.
                foreach (var item in editdata)
                {
                    var dataitem = item;
                    if (string.IsNullOrEmpty(dataitem.APPOINTMENT_STATUS_CODE))
                    {
                        showmessage.Add(C.R(string.Format("预约单:{0},预约查询状态不能为空", dataitem.APPOINTMENT_ID)));
                        continue;
                    }
                    if (string.IsNullOrEmpty(dataitem.APPOINTMENT_STATUS))
                    {
                        showmessage.Add(C.R(string.Format("预约单:{0},预约操作状态不能为空", dataitem.APPOINTMENT_ID)));
                        continue;
                    }
                    if (!string.IsNullOrEmpty(dataitem.ACTUAL_DOCK_ID))
                    {
                        var dockitem = docks.FirstOrDefault(docitem => docitem.DockId == dataitem.ACTUAL_DOCK_ID);
                        if (dockitem == null)
                        {
                            showmessage.Add(C.R(string.Format("预约单:{0},预约月台:{1},不存在", dataitem.APPOINTMENT_ID, dataitem.ACTUAL_DOCK_ID)));
                            continue;
                        }
                        else
                        {
                            // The dock name from the lookup is written onto the entry so that the
                            // mapping below carries it to the stored row.
                            dataitem.ACTUAL_DOCK_NAME = dockitem.DockName;
                        }
                    }
                    // A non-numeric status throws before the inner try, so the outer catch returns
                    // N. Entries handled earlier in the loop stay committed.
                    var serachstatusint = int.Parse(dataitem.APPOINTMENT_STATUS_CODE);
                    var operatestatusint = int.Parse(dataitem.APPOINTMENT_STATUS);
                    try
                    {
                        // The stored detail is matched by receipt id and appointment id. Entries
                        // with no stored match are skipped silently.
                        var dbitem = apppintdetails.FirstOrDefault(s => s.RECEIPT_ID == dataitem.RECEIPT_ID && s.APPOINTMENT_ID == dataitem.APPOINTMENT_ID);
                        if (dbitem == null)
                        {
                            continue;
                        }
                        // Copies the entry's values onto the tracked stored row found above.
                        var modeldata = CommonMethod.MapData<ReceiptAppointmentDetailEditDTO, receipt_appointment_detail>(dataitem, dbitem, null, "",false, false,true,false);
                        // The parsed operation status overrides whatever the mapping copied.
                        modeldata.APPOINTMENT_STATUS = operatestatusint;
                        // Status 20 stamps the order date with local time; status 30 below stamps
                        // the arrival date instead.
                        if (operatestatusint == 20)
                        {
                            modeldata.ACTUAL_ORDE_DATE = DateTime.Now;
                        }
                        // Status 30 sets every loaded detail line of this receipt to Arrival and
                        // records the receipt id for the header update.
                        if (operatestatusint == 30)
                        {
                            modeldata.ACTUAL_ARRIVAL_DATE = DateTime.Now;
                            var receiptitems = receiptdetails.Where(r => r.RECEIPT_ID == dataitem.RECEIPT_ID).ToList();
                            foreach (var detailitem in receiptitems)
                            {
                                detailitem.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                                AutoFillModelData(detailitem);
                                repReceiptDetail.Update(detailitem);
                            }
                            // Acts as a contains check, so a receipt edited twice in the batch is
                            // listed once.
                            if(execStatus.FirstOrDefault(s=>s == dataitem.RECEIPT_ID) == null)
                            {
                                execStatus.Add(dataitem.RECEIPT_ID);
                            }
                          
                        }
                        AutoFillModelData(modeldata);
                        repReceiptAppointDetail.Update(modeldata);
                        // Each entry is committed on its own, so a failure in a later entry does
                        // not undo it.
                        uow.Commit(true);
                        // Rows are grouped only after a successful commit. For example, two
                        // status-30 entries of appointment A for receipts R1 and R2 give A mapped
                        // to both rows.
                        if (operatestatusint == 30)
                        {
                            if (!appointreceiptdic.ContainsKey(modeldata.APPOINTMENT_ID))
                            {
                                appointreceiptdic.Add(modeldata.APPOINTMENT_ID, new List<receipt_appointment_detail>() { modeldata });
                            }
                            else
                            {
                                appointreceiptdic[modeldata.APPOINTMENT_ID].Add(modeldata);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the failing appointment and returns at once; the remaining entries
                        // are not processed.
                        LogEx.LogError(string.Format("预约单：{0}，{1}", dataitem.APPOINTMENT_ID,ex.JsonSerializer()));
                        return new WebApiResult() { EXEC_RESULT = TMSEnums.N.ToString(), ERROR_MSG = "错误代码:" + LogEx.GetTransactionId() };
                    }

                }
                // Check messages are joined with commas into an N result, and the status-30
                // follow-up steps below are skipped.
                if (showmessage.Count > 0)
                {
                    return new WebApiResult() { EXEC_RESULT = TMSEnums.N.ToString(), ERROR_MSG = string.Join(",", showmessage.ToArray()) };
                }
                // User and session are read here and captured by the closure, because the scoped
                // task works through its own context.
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                if (appointreceiptdic.Count > 0)
                {
                    try
                    {
                        unitOfWorkRepository = UnityTool.GetUnityContainer(ref wh);
                        var repreceipttradeParner = unitOfWorkRepository.Resolve<CrudRepository<receipt_trade_partner>>();
                        var receipttradepartners = repreceipttradeParner.GetByQuery(q => receiptids.Contains(q.RECEIPT_ID)).ToList();
                        foreach (var item in appointreceiptdic)
                        {
                            // Rows are ordered by receipt id, so every comma-joined field lists
                            // distinct values in that order; dock ids D1, D1, D2 become "D1,D2".
                            var cs = item.Value.OrderBy(t => t.RECEIPT_ID);
                            var appointmentreceiptids = cs.Select(r => r.RECEIPT_ID).ToList();
                            // Text fields are joined distinct values, the quantity is the group's
                            // sum, and each date is the earliest in the group. VENDOR_ID joins the
                            // trade partner ids of these receipts without removing duplicates, and
                            // WH_ID comes from the first row, which always exists because each
                            // group starts with one row.
                            var messsageModel = new ReceiptAppointmentDetailQueryDTO()
                            {
                                APPOINTMENT_ID = item.Key,
                                ACTUAL_DOCK_ID = string.Join(",", cs.Select(s => s.DOCK_ID).Distinct().ToArray()),
                                ACTUAL_DOCK_NAME = string.Join(",", cs.Select(s => s.DOCK_NAME).Distinct().ToArray()),
                                ACTUAL_EQUIPMENT_GID = string.Join(",", cs.Select(s => s.EQUIPMENT_GID).Distinct().ToArray()),
                                ACTUAL_EQUIPMENT_ID = string.Join(",", cs.Select(s => s.EQUIPMENT_ID).Distinct().ToArray()),
                                APPOINTMENT_FROM = string.Join(",", cs.Select(s => s.APPOINTMENT_FROM).Distinct().ToArray()),
                                APPOINTMENT_EQUIPMENT_GID = string.Join(",", cs.Select(s => s.EQUIPMENT_GID).Distinct().ToArray()),
                                APPOINTMENT_EQUIPMENT_ID = string.Join(",", cs.Select(s => s.EQUIPMENT_ID).Distinct().ToArray()),
                                APPOINTMENT_QTY = cs.Sum(x => x.APPOINTMENT_QTY),
                                APPOINTMENT_REMARK = string.Join(",", cs.Select(s => s.APPOINTMENT_REMARK).Distinct().ToArray()),
                                APPOINTMENT_STATUS = "30",
                                APPOINTMENT_STATUS_CODE = "30",
                                ACTUAL_ARRIVAL_DATE = cs.Min(m => (m.ACTUAL_ARRIVAL_DATE)),
                                ACTUAL_ORDE_DATE = cs.Min(m => (m.ACTUAL_ORDE_DATE)),
                                APPOINTMENT_DATE = cs.Min(m => (m.APPOINTMENT_DATE)),

                                APPOINTMENT_UDF1 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF1).Distinct().ToArray()),
                                APPOINTMENT_UDF2 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF2).Distinct().ToArray()),
                                APPOINTMENT_UDF3 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF3).Distinct().ToArray()),
                                APPOINTMENT_UDF4 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF4).Distinct().ToArray()),
                                APPOINTMENT_UDF5 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF5).Distinct().ToArray()),
                                APPOINTMENT_UDF6 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF6).Distinct().ToArray()),
                                APPOINTMENT_UDF7 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF7).Distinct().ToArray()),
                                APPOINTMENT_UDF8 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF8).Distinct().ToArray()),
                                APPOINTMENT_UDF9 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF9).Distinct().ToArray()),
                                APPOINTMENT_UDF10 = string.Join(",", cs.Select(s => s.APPOINTMENT_UDF10).Distinct().ToArray()),
                                DOCK_ID = string.Join(",", cs.Select(s => s.DOCK_ID).Distinct().ToArray()),
                                DOCK_NAME = string.Join(",", cs.Select(s => s.DOCK_NAME).Distinct().ToArray()),
                                DRIVER_NAME = string.Join(",", cs.Select(s => s.DRIVER_NAME).Distinct().ToArray()),
                                DRIVER_TEL = string.Join(",", cs.Select(s => s.DRIVER_TEL).Distinct().ToArray()),
                                EXTERNAL_RECEIPT_ID = string.Join(",", cs.Select(s => s.EXTERNAL_RECEIPT_ID).Distinct().ToArray()),
                                RECEIPT_ID = string.Join(",", cs.Select(s => s.RECEIPT_ID).Distinct().ToArray()),
                                TIME_FRAME = string.Join(",", cs.Select(s => s.TIME_FRAME).Distinct().ToArray()),
                                VENDOR_ID = string.Join(",", receipttradepartners.Where(w => appointmentreceiptids.Contains(w.RECEIPT_ID)).Select(s => s.TRADE_PARTNER_ID).ToArray()),
                                WH_ID = cs.FirstOrDefault().WH_ID
                            }.ToConvertValue<ReceiptAppointmentDetailQueryDTO>();
                            // For each receipt of the appointment, one message carrying the same
                            // combined model is registered and committed, and then an operation
                            // log is written and committed.
                            ScopedTask.Run(wmscontext =>
                            {
                                if (appointmentreceiptids != null)
                                {
                                    foreach (var receiptid in appointmentreceiptids)
                                    {
                                        var messageservice = wmscontext.Resolve<BaseInfoService>();
                                        {
                                            messsageModel.Messageuisource = System.Net.Dns.GetHostName();
                                            var msg = new MessageInfo();
                                            msg.Messageuisource = System.Net.Dns.GetHostName();
                                            msg.ControllerName = "";
                                            // The message id is the receipt id followed by a GUID
                                            // without hyphens, for example R1 followed by 32 hex
                                            // digits.
                                            msg.ID = receiptid + Guid.NewGuid().ToString().Replace("-", "");
                                            msg.LoginCustomer = loginUser;
                                            msg.UserSession = userssid;
                                            msg.WH_ID = wh.WH_ID;
                                            msg.CustomerID = wh.CustomerId;
                                            msg.Message = new Quantum.FrameWorkCore.WebUI.Message.MessageOperationInfo() { Info = messsageModel };
                                            msg.TransactionID = Quantum.FrameWorkCore.Other.GuidTool.Next();
                                            wmscontext.RegisterMessage(msg);
                                            wmscontext.Commit(true);
                                            // The log goes through the scoped context, so the
                                            // commit on the next line saves it.
                                            messageservice.WriteLogDetail(new WriteLogModelDTO() { INVENTORY_NO = receiptid, TRAN_TYPE = LogInfo.LOG_SCM_WMS_InboundInfoService_Appoint_info_message, ACTION = LogInfo.LOG_SCM_WMS_InboundInfoService_Appoint_info_message_Action, REMARK = C.R("更新入库单预约信息通知") }, wmscontext);
                                            wmscontext.Commit(true);
                                        }

                                    }
                                }
                            });
                          
                         
                        }
                       
                    }
                    catch(Exception ex)
                    {
                        // Failures in the message stage are only logged; the method goes on and
                        // can still return Y.
                        LogEx.LogError(ex.Message);
                    }

                }
                if (execStatus.Count > 0)
                {
                    // Only receipts whose header status is still below Arrival are passed on, as
                    // one comma-joined id string.
                    var unfinishids = repReceipt.GetByQuery<receipt>(q => execStatus.Contains(q.RECEIPT_ID) && q.RECEIPT_STATUS_SC < DTO.Enum.ReceiptStatus.Arrival).Select(d => d.RECEIPT_ID).ToList();
                    if (unfinishids.Any())
                    {
                        inboundCommonMethod.UpdateReceiptStatusAsync(string.Join(",", unfinishids.ToArray()), ReceiptStep.Arrival,wh,false);
                    }
                }
                // This runs for every receipt id loaded from the appointments, not only the
                // grouped ones, and it commits the original uow after each receipt.
                if (appointreceiptdic.Count > 0)
                {
                    foreach (var receipritem in receiptids)
                    {
                        inboundCommonMethod.ReceiptOperationNew(receipritem, string.Empty, "InboundInfoService_000370", string.Empty, "InboundInfoService_000371", unitOfWorkRepository, uow);
                        uow.Commit(true);
                    }
                }

            }
            catch (Exception e)
            {
                // The full exception is logged, while the caller receives only the transaction id
                // to look it up.
                LogEx.LogError(e.JsonSerializer());
                return new WebApiResult() { EXEC_RESULT = TMSEnums.N.ToString(), ERROR_MSG = "错误代码:" + LogEx.GetTransactionId() };
            }

            return new WebApiResult() { EXEC_RESULT = TMSEnums.Y.ToString() };


        }



        /// <summary>
        /// Writes one business log line (bill INVENTORY_NO, action, remark) as an operation record of
        /// that receipt in the context's unit of work; the caller commits.
        /// </summary>
        private void WriteLogDetail(WriteLogModelDTO log, IWmsWorkContext unity)
        {
            // The operation record is written through the context it is given and that context's
            // own unit of work, so the caller's commit on that context saves it.
            unity.Resolve<InboundCommonMethod>().ReceiptOperation(log.INVENTORY_NO, string.Empty, log.ACTION, log.REMARK, unity, unity.Resolve<UnitOfWork<scmwmsContext>>());
        }
    }
}
