/*
 * Marks inbound receipts as arrived and saves a manually edited receipt together with its arrival,
 * then passes the arrival on to messages and dock appointments. ArrivalReceipt checks each keyed
 * receipt and sets the header and detail rows to arrived quantities and status. It also completes
 * the arrival process step, and it marks linked appointments arrived through
 * UpdateAppointmentToArrival. It commits only if every key passed, then records arrival messages
 * and sends the appointment changes to the AMS client. ReceiptArrivalAndSave runs the edit and the
 * arrival service on one unit-of-work wrapper and commits once at the end.
 */
using Autofac;
using Autofac.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Vlog;
using Quantum.FrameWorkCore.ComplexQuery;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.OperationLog;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common.API;
using SCM.WMS7.DTO.Common.Email;
using SCM.WMS7.DTO.Common.Udf;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Common.ExcelModel;
using SCM.WMS7.Proxy.ApiDataDTO;
using Quantum.FrameWorkCore.Log;
using CacheReceiptRelatedData = SCM.WMS7.Service.Common.Cache.CacheReceiptRelatedData;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库单信息维护
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Returns an empty string on success; otherwise each problem receipt's key followed by a
        /// localized message. A non-empty result means nothing was committed. Passing container
        /// replaces the default work context, so every repository and unit of work below is
        /// resolved from it.
        /// </summary>
        public string ArrivalReceipt(List<object[]> keyValues, IWmsWorkContext container = null)
        {
            string rs = string.Empty;
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            if (container != null)
                unity = container;
            CrudRepository<receipt> crudReceipt = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_arrival> crudRecepitnArrival = unity.Resolve<CrudRepository<receipt_arrival>>();
            CrudRepository<receipt_process> crudReceiptProcess = unity.Resolve<CrudRepository<receipt_process>>();
            CrudRepository<receipt_process_list> crudReceiptProcessList = unity.Resolve<CrudRepository<receipt_process_list>>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            List<receipt_appointment_detail> updateAppointmentInfo = new List<receipt_appointment_detail>();//返回计划预约单及预约单详情需要更新的集合
            InboundCommonMethod commonMethod = unity.Resolve<InboundCommonMethod>();
            InboundFunction commonFun = unity.Resolve<InboundFunction>();
            // Taken once, so every receipt arrived in this call that had no arrival date gets the
            // same timestamp.
            DateTime arrivalDatetime = DateTime.Now;
            List<receipt> updateRall = new List<receipt>();
            foreach (var key in keyValues)
            {
                // Each key is handled on its own. An exception, including one from a missing
                // receipt or arrival row, becomes a message for that key and the loop goes on to
                // the next key.
                try
                {
                    var receipt = crudReceipt.GetByID(key);
                    var receiptNo = crudRecepitnArrival.GetByID(key);
                    // Only receipts still in New status and having at least one detail row are
                    // arrived; the else branch reports the failed conditions.
                    if (receipt.RECEIPT_STATUS_SC == ReceiptStatus.New && receipt.receipt_detail.Count > 0)
                    {
                        var receiptProcess = crudReceiptProcess.GetByID(new object[] { receipt.RECEIPT_ID });
                        // A process row that exists but does not allow arrival ("Y") skips this
                        // receipt with a message. A missing process row does not block the
                        // arrival.
                        if (receiptProcess != null && !receiptProcess.IS_RECEIPT_ARRIVAL.Equals("Y"))
                        {
                            rs += (receipt.RECEIPT_ID + "," + C.R("InboundInfoService_000112"));
                            continue;
                        }
                        commonFun.CheckReceiptStatus(unity, receipt.RECEIPT_ID, ReceiptStep.Arrival);
                        receipt.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                        // The header is treated as fully arrived, so the arrived quantity is
                        // copied from the expected quantity rather than counted.
                        receipt.TOTAL_ARRIVED_QTY = receipt.TOTAL_EXPECTED_QTY;
                        // An arrival date that is already recorded is kept; otherwise the arrival
                        // row and the receipt header get the same time.
                        if (!receiptNo.ACTUAL_ARRIVAL_DATE.HasValue)
                        {
                            receiptNo.ACTUAL_ARRIVAL_DATE = arrivalDatetime;
                            receipt.ACTUAL_ARRIVAL_DATE = arrivalDatetime;
                        }

                        foreach (var detail in receipt.receipt_detail)
                        {
                            // Closed and cancelled lines keep their quantities and status; every
                            // other line gets ARRIVED_QTY = EXPECTED_QTY.
                            if (detail.RECEIPT_STATUS_SC != CommonStatus.Closed && detail.RECEIPT_STATUS_SC != CommonStatus.Cancelled)
                            {
                                detail.ARRIVED_QTY = detail.EXPECTED_QTY;
                                detail.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                                AutoFillModelData(detail);
                            }
                        }
                        AutoFillModelData(receipt);
                        //更新流程
                        var receiptId = key[0].ToString();
                        var receiptProcessList = crudReceiptProcessList.GetByQuery(q => q.RECEIPT_ID == receiptId).OrderBy(o => o.SEQ_NO).ToList();
                        // Steps are ordered by SEQ_NO, so if several steps have the arrival code,
                        // only the first one is marked complete.
                        var foundReceiptProcess = receiptProcessList.Where(d => d.EXECUTE_RPSTEP_SC == ReceiptStatus.Arrival).FirstOrDefault();
                        if (foundReceiptProcess != null)
                        {
                            foundReceiptProcess.PROCESS_STATUS = ProcessStatus.Complete;
                            foundReceiptProcess.EXECUTE_B_DATE = DateTime.Now;
                            foundReceiptProcess.EXECUTE_E_DATE = DateTime.Now;
                        }
                        // The operation flow is rebuilt from the process list, which now includes
                        // the completed arrival step.
                        receipt.receipt_process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptId, receipt.receipt_process.RECEIPT_OPERATION_FLOW, receiptProcessList, "IN");
                        commonMethod.ReceiptOperationNew(receiptId, string.Empty, C.R("InboundInfoService_000333"), "{1}", C.R("InboundInfoService_000113"), unity, unitOfWork);
                        // Collects the appointment rows as they were before the status change, for
                        // the AMS call after commit.
                        updateAppointmentInfo.AddRange(UpdateAppointmentToArrival(unity, receiptId));
                    }
                    else
                    {
                        // Both checks can fail together, adding two messages for the same key.
                        if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
                        {
                            rs += (key[0]?.ToString() + "," + C.R("InboundInfoService_000114"));
                        }
                        if (receipt.receipt_detail.Count <= 0)
                        {
                            rs += (key[0]?.ToString() + "," + C.R("InboundInfoService_000115"));
                        }

                    }
                    // Receipts that failed the checks are also added here. This adds nothing,
                    // because their messages make rs non-empty and stop the save.
                    updateRall.Add(receipt);
                }
                catch (Exception ex)
                {
                    rs += (key[0]?.ToString() + "," + C.R("InboundInfoService_000021") + ":" + ex.Message);
                }
            }
            // All or nothing: one failed or skipped key leaves every receipt in this call
            // uncommitted.
            if (string.IsNullOrEmpty(rs))
            {
                // The messages are recorded before the commit. The AMS update runs only after both
                // commits have returned.
                SaveArrivalReceiptMessage(updateRall, unity);  //保存消息到MongDB
                unitOfWorkWrap.OnlyCommitToUnitOfWork();
                unitOfWork.Commit(true);
                if (updateAppointmentInfo.Any())
                {
                    UpdateAmsAppointment(updateAppointmentInfo);//返回调用AMS接口修改预约单状态
                }
            }
            return rs;
        }



        /// <summary>
        /// 手工入库单保存会抛货
        /// </summary>
        /// <param name="receiptData"></param>
        public void ReceiptArrivalAndSave(ReceiptEditDTO receiptData)
        {
            var inboundReceiptArrive = unity.Resolve<ArrivalService>();
            var inboundReceipt = unity.Resolve<IReceiptProcessService>();
            var unitofWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            var cacheData = unity.Resolve<CacheReceiptRelatedData>();
            var commonMethod = unity.Resolve<InboundCommonMethod>();
            unitofWork.ProhibitCommit();
            // The receipt is registered in the cache first so that GetOrder below can return the
            // edited order.
            cacheData.Register(receiptData.RECEIPT_ID, null, null, null);
            inboundReceipt.Init(receiptData.RECEIPT_ID);
            CommonMethod.SaveDtoInfoPIM(receiptData, receiptData.RECEIPT_TYPE_SC, receiptData.SKU_OWNER_ID, "Receipt", CommonMethod.BuildReceiptPimDtoField(), false);
            // The edit-control check is turned off for this path before Edit runs.
            inboundReceipt.SetReceiptOptions(new Common.Processor.ReceiptOptions { CheckEditControl = false });
            inboundReceipt.Edit(receiptData);
            // Read after Edit, so it holds the new external receipt ID and PO, to compare with the
            // ORIGINAL_ values the caller sent.
            var receiptCheck = cacheData.GetOrder();
            inboundReceipt.UpdateReceipt();
            commonMethod.ReceiptOperationNew(inboundReceipt.ReceiptId, string.Empty, C.R("InboundInfoService_000333"), string.Empty, C.R("InboundInfoService_000015"), unity, unitofWork.UnitOfWork);

            // If either reference changed, every detail row of the receipt gets the new PO_ID and
            // EXTERNAL_RECEIPT_ID in one batch update, stamped with the logged-in user (null if
            // none).
            if (receiptData.ORIGINAL_EXTERNAL_RECEIPT_ID != receiptCheck.EXTERNAL_RECEIPT_ID || receiptData.ORIGINAL_PO_ID != receiptCheck.PO_ID)
            {
                var sqlWhere = new QueryModel();
                sqlWhere.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Value = receiptCheck.RECEIPT_ID });
                var userId = UserContext.GetLoginUser()?.UserID;
                unitofWork.BatchUpdate<receipt_detail>(sqlWhere, n => new receipt_detail() { PO_ID = receiptCheck.PO_ID, EXTERNAL_RECEIPT_ID = receiptCheck.EXTERNAL_RECEIPT_ID, UPDATED_DATE = DateTime.Now, UPDATED_BY = userId });
            }
            // The arrival service is given the same wrapper so that its changes are part of the
            // final commit.
            inboundReceiptArrive.SetUnitofWorkWrap(unitofWork);
            inboundReceiptArrive.Init(receiptData.RECEIPT_ID);
            // The arrival service is set to the multiple-arrivals mode before Execute.
            inboundReceiptArrive.SetMoreTimesArrival();
            inboundReceiptArrive.Execute();

            unitofWork.ResetCommit();
            unitofWork.Commit();
        }


        /// <summary>
        /// 入库单到货消息
        /// </summary>
        /// <param name="receipts"></param>
        /// <param name="unity"></param>
        private void SaveArrivalReceiptMessage(List<receipt> receipts, IWmsWorkContext unity)
        {
            var messageTool = unity.Resolve<MessageTool>();
            var warehouseCode = CommonMethod.GetWhGid(unity);

            foreach (var receipt in receipts)
            {
                messageTool.SaveUdfPostEventLog(C.R("InboundInfoService_000120"), new { ReceiptCode = receipt.RECEIPT_ID, WarehouseCode = warehouseCode ?? receipt.WH_ID });
            }
        }



        /// <summary>
        /// 根据入库单ID:预约单状态待到货的状态更新成已到货
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="receiptid"></param>
        private List<receipt_appointment_detail> UpdateAppointmentToArrival(IWmsWorkContext unity, string receiptid)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            List<receipt_appointment_detail> renList = new List<receipt_appointment_detail>();
            var rappointlist = crud.GetByQuery<receipt_appointment_detail>(q => q.RECEIPT_ID == receiptid && q.APPOINTMENT_STATUS < 30);
            // With no matching rows, an empty list is returned.
            if (rappointlist.Any())
            {
                rappointlist.ForEach(f =>
                {
                    renList.Add(WmsAutoMapper.Mapper.Map<receipt_appointment_detail, receipt_appointment_detail>(f));
                    f.APPOINTMENT_STATUS = 30;
                    AutoFillModelData(f);
                });
            }
            return renList;
        }


        /// <summary>
        /// 修改站台预约单
        /// </summary>
        /// <param name="appointList"></param>
        private void UpdateAmsAppointment(List<receipt_appointment_detail> appointList)
        {
            if (appointList.Any())
            {
                // Grouping by dock ID, dock name and status puts appointments with the same dock
                // but different old statuses into separate requests.
                var group = appointList.GroupBy(g => new { g.DOCK_ID, g.DOCK_NAME, g.APPOINTMENT_STATUS });
                // Groups with status 10 get two requests: this one with status 20, and the next
                // one with status 30.
                var waitArrival1 = group.Where(w => w.Key.APPOINTMENT_STATUS == 10).Select(r => new ChangeAmsOrderDetailStatusArgs
                {
                    DockId = r.Key.DOCK_ID,
                    Ids = r.Select(t => t.APPOINTMENT_ID).ToArray(),
                    DockName = r.Key.DOCK_NAME,
                    Status = 20,
                    Revocation = false,
                    ChangedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                }).ToList();
                var waitArrival2 = group.Where(w => w.Key.APPOINTMENT_STATUS == 10).Select(r => new ChangeAmsOrderDetailStatusArgs
                {
                    DockId = r.Key.DOCK_ID,
                    Ids = r.Select(t => t.APPOINTMENT_ID).ToArray(),
                    DockName = r.Key.DOCK_NAME,
                    Status = 30,
                    Revocation = false,
                    ChangedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                }).ToList();
                // Groups that were at 20 get one request with status 30.
                var arrivedAppointments = group.Where(w => w.Key.APPOINTMENT_STATUS == 20).Select(r => new ChangeAmsOrderDetailStatusArgs
                {
                    DockId = r.Key.DOCK_ID,
                    Ids = r.Select(t => t.APPOINTMENT_ID).ToArray(),
                    DockName = r.Key.DOCK_NAME,
                    Status = 30,
                    Revocation = false,
                    ChangedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                }).ToList();

                // The requests are sent in list order, so for a status-10 group the 20 request
                // goes before its 30 request.
                waitArrival1.AddRange(waitArrival2);
                waitArrival1.AddRange(arrivedAppointments);
                // Errors from all requests are collected here and also written to the error log. A
                // failure does not stop the remaining requests.
                StringBuilder sbError = new StringBuilder();
                waitArrival1.ForEach(r =>
                {
                    // The serialized request is logged together with each reported failure.
                    string reqPramMsg = string.Format(C.R("InboundInfoService_000116"), r.JsonSerializer(false));
                    try
                    {
                        var batchResult = ((SCM.Message.DTO.BatchResult)Proxy.ThirdParty.SCMAMSClinet.GetInstance().ChangeAmsOrderDetailStatus(r)).Result;
                        batchResult.ForEach(t =>
                        {
                            // Each item whose Type is false is a rejected appointment; its Id and
                            // Message are recorded.
                            if (!t.Type)
                            {
                                sbError.Append(string.Format(C.R("InboundInfoService_000117"), t.Id, t.Message));
                                //record log
                                LogEx.LogError(reqPramMsg + "返回:" + t.JsonSerializer(false));
                            }
                        });

                    }
                    catch (Exception e)
                    {
                        // A thrown call is recorded with all IDs of that request and its target
                        // status, and the loop moves on to the next request.
                        sbError.Append(string.Format(C.R("InboundInfoService_000118"), string.Join(",", r.Ids), r.Status, e.Message));
                        LogEx.LogError(string.Format(C.R("InboundInfoService_000119"), reqPramMsg, e));
                    }
                });
            }
        }
    }
}
