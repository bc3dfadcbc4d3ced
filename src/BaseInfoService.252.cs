/*
 * Reads and adjusts warehouse records through repositories resolved from the shared `unity`
 * container. One path finds serial numbers in shipping serial history that are not yet marked as
 * EDI-synced and whose shipping order type is in a requested set. A second path sets those rows'
 * flag to "Y"; the list it takes has the same shape as the list the first path returns. Two more
 * methods apply edits or deletions to receipt or shipping order detail lines and rebuild the
 * header totals before committing; a fully received receipt also starts a background feedback
 * send. Vendor batches are passed on to a remote configuration service.
 */
using SCM.WMS7.DTO.Common.HandleModel;
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.Runtime;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WCFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.DBCondition;
using SCM.WMS7.DTO.Common.DBResult;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.SearchModel;
using SCM.Configration.DTO.Edit;
using VendorEditDTO = SCM.Configration.DTO.Edit.VendorEditDTO;
using SCM.WMS7.Service.Cartonization;
using System.Data.Common;
using SCM.WMS7.DTO.Fee;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Iservice.IService;
using SCM.Runtime.DependencyInject;
using SCM.WMS7.DTO.DBResult;
using SCM.WMS7.DTO.DBCondition;
using SCM.Contract.WMS7.Receipts;
using Quantum.Framework.WebApp;
using System.ServiceModel;
using System.Transactions;
using Quantum.FrameWorkCore.BaseClass.MQTask;
using SCM.WMS7.Service.SDTaskService.SDTaskHandlerService.Receive;
using SCM.WMS7.DTO.Plan;
using SCM.Runtime.ExportExcel;
using SCM.WMS7.Service.Application;
using SCM.WMS7.Iservice.IDataService;
using SCM.Runtime.Log;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CommonBase;
using SCM.ThirdParty.Model.Models;
using PropertyChanged;
using System.Reflection.Metadata;
using SCM.WMS7.DTO.Cartonization.Process;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 抽象接口实现


        /// <summary>
        /// Returns the SERIAL_NO of each history row whose sync flag is "N" or null and whose
        /// shipping order type is listed in the comma-separated argument. A null argument returns
        /// null, and no match returns an empty list. Example: "A,,B" splits into A and B, because
        /// empty entries are removed.
        /// </summary>
        public List<string> UpdateSerialReceipt(string receipt_type_sc)
        {
            try
            {
                // 获取仓储接口
                var serialrepository = unity.Resolve<CrudRepository<shipping_serial_detail_history>>();
                var shippingrepository = unity.Resolve<CrudRepository<shipping_order>>();
                if (receipt_type_sc != null)
                {
                    var data = new List<string>();
                    var shipping_type_scs = receipt_type_sc.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Rows flagged "N" and rows with no flag at all both count as not yet synced.
                    var serialrecord = serialrepository.GetByQuery(x => x.IS_EDI_SYNC_FLG == "N" || x.IS_EDI_SYNC_FLG == null)?.ToList();
                    if (!StringHelper.IsEmpty(serialrecord))
                    {
                        var serialshippingid = serialrecord.Select(y => y.SHIPPING_ORDER_ID).ToList();
                        // A shipping order is loaded only if its ID belongs to an unsynced row and
                        // its ORDER_TYPE_SC is one of the requested types.
                        var shippingmodel = shippingrepository.GetByQuery(x => serialshippingid.Contains(x.SHIPPING_ORDER_ID)
                        && shipping_type_scs.Contains(x.ORDER_TYPE_SC)).ToList();
                        LogEx.LogInfo($"获取符合条件的出库单数据{shippingmodel.Count}条");
                        if (shippingmodel.Count != 0)
                        {
                            // Keeps only the serial rows whose order passed the type filter.
                            // Example: unsynced rows exist for orders O1 and O2, but only O1 has a
                            // requested type, so only O1's serials are returned. A serial that
                            // appears in several rows is returned once per row.
                            data = serialrecord.Where(x => shippingmodel.Select(y => y.SHIPPING_ORDER_ID).ToList().Contains(x.SHIPPING_ORDER_ID)).Select(x => x.SERIAL_NO).ToList();
                        }
                    }
                    LogEx.LogInfo($"获取符合条件的数据{data.Count}条");
                    return data;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                LogEx.LogError(ex.Message);
                // A bare `throw` passes the original exception on with its stack trace after the
                // message is logged.
                throw;
            }
        }

        /// <summary>
        /// Sets IS_EDI_SYNC_FLG to "Y" on every history row whose SERIAL_NO is in the list. Changes
        /// go through the class-level `_unitofWork`, not a freshly resolved one. An empty list
        /// matches no rows, but the commit still runs.
        /// </summary>
        public void UpdateSerialReceiptFlag(List<string> serial_no)
        {
            // 获取仓储接口
            var serialrepository = unity.Resolve<CrudRepository<shipping_serial_detail_history>>();
            foreach (var serialreceiptmodel in serialrepository.GetByQuery(x => serial_no.Contains(x.SERIAL_NO)))
            {
                serialreceiptmodel.IS_EDI_SYNC_FLG = "Y";
                serialrepository.Update(serialreceiptmodel);
                LogEx.LogInfo($"正在更新序列单号{serialreceiptmodel.SERIAL_NO}的标记");

            }
            // One commit after the loop covers every row updated in it.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 更新入库单明细预期数量
        /// </summary>
        /// <returns></returns>
        public string UpdateReceiptDetailQty(string recepitId, List<receipt_detail> details, bool IsDel)
        {
            // Returns an empty string on success, or the first localized error message. Every
            // error path returns before the commit below runs.
            string ex = string.Empty;
            var userInfo = UserContext.GetLoginUser();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var receiptrepository = unity.Resolve<CrudRepository<receipt>>();
            var detailrepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var processListrepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();




            //更新入库单
            var receiptmodel = receiptrepository.Get(x => x.RECEIPT_ID == recepitId && x.RECEIPT_STATUS_SC != CommonStatus.Cancelled && x.RECEIPT_STATUS_SC != CommonStatus.Closed);
            // The receipt must exist and be neither cancelled nor closed.
            if (receiptmodel == null)
            {
                ex += string.Format(C.R("CustomsDeclaration_000337"), recepitId);
                return ex;
            }

            List<receipt_detail> receiptdetaillist = detailrepository.GetByQuery(d => d.RECEIPT_ID == recepitId, true);
            if (receiptdetaillist.Count == 0)
            {
                ex += string.Format(C.R("CustomsDeclaration_000342"), recepitId);
                return ex;
            }
            // Set when any line or the whole receipt reaches Received; it decides whether the
            // feedback send starts after the commit.
            var iscomplete = false;
            // The header totals are zeroed here and rebuilt from the remaining lines after the
            // edit loop, so they reflect both deletions and quantity changes.
            receiptmodel.TOTAL_EXPECTED_QTY = 0;
            receiptmodel.TOTAL_AMOUNT = 0;
            receiptmodel.TOTAL_GROSS_WGT = 0;
            receiptmodel.TOTAL_NET_WGT = 0;
            receiptmodel.TOTAL_VOLUME = 0;
            foreach (var argDetail in details)
            {
                // Each passed line is matched by LINE_ID. The first line with no match ends the
                // method with an error, and changes made to earlier lines in this call are not
                // committed.
                var detailmodel = receiptdetaillist.FirstOrDefault(c => c.LINE_ID == argDetail.LINE_ID);
                if (detailmodel == null)
                {
                    ex += string.Format(C.R("CustomsDeclaration_000344"), recepitId);
                    return ex;
                }
                // In delete mode the line is removed from the repository and also from the
                // in-memory list, so it drops out of the totals and the status check below.
                if (IsDel)
                {
                    detailrepository.Delete(detailmodel);
                    receiptdetaillist.Remove(detailmodel);
                }
                else
                {
                    // Line totals are recomputed only when the quantity actually changes. Example:
                    // expected quantity 10 becomes 12 at a unit price of 5 and a gross weight of
                    // 2, giving TOTAL_AMOUNT 60 and TOTAL_GROSS_WGT 24.
                    if (detailmodel.EXPECTED_QTY != argDetail.EXPECTED_QTY)
                    {
                        //更新预期数量更新总价
                        detailmodel.EXPECTED_QTY = argDetail.EXPECTED_QTY;
                        detailmodel.TOTAL_AMOUNT = detailmodel.EXPECTED_QTY * detailmodel.UNIT_PRICE;
                        detailmodel.TOTAL_GROSS_WGT = detailmodel.EXPECTED_QTY * detailmodel.GROSS_WGT;
                        detailmodel.TOTAL_NET_WGT = detailmodel.EXPECTED_QTY * detailmodel.NET_WGT;
                        detailmodel.TOTAL_VOLUME = detailmodel.EXPECTED_QTY * detailmodel.VOLUME;
                        detailmodel.UPDATED_DATE = DateTime.Now;
                        detailmodel.UPDATED_BY = userInfo.UserID;
                        // A line whose new expected quantity equals its received quantity becomes
                        // Received and sets iscomplete, even while other lines are still open.
                        if (detailmodel.EXPECTED_QTY == detailmodel.RECEIVED_QTY)
                        {
                            detailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                            iscomplete = true;
                        }
                    }
                }

            }
            // Example: two remaining lines expecting 12 and 8 give the header a TOTAL_EXPECTED_QTY
            // of 20.
            foreach (var detail in receiptdetaillist)
            {
                receiptmodel.TOTAL_EXPECTED_QTY += detail.EXPECTED_QTY;
                receiptmodel.TOTAL_AMOUNT += detail.TOTAL_AMOUNT;
                receiptmodel.TOTAL_GROSS_WGT += detail.TOTAL_GROSS_WGT;
                receiptmodel.TOTAL_NET_WGT += detail.TOTAL_NET_WGT;
                receiptmodel.TOTAL_VOLUME += detail.TOTAL_VOLUME;
            }
            receiptmodel.UPDATED_DATE = DateTime.Now;
            receiptmodel.UPDATED_BY = userInfo.UserID;
            // When every remaining line is Received, the receipt becomes Received, an operation
            // record is written and the "EDITRECEIPT" process step is completed. If deletions
            // emptied the list, `All` returns true, so this branch runs as well.
            if (receiptdetaillist.All(d => d.RECEIPT_STATUS_SC == ReceiptStatus.Received))
            {
                receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                inboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty
                , "CustomsDeclaration_000347", "{1} {2}"
                , "CustomsDeclaration_000347,InboundInfoService_000052"
                , unity, unitofWork);
                var receiptProcessList = processListrepository.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID);
                var receipt_process_listmodel = receiptProcessList.Where(w => w.PROCESS_CODE == "EDITRECEIPT").FirstOrDefault();
                SetReceiptProcess(unity, receiptmodel.RECEIPT_ID, receipt_process_listmodel, receiptProcessList, userInfo.UserID);
                iscomplete = true;
            }


            // The commit runs before the background send is started.
            unitofWork.Commit();
            if (iscomplete)
            {
                UserContext.GetUserSessionID();
                // The task context taken from the current `unity` supplies the tenant and user
                // that the scoped task logs in with before it builds SDReceiveService.
                var task = new TaskContextWithWh(unity);
                ScopedTask.Run(scopedUnity =>
                {
                    try
                    {
                        WorkContext.LoginByTenant(task.TenentCode, task.TenentCode, task.UserID);
                        //解析接口数据生成 反馈给接口的数据
                        var receive = new SDReceiveService(WorkContext.CurrentUnity);
                        // The send is keyed by "INVADJ-" followed by the receipt ID.
                        receive.SendData($"INVADJ-{recepitId}");
                    }
                    catch (Exception taskEx)
                    {
                        // The failure is logged with the same key and rethrown inside the task.
                        LogEx.LogError($"INVADJ-{recepitId}：错误：{taskEx}");
                        throw;
                    }
                });

            }



            // An empty string signals success to the caller.
            return "";
        }

        /// <summary>
        /// Works like the receipt version, but for shipping orders. The order must be neither
        /// cancelled nor closed, and its stock-up status must be NewStock. Only ORDER_QTY is
        /// changed: no amounts, weights or line statuses are touched. Returns a message on the
        /// first error, or an empty string.
        /// </summary>
        public string UpdateShippingDetailQty(string orderId, List<shipping_order_detail> details, bool IsDel)
        {
            string ex = string.Empty;
            var userInfo = UserContext.GetLoginUser();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingrepository = unity.Resolve<CrudRepository<shipping_order>>();
            var detailrepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var processListrepository = unity.Resolve<CrudRepository<receipt_process_list>>();
            var inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            //更新出库单
            var shippingmodel = shippingrepository.Get(x => x.SHIPPING_ORDER_ID == orderId && x.ORDER_STATUS_SC != CommonStatus.Cancelled && x.ORDER_STATUS_SC != CommonStatus.Closed);
            if (shippingmodel == null)
            {
                ex += string.Format(C.R("未匹配到非关闭且非取消的出库单"));
                return ex;
            }
            // Edits are accepted only before stock-up has started.
            if (shippingmodel.STOCKUP_STATUS_SC != (int)StockUpStatus.NewStock)
            {
                ex += string.Format(C.R("出库单状态非新建状态，不能修改"));
                return ex;
            }
            var detailids = details.Select(x => x.LINE_ID).ToList();
            List<shipping_order_detail> shippingdetaillist = detailrepository.GetByQuery(d => d.SHIPPING_ORDER_ID == orderId, true);
            if (shippingdetaillist.Count == 0)
            {
                ex += string.Format(C.R("未查询到明细"));
                return ex;
            }
            // TOTAL_ORDER_QTY is rebuilt from scratch from the lines that remain after the loop.
            shippingmodel.TOTAL_ORDER_QTY = 0;
            foreach (var argDetail in details)
            {
                // The first unmatched LINE_ID ends the method, and nothing is committed.
                var detailmodel = shippingdetaillist.FirstOrDefault(c => c.LINE_ID == argDetail.LINE_ID);
                if (detailmodel == null)
                {

                    ex += string.Format(C.R("未查询到入库单明细"));
                    return ex;
                }
                if (IsDel)
                {
                    detailrepository.Delete(detailmodel);
                    shippingdetaillist.Remove(detailmodel);
                }
                else
                {
                    // The quantity is copied without checking it against the stored value.
                    detailmodel.ORDER_QTY = argDetail.ORDER_QTY;

                }
            }
            // Example: remaining lines ordering 5 and 7 give a TOTAL_ORDER_QTY of 12.
            foreach (var detail in shippingdetaillist)
            {
                shippingmodel.TOTAL_ORDER_QTY += detail.ORDER_QTY;

            }
            shippingmodel.UPDATED_DATE = DateTime.Now;
            shippingmodel.UPDATED_BY = userInfo.UserID;

            // Deletions, quantity changes and the header update are committed together.
            unitofWork.Commit();

            return "";
        }


        /// <summary>
        /// 设置作业流程状态
        /// </summary>
        /// <param name="receiptProcessList">作业流程已完成的项</param>
        private void SetReceiptProcess(IWmsWorkContext unity1, string receiptId, receipt_process_list receipt_process_listmodel, List<receipt_process_list> receiptProcessList, string userId)
        {
            // 获取仓储接口
            var receiptrepository = unity1.Resolve<CrudRepository<receipt_process>>();
            // Marks the given process row complete, with its begin, end and update times all set
            // to the same moment.
            receipt_process_listmodel.PROCESS_STATUS = ProcessStatus.Complete;
            receipt_process_listmodel.EXECUTE_B_DATE = receipt_process_listmodel.EXECUTE_E_DATE = receipt_process_listmodel.UPDATED_DATE = DateTime.Now;
            receipt_process_listmodel.UPDATED_BY = userId;
            // If the receipt_process row exists, its RECEIPT_OPERATION_FLOW is recomputed from the
            // process list with direction "IN". If it is missing, only the process row is changed.
            var receipt = receiptrepository.GetByID(receiptId);
            if (receipt != null)
            {
                receipt.RECEIPT_OPERATION_FLOW = Common.CommonMethod.GetOperationFlowStatus(receiptId, receipt.RECEIPT_OPERATION_FLOW, receiptProcessList, "IN");
                receiptrepository.Update(receipt);
            }

        }

        /// <summary>
        /// 设置作业流程状态
        /// </summary>
        /// <param name="shippingProcessList">作业流程已完成的项</param>
        private void SetShippingProcess(IWmsWorkContext unity1, string shippingOrderId, shipping_process_list shipping_process_listmodel, List<shipping_process_list> shippingProcessList, string userId)
        {
            // 获取仓储接口
            var shippingrepository = unity1.Resolve<CrudRepository<shipping_process>>();

            // Marks the given shipping process row complete, with one timestamp used for its
            // begin, end and update times.
            shipping_process_listmodel.PROCESS_STATUS = ProcessStatus.Complete;
            shipping_process_listmodel.EXECUTE_B_DATE = shipping_process_listmodel.EXECUTE_E_DATE
                = shipping_process_listmodel.UPDATED_DATE = DateTime.Now;
            shipping_process_listmodel.UPDATED_BY = userId;
            var shipping = shippingrepository.GetByID(shippingOrderId);
            if (shipping != null)
            {
                // Recomputes the order's operation flow from the process list with direction "OT".
                // A missing shipping_process row leaves only the list row changed.
                shipping.ORDER_OPERATION_FLOW = Common.CommonMethod.GetOperationFlowStatus(shippingOrderId, shipping.ORDER_OPERATION_FLOW, shippingProcessList, "OT");
                shippingrepository.Update(shipping);
            }
        }




        #endregion

        #region 供应商登记提交
        /// <summary>
        /// Forwards the whole vendor list in one call to the configuration service's
        /// SaveVendorBatch, through a client created with a basic HTTP binding.
        /// </summary>
        public void SaveVendorBatch(List<VendorEditDTO> vendorDTOList)
        {
            var baseInfoInterface = FindService.BasicHttpBinding<SCM.Configration.Service.Interface.IBaseInfoService>(string.Empty);
            var current = DateTime.Now;
            try
            {
                baseInfoInterface.t.SaveVendorBatch(vendorDTOList);
            }
            catch (Exception ex)
            {

                // Business and fault exceptions reach the caller with their original type.
                if (ex is BusinessException || ex is FaultException)
                {
                    throw ex;
                }
                else
                {
                    LogEx.LogError(ex);
                    // Any other exception is logged, then replaced by a localized message that
                    // carries the transaction ID, so the log entry can be matched to it.
                    throw new Exception(C.R("CustomizationWebApiService_000173") + LogEx.GetTransactionId());
                }
            }
        }
        #endregion
    }
}
