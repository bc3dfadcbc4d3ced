/*
 * Inbound receipt operations share one pattern: each method gets a container from UnityTool,
 * resolves repositories and a unit of work from it, changes tracked entities, and commits at the
 * end. CancelArrival returns arrived or part-arrived receipts to New, together with their open
 * detail lines, arrival process step, equipment rows and appointment details. It commits only when
 * every key succeeded, and then tells the appointment service. UpdateReceiptSyncStatus sets the
 * EDI sync flag with one transaction per receipt, CheckDetialIsClose picks receipts whose lines
 * are only partly received, and SaveReceiptEquiomentStatus seeds the equipment status rows for a
 * receipt line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService.ConvertValue;
using SCM.ImportExport;
using SCM.ImportExport.Excel;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Product;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryModel;
using SCM.WMS7.Service.Common.Template;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.GRID;
using SCM.WMS7.Proxy;

namespace SCM.WMS7.Service
{
    /// <summary>
    ///入库信息操作
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        #region 撤销到货
        /// <summary>
        /// 撤销到货
        /// </summary>
        /// <returns></returns>
        public string CancelArrival(List<object[]> keyValues)
        {
            // Holds one "id,message" fragment per failed key; the method returns it, and if it is
            // not empty nothing is committed.
            var strerr = string.Empty;
            var unity = UnityTool.GetUnityContainer();
            var repReceipt = unity.Resolve<CrudRepository<receipt>>();
            var repReceiptProDetial = unity.Resolve<CrudRepository<receipt_process>>();
            var repReceiptProcessList = unity.Resolve<CrudRepository<receipt_process_list>>();
            var appo_rep = unity.Resolve<CrudRepository<receipt_appointment_detail>>();
            var receipt_arrival_rep = unity.Resolve<CrudRepository<receipt_arrival>>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var mInboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            var mInboundFunction = unity.Resolve<InboundFunction>();
            // Appointment detail IDs that were set back to status 10; they are sent to the
            // appointment service after a successful commit.
            List<string> _appointment_ids = new List<string>();
            foreach (var key in keyValues)
            {
                try
                {
                    // The whole key array is the primary key here, while key[0] alone is used as
                    // the receipt ID below.
                    var receiptmodel = repReceipt.GetByID(key);
                    if (receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.Arrival || receiptmodel.RECEIPT_STATUS_SC == ReceiptStatus.PartArrival)
                    {
                        // Any exception raised while checking the step is caught below and
                        // recorded against this key, so the key is skipped but the loop goes on.
                        mInboundFunction.CheckReceiptStatus(unity, receiptmodel.RECEIPT_ID,ReceiptStep.Arrival,true ,null, null);
                        receiptmodel.RECEIPT_STATUS_SC = ReceiptStatus.New;

                        foreach (var item in receiptmodel.receipt_detail)
                        {
                            // Closed or cancelled lines keep their status and arrived quantity;
                            // every other line goes back to New with ARRIVED_QTY 0.
                            if (!(item.RECEIPT_STATUS_SC.IsIn(CommonStatus.Closed, CommonStatus.Cancelled)))
                            {
                                item.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                item.ARRIVED_QTY = 0;
                                AutoFillModelData(item);

                            }
                        }
                        AutoFillModelData(receiptmodel);
                        string receiptid = key[0].ToString();
                        // The full ordered step list is kept because GetOperationFlowStatus
                        // rebuilds the operation flow from it; only the first arrival step is
                        // reset.
                        var plistall = repReceiptProcessList.GetByQuery(d => d.RECEIPT_ID == receiptid).OrderBy(o => o.SEQ_NO).ToList();
                        var plist = plistall.Where(d => d.EXECUTE_RPSTEP_SC == ReceiptStatus.Arrival).FirstOrDefault();
                        if (plist != null)
                        {
                            plist.PROCESS_STATUS = ProcessStatus.New;
                            plist.EXECUTE_B_DATE = null;
                            plist.EXECUTE_E_DATE = null;
                        }
                        // Must run while ARRIVAL_MODE still holds its value, because the delete
                        // filters on it before the method clears it.
                        CancelEquipmentArrival(unity, receiptmodel);
                        // Per-owner switch that is off by default; when it is on, the actual
                        // arrival date is cleared on both the receipt and its arrival record.
                        if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10229", receiptmodel.OWNER_ID, false))
                        {
                            var receiptarrivalmodel = receipt_arrival_rep.GetByID(key);
                            receiptmodel.ACTUAL_ARRIVAL_DATE = null;
                            receiptarrivalmodel.ACTUAL_ARRIVAL_DATE = null;
                        }
                        // Appointment details at status 20 or above are set back to 10, for
                        // example a detail at 30 becomes 10.
                        var rdlist = appo_rep.GetByQuery(q => q.RECEIPT_ID == receiptmodel.RECEIPT_ID && q.APPOINTMENT_STATUS >= 20);
                        if (rdlist.Count > 0)
                        {
                            rdlist.ForEach(f =>
                            {
                                f.APPOINTMENT_STATUS = 10;
                                AutoFillModelData(f);
                                _appointment_ids.Add(f.APPOINTMENT_ID);
                            });
                        }
                        receiptmodel.receipt_process.RECEIPT_OPERATION_FLOW = SCM.WMS7.Service.Common.CommonMethod.GetOperationFlowStatus(receiptid, receiptmodel.receipt_process.RECEIPT_OPERATION_FLOW, plistall, "IN", false);
                        // Writes the operation log entry for this cancellation through the same
                        // unit of work.
                        mInboundCommonMethod.ReceiptOperationNew(receiptid, string.Empty, "InboundInfoService_000333", "{1}", "InboundInfoService_000120", unity, unitOfWork, null);

                    }
                    else if (receiptmodel.RECEIPT_STATUS_SC != ReceiptStatus.Arrival)
                    {
                        // Reached for any status other than Arrival and PartArrival, so the
                        // receipt is reported as not cancellable.
                        strerr += key[0]?.ToString() + "," + C.R("InboundInfoService_000121");
                    }
                }
                catch (Exception ex)
                {
                    strerr += key[0]?.ToString() + "," + C.R("InboundInfoService_000122") + ":" + ex.Message;
                }

            }
            // All or nothing: one failed key stops every receipt in the batch from being
            // committed.
            if (string.IsNullOrEmpty(strerr))
            {
                unitOfWork.Commit(true);
            }
            try
            {
                //  如果撤销返回了就通知预约
                if (_appointment_ids.Count > 0 && string.IsNullOrEmpty(strerr))
                {

                    // Built only after a successful commit; a failure here is logged and does not
                    // change the returned string.
                    var args = new SCM.WMS7.Proxy.ApiDataDTO.ChangeAmsOrderDetailStatusArgs()
                    {
                          ChangedDate=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                         Ids = _appointment_ids.ToArray()
                    };
                    // The same arguments go to both calls, first to undo unloading and then to
                    // withdraw the order.
                    SCM.WMS7.Proxy.ThirdParty.SCMAMSClinet.GetInstance().AodUnUnload(args);
                      SCM.WMS7.Proxy.ThirdParty.SCMAMSClinet.GetInstance().AodUnThrowOrder(args);
                }
            }
            catch (Exception ex)
            {
                // ReSharper disable once LogMessageNotAStringLiteral
                LogEx.LogError(ex.Message);
            }
            // An empty string means every key was cancelled and committed.
            return strerr;
        }

        /// <summary>
        /// Removes the receipt's equipment detail rows for its current arrival mode and resets the
        /// arrived total and mode; the caller's unit of work commits the change.
        /// </summary>
        private void CancelEquipmentArrival(IWmsWorkContext unity, receipt receipt)
        {
            var result = unity.Resolve<CrudRepositoryBase>();
            result.BatchDelete<receipt_equipment_detail>(x => x.RECEIPT_ID == receipt.RECEIPT_ID && x.ARRIVAL_MODE == receipt.ARRIVAL_MODE);
            receipt.TOTAL_ARRIVED_QTY = decimal.Zero;
            receipt.ARRIVAL_MODE = null;
        }

        #endregion

        #region 设置EDI同步标志
        /// <summary>
        /// 设置EDI同步标志
        /// </summary>
        /// <param name="ids">订单号集合(逗号隔开)</param>
        /// <param name="isSync">true:到货同步 false:取消到货</param>
        public List<SyncResult> UpdateReceiptSyncStatus(string ids, bool isSync)
        {
            List<SyncResult> lstResult = new List<SyncResult>();
            // Empty entries are dropped, so "A,,B" is treated as two receipts and gives two
            // results, in input order.
            List<string> lstIDs = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(); ;
            var unity = UnityTool.GetUnityContainer();
            var repCrudBase = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var mInboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            // "Y" means synced on arrival and "N" means the arrival was cancelled.
            string status = isSync ? "Y" : "N";
            foreach (string bill in lstIDs)
            {
                receipt receipt = repCrudBase.GetByID<receipt>(bill);
                // A receipt that already has the target flag counts as success with no write or
                // log. A missing receipt never matches, so it fails inside the try block and
                // yields an "N" result.
                if (receipt?.IS_EDI_SYNC_FLG == status)
                {
                    lstResult.Add(new SyncResult
                    {
                        IS_OK = "Y"
                    });
                    continue;
                }
                // Each receipt gets its own transaction, so one failure does not undo receipts
                // already committed.
                var tran = unitOfWork.DataContext.Database.BeginTransaction();

                try
                {
                    receipt.IS_EDI_SYNC_FLG = status;
                    // The log text key depends on the direction of the change.
                    var logStr = isSync ? "API_TAG_SYN" : "InboundInfoService_000123";
                    mInboundCommonMethod.ReceiptOperationNew(bill, string.Empty, "{1}", "InboundInfoService_000333", logStr, unity, unitOfWork, null);
                    AutoFillModelData(receipt);
                    unitOfWork.Commit(true);
                    tran.Commit();
                    lstResult.Add(new SyncResult
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception e)
                {
                    tran.Rollback();
                    // Reset drops the failed receipt's tracked changes so they are not committed
                    // together with the next receipt.
                    unitOfWork.Reset();
                    lstResult.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
            }
            return lstResult;
        }
        #endregion

        #region 判断单据明细是否已经全部关闭
        /// <summary>
        ///  判断单据明细是否已经全部关闭
        /// </summary>
        /// <returns></returns>
        public List<string> CheckDetialIsClose(List<string> ids)
        {
            //这里进行判断
            List<string> strIds = new List<string>();
            var unity = UnityTool.GetUnityContainer();
            var repReceiptDetail = unity.Resolve<CrudRepository<receipt_detail>>();
            // Null IDs become empty strings before the Contains query is built.
            var idList = ids.Select(id => id ?? string.Empty).ToList();
            var receiptDetailList = repReceiptDetail.GetByQuery(d => idList.Contains(d.RECEIPT_ID)).ToList();
            if (receiptDetailList.Any())
            {
                var receiptLstByReceiptId = receiptDetailList.GroupBy(r => r.RECEIPT_ID);
                // A receipt is kept when at least one line's numeric status is below 40, something
                // has been received, and received plus rejected is still below expected. For
                // example, expected 10, received 4 and rejected 2 gives 6 < 10, so it is included.
                // A status that is not numeric throws.
                strIds.AddRange(receiptLstByReceiptId.Where(s =>
                    s.Any(w => Convert.ToInt32(w.RECEIPT_STATUS_SC) < 40) &&
                    s.Sum(s1 => s1.RECEIVED_QTY) > 0 &&
                    s.Sum(s1 => s1.RECEIVED_QTY) + s.Sum(s1 => s1.REJECTED_QTY) < s.Sum(s1 => s1.EXPECTED_QTY)).Select(s => s.Key));
            }
            // Empty when none of the IDs has detail lines.
            return strIds;
        }
        #endregion


        #region 生成收货设备状态
        // ReSharper disable once CyclomaticComplexity
        public string SaveReceiptEquiomentStatus(ReceiptEquipmentDetailEditDTO rqdMode, RoleManage.DTO.WHConfigQueryDTO wh = null, bool isCommit = true)
        {
            string strErr = string.Empty;
            var statusConverter = new ConvertCustStatusCode();
            // ReSharper disable once UnusedVariable
            var user = UserContext.GetLoginUser();
            // wh is passed by reference to select the container.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // ReSharper disable once UnusedVariable
            var cache = CacheManager.GetCache(); //实例化缓存服务
            var warehouse = CommonHelper.GetWarehouseFromSession();
            var crReceiptStatus = unity.Resolve<CrudRepository<receipt_equipment_status>>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var list = new List<receipt_equipment_status>();

            // Rows are only seeded when the receipt line has no status rows yet, so repeated calls
            // add nothing.
            var exitsStatus = crReceiptStatus.GetByQuery(s => s.RECEIPT_ID == rqdMode.RECEIPT_ID && s.LINE_ID == rqdMode.LINE_ID);
            if (exitsStatus == null || exitsStatus.Count == 0)
            {

                foreach (var receiptStatus in statusConverter.GetConvertDictionary("EquipmentStatus"))
                {
                    // Only codes 10, 20 and 30 from the EquipmentStatus dictionary get a row, with
                    // SEQ_NO equal to the numeric code.
                    if (new string[] { "10", "20", "30" }.Contains(receiptStatus.Key))
                    {

                        var edm = new receipt_equipment_status();
                        edm.GUID = Guid.NewGuid().ToString("N");
                        edm.SEQ_NO = Convert.ToDecimal(receiptStatus.Key);
                        edm.STATUS = receiptStatus.Key;
                        edm.STATUS_NAME = receiptStatus.Value;
                        edm.RECEIPT_ID = rqdMode.RECEIPT_ID;
                        edm.LINE_ID = rqdMode.LINE_ID;
                        edm.WH_ID = warehouse?.WH_GID ?? string.Empty;
                        // The first status counts as already executed, stamped with the current
                        // time at start and end; the others stay pending.
                        if (receiptStatus.Key == "10")
                        {
                            edm.EXECUTE_BY = warehouse?.WH_GID ?? string.Empty;
                            edm.EXECUTE_B_DATE = DateTime.Now;
                            edm.EXECUTE_E_DATE = DateTime.Now;
                        }
                        AutoFillModelData(edm);
                        list.Add(edm);
                    }
                }
                if (list.Count > 0)
                {
                    unitOfWork.DataContext.receipt_equipment_status.AddRange(list);
                }
                // Passing false lets a caller add these rows to a larger unit of work and commit
                // it later.
                if (isCommit) { unitOfWork.Commit(true); }
            }
            // Always an empty string.
            return strErr;
        }
        #endregion

    }


}
