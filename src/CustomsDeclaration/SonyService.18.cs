/*
 * Removes picks from a shipping container and moves their orders back to the picked stage, adds
 * shipping containers to a load order after checking them, and ships load orders one at a time or
 * in a batch. Each write path runs in a database transaction opened on the unit of work's context.
 * A failure either rolls back and rethrows as BusinessException or becomes a SyncResult row with
 * IS_OK "N". State passes through instance fields: _orderId and _order are rewritten for each
 * order during pick removal, and _loadOrder must be set before LoadOrderShipped runs, because that
 * method reads it and hands it to the load order service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region Method

        /// <summary>
        ///     订单落箱
        /// </summary>
        /// <param name="shippingContainerId"></param>
        /// <param name="pickIds"></param>
        public void DeleteShippingContainerDetails(string shippingContainerId, List<String> pickIds)
        {
            // Only orders with a process-list row whose EXECUTE_OPSTEP_DESCR equals exactly this
            // text are processed; other orders are skipped without error.
            var processStatusDescr = "落箱";


            // These are the removed picks, loaded before the transaction; these entities later get
            // ORDER_STATUS_SC set to Picked.
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));

            // With no container id given, the id comes from whichever container-detail row of
            // these picks comes first, so if the picks sit in containers C1 and C2, only one of
            // them is handed to the container service.
            if (string.IsNullOrEmpty(shippingContainerId))
            {
                //获取拣货单对应的容器信息
                var scDetails = _repo.GetByQuery<shipping_container_detail>(n => pickIds.Contains(n.PICK_ID));
                if (!scDetails.Any())
                {
                    throw new BusinessException("拣货标签" + string.Join(",", pickIds) + ",没有对应的容器明细");
                }

                shippingContainerId = scDetails.First().SHIPPING_CONTAINER_ID;
            }

            // The container entity is handed to SetData so that DeleteDetailsByPickIds acts on
            // this container.
            var shippingContainer = _repo.GetByID<shipping_container>(shippingContainerId);

            // One id per shipping order touched by the removed picks; every related table for
            // these orders is read here, so the loop below only filters in memory.
            var orderIds = pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            var shippingOrders = _repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            var shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            var shippingProcessLists = _repo.GetByQuery<shipping_process_list>(n => orderIds.Contains(n.ORDER_ID));
            var shippingProcesss = _repo.GetByQuery<shipping_process>(n => orderIds.Contains(n.ORDER_ID));
            // Unlike pickDetails, this holds every pick of the affected orders, not only the
            // removed ones, and it feeds UpdateOrderProcess.
            var shippingPickDetails = _repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));

            ShippingContainerService shippingContainerService = _unity.Resolve<ShippingContainerService>();
            shippingContainerService.SetData(shippingContainer);

            // Container detail deletion, pick status changes and order status updates share one
            // transaction, so a failure in any order undoes all of them.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                // Inside this block the removed picks are reloaded after DeleteDetailsByPickIds,
                // so later updates start from the values in the database.
                try
                {
                    //删除落取过来的拣货单对应的容器信息
                    shippingContainerService.DeleteDetailsByPickIds(pickIds);

                    //重新加载落箱的拣货单
                    shippingPickDetails.Where(n => pickIds.Contains(n.PICK_ID)).ToList()
                        .ForEach(n => { _repo.Reload(n); });

                    //订单循环
                    orderIds.ForEach(orderId =>
                    {
                        // _orderId and _order are instance fields rewritten on every pass; the
                        // lambdas below compare against _orderId, so it must be set before they
                        // run.
                        _orderId = orderId;
                        //订单
                        _order = shippingOrders.First(n => n.SHIPPING_ORDER_ID == _orderId);
                        //出库订单拣货状态描述,识别落箱
                        var shippingProcessList = shippingProcessLists.Where(n => n.ORDER_ID == _orderId).ToList()
                            .FirstOrDefault(n => n.EXECUTE_OPSTEP_DESCR == processStatusDescr);
                        //含有落箱状态的订单才能进行处理
                        if (shippingProcessList != null)
                        {
                            //原订单环节操作记录
                            var shippingProcess = shippingProcesss.First(n => n.ORDER_ID == _orderId);


                            //此订单对应的拣货数据
                            var pds = shippingPickDetails.Where(n => n.SHIPPING_ORDER_ID == _orderId).ToList();

                            //此订单本次移除拣货数据
                            var p = pickDetails.Where(p => p.SHIPPING_ORDER_ID == orderId);

                            var pickListByOrderlineDict = p?.GroupBy(p => p.ORDER_LINE_ID)?.ToDictionary(k => k.Key, v => v.ToList());

                            foreach (var orderlineItem in pickListByOrderlineDict)
                            {
                                UpdateShippingOrderDetailStatus(orderlineItem.Key.Value);
                                foreach (var pick in orderlineItem.Value)
                                {
                                    pick.ORDER_STATUS_SC = OrderStatus.Picked;
                                    _repo.Update(pick);
                                }
                            }

                            // Runs after the removed picks are marked Picked and is given the full
                            // pick list pds of the order.
                            UpdateOrderProcess(shippingProcessLists, shippingProcessList, shippingProcess, pds);

                            //更新订单状态
                            _outboundFunction.UpdateStatusPross(_orderId, OrderStatus.ShippingContainer, true,
                                new List<SyncResult>()
                                {
                                    new SyncResult()
                                    {
                                        // The order is moved to ShippingContainer with one
                                        // successful result row for itself; its current
                                        // ORDER_STATUS_SC is passed in the options.
                                        DATA_ID = _orderId,
                                        IS_OK = "Y"
                                    }
                                }, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), null, null, new ShippingOrderOptions()
                                {
                                    OrderStatus = _order.ORDER_STATUS_SC
                                });
                        }
                    });
                    // Pending unit-of-work changes are saved before the database transaction
                    // commits, so the updates are inside what gets committed.
                    _unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    // Only the message of the original exception is carried into the
                    // BusinessException.
                    throw new BusinessException(ex.Message);
                }
            }
        }

        /// <summary>
        ///     添加装车单对应的容器明细
        /// </summary>
        /// <param name="loadId">装车单号</param>
        /// <param name="shippingContainerIds">容器明细</param>
        /// <param name="isCompleteLoad">是否满车</param>
        /// <returns></returns>
        public List<SyncResult> AddLoadOrderDetails(string loadId, List<string> shippingContainerIds,
            bool isCompleteLoad = false)
        {
            // Holds one row: "Y" on success, or "N" with the error text when the transaction
            // fails; checks before the transaction throw instead of returning a row.
            List<SyncResult> synRes = new List<SyncResult>();
            if (shippingContainerIds == null || shippingContainerIds.Count == 0)
            {
                throw new BusinessException("容器明细不能为空");
            }

            if (string.IsNullOrEmpty(loadId))
            {
                throw new BusinessException("装车单不能为空");
            }

            var loadOrder = _repo.GetByID<load_order>(loadId);
            if (loadOrder == null)
            {
                throw new BusinessException("装车订单" + loadId + ",数据不存在或已删除");
            }

            var loadOrderDetail = _repo.GetByQuery<load_order_detail>(n => n.LOAD_ID == loadId);


            var searchParas = new SearchParameters();
            searchParas.PageInfo.PageSize = 9999;
            //出库容器
            var pickDetails = _repo.GetByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID)).Select(n => n.PICK_ID).Distinct().ToList();

            //出库容器
            var scs = _repo.GetByQuery<shipping_container>(n =>
                shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));

            // Only found containers are checked further; ids with no row are ignored as long as at
            // least one container exists.
            if (!scs.Any())
            {
                throw new BusinessException("容器明细" + string.Join(",", shippingContainerIds) + ",数据不存在或已删除");
            }

            // A load with transport mode 空运 rejects the whole request if any container has
            // SCONTAINER_UDF3 equal to 含磁.
            if (scs.Any(n => n.SCONTAINER_UDF3 == "含磁")
                && loadOrder.TRANSPORT_MODE == "空运")
                throw new BusinessException("装车订单" + loadId + ",含磁货品不能空运");

            //出库容器客户
            var shippingContainerCustomerIds = scs.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            // All containers must share one customer; containers for two customers throw before
            // anything is written.
            if (shippingContainerCustomerIds.Count != 1)
            {
                throw new BusinessException("出库容器" + string.Join(",", shippingContainerIds) + ",客户不同");
            }

            // When the load already has details, the new containers' customer must match the
            // customer of its first existing detail.
            if (loadOrderDetail.Any() && loadOrderDetail.First().CUSTOMER_ID != shippingContainerCustomerIds.First())
            {
                throw new BusinessException("装车订单" + loadId + ",添加的容器明细" + string.Join(",", pickDetails) + "与装车单明细客户不同");
            }

            //组织作业数据
            List<LoadOrderDetailQueryDTO> loadOrderDetailQueries = new List<LoadOrderDetailQueryDTO>();
            // One query DTO per container id, with the container id placed in PICK_ID.
            foreach (var good in shippingContainerIds)
            {
                loadOrderDetailQueries.Add(new LoadOrderDetailQueryDTO()
                {
                    LOAD_ID = loadId,
                    PICK_ID = good,
                });
            }
            var _loadOrderService = _unity.Resolve<ILoadOrderService>();
            var _basicInfoService = _unity.Resolve<BaseInfoService>();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //调用加入装车单接口方法
                    var checkStatusSCContainerIds = scs.Where(n => n.STATUS == ShippingContainerStatus.New).Select(n => n.SHIPPING_CONTAINER_ID).ToList();
                    // Containers still in New status go through AllPcReview inside the same
                    // transaction before they are added to the load.
                    if (checkStatusSCContainerIds.Any())
                    {
                        _basicInfoService.AllPcReview(checkStatusSCContainerIds, "N", null, "N", true, null, true);
                    }
                    _loadOrderService.AddLoadOrderDetails(loadId, loadOrderDetailQueries, isCompleteLoad);
                    trans.Commit();
                    synRes.Add(new SyncResult()
                    {
                        DATA_ID = loadId,
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    // Reset and rollback run in their own try; a failure there is only logged at
                    // debug level, so the "N" row is still added and returned.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        LogEx.LogDebug(ex1.Message);
                    }

                    synRes.Add(new SyncResult()
                    {
                        DATA_ID = loadId,
                        IS_OK = "N",
                        ERROR_MSG = loadId + ",异常错误:" + ex.Message
                    });
                    LogEx.LogInfo("装车单" + loadId + "添加明细提交异常:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex, false));
                }
            }

            var loginUser = UserContext.GetLoginUser();

            // The operation log is written after the transaction block whether adding the details
            // succeeded or failed.
            _loadOrderService.OperationLogAsync(new List<string>() { loadId }, "OutboundInfoService_000410", "LOAD_ORDER", true, true, loginUser);

            return synRes;
        }

        #endregion

        #region 装车单出库

        /// <summary>
        /// 装车单出库.
        /// </summary>
        /// <param name="loadId">装车单Id</param>
        /// <param name="externalOrderId">外部订单号</param>
        /// <exception cref="BusinessException">数据错误:装车单Id,数据不存在或已删除</exception>
        /// <exception cref="BusinessException">参数错误:外部订单号,不能为空</exception>
        public List<SyncResult> LoadOrderShipping(string loadId, string externalOrderId)
        {
            List<SyncResult> synRes = new List<SyncResult>();

            // Both ids are required; the load order must also exist before _loadOrder is used.
            if (string.IsNullOrEmpty(loadId))
                throw new BusinessException(C.R("参数错误:" + C.R("装车单号") + "不能为空"));
            if (string.IsNullOrEmpty(externalOrderId))
                throw new BusinessException(C.R("参数错误:" + C.R("外部订单号") + "不能为空"));

            _loadOrder = _repo.GetByID<load_order>(loadId);

            if (_loadOrder == null)
                throw new BusinessException("数据错误:装车单号" + loadId + ",数据不存在或已删除");

            // Set on the entity held in _loadOrder before shipping, since LoadOrderShipped works
            // from that entity.
            _loadOrder.EXTERNAL_ORDER_ID = externalOrderId;

            // On failure LoadOrderShipped records an "N" row and then rethrows, so this caller
            // gets the exception rather than the list.
            LoadOrderShipped(ref synRes);
            return synRes;
        }

        /// <summary>
        /// 装车单批量出库.
        /// </summary>
        /// <param name="loadIds">装车单Id列表</param>
        /// <exception cref="BusinessException">参数错误:装车单号,不能为空</exception>
        public List<SyncResult> LoadOrderShippingByIds(List<string> loadIds)
        {
            List<SyncResult> synRes = new List<SyncResult>();
            // An empty list throws BusinessException; a null list throws ArgumentNullException
            // from Any.
            if (!loadIds.Any())
                throw new BusinessException(C.R("参数错误:" + C.R("装车单号") + "不能为空"));
            // Ids with no matching load order produce no result row at all.
            var loadOrders = _repo.GetByQuery<load_order>(n => loadIds.Contains(n.LOAD_ID));
            string loadId = string.Empty;
            foreach (var loadOrder in loadOrders)
            {
                loadId = loadOrder.LOAD_ID;

                // A load order without an external order id is not shipped and gets an "N" row
                // instead.
                if (string.IsNullOrEmpty(loadOrder.EXTERNAL_ORDER_ID))
                {
                    synRes.Add(new SyncResult()
                    {
                        DATA_ID = loadId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("外部订单号,不能为空") ?? "",
                    });
                }
                else
                {
                    _loadOrder = loadOrder;
                    // LoadOrderShipped rethrows on failure; the failure is kept as a result row
                    // and the remaining load orders are still shipped.
                    try
                    {
                        LoadOrderShipped(ref synRes);
                    }
                    catch (Exception ex)
                    {
                        // LoadOrderShipped usually adds its own "N" row before rethrowing; this
                        // check adds one only when the failure came earlier, such as in SetWhId or
                        // Lock, and avoids a duplicate row.
                        if (!synRes.Any(n => n.DATA_ID == loadId))
                        {
                            synRes.Add(new SyncResult()
                            {
                                DATA_ID = loadId,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message ?? "",
                            });
                        }
                    }
                }
            }
            return synRes;
        }

        /// <summary>
        /// 装车单出库,返回内部数据.
        /// </summary>
        /// <param name="synRes">返回包装后的数据.</param>
        private void LoadOrderShipped(ref List<SyncResult> synRes)
        {
            var loadId = _loadOrder.LOAD_ID;
            // Lock named "LoadShiped" keyed by the load id; the finally block disposes it whether
            // shipping succeeds or fails.
            var _functionStatusProxyService = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("LoadShiped", loadId);
            try
            {
                // The warehouse id is set on the lock manager before Lock is called.
                _functionStatusProxyService.SetWhId(CommonMethod.GetWhGid(_unity));
                _functionStatusProxyService.Lock();

                using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        _loadOrderService.Init(_loadOrder);
                        // Shiped may return an action; it is invoked only after the commit, so
                        // that work runs once the shipped data is committed, and a null action is
                        // skipped.
                        var action = _loadOrderService
                            .Shiped(loadId);

                        trans.Commit();
                        action?.Invoke();

                        synRes.Add(new SyncResult()
                        {
                            DATA_ID = loadId,
                            IS_OK = "Y",
                        });
                    }
                    catch (Exception ex)
                    {
                        synRes.Add(new SyncResult()
                        {
                            DATA_ID = loadId,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message ?? "",
                        });
                        LogEx.LogError(ex);
                        // The rollback runs after the "N" row is recorded, and the rethrow lets
                        // batch callers keep going with the next load order.
                        this.Rollback(_unitofWork, trans);
                        throw ex;
                    }
                }
            }
            finally
            {
                //装车单出库操作结束，释放装车单锁
                _functionStatusProxyService?.Dispose();
            }
        }

        #endregion
    }
}
