/*
 * Runs a set of warehouse service operations on a partial class that shares its state across
 * calls: tote wave checks, new carton number checks, inventory count task checks, shipping
 * container status updates, replenishment print marking, automatic putaway per receipt, and
 * consolidation-point completion flags. Several public setters fill fields that later methods
 * read. SetInvCountTask fills the list that CheckInvCountTask walks, and SetTask fills the ID list
 * that UpdateReplenishmentTask queries, so each setter must run before its consumer. Writes go
 * through the repository and become durable on _unitofWork.Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.DTO;
using SCM.Contract.Configration;
using SCM.RoleManage.DTO;
using static SCM.WMS7.Service.Common.ShippingCommonMethod;
using SCM.WMS7.Service.Materiel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.XmlHelper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 周转箱波次校验
        /// </summary>
        private void CheckFromToContainerWaveInfo()
        {

            // With no target tote there is nothing to compare, so the check passes silently.
            if (_toShippingContainer != null)
            {
                // The source tote's detail line with the lowest LINE_ID stands for the whole tote;
                // First expects that tote to hold at least one detail line.
                var fromShippingPickDetail = _repo.
                       GetQueryableByQuery<shipping_container_detail>(
                       q => q.SHIPPING_CONTAINER_ID == _shippingContainer.SHIPPING_CONTAINER_ID)
                       .OrderBy(o => o.LINE_ID).First();
                var toShippingPickDetail = _repo.
                    GetQueryableByQuery<shipping_container_detail>(
                    q => q.SHIPPING_CONTAINER_ID == _toShippingContainer.SHIPPING_CONTAINER_ID)
                    .OrderBy(o => o.LINE_ID).FirstOrDefault();
                // An empty target tote has no order yet, so any wave may use it.
                if (toShippingPickDetail != null)
                {
                    var fromShippingOrderInfo = _repo.GetByID<shipping_order>(fromShippingPickDetail.SHIPPING_ORDER_ID);
                    var toShippingOrderInfo = _repo.GetByID<shipping_order>(toShippingPickDetail.SHIPPING_ORDER_ID);
                    // Only the orders behind the two first lines are compared, so a tote holding
                    // several orders is judged by its lowest line alone.
                    if (fromShippingOrderInfo.WAVE_ID != toShippingOrderInfo.WAVE_ID)
                    {
                        throw new BusinessException("不同波次的相同客户的拣货任务不能使用同一周转箱");
                    }
                }
            }
        }
        /// <summary>
        /// 验证新周转箱号码
        /// </summary>
        private void CheckNewCarton(string cartonNo)
        {
            // Rejects null, empty and any length other than exactly 14; for example a 13-character
            // number throws with the localized resource message.
            if (string.IsNullOrEmpty(cartonNo) || cartonNo.Length != 14)
            {
                throw new Exception(C.R("CustomsDeclaration_000109"));
            }
        }
        /// <summary>
        /// 拣货报验单明细
        /// </summary>
        /// <param name="invCountDetailList">拣货报验单明细</param>
        public void SetInvCountTask(List<inv_count_detail> invCountDetailList)
        {
            // Replaces, rather than appends to, the list that CheckInvCountTask later iterates.
            _canInvCountTaskDatas = invCountDetailList;
        }
        /// <summary>
        /// 拣货报验单明细
        /// </summary>
        /// <param name="taskIdList">拣货报验单明细</param>
        public void SetInvCountTask(List<string> taskIdList)
        {
            // Task IDs with no matching inv_count_detail rows simply add nothing to the list.
            _canInvCountTaskDatas = _repo.GetByQuery<inv_count_detail>(p => taskIdList.Contains(p.INVCOUNT_TASK_ID), true);
        }
        /// <summary>
        /// 任务分配规则ID
        /// </summary>
        /// <param name="taskAssignRuleId">任务分配规则ID</param>
        public void SetTaskAssignRuleId(string taskAssignRuleId)
        {
            _taskAssignRuleId = taskAssignRuleId;
        }
       
        /// <summary>
        /// 验证盘点报验单
        /// </summary>
        private void CheckInvCountTask()
        {
            //验证是否指派
            foreach (var item in _canInvCountTaskDatas)
            {
                // Stops at the first task that already has an assignee; the message names that
                // task and its assignee.
                if (!string.IsNullOrEmpty(item.ASSIGN_BY))
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000110"), item.INVCOUNT_TASK_ID, item.ASSIGN_BY));
                }
            }
        }

        /// <summary>
        /// Writes the given status to every container, then calls Shipped only for containers whose
        /// orders all qualify, and returns the IDs of those containers.
        /// </summary>
        public List<string> UpdateShippingContainerStatus(List<string> shippingContainerIdList, int status)
        {
            var ret = new List<string>();
            var shippingContainerInfo = _containerService.GetShippingContainerDetails(shippingContainerIdList, null);
            // No container details means no status writes and an empty result.
            if (shippingContainerInfo == null || !shippingContainerInfo.Any())
            {
                return ret;
            }
            // Picks and orders are loaded once for all containers and then filtered in memory for
            // each container.
            var pickIdList = shippingContainerInfo.Select(p => p.PICK_ID).Distinct().ToList();
            var pickInfo = _repo.GetByQuery<shipping_pick_detail>(p => pickIdList.Contains(p.PICK_ID));
            var shippingOrderIdList = pickInfo.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var ordersInfo = _repo.GetByQuery<shipping_order>(p => shippingOrderIdList.Contains(p.SHIPPING_ORDER_ID));
            foreach (var item in shippingContainerInfo.GroupBy(p => p.SHIPPING_CONTAINER_ID).
                ToDictionary(k => k.Key, v => v.ToList()))
            {
                // The status is written even for containers that are later skipped as not shipped.
                _containerService.SetData(item.Key, null, status, null, null, null);
                //有可能周转箱内有多个订单,只要全都已发运则更新
                var tempPickIdList = item.Value.Select(p => p.PICK_ID).Distinct().ToList();
                var tempShippingOrderIdList = pickInfo.Where(p => tempPickIdList.Contains(p.PICK_ID)).Select(o => o.SHIPPING_ORDER_ID).ToList();
                var tempOrderInfo = ordersInfo.Where(p => tempShippingOrderIdList.Contains(p.SHIPPING_ORDER_ID)).ToList();
                // A container qualifies when all of its orders are Shipped, or when all are Closed
                // with TOTAL_SHIPPED_QTY above zero. A mix does not qualify: one Shipped order
                // plus one Closed order with quantity 5 fails both tests and is skipped.
                if(!tempOrderInfo.All(p=>p.ORDER_STATUS_SC == OrderStatus.Shipped))
                {
                    if(!tempOrderInfo.All(p=>p.ORDER_STATUS_SC == CommonStatus.Closed && p.TOTAL_SHIPPED_QTY > 0))
                    {
                        continue;
                    }
                }
                _containerService.IsCheckStatus = false;
                // Shipped runs right after SetData for the same container key within this
                // iteration.
                _containerService.Shipped();
                ret.Add(item.Key);
            }
            return ret;
        }
        /// <summary>
        /// 设置补货任务Id
        /// </summary>
        public void SetTask(List<string> taskIdList)
        {
            _taskIdList = taskIdList;
        }
        /// <summary>
        /// 更新补货单的打印状态
        /// </summary>
        public void UpdateReplenishmentTask()
        {
            // Matches replenishments by their own ID or by their original replenishment ID, and
            // leaves out the Closed ones.
            var replenishmentInfo = _repo.GetByQuery<replenishment>(p => (_taskIdList.Contains(p.REPLENISHMENT_ID) || _taskIdList.Contains(p.ORIGINAL_REPLENISHMENT_ID)) && p.REPLENISHMENT_STATUS_SC != ReplenishmentStatus.Closed.ToString());
            foreach (var item in replenishmentInfo)
            {
                item.IS_PRINT = IsSpecialServiceEnum.Y.ToString();
                item.PRINT_BY = LoginUser.UserID;
                item.PRINT_DATE = Convert.ToDateTime(DateTime.Now);
            }
            // One commit persists the print fields of all matched rows together.
            _unitofWork.Commit();
        }
        /// <summary>
        /// 自动入库上架
        /// </summary>
        /// <param name="ids">入库单号,逗号分隔</param>
        /// <param name="lineids">上架明细行号,逗号分隔</param>
        public List<SyncResult> AutoPutaway(string ids, string lineids, WHConfigQueryDTO wh = null)
        {
            // Each receipt is handled on its own. A failure is recorded as an "N" result and does
            // not stop the remaining receipts.
            List<SyncResult> result = new List<SyncResult>();
            //验证数据是否存在
            var osrids = ids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => { return new object[] { s }; }).ToList();
            // An input made only of commas or empty yields no IDs and a single failure result
            // carrying the raw string.
            if (osrids == null || !osrids.Any())
            {
                result.Add(new SyncResult { IS_OK = "N", DATA_ID = ids, ERROR_MSG = "传入入库单号参数有误" });
                return result;
            }

            foreach (var osrid in osrids)
            {
                string receiptId = osrid[0].ToString();
                try
                {
                    var receiptInfo = _repo.Get<receipt>(p => p.RECEIPT_ID == receiptId);
                    if (receiptInfo == null)
                    {
                        throw new BusinessException(C.R("未获取到入库单信息"));
                    }
                    //验证入库单状态
                    _inboundfunction.CheckReceiptStatus(_unity, receiptId, ReceiptStep.Putaway);
                    var putawayDetailInfo = new List<putaway_detail>();
                    // An empty lineids or "0" selects every New or Processing putaway line of the
                    // receipt; an explicit line list selects those lines without a status filter.
                    if (string.IsNullOrEmpty(lineids) || lineids.Equals("0"))
                    {
                        putawayDetailInfo =_repo.GetByQuery<putaway_detail>(d => d.RECEIPT_ID.Equals(receiptId) && (d.PT_STATUS_SC == PutawayStatus.New || d.PT_STATUS_SC == PutawayStatus.Processing), true);
                    }
                    else
                    {
                        // Each entry is parsed as an int and turned into a decimal to match
                        // LINE_ID, so "1,3" becomes 1 and 3. A non-numeric entry throws and is
                        // reported through the catch below.
                        var linelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => { return new decimal(Convert.ToInt32(s)); }).ToList();
                        putawayDetailInfo = _repo.GetByQuery<putaway_detail>(d => d.RECEIPT_ID.Equals(receiptId) && linelist.Contains(d.LINE_ID), true);
                    }
                    if (putawayDetailInfo == null || !putawayDetailInfo.Any())
                    {
                        throw new BusinessException(C.R("无上架明细"));
                    }

                    PutawayTaskInfo task = new PutawayTaskInfo();
                    task.UnityContainer = _unity;
                    task.WH = _whModel;
                    task.PutawayDetailList = putawayDetailInfo;
                    task.GenerateType = "putaway_task_detail";
                    task.IsGenerateTask = true; //自动上架创建任务
                    task.Receipt_Id = receiptId;
                    task.IsPartCommit = true;
                    // Results from task generation are added as returned, alongside any failure
                    // entries for other receipts.
                    var tempresult = _inboundfunction.GeneratePutawayTask(task, false);
                    result.AddRange(tempresult);
                    // The operation log entry is written before the commit so it is persisted with
                    // the generated tasks.
                    _incommonMethod.ReceiptOperation(receiptId, C.R("成功"), C.R("上架"), C.R("自动上架"), _unity, _unitofWork, null);
                    _unitofWork.Commit();
                    // Putaway and receipt status recalculation run only after the commit, so they
                    // read the newly committed putaway data.
                    _inboundfunction.UpdateReceiptPTStatus(receiptInfo.RECEIPT_ID, _whModel);
                    receiptInfo.RECEIPT_STATUS_SC = _incommonMethod.GetReceiptStatus(receiptInfo.RECEIPT_ID, _unity);
                    _incommonMethod.UpdateReceiptStatusAsync(receiptInfo.RECEIPT_ID, ReceiptStep.Putaway, _whModel);
                }
                catch (Exception ex)
                {
                    // The exception message goes through C.R and is recorded against the receipt
                    // with empty warehouse and line IDs.
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = receiptId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R(ex.Message) });
                    continue;
                }
            }
            return result;
        }
        /// <summary>
        /// Throws unless every customer consolidation record of this point is Completed (the status
        /// SetPickLocConverge gives a point once it is full), before its totes are flagged finished.
        /// </summary>
        public void CheckShippingContainerCustomerLocConvergeCompleted(string locConverge)
        {
            // STATUS stores the enum's ordinal, so the Completed ordinal is compared against it.
            var completed = ShippngContainerLocConvergeStatus.Completed.Ordinal();
            // A point with no consolidation records passes; a single non-Completed record is
            // enough to throw.
            if (_repo.GetQueryableByQuery<wave_pick_task_customer_loc_cg>(n => n.LOC_CONVERGE == locConverge && n.STATUS != completed).Any())
            {
                throw new BusinessException(C.R("LOC_CONVERGE") + " " + locConverge);
            }
        }

        /// <summary>
        /// 更新集卡口客户出库数据
        /// </summary>
        /// <param name="locConverge"></param>
        public void CalcShippingContainerCustomerLocConvergeCompletedFlag(string locConverge)
        {
            try
            {
                // The check runs first, so a point that is not complete gets no containers flagged
                // and no commit.
                CheckShippingContainerCustomerLocConvergeCompleted(locConverge);
                GetShippingContainers(locConverge).ForEach(n =>
                {
                    // SCONTAINER_UDF7 set to "Y" is the finished flag on each container returned
                    // for the point.
                    n.SCONTAINER_UDF7 = "Y";
                });

                _unitofWork.Commit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
