/*
 * Picks allocated shipping pick rows into shipping containers and records bulk shortages as
 * cancelled allocations. BatchCasePick runs every request in one transaction and gives each
 * matching pick row its own new container, then refreshes wave status in the background. BulkPick
 * picks one request into the container tied to a turnover case, reusing an open container where
 * one is found. BulkShortage cancels allocation and writes confirmed inventory-move records in one
 * transaction per shipping order. The methods share the class's unit of work and its container,
 * inventory-move and allocation helpers, so each call sets data on a helper before acting on it.
 */
using SCM.WMS7.DTO;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Setting;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Receipt;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Transit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Returns EXEC_RESULT "Y" with the comma-joined new container ids in ID, and IS_FINISHED
        /// "N" when affected orders still hold allocated quantity. Any failure rolls back the whole
        /// batch and returns "N" with the error message.
        /// </summary>
        public WebApiResult BatchCasePick(List<BatchShippingPickBindingContainerDTO> pickDatas)
        {
            // Pick rows whose PACK_QTY is at or below this value abort the batch.
            int cannotbepickpackqty = 1;
            // Stays empty unless the completion check after commit finds allocation left, which
            // sets it to "N".
            string redoAll = string.Empty;
            // One transaction covers every item in pickDatas, so a failure on a later item also
            // undoes picks already made for earlier items.
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                var containerIds = new List<string>();
                var orderIds = new List<string>();
                try
                {
                    foreach (var item in pickDatas)
                    {
                        var dataSearch = new SearchParameters();
                        // Turns the filled fields of the search DTO into query conditions. A
                        // request that yields no condition is refused rather than run unfiltered.
                        CommonMethod.GetSqlWhereByModel<ShippingPickBindingContainerDTO, shipping_pick_detail>(dataSearch, item.SearchDto, "");
                        if (!dataSearch.QueryModel.Items.Any())
                        {
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomsDeclaration_000080") };
                        }
                        // Keeps only rows that still hold allocated quantity on orders that are
                        // neither closed nor cancelled, smallest allocation first.
                        var selectOrders = _unitofWork.DataContext.shipping_pick_detail.Where(dataSearch.QueryModel).Where(w => w.ALLOCATED_QTY > 0 && w.ORDER_STATUS_SC != CommonStatus.Closed && w.ORDER_STATUS_SC != CommonStatus.Cancelled).OrderBy(o => o.ALLOCATED_QTY).ToList();
                        // With a customer given, rows are dropped unless their order has a
                        // shipping_trade_partner record for that CUSTOMER_ID.
                        if (selectOrders.Any() && !string.IsNullOrEmpty(item.SearchDto.CUSTOMER_ID))//客户维度，需要过滤已有TRADE_PARTNER表的单子
                        {
                            var filterOrderIds = selectOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            var trades = _repo.GetByQuery<shipping_trade_partner>(q => filterOrderIds.Contains(q.SHIPPING_ORDER_ID) && q.CUSTOMER_ID == item.SearchDto.CUSTOMER_ID);
                            filterOrderIds = trades.Select(s => s.SHIPPING_ORDER_ID).ToList();
                            selectOrders = selectOrders.Where(w => filterOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
                        }
                        if (selectOrders.Any())
                        {
                            if (item.SearchDto.PICKED_QTY > 0)
                            {
                                var opti = selectOrders.Sum(s => s.ALLOCATED_QTY);
                                if (opti < item.SearchDto.PICKED_QTY && opti != null)
                                {
                                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomsDeclaration_000017") };
                                }
                            }
                            foreach (var select in selectOrders)
                            {
                                // Throwing rather than returning sends control to the catch block,
                                // which rolls back every pick already made in this batch.
                                if (select.PACK_QTY <= cannotbepickpackqty)
                                {
                                    throw new Exception(C.R("CustomsDeclaration_000081"));
                                }
                                item.SearchDto.PICK_ID = select.PICK_ID;
                                // A fresh container number is generated for every pick row, so
                                // each row ends up in its own container.
                                item.SearchDto.SHIPPING_CONTAINER_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER", _whModel);
                                item.SearchDto.PICKED_QTY = select.ALLOCATED_QTY;
                                var res = _baseService.PickBindingContainer(item.SearchDto, item.SaveDto);
                                // The base service reports failure through its result, so it is
                                // turned into an exception to reach the rollback path.
                                if (res.EXEC_RESULT == "N")
                                {
                                    throw new Exception(res.ERROR_MSG);
                                }
                                // The container helper must be pointed at the new container before
                                // its status is set to picked.
                                _containerService.SetData(item.SearchDto.SHIPPING_CONTAINER_ID);
                                _containerService.Picked();
                                containerIds.Add(item.SearchDto.SHIPPING_CONTAINER_ID);
                                // The pick result's ID is read as comma-separated shipping order
                                // ids and collected for the completion check below.
                                orderIds.AddRange(res.ID.Split(',').ToList());
                            }
                        }
                    }
                    // Committing first means the background wave update and the allocation query
                    // below read the picks just saved.
                    tran.Commit();
                    if (pickDatas.Any(a => !string.IsNullOrEmpty(a.SearchDto.WAVE_ID)))
                    {
                        // Each distinct wave touched by the batch is updated once, on a background
                        // task, so the response does not wait for it.
                        var waveids = pickDatas.Where(a => !string.IsNullOrEmpty(a.SearchDto.WAVE_ID)).Select(s => s.SearchDto.WAVE_ID).Distinct().ToList();
                        var task = new TaskContext();
                        new ScopedTask(() =>
                        {
                            waveids.ForEach(w => _outboundCommonMethod.AsyncUpdateWaveStatus(w, _whModel));
                        }).Start();
                    }
                    if (orderIds.Any())
                    {
                        orderIds = orderIds.Distinct().ToList();
                        // Any remaining pick row with ALLOCATED_QTY > 0 on these orders marks the
                        // batch as not fully collected.
                        if (_repo.GetByQuery<shipping_pick_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.ALLOCATED_QTY > 0).ToList().Any())
                        {
                            //未完全集货完成
                            redoAll = "N";
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Pending changes held by the unit of work are discarded before the
                        // database rollback. A rollback error is only logged, so the caller still
                        // gets the original error.
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception rbex)
                    {
                        LogEx.LogDebug(rbex.Message);
                    }
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
                }
                // The ID field carries container ids, while order ids are used only internally.
                return new WebApiResult { EXEC_RESULT = "Y", IS_FINISHED = redoAll, ID = string.Join(",", containerIds) };
            }
        }

        /// <summary>
        /// Without a turnover case id, the search DTO goes to the base pick as given. With one, the
        /// container id and customer are filled in first and the container's UDF and status are
        /// updated after the pick. Errors are rethrown after rollback.
        /// </summary>
        public void BulkPick(BatchShippingPickBindingContainerDTO pickDto)
        {
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (!string.IsNullOrEmpty(pickDto.SearchDto.TURNOVER_CASE_ID))
                    {
                        // The carton is set before the checks, because CheckCarton takes no
                        // argument and works on the carton set here.
                        SetCartonNo(pickDto.SearchDto.TURNOVER_CASE_ID);
                        CheckCarton();
                        CheckCartonIsUsable(pickDto.SearchDto.TURNOVER_CASE_ID, pickDto.SearchDto.CUSTOMER_ID);

                        // Looks for the first container in New or PartPick status, which is a
                        // container still open for more picks. Status is the only condition passed
                        // to the search.
                        shipping_container oldContainers = GetShippingContainerSearch(new QueryModel
                        {
                            Items = new List<ConditionItem>
                            {
                                new ConditionItem
                                {
                                    Field = "STATUS",
                                    Method = QueryMethod.In,
                                    Value = new int[]{ ShippingContainerStatus.New , ShippingContainerStatus.PartPick }
                                }
                            }
                        }).FirstOrDefault();
                        if (oldContainers != null)
                        {
                            // Values already supplied by the caller win, and only empty fields are
                            // filled from the open container.
                            if (string.IsNullOrEmpty(pickDto.SearchDto.SHIPPING_CONTAINER_ID)){ pickDto.SearchDto.SHIPPING_CONTAINER_ID = oldContainers.SHIPPING_CONTAINER_ID; }
                            if (string.IsNullOrEmpty(pickDto.SearchDto.CUSTOMER_ID)) { pickDto.SearchDto.CUSTOMER_ID = oldContainers.CUSTOMER_ID; }
                        }
                        if (string.IsNullOrEmpty(pickDto.SearchDto.SHIPPING_CONTAINER_ID))
                        {
                            // With no open container and no id supplied, a container id is
                            // obtained for the turnover case.
                            pickDto.SearchDto.SHIPPING_CONTAINER_ID = GetShippingContainerId(pickDto.SearchDto.TURNOVER_CASE_ID);
                        }
                    }

                    var res = _baseService.PickBindingContainer(pickDto.SearchDto, pickDto.SaveDto);
                    if (res.EXEC_RESULT == "N")
                    {
                        throw new Exception(res.ERROR_MSG);
                    }
                    if (!string.IsNullOrEmpty(pickDto.SearchDto.TURNOVER_CASE_ID))
                    {
                        _containerService.SetData(pickDto.SearchDto.SHIPPING_CONTAINER_ID, pickDto.SearchDto.CUSTOMER_ID);
                        // The turnover case id is stored in UDF2 of the container's user-defined
                        // fields.
                        _containerService.SetShippingContainerUdf(new UDFSettingDTO { UDF2 = pickDto.SearchDto.TURNOVER_CASE_ID });
                        _containerService.UpdateUdf();
                        // PartPick rather than Picked leaves the container open, so a later
                        // BulkPick can find it again through the status search above.
                        _containerService.PartPick();
                    }

                    tran.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception rbex)
                    {
                        LogEx.LogDebug(rbex.Message);
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Finds the pick rows for an LPN, owner, SKU and customer through a SQL query. Then, order
        /// by order, it cancels their allocation, records a confirmed CancelAllocated inventory
        /// move and sends a shortage message. The location check and the owner and SKU setup run
        /// once, before any transaction.
        /// </summary>
        public void BulkShortage(string lpnid, string ownerid, string skuid, string customerid)
        {
            //校验待取货储位
            CheckToLoc();
            //分配货主品项
            SetOwnerSku(ownerid, skuid);
            // Each argument is escaped before it is formatted into the SQL text, and a null
            // argument formats as empty.
            string sql = string.Format(GarbetroSql.bulkSuplusPickIds, EscapeSqlText(lpnid), EscapeSqlText(ownerid), EscapeSqlText(skuid), EscapeSqlText(customerid));

            var selectPicks = _repo.SqlQuery<BulkShortagePickDto>(sql, null);
            var allPickIds = selectPicks.Select(s => s.PICK_ID).ToList();
            // Pick rows, orders and order lines are all loaded once up front and then matched in
            // memory inside the loop.
            var picks = _repo.GetByQuery<shipping_pick_detail>(q => allPickIds.Contains(q.PICK_ID));
            var group_pick_orders = selectPicks.GroupBy(g => g.SHIPPING_ORDER_ID);
            var orderIds = group_pick_orders.Select(s => s.Key).ToList();
            var orderLineIds = picks.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var orders = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
            var orderlines = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && orderLineIds.Contains(q.LINE_ID));
            foreach (var item in group_pick_orders)
            {
                // One transaction per shipping order. Orders committed before a failure stay
                // committed, and the rethrown exception stops the remaining orders.
                using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //取消分配
                        var pickids = item.Select(s => s.PICK_ID).ToList();
                        var needCancelPicks = picks.Where(w => pickids.Contains(w.PICK_ID)).ToList();
                        // Allocation is cancelled one order line at a time, with the processor
                        // given that line and its order header.
                        foreach (var lineitem in needCancelPicks.GroupBy(g => g.ORDER_LINE_ID))
                        {
                            _allocationProc.SetProcessData(
                               orderlines.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.Key && f.LINE_ID == lineitem.Key),
                               true,
                               true,
                               orders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.Key),
                               true
                           );
                            _allocationProc.Cancel(lineitem.ToList());

                        }
                        var move = BulkShortageBuildInvMoveInfo();
                        //创建差异记录
                        move.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                        _invMoveService.SetData(move, true);
                        var invMoveDetails = BulkShortageBuildInvMoveDetailInfo(_invMoveService.Order, needCancelPicks, item.Key);
                        invMoveDetails.ForEach(f =>
                        {
                            f.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                        });
                        _invMoveService.AddDetails(invMoveDetails);
                        _invMoveService.AddComplatedDetails(false);
                        // The unit of work saves first and the database transaction then commits,
                        // so both must succeed for the order to count.
                        _unitofWork.Commit(true);

                        tran.Commit();
                        // The message is sent only after commit, so it describes a shortage that
                        // has been saved.
                        SendShortageMessage(null, invMoveDetails);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception rbex)
                        {
                            LogEx.LogDebug(rbex.Message);
                        }
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Null passes through unchanged. Any other value goes through MySqlConnector's string
        /// escaping.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// 批量差异pick
        /// </summary>
        private InvMoveEditDTO BulkShortageBuildInvMoveInfo()
        {
            // The move is also kept in _invMove, and its owner values come from the class's
            // ownerid and Owner members rather than from parameters. BulkShortage calls
            // SetOwnerSku before reaching this method.
            _invMove = new InvMoveEditDTO();
            _invMove.WH_ID = _whModel.WH_GID;
            _invMove.OWNER_ID = ownerid;
            _invMove.MOVE_STATUS_SC = InvMoveStatus.New;
            _invMove.MOVE_MODE_SC = "";
            _invMove.MOVE_TYPE_SC = InvMoveType.CancelAllocated;
            _invMove.MOVE_REASON_SC = "";
            _invMove.SERVICE_TYPE = "";
            _invMove.MOVE_DATE = DateTime.Now;
            _invMove.SERIAL_CONTROL = Owner.SERIAL_CONTROL;
            _invMove.SKU_OWNER_ID = ownerid;
            return _invMove;
        }
    }
}
