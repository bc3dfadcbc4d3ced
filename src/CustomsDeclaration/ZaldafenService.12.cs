using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.Infrastructure;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Common.TMS7;
using SCM.WMS7.Service.Fuse;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Request;
using SCM.WMS7.Service.RuleExecute.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using static Dapper.SqlMapper;
using static SCM.WMS7.Service.FunctionStatusProxyService.QuantumLockManagerProxy;
using SendTask = SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
#if CANNOT_COMPILE // never called and in no interface; SendDeviceInteractiveStockupTask (the device task send) is written nowhere in the tree
        /// <summary>
        /// 推送下发备货任务
        /// </summary>
        /// <param name="orderIds">出库单id</param>
        /// <param name="deviceInteractiveRequest">任务入参</param>
        /// <returns>返回taskId，用于取消消息传递指令</returns>
        public List<string> SendStockupDetail(List<string> orderIds, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest)
        {
            int[] completedStatus = new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            // Only lines still short of their stock-up quantity and not yet marked sent (SSD_UDF10
            // "Y") are picked up, so pushing the same orders again skips lines already sent.
            var sShippingStockUpDetails = _repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                   orderIds.Contains(o.SHIPPING_ORDER_ID) &&
                   !completedStatus.Contains(o.STOCKUP_STATUS_SC) && o.STOCKUP_QTY - o.PICKED_QTY > 0 && o.SSD_UDF10 != "Y");
            if (_hasTaskAssignRule)
            {
                sShippingStockUpDetails =
                    sShippingStockUpDetails.Where(o => o.DESIGNATE_BY == LoginUser.UserID && o.IS_DESIGNATE == "Y");
            }
            // Throws when none of the given orders has a line left to send, listing every order id
            // in the message.
            if (!sShippingStockUpDetails.Any())
            {
                throw new BusinessException("订单" + string.Join(",", orderIds) + ",没有需要推送的备货任务");
            }

            List<string> taskIdList = new List<string>();
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // 禁用内部提交
            unitOfWorkWrap.ProhibitCommit();
            var equipmentManagement = GetEquipmentManagement(deviceInteractiveRequest);
            using var tran = unitOfWorkWrap.UnitOfWork.DataContext.Database.BeginTransaction();
            var heldLocks = new List<IDisposable>();
            try
            {
                foreach (var orderId in orderIds)
                {
                    // Each order is locked on its own until the transaction ends, with one retry
                    // on contention, so two callers cannot send the same order's lines together.
                    var quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", orderId, null,
                LockCondition.RetryOneTimes, null);
                    heldLocks.Add(quantumLock);
                    {
                        quantumLock.SetWhId(CommonMethod.GetWhGid(_unity));
                        quantumLock.Lock();
                        // This queries the database again per order, after the lock is held, so it
                        // reads the current state rather than the result of the Any() check above.
                        var shippingStockUpDetailList = sShippingStockUpDetails.Where(n => n.SHIPPING_ORDER_ID == orderId)
                        .OrderBy(n => n.ORDER_LINE_ID).ToList();
                        if (shippingStockUpDetailList.Any())
                        {
                            foreach (var shippingStockUpDetail in shippingStockUpDetailList)
                            {
                                // A line with no item name is sent with its item id as the name.
                                if (string.IsNullOrEmpty(shippingStockUpDetail.SKU_NAME))
                                {
                                    shippingStockUpDetail.SKU_NAME = shippingStockUpDetail.SKU_ID;
                                }
                            }
                            taskIdList.AddRange(SendDeviceInteractiveStockupTask(deviceInteractiveRequest, orderId, shippingStockUpDetailList,
                                equipmentManagement));
                            // Marking the lines "Y" after the device task is created is what keeps
                            // a later call from sending them twice; it is committed with the
                            // order's other changes.
                            shippingStockUpDetailList.ForEach(n => n.SSD_UDF10 = "Y");
                            // The unit of work was barred from committing above; commit is allowed
                            // again here so each order's changes are flushed inside the one open
                            // transaction, which is committed or rolled back as a whole
                            // afterwards.
                            unitOfWorkWrap.ResetCommit();
                            unitOfWorkWrap.Commit();
                        }
                    }
                    
                }
                tran.Commit();
            }
            catch (Exception e)
            {
                try
                {
                    // The unit of work is reset before the rollback so tracked changes to the sent
                    // lines are not saved by a later commit.
                    unitOfWorkWrap.UnitOfWork.Reset();
                    tran.Rollback();
                }
                catch (Exception)
                {
                    throw;
                }
                throw;
            }
            finally
            {
                heldLocks.ForEach(l => l.Dispose());
            }

            // The event log is written only after the transaction has committed; it is never
            // reached on failure.
            SendEventLog();
            return taskIdList;
        }
