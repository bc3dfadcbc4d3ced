/*
 * Re-runs allocation and picking for selected lines of one shipping order, moves a shipping
 * container and its stockup rows through status codes 11, 12 and 150, and lists a container's pick
 * summary through a raw SQL query. The container methods share the service's _repo, _unitofWork,
 * _unity and User. Their changes stay pending until a _unitofWork.Commit call. The re-allocation
 * method instead builds its own child scope, repository and unit of work. It wraps every write in
 * one explicit database transaction, so a failure leaves nothing half applied.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SCM.Common.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Commend;
using SCM.WMS7.DTO.Dictionary;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using CrudRepositoryBase = Quantum.FrameWorkCore.EFEx.CrudRepositoryBase;
using IWmsWorkContext = Quantum.Framework.IWmsWorkContext;
using ShippingContainerQueryDTO = SCM.WMS7.DTO.Query.ShippingContainerQueryDTO;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 拣选管理
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 容器重新库存分配执行执行
        /// </summary>
        private List<SyncResult> RepeatStockupExecByOrder(string orderid, List<ShippingPickDetailQueryDTO> pickList, Dictionary<string, string> dicskuPickType, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            List<SyncResult> _lst = new List<SyncResult>();
            // The child scope is disposed when the method returns, so everything resolved from it
            // below is only valid inside this call.
            using var tmpUnity = UnityTool.GetCreateChildContainer(ref wh);
            var uow = (IWmsWorkContext)tmpUnity.WorkContext;

            var allocationProcessor = uow.Resolve<AllocationProcessor>();
            var pickProcessor = uow.Resolve<PickProcessor>();
            var _repository = uow.Resolve<CrudRepositoryBase>();
            var _dbunitofWork = uow.Resolve<UnitOfWork<scmwmsContext>>();

            // Null ORDER_LINE_ID values become 0 here, so they can only match a stored line whose
            // LINE_ID is 0.
            List<decimal> lineids = pickList.Select(s => s.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList();

            shipping_order shippingOrder = _repository.GetByID<shipping_order>(orderid);
            List<shipping_order_detail> shippingOrderDetail = _repository.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderid && lineids.Contains(q.LINE_ID), true);
            List<shipping_pick_detail> shippingPickDetails = _repository.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == orderid && lineids.Contains(q.ORDER_LINE_ID.Value), true);
            shipping_transport shippingTransport = _repository.GetByID<shipping_transport>(orderid);
            shipping_process shippingProcess = _repository.GetByID<shipping_process>(orderid);
            List<shipping_process_list> shippingProcessList = _repository.GetByQuery<shipping_process_list>(q => q.ORDER_ID == orderid, true);
            // Both processors are handed detail rows loaded once above and are told not to reload
            // them, so they work on the same tracked entities that are later committed.
            allocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
            pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });

            List<shipping_pick_detail> _pickList = new List<shipping_pick_detail>();
            decimal orderAlloctedQty = 0;
            decimal allPickQty = 0;


            // The processors' raw SQL and the EF changes all run inside this transaction, so an
            // exception anywhere in the loop rolls back every line of the order together.
            using (var tran = _dbunitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    allocationProcessor.SetProcessRelatedData(null, null, shippingTransport, null, null, null, null, null, shippingProcess, shippingProcessList, null, null);
                    pickProcessor.SetProcessRelatedData(null, null, shippingTransport, null, null, null, null, null, shippingProcess, shippingProcessList, null, null);




                    pickProcessor.IgnoreStatus();
                    pickProcessor.UpdateWave = false;

                    // Each group is one order line. Its requested pick rows are allocated and then
                    // picked before the next line starts, and the totals accumulate across all
                    // lines for the order-level update after the loop.
                    foreach (var group in pickList.GroupBy(n => n.ORDER_LINE_ID))
                    {
                        var detailPickList = group.ToList();
                        orderAlloctedQty += detailPickList.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();

                        // First throws when no detail matches, for example when the group key is
                        // null. That exception is caught below and turns the whole order into an
                        // "N" result.
                        shipping_order_detail orderDetailModel = shippingOrderDetail.First(f => f.SHIPPING_ORDER_ID == orderid && f.LINE_ID == group.Key);

                        List<shipping_pick_detail> pickDetailList = shippingPickDetails.Where(f => f.SHIPPING_ORDER_ID == orderid && f.ORDER_LINE_ID == group.Key).ToList();
                        allocationProcessor.SetProcessData(shippingOrder, orderDetailModel, pickDetailList, true, false, true, false, true, false);
                        if (allocationProcessor.Detail == null)
                        {
                            throw new BusinessException(C.R("Outbound_000006"));
                        }

                        allocationProcessor.ManualExceute(detailPickList);

                        //拣货类型数据补充
                        foreach (var pmodel in allocationProcessor.PickDetails)
                        {
                            // The key is owner id and SKU id joined with no separator, so it must
                            // be built the same way when dicskuPickType is filled. SKUs with no
                            // entry keep their PICK_UDF1 unchanged.
                            string key = $"{pmodel.OWNER_ID}{pmodel.SKU_ID}";
                            if (dicskuPickType.ContainsKey(key))
                            {
                                pmodel.PICK_UDF1 = dicskuPickType[key];
                            }
                        }

                        pickProcessor.SetProcessData(shippingOrder, orderDetailModel, pickDetailList, true, false, true, false, true, false);
                        // Picking runs on the rows that allocation just produced, not on the
                        // caller's list, so it picks exactly what was allocated for this line.
                        pickProcessor.ManualExceute(allocationProcessor.PickDetails, false);

                        _pickList.AddRange(allocationProcessor.PickDetails);
                        // Sum over nullable decimals returns 0 rather than null for empty or
                        // all-null input, so .Value here does not throw.
                        allPickQty += allocationProcessor.PickDetails.Sum(s => s.PICKED_QTY).Value;
                    }

                    // The order total passed here is the sum of ORDER_QTY over only the selected
                    // lines, not over every line of the order.
                    allocationProcessor.UpdateOrderInfo(orderAlloctedQty, shippingOrderDetail.Sum(s => s.ORDER_QTY).Value);
                    pickProcessor.UpdateOrderInfo(allPickQty);

                    if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                    {
                        // Both processors may queue SQL text during their runs. It is executed on
                        // the same connection, so it commits or rolls back with the transaction.
                        RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_dbunitofWork.DataContext.Database, allocationProcessor.ExecSqlStr);
                    }
                    if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                    {
                        RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(_dbunitofWork.DataContext.Database, pickProcessor.ExecSqlStr);
                    }
                    pickProcessor.UpdateOrderStatus();//订单状态设置

                    if (_pickList.Any())
                    {
                        _dbunitofWork.DataContext.shipping_pick_detail.AddRange(_pickList);
                    }
                    if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                    {
                        _dbunitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                    }

                    // The unit of work is saved before the transaction commits, because the
                    // transaction must still be open when the pending EF inserts and updates are
                    // written.
                    _dbunitofWork.Commit(true);
                    tran.Commit();

                    try
                    {
                        // The message is sent only after the commit. A send failure is only
                        // logged, so the data change stands and the result is still "Y".
                        pickProcessor.SendMessageToOMS();
                    }
                    catch (Exception exSend)
                    {
                        LogEx.LogDebug(exSend.Message);
                    }

                    _lst.Add(new SyncResult() { IS_OK = "Y", DATA_ID = orderid, DATA = _pickList, ERROR_MSG = C.R("Outbound_000367") });
                }

                catch (Exception ex)
                {
                    try
                    {
                        // The context is reset before the rollback so no failed tracked entities
                        // survive. A failure during cleanup is logged and the original error is
                        // still reported.
                        _dbunitofWork.Reset();//释放上下文状态
                        tran.Rollback();
                    }
                    catch (Exception dex)
                    {
                        LogEx.LogDebug(dex.Message);
                    }
                    _lst.Add(new SyncResult() { IS_OK = "N", DATA_ID = orderid, ERROR_MSG = ex.Message });
                }
            }
            // The list always holds exactly one entry, "Y" with the created pick rows or "N" with
            // the error message.
            return _lst;
        }

        #region 容器操作
        /// <summary>
        /// 拣选单更新容器调度
        /// </summary>
        public void UpdateStockupContainer(List<shipping_stockup_detail> stockupList, shipping_container shippcontainer, string Iscompel = "N")
        {
            try
            {
                //更新调度数据
                if (stockupList != null && stockupList.Count > 0)
                {
                    //调度状态
                    decimal? sumQty = stockupList.Sum(s => s.STOCKUP_QTY);
                    // The Sum results are never null, so the comparison is between two totals. For
                    // example, stockup 10 and 5 against picked 10 and 3 gives 15 against 13, so
                    // state stays 11.
                    decimal? sumpickQty = stockupList.Sum(s => s.PICKED_QTY);
                    int state = 11;
                    if (sumpickQty == sumQty)
                        state = 12;
                    else
                        state = 11;

                    // Passing "Y" forces completion whatever the picked totals are.
                    if (Iscompel == "Y")
                        state = 12;
                    // The status record looked up always has STATUS 12, whichever state was
                    // computed. If none exists, neither the container nor the stockup rows change,
                    // yet the commit below still runs.
                    var stockup = _repo.GetByQuery<shipping_container_status>(s => s.ORDER_ID == shippcontainer.SHIPPING_CONTAINER_ID && s.STATUS == 12, true)
                        .FirstOrDefault();
                    if (stockup != null)
                    {
                        //开始
                        if (state == 11)
                        {
                            // In state 11 the begin time is overwritten on every call. In state 12
                            // an existing begin time is kept and only an empty or MinValue one is
                            // filled.
                            stockup.EXECUTE_B_DATE = DateTime.Now;
                            stockup.EXECUTE_BY = User.UserID;
                        }
                        else
                        {
                            stockup.EXECUTE_B_DATE = stockup.EXECUTE_B_DATE == null ||
                                                     stockup.EXECUTE_B_DATE == DateTime.MinValue
                                ? DateTime.Now : stockup.EXECUTE_B_DATE;
                            stockup.EXECUTE_E_DATE = DateTime.Now;
                            stockup.EXECUTE_BY = User.UserID;
                        }
                        stockup.UPDATED_DATE = DateTime.Now;
                        stockup.UPDATED_BY = User.UserID;
                        _repo.Update(stockup);
                        //修改容器状态
                        shippcontainer.UPDATED_DATE = DateTime.Now;
                        shippcontainer.UPDATED_BY = User.UserID;
                        shippcontainer.STATUS = state;
                        _repo.Update(shippcontainer);

                        //容器调度状态改为库存调度
                        if (state == 12)
                        {
                            // Only completion marks every stockup row as stocked up. A partial
                            // state leaves the rows as they were.
                            foreach (var stockhead in stockupList)
                            {
                                stockhead.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                                stockhead.UPDATED_DATE = DateTime.Now;
                                stockhead.UPDATED_BY = User.UserID;
                                _repo.Update(stockhead);
                            }
                        }

                    }
                }

                // This commit runs even when stockupList is null or empty, which saves any changes
                // already pending on the shared unit of work.
                _unitofWork.Commit();
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// 关闭容器（自动拣选）
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> CloseContainer(List<ShippingContainerPickQueryDTO> dtos)
        {
            List<SyncResult> _lst = new List<SyncResult>();
            try
            {
                // The first DTO supplies the container id and, below, the branch choice. An empty
                // list throws here and is returned as an "N" result.
                var lpnid = dtos.First().SHIPPING_CONTAINER_ID;
                shipping_container shippingContainerModel = _repo.GetByID<shipping_container>(lpnid);
                // These are all orders of the container's customer. The stockup query then keeps
                // only their rows whose TO_LPN_ID is this container.
                List<string> orderdis = _repo
                    .GetByQuery<shipping_trade_partner>(q => q.CUSTOMER_ID == shippingContainerModel.CUSTOMER_ID, true)
                    .Select(s => s.SHIPPING_ORDER_ID).ToList();
                List<shipping_stockup_detail> stockupList = _repo.GetByQuery<shipping_stockup_detail>(q =>
                        orderdis.Contains(q.SHIPPING_ORDER_ID) &&
                        q.TO_LPN_ID == lpnid, true);

                //自动拣选
                if (dtos.First().ACTUAL_CASE_PICK_QTY > 0)
                {
                    #region 自动
                    // Only rows with release status "20" at the DTO's location and SKU are
                    // processed. A repeated LOC and SKU pair in dtos would process the same rows
                    // again.
                    foreach (ShippingContainerPickQueryDTO item in dtos)
                    {
                        List<shipping_stockup_detail> upStockupList = stockupList
                           .Where(q => q.LOC == item.LOC && q.SKU_ID == item.SKU_ID && q.RELEASE_STATUS == "20").ToList();

                        if (upStockupList.Any())
                        {
                            foreach (shipping_stockup_detail stockhead in upStockupList)
                            {
                                //修改拣货状态
                                UserLisenceMethod.UserLisenceExec("PK", new List<shipping_stockup_detail> { stockhead }, _unity.Resolve<WHConfigQueryDTO>());
                                stockhead.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                                _repo.Update(stockhead);
                            }
                        }

                    }

                    // The container moves to 12 and the matching status record gets begin and end
                    // times, as in UpdateStockupContainer's completion path.
                    shippingContainerModel.STATUS = 12;
                    var stockup = _repo.Get<shipping_container_status>(s => s.ORDER_ID == shippingContainerModel.SHIPPING_CONTAINER_ID && s.STATUS == 12, false);
                    if (stockup != null)
                    {
                        stockup.EXECUTE_B_DATE = stockup.EXECUTE_B_DATE == null || stockup.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : stockup.EXECUTE_B_DATE;
                        stockup.EXECUTE_E_DATE = DateTime.Now;
                        stockup.EXECUTE_BY = User.UserID;
                        stockup.UPDATED_DATE = DateTime.Now;
                        stockup.UPDATED_BY = User.UserID;
                        _repo.Update(stockup);
                    }
                    #endregion
                }
                else
                {
                    #region 未全拣选或0拣
                    // Without a positive case pick quantity, every release-status "20" row of the
                    // container is processed regardless of location or SKU, and the container
                    // moves to 150.
                    List<shipping_stockup_detail> shippingStockupDetails20 = stockupList
                        .Where(q => q.RELEASE_STATUS == "20").ToList();
                    //修改订单容器
                    if (shippingStockupDetails20.Any())
                    {
                        foreach (shipping_stockup_detail stockhead in shippingStockupDetails20)
                        {
                            UserLisenceMethod.UserLisenceExec("PK", new List<shipping_stockup_detail> { stockhead }, _unity.Resolve<WHConfigQueryDTO>());
                            stockhead.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                            _repo.Update(stockhead);
                        }
                    }
                    shippingContainerModel.STATUS = 150;
                    var stockup = _repo.Get<shipping_container_status>(s => s.ORDER_ID == shippingContainerModel.SHIPPING_CONTAINER_ID && s.STATUS == 150, false);
                    if (stockup != null)
                    {
                        stockup.EXECUTE_B_DATE = stockup.EXECUTE_B_DATE == null || stockup.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : stockup.EXECUTE_B_DATE;
                        stockup.EXECUTE_E_DATE = DateTime.Now;
                        stockup.EXECUTE_BY = User.UserID;
                        stockup.UPDATED_DATE = DateTime.Now;
                        stockup.UPDATED_BY = User.UserID;
                        _repo.Update(stockup);
                    }

                    #endregion
                }

                // The log and the commit happen in the same try, so a commit failure is returned
                // as an "N" result rather than thrown.
                this.OperationLog(new List<string> { lpnid }, "OutboundInfoService_000429", "SHIPPING_CONTAINER");
                _unitofWork.Commit();
                _lst.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("Outbound_000370") });
            }
            catch (Exception ex)
            {
                _lst.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return _lst;
        }

        /// <summary>
        /// 查询容器拣选汇总
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ShippingContainerPickQueryDTO> GetContainerManualPickDetail(SearchParameters searchParameters)
        {
            // Both conditions are required. If either is absent, .Value on null throws and the
            // exception reaches the caller.
            ConditionItem conditionContainerID = searchParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SHIPPING_CONTAINER_ID");
            ConditionItem conditionCustomerID = searchParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "CUSTOMER_ID");
            // Both values are escaped before being placed into the SQL template's two format
            // slots.
            List<ShippingContainerPickQueryDTO> list = _repo
                .SqlQuery<ShippingContainerPickQueryDTO>(string.Format(BraritoSql.CONTAINER_PICK_LIST, EscapeSqlValue(conditionContainerID.Value.ToString()), EscapeSqlValue(conditionCustomerID.Value.ToString())));
            if (list.Any())
            {
                // These two conditions are removed because the SQL already applied them. Any
                // remaining conditions are then applied in memory. This changes the caller's
                // searchParameters, and only when rows were found.
                searchParameters.QueryModel.Items.Remove(conditionContainerID);
                searchParameters.QueryModel.Items.Remove(conditionCustomerID);
                if (searchParameters.QueryModel.Items.Any())
                {
                    list = list.AsQueryable().Where(searchParameters.QueryModel).ToList();
                }
                // Numbering follows the final filtered order starting at 1, so three remaining
                // rows get SEQ_NO 1, 2 and 3.
                int Idx = 1;
                list.ForEach(f =>
                {
                    f.SEQ_NO = Idx;
                    Idx++;
                });
            }
            return list;
        }

        /// <summary>
        /// SQL字符串值转义
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Backslashes and single quotes are doubled and null stays null. For example, O'Brien
            // becomes O''Brien and a\b becomes a\\b.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion

        public void Commit()
        {
            // When _isCommit is false this method does nothing, and pending changes wait for a
            // later commit.
            if (_isCommit)
            {
                _unitofWork.Commit();  //内存层面的提交
            }

        }
    }
}
