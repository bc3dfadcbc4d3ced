/*
 * Saves manual stock allocations for a value-added (VAS) order, reads and groups its pick detail
 * rows, and confirms picks for an order. Manual allocation runs inside one explicit database
 * transaction: it checks order status and stock, inserts one pick row per input row with an
 * inventory record, updates the order detail line, and sets the order status. If anything fails,
 * the whole allocation is rolled back and the error text is returned. Pick confirmation never
 * throws to its caller; every outcome, including failures, is reported as a list of SyncResult
 * entries. The query helpers either use the shared dynamic search or build SQL filter text from
 * escaped values.
 */
using Autofac;
using Microsoft.Extensions.Configuration;

using Newtonsoft.Json;

using Print.Utility;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.System.Log;
using Quantum.FrameWorkCore.WebUI;

using SCM.Contract.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Interface;
using SCM.Contract.IStorageCache;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IDTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.SubDto;
using SCM.WMS7.Service.Business;
using SCM.WMS7.Service.Business.BR;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.InvOperation;
using SCM.WMS7.Service.Common.TreadPool;
using SCM.WMS7.Service.EnumTypes;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Stockup;
using SCM.WMS7.Service.VAS;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using SCM.Contract.ConvertValue;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 增值
    /// </summary>
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 保存手工分配
        /// </summary>
        /// <param name="shippingpicklist"></param>
        /// <returns></returns>
        public string SaveManualAllocate(List<ShippingPickDetailQueryDTO> shippingpicklist)
        {
            // Stays empty on success, so an empty return string means the allocation was
            // committed.
            string message = string.Empty;
            if (shippingpicklist == null || shippingpicklist.Count <= 0)
            {
                // An empty or null list is rejected before any transaction is opened.
                return C.R("VAS_000278");
            }

            // Every row in the list is treated as belonging to the order and detail line of the
            // first element; only shippingpicklist[0] supplies those keys.
            using (var transaction = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    //检查增值单状态
                    CheckVasOrderStatus(shippingpicklist[0].SHIPPING_ORDER_ID, VasStatus.Allocated);

                    //验证总分配量
                    foreach (var item in shippingpicklist)
                    {
                        // All rows are checked against available stock before any row is inserted,
                        // so one row over the limit stops the batch with nothing written.
                        _outboundCommonMethod.CheckQtyOverInvAvailableQty(_unity, item.ALLOCATED_QTY.GetValueOrDefault(), item.LOT, item.LOC, item.LPN_ID, item.CASE_ID, C.R("ALLOCATED_QTY"));
                    }

                    // Init and CheckExistStockup, like UpdateOrderStatus later, take no order id,
                    // so they run after Init, which receives it.
                    var vasOrder = GetVasOrderById(shippingpicklist[0].SHIPPING_ORDER_ID);

                    Init(shippingpicklist[0].SHIPPING_ORDER_ID);

                    CheckExistStockup();

                    //增值单明细
                    var vasOrderdetail = _repo.GetByID<vas_order_detail>(shippingpicklist[0].SHIPPING_ORDER_ID, shippingpicklist[0].ORDER_LINE_ID);
                    // Running total of the rows inserted here; it is passed to the detail-line
                    // update below. Rows 2 and 3 give 5.
                    decimal allocatedQty = 0;
                    foreach (var each in shippingpicklist)
                    {
                        // Each DTO is copied to a new entity, and the keys, status and zeroed
                        // picked and VASed quantities are then set explicitly, so none of these
                        // come from the caller.
                        var newPicklist = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, vas_pick_detail>(each);
                        //refresh ID
                        newPicklist.VAS_PICK_GUID = System.Guid.NewGuid().ToString("N");
                        newPicklist.VAS_ORDER_ID = each.SHIPPING_ORDER_ID;
                        newPicklist.LINE_ID = (int)each.ORDER_LINE_ID;
                        newPicklist.VAS_STATUS_SC = CommonStatus.New;
                        newPicklist.PICKED_QTY = 0;
                        newPicklist.VASED_QTY = 0;
                        // Allocated stock is sent to the order's VAS location.
                        newPicklist.TO_LOC = vasOrder.VAS_LOC;
                        newPicklist.HANDOVER_STATUS_SC = HandOverStatusEnum.New;

                        // Pack and unit-of-measure values come from the order detail line, not
                        // from the input row.
                        newPicklist.PACK_ID = vasOrderdetail.PACK_ID;
                        newPicklist.PACK_QTY = vasOrderdetail.PACK_QTY;
                        newPicklist.UOM_ID = vasOrderdetail.UOM_ID;
                        newPicklist.EA_UOM_ID = vasOrderdetail.EA_UOM_ID;

                        // A row with no ALLOCATED_QTY makes .Value throw; the catch below then
                        // rolls back and returns that exception's message.
                        allocatedQty = allocatedQty + newPicklist.ALLOCATED_QTY.Value;
                        vasOrderdetail.VAS_ALLOCATED_QTY = CommonMethod.GetDecPlus(vasOrderdetail.VAS_ALLOCATED_QTY, each.ALLOCATED_QTY);

                        // Runs before Insert, so a row it rejects is never written.
                        CommonMethod.CheckQty(newPicklist);
                        newPicklist.ConvertNULL<vas_pick_detail>();
                        AutoFillModelData(newPicklist);
                        _repo.Insert(newPicklist);

                        //库存操作记录
                        _invTransRecord.ExecuteSpInventory(_unitOfWork, newPicklist, "vas_pick_detail", "N",
                            InvOperationType.Allocate, newPicklist.ALLOCATED_QTY.GetDecValue());
                    }
                    // The line status is worked out from the in-memory detail, which already holds
                    // the quantities added in the loop.
                    vasOrderdetail.VAS_STATUS_SC = GetVasOrderDetailStatus(vasOrderdetail.VAS_ORDER_ID, vasOrderdetail.LINE_ID.ToString(), _unity, vasOrderdetail);

                    //要判断是否被更新
                    string dbDatabaseType = string.Empty;
                    var cm = CacheManager.GetCache();
                    // The warehouse's database type, upper-cased, selects which IOutboundSql
                    // implementation is resolved.
                    dbDatabaseType = CommonHelper.GetWarehouseFromSession().WH_DATABASE_TYPE.ToUpper();
                    // Any affected count other than exactly one aborts the allocation. Throwing
                    // here rolls back the pick rows and inventory records already added in this
                    // transaction.
                    if (_unity.Resolve<IOutboundSql>(dbDatabaseType).VasAllocateUpdateVasOrderDetail(vasOrderdetail, allocatedQty) != 1)
                    {
                        throw new BusinessException(C.R("VAS_000279"));
                    }

                    // Reload refreshes the detail lines from the database, so they reflect the SQL
                    // update above rather than cached values.
                    var vasOrderdetails = GetVasOrderDetails(vasOrder.VAS_ORDER_ID);
                    vasOrderdetails.ForEach(p => _repo.Reload(p));

                    var totalAllocatedQty = vasOrderdetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    var totalPickedQty = vasOrderdetails.Sum(p => p.VAS_PICKED_QTY);
                    var totalVasedQty = vasOrderdetails.Sum(p => p.VASED_QTY);
                    var totalVasQty = vasOrderdetails.Sum(p => p.VAS_QTY);
                    UpdateOrderStatus(VasStatus.Allocated);

                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = vasOrder.VAS_ORDER_ID,
                        OperationModule = OperationModule.VAS,
                        Operation = Operation.ManualAllocation
                    });

                    // Pending unit-of-work changes are saved while the transaction is still open,
                    // and the transaction is committed only afterwards.
                    _unitOfWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure after the transaction opens undoes every step, and its message
                    // becomes the return value.
                    transaction.Rollback();
                    message = ex.Message;
                }
            }
            return message;
        }


        /// <summary>
        /// 根据询条件分页查询拣货单明细列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<VasPickDetailQueryDTO> GetVasPickDetail(SearchParameters searchParameters)
        {
            // Paged query driven entirely by searchParameters; the other arguments are passed
            // through to the shared helper as they are.
            return _baseDataEx.GetQueryModeList<vas_pick_detail, VasPickDetailQueryDTO>(searchParameters, "", null, "PC");
        }

        /// <summary>
        /// 根据指定字段分组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <returns></returns>
        public List<VasPickDetailQueryDTO> ToGroupByFieldIds(List<VasPickDetailQueryDTO> data, List<string> groupFieldIds)
        {
            // Returns the input unchanged, the same list instance, when there is nothing to group
            // or no grouping fields.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any()) { return data; }

            List<VasPickDetailQueryDTO> list = new List<VasPickDetailQueryDTO>();
            var dicData = new Dictionary<string, List<VasPickDetailQueryDTO>>();

            var groupArray = groupFieldIds.ToArray();
            foreach (var pickDetail in data)
            {
                VasPickDetailQueryDTO p = new VasPickDetailQueryDTO();
                // Copies only the grouping fields into a fresh DTO, so the key generated from it
                // depends only on those fields.
                p.Extend(pickDetail, string.Empty, false, null, groupArray);
                var uniqueKey = p.GenerateUniqueKey();
                if (dicData.ContainsKey(uniqueKey) == false)
                {
                    dicData.Add(uniqueKey, new List<VasPickDetailQueryDTO>());
                }
                dicData[uniqueKey].Add(pickDetail);
            }

            foreach (var item in dicData)
            {
                // Each group is represented by a copy of its first row, with the four quantity
                // fields replaced by group sums. For example, rows with ALLOCATED_QTY 3 and 5 and
                // the same key become one row with 8.
                var firstPD = item.Value.First();
                VasPickDetailQueryDTO miniPickDTO = WmsAutoMapper.Mapper.Map<VasPickDetailQueryDTO, VasPickDetailQueryDTO>(firstPD);
                // Nullable sums skip null values, so a group whose rows are all null still sums to
                // 0.
                miniPickDTO.ALLOCATED_QTY = item.Value.Sum(d => d.ALLOCATED_QTY);
                miniPickDTO.VASED_QTY = item.Value.Sum(d => d.VASED_QTY);
                miniPickDTO.PICKED_QTY = item.Value.Sum(d => d.PICKED_QTY);
                miniPickDTO.HAVDOVER_QTY = item.Value.Sum(d => d.HAVDOVER_QTY);
                list.Add(miniPickDTO);
            }
            data = list;
            return data;
        }

        /// <summary>
        /// 根据交易单号无分页查询拣货单明细列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<VasPickDetailQueryDTO> GetVasPickDetailNoPage(SearchParameters searchParameters)
        {
            // Rows are read without change tracking, and every row matching the query model is
            // loaded, with no paging.
            List<vas_pick_detail> vasPickDetailLst = _unitOfWork.DataContext.vas_pick_detail.AsNoTracking().Where(searchParameters.QueryModel).ToList();
            return WmsAutoMapper.Mapper.Map<List<vas_pick_detail>, List<VasPickDetailQueryDTO>>(vasPickDetailLst);
        }

        /// <summary>
        /// 根据订单提分配信息
        /// </summary>
        /// <param name="query"></param>
        /// <param name="isNextLoc"></param>
        /// <returns></returns>
        public List<VasPickDetailGrpSkuLocQueryDTO> GetVasAllocateDetailByOrderLoc(VasPickDetailGrpSkuLocQueryDTO query, bool isNextLoc)
        {
            // Two filter strings are built. The first fills placeholder {0} and the second fills
            // {1} in the SQL template below.
            System.Text.StringBuilder sbConditionInQuery = new System.Text.StringBuilder();
            System.Text.StringBuilder sbWhere = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(query.VAS_ORDER_ID))
            {
                sbConditionInQuery.AppendFormat(" AND VAS_ORDER_ID = '{0}'", EscapeSqlValue(query.VAS_ORDER_ID));
                sbWhere.AppendFormat(" AND VAS_ORDER_ID = '{0}'", EscapeSqlValue(query.VAS_ORDER_ID));
            }
            if (!string.IsNullOrEmpty(query.SKU_ID))
            {
                sbConditionInQuery.AppendFormat(" AND SKU_ID = '{0}'", EscapeSqlValue(query.SKU_ID));
                sbWhere.AppendFormat(" AND SKU_ID = '{0}'", EscapeSqlValue(query.SKU_ID));
            }
            // Only the sign matters: any positive quantity in the query adds a "greater than zero"
            // filter, not a match on that value.
            if (query.ALLOCATED_QTY > 0)
            {
                sbConditionInQuery.Append(" AND ALLOCATED_QTY > 0");
                sbWhere.Append(" AND ALLOCATED_QTY > 0");
            }
            if (query.PICKED_QTY > 0)
            {
                sbConditionInQuery.Append(" AND PICKED_QTY > 0");
                sbWhere.Append(" AND PICKED_QTY > 0");
            }

            //是否查询下一个库位
            if (isNextLoc && !string.IsNullOrEmpty(query.LOC))
            {
                // In next-location mode, only the first filter gets LOC greater than the given
                // value, and the second filter gets no location condition at all.
                sbConditionInQuery.AppendFormat(" AND LOC > '{0}'", EscapeSqlValue(query.LOC));
            }
            else if (!string.IsNullOrEmpty(query.LOC))
            {
                sbConditionInQuery.AppendFormat(" AND LOC = '{0}'", EscapeSqlValue(query.LOC));
                sbWhere.AppendFormat(" AND LOC = '{0}'", EscapeSqlValue(query.LOC));
            }


            var dtoList = _repo.SqlQuery<VasPickDetailGrpSkuLocQueryDTO>(string.Format(DBCustomizationSql.VAS_ORDER_PICK_GRP_SKU_LOC, sbConditionInQuery.ToString(), sbWhere.ToString()));
            // Rows with IS_LOC 1 are preferred. Rows with IS_LOC 2 are returned only when no row
            // has 1, so the two kinds are never mixed.
            if (dtoList.Any(a => a.IS_LOC == 1))
            {
                return dtoList.Where(w => w.IS_LOC == 1).ToList();
            }
            else
            {
                return dtoList.Where(w => w.IS_LOC == 2).ToList();
            }
        }

        /// <summary>
        /// 转义SQL字符串值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles backslashes first, then single quotes, so a value such as O'Brien becomes
            // O''Brien. A null value returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 判断
        /// </summary>
        /// <param name="AssemblyPick"></param>
        private void CheckCanPick(vas_pick_detail AssemblyPick)
        {
            // A pick row linked to a stockup record must be confirmed from the stockup page, so it
            // is refused here.
            if (!string.IsNullOrEmpty(AssemblyPick.STOCKUP_GUID))
            {
                throw new BusinessException(C.R("订单已生成备货明细,请在备货明细页面进行备货确认拣货"));
            }
        }

        /// <summary>
        /// 增值替代拣货确认
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="listGuids"></param>
        /// <returns></returns>
        public List<SyncResult> DetailComfirmPick(string vasOrderId, List<string> listGuids)
        {
            //以订单为维度的操作
            List<SyncResult> ResList = new List<SyncResult>();
            // Exceptions are caught and returned as an "N" result, so callers always get a list
            // back.
            try
            {
                var vasOrder = GetVasOrderById(vasOrderId);

                // The status check below runs after Init here.
                Init(vasOrderId);

                //检查增值单状态
                CheckVasOrderStatus(vasOrderId, VasStatus.Picked);

                // Per-line outcomes come back as SyncResult entries and are kept in the order
                // returned.
                var dynamicResList = ComfirmPickCommon(vasOrderId, listGuids);
                ResList.AddRange(dynamicResList);

                //判断如果是批量的操作的情况下面显示全部确认的情况下面处理
                if (ResList.Count == 0)
                {
                    //增值单已全部拣货
                    ResList.Add(new SyncResult { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }
                // Set by Commit; a non-empty value means the save failed and is reported as an
                // extra "N" entry.
                string sqlUpdateResMsg;
                Commit(() =>
                {
                    // The detail lines are reloaded inside the commit action, so they reflect the
                    // pick updates just made.
                    var vasOrderdetails = GetVasOrderDetails(vasOrderId);
                    vasOrderdetails.ForEach(p => _repo.Reload(p));

                    var totalAllocatedQty = vasOrderdetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    var totalPickedQty = vasOrderdetails.Sum(p => p.VAS_PICKED_QTY);
                    var totalVasedQty = vasOrderdetails.Sum(p => p.VASED_QTY);
                    var totalVasQty = vasOrderdetails.Sum(p => p.VAS_QTY);
                    UpdateOrderStatus(VasStatus.Picked);

                    // The overall log status is derived from the counts of "Y" and "N" results.
                    // The placeholder entry added when nothing was picked counts as "N".
                    var operationResult = CommonMethod.ConvertOperationStatus(
                          ResList.Where(w => w.IS_OK == "Y")
                        .Count(),
                          ResList.Where(w => w.IS_OK == "N")
                        .Count());

                    // The log text records the two counts. For 3 successes and 1 failure it reads
                    // "#VAS_000287#:3,#VAS_000276#1".
                    _operationLogProcessor.UdfLog(new UdfOperationInfo
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = operationResult,
                        OperationLog = string.Format("#VAS_000287#:{0},#VAS_000276#{1}",
                           ResList.Where(w => w.IS_OK == "Y").Count(),
                           ResList.Where(w => w.IS_OK == "N").Count()
                        )
                    });
                }, out sqlUpdateResMsg);
                // A failed save is reported alongside the per-line results rather than replacing
                // them.
                if (!string.IsNullOrEmpty(sqlUpdateResMsg))
                {
                    //更新执行错误
                    ResList.Add(new SyncResult { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + sqlUpdateResMsg });
                }
            }
            catch (Exception ex)
            {
                // Line and warehouse ids are blank because the failure applies to the whole order.
                ResList.Add(new SyncResult { WH_ID = "", DATA_ID = vasOrderId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message });
            }
            return ResList;

        }

    }
}