#endif

        /// <summary>
        /// 出库提货单
        /// </summary>
        /// <param name="shippingOrderIds">出库单号集合</param>
        /// <param name="loc">库位</param>
        /// <param name="skuId">商品ID</param>
        /// <param name="procudeDate">到期日</param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<PickDetailDTO> StockupPickDetail(List<string> shippingOrderIds, string loc, string skuId, DateTime? procudeDate)
        {
            var shippingPickDetailRepo = _unity.Resolve<CrudRepository<shipping_pick_detail>>();
            _unity.Resolve<CrudRepository<shipping_transport>>();
            var customerRepo = _unity.Resolve<CrudRepository<customer>>();
            var skuRepo = _unity.Resolve<CrudRepository<sku>>();
            var shippingOrderStockupDetailRepo = _unity.Resolve<CrudRepository<shipping_stockup_detail>>();
            if (shippingOrderIds.Count() == 0)
            {
                throw new BusinessException(C.R(string.Format(C.R("CustomsDeclaration_000306"))));
            }

            var skuList = skuRepo.GetQueryableByQuery(o => o.IS_ACTIVE == "Y").ToList();
            List<PickDetailDTO> pickDetailDtoLists = new List<PickDetailDTO>();
            var shippingOrderStockupDetail = shippingOrderStockupDetailRepo.GetQueryableByQuery(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID));
            if (_hasTaskAssignRule)
            {
                shippingOrderStockupDetail =
                    shippingOrderStockupDetail.Where(o => o.DESIGNATE_BY == LoginUser.UserID && o.IS_DESIGNATE == "Y");
            }
            if (!string.IsNullOrWhiteSpace(loc))
                shippingOrderStockupDetail = shippingOrderStockupDetail.Where(o => o.LOC == loc);
            if (!string.IsNullOrWhiteSpace(skuId))
                shippingOrderStockupDetail = shippingOrderStockupDetail.Where(o => o.SKU_ID == skuId);
            if (procudeDate.HasValue)
                shippingOrderStockupDetail = shippingOrderStockupDetail.Where(o => o.PRODUCE_DATE == procudeDate);
            var shippingOrderStockupDetailList = shippingOrderStockupDetail.ToList();
            var customerIds = shippingOrderStockupDetailList.Select(o => o.CUSTOMER_ID).Distinct().ToList();

            var customerRelation = customerRepo
                .GetQueryableByQuery(o => customerIds.Contains(o.CUSTOMER_ID) && o.IS_ACTIVE == "Y").ToList();

            var shippingPickDetailList = shippingPickDetailRepo
                .GetQueryableByQuery(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();

            var shippingOrderList = _repo.GetQueryableByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();

            // Orders from more than one owner, or ids that match no order, give an empty list
            // rather than an error.
            if (shippingOrderList.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                return pickDetailDtoLists;
            }
            var shippingOrderQueryDtoList = DTO.AutoMapper.Map<List<shipping_order>, List<ShippingOrderQueryDTO>>(shippingOrderList, true);
            if (shippingOrderStockupDetailList.Any())
            {
                // Lines are merged per order, date, location and item. For example, two lines for
                // the same key with stock-up 5 and 3 and picked 2 and 3 give one row with 8 to
                // pick and 5 picked.
                var shippingOrderPickDetailGroup = shippingOrderStockupDetailList
                    .GroupBy(o =>
                        new { o.SHIPPING_ORDER_ID, o.PRODUCE_DATE, o.LOC, o.SKU_ID }).ToDictionary(g => g.Key, g => g);
                if (shippingOrderStockupDetailList.Any())
                {
                    foreach (var item in shippingOrderPickDetailGroup)
                    {
                        // First() throws if a stock-up line points to an order not returned above.
                        var shippingOrder = shippingOrderQueryDtoList.First(n => n.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID);
                        var customerId = shippingOrderStockupDetailList.FirstOrDefault(o => o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID)?.CUSTOMER_ID;
                        PickDetailDTO pickDetailDto = new PickDetailDTO();
                        pickDetailDto.SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID;
                        pickDetailDto.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
                        pickDetailDto.STOCK_PICK_QTY = item.Value.Sum(n => n.STOCKUP_QTY);
                        pickDetailDto.PICKED_DATE = item.Key.PRODUCE_DATE;
                        pickDetailDto.ACTUAL_PICK_QTY = item.Value.Sum(n => n.PICKED_QTY);
                        pickDetailDto.LOC = item.Key.LOC;
                        pickDetailDto.SKU_ID = item.Key.SKU_ID;
                        // The name comes only from active items; an inactive or unknown item
                        // leaves it null.
                        pickDetailDto.SKU_NAME = skuList.FirstOrDefault(o => o.SKU_ID == item.Key.SKU_ID)?.SKU_NAME;
                        pickDetailDto.ORDER_STATUS_SC = GetStockTaskOrderSc(pickDetailDto.STOCK_PICK_QTY, pickDetailDto.ACTUAL_PICK_QTY);
                        pickDetailDto.SORTING = GetSorting(pickDetailDto.ORDER_STATUS_SC);
                        pickDetailDtoLists.Add(pickDetailDto);
                    }
                }
            }

            // 根据状态排序，需要返回组
            if (pickDetailDtoLists.Any())
            {
                // Rows are ordered partly picked (1), then open (2), then complete or abnormal
                // (3); OrderBy keeps the grouping order within a rank.
                pickDetailDtoLists = pickDetailDtoLists.OrderBy(o => o.SORTING).ToList();
            }

            return pickDetailDtoLists;
        }


        private string GetStockTaskOrderSc(decimal? stockupQty, decimal? actualyPickQyt)
        {
            // Equal quantities count as complete even when both are zero, and so do two nulls.
            if (stockupQty == actualyPickQyt)
            {
                return "拣货完成";
            }
            if (actualyPickQyt == 0)
            {
                return "开放";
            }
            // Anything not matched above, such as more picked than stocked or a null quantity, is
            // reported as abnormal.
            if (actualyPickQyt < stockupQty && actualyPickQyt != 0)
            {
                return "部分拣货";
            }
            return "异常";
        }

        private int GetSorting(string orderStatusSc)
        {
            if (orderStatusSc == "开放")
            {
                return 2;
            }
            else if (orderStatusSc == "部分拣货")
            {
                return 1;
            }

            return 3;
        }

        private bool CheckCreateUdfDeviceTask(DeviceTaskDetailDTO taskDetail)
        {
            var noVaildStatus = new List<int>
                {SendTask.ExecuteStatus.Cancelled.Ordinal(), SendTask.ExecuteStatus.Succeed.Ordinal()};
            // True when this target location already has a task detail with the same DITD_UDF2
            // that has neither been cancelled nor succeeded.
            return _repo
                .GetQueryableByQuery<device_interactive_task_detail>(n =>
                    n.TO_LOC == taskDetail.TO_LOC && !noVaildStatus.Contains(n.EXECUTE_STATUS) && n.DITD_UDF2== taskDetail.DITD_UDF2).Any();
        }
    }
}
