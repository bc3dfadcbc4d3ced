/*
 * Builds the data for warehouse dashboards and adds stock to an existing shipping order. The two
 * SQL readers load pick lines and replenishment tasks, and the pick reader turns each line's
 * requested ship date into a countdown string with an urgency flag. Small repository queries page
 * shipping orders and look up active owners and customers. Two private helpers turn an owner's
 * operation settings into process-step rows and a process header. GetInvByLpnOrCase finds
 * available stock by LPN or case, adds it to the order as new detail lines, and allocates and
 * picks those lines inside one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using Dapper;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, IAppService
    {
        /// <summary>
        /// Returns pick lines sorted by time left until the requested ship date, least time first,
        /// with each line's countdown text and urgency flag filled in.
        /// </summary>
        public List<ShippingPickReDto> GetShippingPickData()
        {

            // Keeps only pick lines in status 25 or 30, rounds picked quantity down, and reads the
            // order's REQUEST_SHIP_DATE as SHIP_LAST_DATE, the deadline the countdown is measured
            // against.
            string sql = @"SELECT spd.CREATED_DATE as CREATE_DATE,spd.SHIPPING_ORDER_ID as SHIPPING_ORDER_ID,spd.SKU_ID as SKU_ID,spd.SKU_NAME as SKU_NAME,
FLOOR(spd.PICKED_QTY) as PICKED_QTY,spd.PICK_UDF3 as PICK_UDF3,su.SO_UDF1 as SO_UDF1,so.REQUEST_SHIP_DATE as SHIP_LAST_DATE
from shipping_pick_detail spd
JOIN shipping_order so ON so.SHIPPING_ORDER_ID = spd.SHIPPING_ORDER_ID 
JOIN shipping_udf su ON so.SHIPPING_ORDER_ID = su.SHIPPING_ORDER_ID 
where spd.ORDER_STATUS_SC in (25,30)";

            var result = _unitofWork.DataContext.Database.SqlQuery<ShippingPickDto>(sql, null).ToList();
            if (result.Any())
            {
               foreach(var a in result)
               {

                    // An empty ship date is shown as zeros and flagged, and the checks below are
                    // skipped for it.
                    if (string.IsNullOrEmpty(a.SHIP_LAST_DATE))
                    {
                        a.SHIP_LAST_DATE = "00:00:00";
                        a.TotalSeconds = 0;
                        a.FLAG = true;
                    }
                    else if (a.SHIP_LAST_DATE == "0001/1/1 0:00:00" || a.SHIP_LAST_DATE == "0001/1/1 0:00:01")
                    {
                        var time = Convert.ToDateTime(a.SHIP_LAST_DATE) - a.CREATE_DATE;
                        var h2 = Math.Abs(time.Days * 24 + time.Hours);
                        a.SHIP_LAST_DATE = h2 + ":00:00";
                        a.TotalSeconds = Math.Abs(time.TotalSeconds);
                        a.FLAG = false;
                    }
                    else
                    {
                        // Time left is the ship date minus the creation date. Days are folded into
                        // hours, so 1 day 2 h 5 min 7 s gives h=26, h1=5, h2=7.
                        var time = Convert.ToDateTime(a.SHIP_LAST_DATE) - a.CREATE_DATE;
                        var h = time.Days * 24 + time.Hours;
                        var h1 = time.Minutes;
                        var h2 = time.Seconds;
                        // A ship date earlier than creation makes the parts negative. For example,
                        // -30 minutes gives h1=-30, so the text is zeroed and the line flagged.
                        // TotalSeconds keeps its sign (-1800), so such lines sort before the ones
                        // with no date (0).
                        if (h<0 || h1<0 || h2<0)
                        {
                            a.SHIP_LAST_DATE = "00:00:00";
                            a.TotalSeconds = time.TotalSeconds;
                            a.FLAG = true;
                        }
                        else
                        {
                            // Each part is padded only when it has one digit, so the 26 h 5 min 7
                            // s example becomes "26:05:07", and hours of three or more digits are
                            // kept whole.
                            a.SHIP_LAST_DATE = (h.ToString().Length == 1 ? "0" + h.ToString() : h.ToString()) + ":" + (h1.ToString().Length == 1 ? "0" + h1.ToString() : h1.ToString()) + ":" + (h2.ToString().Length == 1 ? "0" + h2.ToString() : h2.ToString());
                            a.TotalSeconds = time.TotalSeconds;
                            a.FLAG = false;
                            // Under ten minutes left counts as urgent. For example, 9 min 59 s
                            // (599 s) shows "00:09:59" with FLAG true.
                            if (time.TotalSeconds < 600)
                            {
                                a.FLAG = true;
                            }
                        }
                    }
                    
                    
                    // CREATED_DATE is filled as display text from CREATE_DATE for every row,
                    // whichever branch ran.
                    a.CREATED_DATE = a.CREATE_DATE.ToString("yyyy-MM-dd HH:mm:ss");

                }
                
            }
            // Sorting ascending on TotalSeconds puts negative (overdue) lines first. The list is
            // then mapped to the returned DTO type.
            return Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<List<ShippingPickDto>, List<ShippingPickReDto>>(result.OrderBy(x => x.TotalSeconds).ToList());
        }

        /// <summary>
        /// Lists replenishment tasks that are still open, newest first, with the status code
        /// replaced by a display label.
        /// </summary>
        public List<ReplenishmentDto> GetReplenishmentData()
        {

            // Statuses 40 and 150 are excluded. The CASE only labels 10, 20 and 30, so any other
            // remaining status comes back with a null label.
            string sql = @"SELECT CREATED_DATE,REPLENISHMENT_ID,SKU_ID,SKU_NAME,FLOOR(REP_TASK_QTY) AS REP_TASK_QTY,FROM_LOC,FROM_LPN_ID,TO_LOC,
(CASE REPLENISHMENT_STATUS_SC WHEN 10 THEN '开放' 
WHEN 20 THEN '已指派'
WHEN 30 THEN '已领取'
END )AS REPLENISHMENT_STATUS_SC,
ASSIGN_BY
FROM replenishment
WHERE REPLENISHMENT_STATUS_SC NOT IN (40,150)
ORDER BY CREATED_DATE desc";
            
            var result = _unitofWork.DataContext.Database.SqlQuery<ReplenishmentDto>(sql, null).ToList();
            
            return result;
        }

        /// <summary>
        /// Counts replenishment tasks in status 10, 20 and 30, the same codes labelled in
        /// GetReplenishmentData, and returns them as one object inside a one-element list.
        /// </summary>
        public List<ReplenishmentGroup> GetReplenishmentGroupData()
        {

            List<ReplenishmentGroup> gro = new List<ReplenishmentGroup>();


            ReplenishmentGroup vgroup = new ReplenishmentGroup();

            // Each count is a separate query. A COUNT without GROUP BY yields one row even when no
            // tasks match, giving 0.
            string sql0 = @"SELECT count(1) AS NEW FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 10";
            var result0 = _unitofWork.DataContext.Database.SqlQuery<NewCount>(sql0, null).FirstOrDefault();
            vgroup.NEW = result0.NEW;
            string sql = @"SELECT count(1) AS ASSIGN FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 20";
            var result = _unitofWork.DataContext.Database.SqlQuery<AssignCount>(sql, null).FirstOrDefault();
            vgroup.ASSIGN = result.ASSIGN;
            string sql1 = @"SELECT count(1) AS RECEIVE FROM replenishment WHERE REPLENISHMENT_STATUS_SC = 30";
            var result1 = _unitofWork.DataContext.Database.SqlQuery<ReceiveCount>(sql1, null).FirstOrDefault();
            vgroup.RECEIVE = result1.RECEIVE;
            
            
            gro.Add(vgroup);

            return gro;
        }

        /// <summary>
        /// Pages the shipping-order view with the caller's search parameters and returns anonymous
        /// objects carrying only the listed columns.
        /// </summary>
        public List<Object> GetShippingOrder(SearchParameters searchParameters)
        {
            List<Object> response = new List<Object>();
            var list = _repo.GetByPage<v_shipping_list>(searchParameters, "", false);
            foreach (var ul in list.ToList())
            {
                response.Add(new { ul.SHIPPING_ORDER_ID, ul.OWNER_ID, ul.TOTAL_ORDER_QTY, ul.TOTAL_SHIPPED_QTY, ul.CUSTOMER_ID, ul.CUSTOMER_NAME,ul.CREATED_DATE,ul.VEHICLE_NUMBER,ul.CREATED_BY });
            }

            return response;
        }

        public List<owner> GetOnwer()
        {
            // Only owners with IS_ACTIVE "Y" are returned. An empty result is treated as an error
            // rather than returned.
            List<owner> onList = _repo.GetByQuery<owner>(a => a.IS_ACTIVE == "Y").ToList();
            if (!onList.Any())
            {
                throw new BusinessException("没有可用的货主信息");
            }
            return onList;
        }

        public List<customer> GetUserCustomer(string customerId)
        {

            // Returns the active customer rows for the given ID. The list is empty, not an
            // exception, when none match.
            List<customer> cmList = _repo.GetByQuery<customer>(a => a.IS_ACTIVE == "Y" && a.CUSTOMER_ID == customerId).ToList();
            return cmList;
        }

        /// <summary>
        /// Builds one process-step row per configured step, in SEQ_NO order, using the repository
        /// passed in rather than the class field.
        /// </summary>
        private List<shipping_process_list> GenerateShippingProcessList(string orderId, CrudRepositoryBase _repo, owner_op_setting OpSetting, int step)
        {
            List<shipping_process_list> retList = new List<shipping_process_list>();
            var opList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
            // An owner setting with no steps is rejected with a message naming the owner and order
            // type.
            if (opList.Count == 0)
            {
                throw new BusinessException($"{Quantum.FrameWorkCore.WebUI.C.R("货主")}{OpSetting.OWNER_ID},{Quantum.FrameWorkCore.WebUI.C.R("ORDER_TYPE_SC")}:{OpSetting.ORDER_TYPE_SC}{Quantum.FrameWorkCore.WebUI.C.R("流程设置有误,重新保存设置")}");
            }
            foreach (var op in opList)
            {
                var execProcess = new shipping_process_list()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    ORDER_ID = orderId,
                    SEQ_NO = op.SEQ_NO,
                    EXECUTE_OPSTEP_SC = op.EXECUTE_STEP_SC,
                    EXECUTE_OPSTEP_DESCR = op.EXECUTE_STEP_DESCR,
                    PROCESS_STATUS = DTO.Enum.ProcessStatus.New
                };
                // Steps are pre-marked complete when their code equals the New order status, or
                // when step is positive and the code is at most step. With step 30 and codes 10,
                // 20, 30 and 40, the first three complete. With step 0, only a step coded as New
                // completes.
                if (execProcess.EXECUTE_OPSTEP_SC==SCM.WMS7.DTO.Enum.OrderStatus.New || (step > 0 && execProcess.EXECUTE_OPSTEP_SC <= step))
                {
                    execProcess.EXECUTE_B_DATE = DateTime.Now;
                    execProcess.EXECUTE_E_DATE = DateTime.Now;
                    execProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                }
                retList.Add(execProcess);
            }
            return retList;
        }

        /// <summary>
        /// Copies the owner's operation switches onto a new process header for the order. The
        /// operation-flow value is derived from the owner's flow setting and the step rows passed
        /// in.
        /// </summary>
        private shipping_process GenerateShippingProcess(string orderId, owner_op_setting OpSetting,
           List<shipping_process_list> processList)
        {
            var sp = new shipping_process()
            {
                ORDER_ID = orderId,
                OOPS_GUID = OpSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER,
                IS_ORDER_LOADING = OpSetting.IS_LOADING,
                IS_ORDER_REVIEW = OpSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP,
                IS_ORDER_WAVE = OpSetting.IS_WAVE,
                IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT,
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, OpSetting.ORDER_OPERATION_FLOW, processList, "OT", true)
            };
            return sp;
        }

        /// <summary>
        /// Adds the available stock found by LPN or case to an existing order as new lines, then
        /// allocates and picks them.
        /// </summary>
        public List<Object> GetInvByLpnOrCase(string shippingOrderId, string lpnId, string caseId)
        {
            var allocationService = _unity.Resolve<AllocationProcessor>();
            var pickService = _unity.Resolve<PickProcessor>();
            List<Object> response = new List<Object>();

            var shippingOrderModel = _repo.GetByID<shipping_order>(shippingOrderId);
            if (shippingOrderModel == null)
            {
                throw new BusinessException("订单不存在");
            }

            List<vinventory> vinvs = new List<vinventory>();
            // An LPN takes precedence over a case ID. Only the order owner's stock with a positive
            // available quantity is used. If both IDs are empty, the list stays empty and the next
            // check throws.
            if (!string.IsNullOrEmpty(lpnId))
            {
                vinvs = _repo.GetByQuery<vinventory>(p => p.LPN_ID == lpnId
                    && p.OWNER_ID == shippingOrderModel.OWNER_ID
                    && p.AVAILABLE_QTY > (decimal)0
                    , true, true);
            }
            else if (!string.IsNullOrEmpty(caseId))
            {
                vinvs = _repo.GetByQuery<vinventory>(p => p.CASE_ID == caseId
                    && p.OWNER_ID == shippingOrderModel.OWNER_ID
                    && p.AVAILABLE_QTY > (decimal)0
                    , true, true);
            }
            if (vinvs.Count() == 0)
            {
                throw new BusinessException("没有可用库存，请重新输入或扫描");
            }

            var shippingOrder = WmsAutoMapper.Mapper.Map<v_shipping_list, SCM.WMS7.DTO.Edit.ShippingOrderEditDTO>(_repo.Get<v_shipping_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId, false));
            // "Y" marks lines created from an LPN scan, and "N" marks lines created from a case
            // ID.
            string fromScan = !string.IsNullOrEmpty(lpnId) ? "Y" : "N";
            var invs = CreateShippingOrderDetail(shippingOrder, vinvs, fromScan);
            var details = invs.details;
            var detailLots = invs.detailLots;
            var detailUdfs = invs.detailUdfs;

            // The order totals are increased by the sums of the new lines before the transaction
            // starts. SKU_COUNT grows by the number of distinct SKUs among the new lines only.
            shippingOrderModel.TOTAL_AMOUNT = shippingOrderModel.TOTAL_AMOUNT + details.Sum(s => s.TOTAL_AMOUNT);
            shippingOrderModel.TOTAL_ORDER_QTY = shippingOrderModel.TOTAL_ORDER_QTY + details.Sum(s => s.ORDER_QTY);
            shippingOrderModel.TOTAL_GROSS_WGT = shippingOrderModel.TOTAL_GROSS_WGT + details.Sum(s => s.TOTAL_GROSS_WGT);
            shippingOrderModel.TOTAL_VOLUME = shippingOrderModel.TOTAL_VOLUME + details.Sum(s => s.TOTAL_VOLUME);
            shippingOrderModel.TOTAL_NET_WGT = shippingOrderModel.TOTAL_NET_WGT + details.Sum(s => s.TOTAL_NET_WGT);
            shippingOrderModel.SKU_COUNT = shippingOrderModel.SKU_COUNT + details.Select(a => a.SKU_ID).Distinct().Count();
            shippingOrderModel.TOTAL_ORIGINAL_QTY = shippingOrderModel.TOTAL_ORIGINAL_QTY + details.Sum(s => s.ORIGINAL_QTY);

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    this._repo.Update<shipping_order>(shippingOrderModel);

                    _repo.BatchInsert<shipping_order_detail>(details.ToArray());
                    _repo.BatchInsert<shipping_detail_lot>(detailLots.ToArray());
                    _repo.BatchInsert<shipping_detail_udf>(detailUdfs.ToArray());

                    // Saves the order update and the inserted rows inside the transaction before
                    // the processors run against the new lines.
                    _unitofWork.DataContext.SaveChanges();

                    foreach (var detail in details)
                    {
                        // For each line, the allocation processor runs first, and its PickDetails
                        // feed the pick processor, so the two calls cannot be reordered.
                        // IgnoreStatus is set again before every SetProcessData call.
                        allocationService.IgnoreStatus();
                        allocationService.SetProcessData(detail, true, true, null, true);
                        allocationService.Exceute();
                        pickService.IgnoreStatus();
                        pickService.SetProcessData(detail, true, true, null, true);
                        pickService.ManualExceute(allocationService.PickDetails, false, null, false); 
                    }

                    // Both the unit of work and the database transaction must commit. If either
                    // step throws, the catch block rolls back everything saved above.
                    _unitofWork.Commit(true);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    // The unit of work is reset and the transaction rolled back. A failure during
                    // rollback is only logged, so the original error's message is still rethrown
                    // as a BusinessException.
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
            }
            return response;
        }
    }
}
