/*
 * Drives VAS order work after allocation: it confirms picks, reads and groups finish details,
 * confirms finish, revokes billing and hands pick lines over by LPN. Picks moves each pick line's
 * allocated quantity into picked quantity on the pick row and on its order detail. MethodPickData
 * splits or merges tracked pick rows for Picks, and inventory calls then run against the row that
 * carries the picked quantity. The finish-confirm methods call Init before anything else and save
 * through the shared _unitOfWork. They turn any exception into a failed SyncResult instead of
 * throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebApp;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.DTO.Quearyable;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.ViewQuery;
using SCM.WMS7.Model.Models;
using SCM.Contract.Common;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : VAS.BaseVasService, IVasOrderService
    {
        #region Vasc相关业务代码


        /// <summary>
        /// 批量加工汇总业务
        /// </summary>
        /// <param name="noTrackpicks"></param>
        /// <param name="picks"></param>
        /// <param name="details"></param>
        private void Picks(List<vas_pick_detail> noTrackpicks, List<vas_pick_detail> picks, List<vas_order_detail> details)
        {
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            _unity.Resolve<InvTransRecord>();
            // Each group holds the pick lines of one order detail LINE_ID, and sumPickedQty totals
            // their ALLOCATED_QTY for the per-line update at the end of the group. For example,
            // two lines of 3 and 2 on LINE_ID 1 give 5.
            foreach (var grpItem in noTrackpicks.GroupBy(g => g.LINE_ID))
            {
                decimal sumPickedQty = 0;
                var guids = grpItem.Select(s => s.VAS_PICK_GUID).ToList();
                // Rows in picks that share a GUID with the group are the stored rows to split or
                // merge. If none match, the group rows themselves are updated in place.
                var pickInfos = picks.Where(w => guids.Contains(w.VAS_PICK_GUID)).ToList();
                if (pickInfos.Any())
                {
                    foreach (var pick in pickInfos)//个数大于1，说明有拆分行
                    {
                        var noPickData = grpItem.First(f => f.VAS_PICK_GUID == pick.VAS_PICK_GUID);
                        // ALLOCATED_QTY must have a value here, because .Value throws
                        // InvalidOperationException on null.
                        var pickedQty = noPickData.ALLOCATED_QTY.Value;
                        sumPickedQty += noPickData.ALLOCATED_QTY.Value;
                        // The returned row is either a newly inserted split row or the original
                        // row. The transaction record and the Pick inventory call below both use
                        // it.
                        var pickData = MethodPickData(pick, noPickData);//拆分行并转换非跟踪为跟踪信息
                        var detail = details.FirstOrDefault(s => s.LINE_ID == pick.LINE_ID);//查询出拣货对应的出库单明细数据
                        // FirstOrDefault gives null when details has no row for this LINE_ID, and
                        // the next access would then throw. Callers must therefore pass details
                        // that cover every picked line.
                        detail.VAS_ALLOCATED_QTY = CommonMethod.GetDecReduce(detail.VAS_ALLOCATED_QTY, pickedQty);//更新分配量
                        detail.VAS_PICKED_QTY = CommonMethod.GetDecPlus(detail.VAS_PICKED_QTY, pickedQty);//更新拣货量
                        _invTransRecord.SaveVasPickInvTrans(_unity, _unitOfWork, pickData, CommonMethod.GetDecValue(pickedQty));
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, pickData, "vas_pick_detail", "Y", SCM.WMS7.DTO.Enum.InvOperationType.Pick, CommonMethod.GetDecValue(pickedQty), null, true);
                    }
                }
                else//没有被拆分的数据
                {
                    // Unsplit path: the whole allocation moves to picked. For example, ALLOCATED 5
                    // and PICKED 0 become ALLOCATED 0 and PICKED 5, with status Picked.
                    foreach (var pick in grpItem.ToList())
                    {
                        var orgAllocated = pick.ALLOCATED_QTY.Value;
                        sumPickedQty += pick.ALLOCATED_QTY.Value;
                        pick.ALLOCATED_QTY -= orgAllocated;
                        pick.PICKED_QTY += orgAllocated;
                        pick.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.Picked;
                        // This branch overwrites the creation fields as well as the update fields.
                        pick.CREATED_BY = this.LoginUser.UserID;
                        pick.CREATED_DATE = DateTime.Now;
                        pick.UPDATED_BY = this.LoginUser.UserID;
                        pick.UPDATED_DATE = DateTime.Now;
                        pick.ConvertNULL();
                        var detail = details.FirstOrDefault(s => s.LINE_ID == pick.LINE_ID);//查询出拣货对应的出库单明细数据
                        detail.VAS_ALLOCATED_QTY = CommonMethod.GetDecReduce(detail.VAS_ALLOCATED_QTY, orgAllocated);//更新分配量
                        detail.VAS_PICKED_QTY = CommonMethod.GetDecPlus(detail.VAS_PICKED_QTY, orgAllocated);//更新拣货量
                        // The order matters here: an Allocate-type inventory call runs first, then
                        // the transaction record, then the Pick-type call, all for the same
                        // quantity.
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, pick, "vas_pick_detail", "N", SCM.WMS7.DTO.Enum.InvOperationType.Allocate, CommonMethod.GetDecValue(orgAllocated), null, false);
                        _invTransRecord.SaveVasPickInvTrans(_unity, _unitOfWork, pick, CommonMethod.GetDecValue(orgAllocated));
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, pick, "vas_pick_detail", "Y", SCM.WMS7.DTO.Enum.InvOperationType.Pick, CommonMethod.GetDecValue(orgAllocated), null, true);
                    }
                }
                // First throws if details has no row for the group key. The status is worked out
                // only after every pick in the group has changed the detail's quantities.
                var orderDetail = details.First(f => f.LINE_ID == grpItem.Key);
                
                //sum(加工量)>=sum(加工需求量)->改加工状态为【全部完成】
                //0<sum(加工量)<sum(加工需求量)->改加工状态为【部分完成】
                orderDetail.VAS_STATUS_SC = GetVasOrderDetailStatus(this._vasOrder.VAS_ORDER_ID, grpItem.Key.ToString(), this._unity, orderDetail);
                // The SQL implementation is resolved by the upper-cased database type. It comes
                // from _wh when that is set, and otherwise from the warehouse held in the session.
                IOutboundSql outboundSql = null;
                if (this._wh == null)
                {
                    var cache = CacheManager.GetCache();
                    var warehouse = CommonHelper.GetWarehouseFromSession();
                    outboundSql = _unity.Resolve<IOutboundSql>(warehouse.WH_DATABASE_TYPE.ToUpper());
                }
                else
                {
                    outboundSql = _unity.Resolve<IOutboundSql>(this._wh.WH_DATABASE_TYPE.ToUpper());
                }
                // The detail update must affect exactly one row. Any other count throws, which
                // stops the groups that remain.
                if (outboundSql.VasPickUpdateVasOrderDetail(orderDetail, sumPickedQty) != 1)
                    throw new BusinessException(C.R("VAS_000302"));
            }
        }

        /// <summary>
        /// Books a picked amount (nowPickData.ALLOCATED_QTY) against a stored pick row. It inserts
        /// a split row when only part of the allocation is picked, or when the row already has
        /// picked stock at a different destination. Otherwise it merges the amount into the row. It
        /// returns whichever row now carries the amount.
        /// </summary>
        private vas_pick_detail MethodPickData(vas_pick_detail orgPickData, vas_pick_detail nowPickData)
        {
            vas_pick_detail res = null;
            var getOrgAllocatedQty = orgPickData.ALLOCATED_QTY;
            // The original allocation is kept in getOrgAllocatedQty first, because the split
            // checks below compare the pre-reduction value.
            orgPickData.ALLOCATED_QTY = CommonMethod.GetDecReduce(orgPickData.ALLOCATED_QTY, nowPickData.ALLOCATED_QTY);
            if (orgPickData.PICKED_QTY == 0)
            {
                // Example: with an allocation of 10 and a pick of 4, the stored row keeps 6
                // allocated and a new row gets PICKED 4. With an allocation of 4 and a pick of 4,
                // the stored row itself takes the destination and PICKED 4.
                if (getOrgAllocatedQty > nowPickData.ALLOCATED_QTY)
                {
                    res = CommonMethod.MapData<vas_pick_detail, vas_pick_detail>(orgPickData, new vas_pick_detail(), null, "", false, false, true, false);
                    // The copy gets a fresh GUID so the insert does not collide with the row it
                    // was copied from.
                    res.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                    //修改合并单元格信息
                    res.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    res.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    res.TO_LOC = nowPickData.TO_LOC;
                    res.ALLOCATED_QTY = 0;
                    res.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    res.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.Picked;
                    this.AutoFillModelData(res);
                    _repo.Insert(res);//添加新的行
                }
                else
                {
                    orgPickData.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    orgPickData.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    orgPickData.TO_LOC = nowPickData.TO_LOC;
                    orgPickData.PICKED_QTY = CommonMethod.GetDecPlus(orgPickData.PICKED_QTY, nowPickData.ALLOCATED_QTY);
                }
            }
            else
            {
                // Once the row already has picked stock, it is merged into only when the pick uses
                // up its whole allocation and goes to the same LPN, case and location. Any
                // difference produces a new row.
                if (getOrgAllocatedQty > nowPickData.ALLOCATED_QTY
                    || orgPickData.TO_LPN_ID != nowPickData.TO_LPN_ID
                    || orgPickData.TO_CASE_ID != nowPickData.TO_CASE_ID
                    || orgPickData.TO_LOC != nowPickData.TO_LOC)
                {
                    res = CommonMethod.MapData<vas_pick_detail, vas_pick_detail>(orgPickData, new vas_pick_detail(), null, "", false, false, true, false);
                    res.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                    res.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    res.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    res.TO_LOC = nowPickData.TO_LOC;
                    res.ALLOCATED_QTY = 0;
                    res.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    res.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.Picked;
                    this.AutoFillModelData(res);
                    _repo.Insert(res);//添加新的行
                }
                else
                {
                    orgPickData.PICKED_QTY = CommonMethod.GetDecPlus(orgPickData.PICKED_QTY, nowPickData.ALLOCATED_QTY);
                }
            }
            // Status is recomputed only while nothing has been processed yet (VASED_QTY 0). With
            // picked stock and no allocation left it is Picked, with both it is PartPicked, and
            // otherwise it is New. The split example above leaves the stored row New, with PICKED
            // 0 and ALLOCATED 6.
            if (orgPickData.VASED_QTY == 0)
            {
                if (orgPickData.PICKED_QTY > 0 && orgPickData.ALLOCATED_QTY == 0)
                    orgPickData.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.Picked;
                else if (orgPickData.PICKED_QTY > 0 && orgPickData.ALLOCATED_QTY > 0)
                    orgPickData.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.PartPicked;
                else
                    orgPickData.VAS_STATUS_SC = SCM.WMS7.DTO.Enum.VasStatus.New;
            }
            orgPickData.UPDATED_BY = this.LoginUser.UserID;
            orgPickData.UPDATED_DATE = DateTime.Now;
            orgPickData.ConvertNULL();
            _repo.Update(orgPickData);

            // A split row is returned ahead of the original, so inventory is booked against the
            // row that holds the picked quantity.
            if (res != null)
                return res;
            else
                return orgPickData;
        }

        #endregion
            #region vasfinishdetai相关业务代码

        /// <summary>
        /// 查询加工完成明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<VasFinishDetailQueryDTO> GetVasFinishDetail(SearchParameters searchParameters)
        {
            // Maps vas_finish_detail rows that match the search parameters straight into query
            // DTOs.
            return _baseDataEx.GetQueryModeList<vas_finish_detail, VasFinishDetailQueryDTO>(searchParameters, string.Empty, null, "PC");
        }

        //根据参数GroupbyId集合，分组加工数据
        public List<VasFinishDetailQueryDTO> ToGroupByFieldIds(List<VasFinishDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // Empty input, or no grouping fields, returns the list unchanged without grouping.
            if (data == null || data.Count == 0)
                return data;
            if (groupFieldIds == null || groupFieldIds.Any() == false)
                return data;
            var groupData = new List<VasFinishDetailQueryDTO>();
            var dic = new Dictionary<string, List<VasFinishDetailQueryDTO>>();
            var mapProperty = groupFieldIds.ToArray();
            foreach (var item in data)
            {
                // The key object gets only the grouping fields copied onto it. Rows that agree on
                // those fields therefore produce the same key and fall into the same bucket.
                var item0 = new VasFinishDetailQueryDTO();
                item0.Extend(item, includeFields: mapProperty);
                var key = CommonMethod.GenerateUniqueKey(item0);
                if (dic.ContainsKey(key) == false)
                    dic.Add(key, new List<VasFinishDetailQueryDTO>());
                dic[key].Add(item);
            }
            foreach (var item in dic)
            {
                var first = item.Value.First();
                // Each group's first row is copied into a new DTO, so the source rows are left as
                // they were. Fields other than the two sums take their values from that first row.
                // For example, two rows with the same SKU and VASED_QTY 3 and 2 collapse to one
                // row with 5.
                var result = WmsAutoMapper.Mapper.Map<VasFinishDetailQueryDTO, VasFinishDetailQueryDTO>(first);
                //修改需要修改的信息
                result.VASED_QTY = item.Value.Sum(d => d.VASED_QTY);
                result.PUTAWAY_QTY = item.Value.Sum(d => d.PUTAWAY_QTY);
                groupData.Add(result);
            }
            data = groupData;
            return data;
        }

        public List<VasFinishDetailGrpLpnSkuQueryDTO> GetVasFinishDetailByLpn(VasFinishDetailGrpLpnSkuQueryDTO query)
        {
            // An AND clause is added only for each non-empty filter, so an empty query leaves the
            // template with no extra conditions. The values go in as named parameters, not as text
            // in the SQL.
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(query.VAS_ORDER_ID))
            {
                sb.Append(" AND VFD.VAS_ORDER_ID = @VAS_ORDER_ID");
            }

            if (!string.IsNullOrEmpty(query.SKU_ID))
            {
                sb.Append(" AND VFD.SKU_ID = @SKU_ID");
            }

            if (!string.IsNullOrEmpty(query.TO_LPN_ID))
            {
                sb.Append(" AND VFD.TO_LPN_ID = @TO_LPN_ID");
            }
            return _repo.SqlQuery<VasFinishDetailGrpLpnSkuQueryDTO>(string.Format(DBCustomizationSql.VAS_FINISH_DETAIL_GRP_LPN_SKU, sb.ToString()), new { query.VAS_ORDER_ID, query.SKU_ID, query.TO_LPN_ID });
        }
        #endregion
        /// <summary>
        /// 整单加工上架
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> FinishConfirm(string vasOrderId)
        {
            // Flow: check the order status, run the shared finish logic, send the finish message,
            // save, then handle the manufacture plan.
            var ResList = new List<SyncResult>();
            try
            {
                Init(vasOrderId);

                var order = GetVasOrderById(vasOrderId);
                // A status check that fails throws, and the catch below turns that into the single
                // failure entry.
                this.CheckVasOrderStatus(vasOrderId, SCM.WMS7.DTO.Enum.VasStatus.Vas,false);//校验出库单状态必须为加工完结

                var res = FinishConfirmCommon(vasOrderId);
                ResList.AddRange(res);
                // No results from FinishConfirmCommon is reported as a failure, and no finish
                // message is sent in that case.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = vasOrderId,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283")
                    });
                }
                else
                {
                    SendVasFinishMessage();
                }
                var msg = string.Empty;
                // Commit reports a save failure through msg rather than by throwing. The
                // manufacture plan step runs only after a clean save, and its outcome is not added
                // to ResList.
                Commit(()=>this._unitOfWork.SaveChanges(), out msg);
                if (string.IsNullOrEmpty(msg))
                    Commit(() => this.ProcessManufacturePlan());
                if (string.IsNullOrEmpty(msg) == false)
                {
                    ResList.Add(new SyncResult
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + msg
                    });
                }
            }
            catch (Exception e)
            {
                // A result list built before the exception keeps its entries, and this failure
                // entry is added after them.
                ResList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000305") + ":" + e.Message
                });
            }
            return ResList;
        }

        /// <summary>
        /// 按明细加工上架
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="listGuids"></param>
        /// <returns></returns>
        public List<SyncResult> DetailFinishConfirm(string vasOrderId, List<string> listGuids)
        {
            // Same flow as FinishConfirm, limited to the finish lines in listGuids and without the
            // manufacture plan step.
            var ResList = new List<SyncResult>();
            try
            {
                Init(vasOrderId);
                var order = GetVasOrderById(vasOrderId);
                this.CheckVasOrderStatus(vasOrderId, SCM.WMS7.DTO.Enum.VasStatus.Vas,false);//校验出库单状态必须为加工完结

                var res = FinishConfirmCommon(vasOrderId, listGuids);
                ResList.AddRange(res);
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = vasOrderId,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283")
                    });
                }
                else
                {
                    SendVasFinishMessage();
                }
                var msg = string.Empty;
                Commit(() => this._unitOfWork.SaveChanges(), out msg);
                if (string.IsNullOrEmpty(msg) == false)
                {
                    ResList.Add(new SyncResult
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + msg
                    });
                }
            }
            catch (Exception e)
            {
                ResList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000307") + ":" + e.Message
                });
            }
            return ResList;
        }


        /// <summary>
        /// 处理生产计划需求相关状态
        /// </summary>
        public void ProcessManufacturePlan()
        {
            // Nothing happens when there is no plan or its status code is already 40.
            if (this.ManufacturePlan == null || this.ManufacturePlan.MANUFACTURE_PLAN_STATUS_SC == 40)
                return;
            // The end date is set on the plan service before Completed is called on the plan, and
            // the linked requirement is completed after the plan.
            this._planService.MANUFACTURE_END_DATE = DateTime.Now;
            this._planService.Completed(this.ManufacturePlan.MANUFACTURE_PLAN_ID);
            this._requirementService.Completed(this.ManufacturePlan.MANUFACTURE_REQUIRED_ID);
        }

        /// <summary>
        /// 撤销计费: deletes the billing invoice (business type of the VAS order billing) of each
        /// billed VAS order and marks it unbilled, one transaction an order, as the other order
        /// services revoke theirs; a failure is reported in that order's result.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> vasOrderIds)
        {
            // Each order runs in its own transaction, so one failure does not roll back orders
            // already revoked. IDs that match no order produce no result entry.
            var result = new List<SyncResult>();
            var billingService = _unity.Resolve<BillingService>();
            foreach (var order in _repo.GetByQuery<vas_order>(x => vasOrderIds.Contains(x.VAS_ORDER_ID)))
            {
                using var tran = _unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    // An order that is not billed is rejected by throwing, and the catch reports
                    // it as a failed result for that order.
                    if (order.IS_BILLING != "Y")
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000176"), order.VAS_ORDER_ID));
                    }
                    billingService.DeleteBillingInvoice(order.VAS_ORDER_ID, new SCM.WMS7.Service.Common.Processor.BillingCharge.BillingChargeParaBuildVasOrder().BusinessType);
                    order.IS_BILLING = "N";
                    _repo.Update(order);
                    // Unit-of-work changes are committed before the database transaction. The
                    // delete notice is sent only after both commits.
                    _unitOfWork.Commit();
                    tran.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = order.VAS_ORDER_ID });
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = order.VAS_ORDER_ID, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Hands over the picked VAS pick lines on the LPN v.LPN_ID (their TO_LPN_ID): each one
        /// still New gets HANDOVER_STATUS_SC Handover; gives the VAS orders handed over,
        /// comma-separated.
        /// </summary>
        public string VasHandoverByLpn(HandoverDTO v)
        {
            // Only lines with picked stock that are still New are taken. Lines already handed over
            // are left out, so repeating the call for the same LPN finds nothing further.
            var picks = _repo.GetByQuery<vas_pick_detail>(q => q.TO_LPN_ID == v.LPN_ID && q.PICKED_QTY > 0 && q.HANDOVER_STATUS_SC == HandOverStatusEnum.New);
            foreach (var pick in picks)
            {
                pick.HANDOVER_STATUS_SC = HandoverStatus.Handover;
                AutoFillModelData(pick);
                _repo.Update(pick);
            }
            // All updates are committed together. With no matching lines the commit still runs,
            // and the result is an empty string.
            _unitOfWork.Commit();
            // Distinct lists each order once. For example, lines from orders A, A and B give
            // "A,B".
            return string.Join(",", picks.Select(p => p.VAS_ORDER_ID).Distinct());
        }
    }
}
