/*
 * Sends stock-up detail lines to a device-interaction task, and sends single-item container
 * messages for feed cars and empty containers. SendStockupDetail picks open lines designated to
 * the current user. For each order it takes a lock, sends that order's lines, flags them as pushed
 * and saves, all inside one database transaction that is rolled back on any error. The two private
 * helpers register the request's operation and options on the same task module, then send their
 * DTO both alone and inside a one-item list.
 */
using Quantum.Dapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 推送拍讯备货
        /// </summary>
        /// <returns></returns>
        public List<string> SendStockupDetail(List<string> orderIds, DeviceInteractiveTaskRequestDTO deviceInteractiveRequest)
        {
            // A line qualifies only if it is in Stockup or Closed status, has quantity left
            // (STOCKUP_QTY 5 with PICKED_QTY 3 leaves 2), is designated to the logged-in user, and
            // SSD_UDF10 is not yet "Y".
            var completedStatus = new[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            var stockup_detail = repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                orderIds.Contains(o.SHIPPING_ORDER_ID)
                && completedStatus.Contains(o.STOCKUP_STATUS_SC)
                && o.STOCKUP_QTY - o.PICKED_QTY > 0
                && o.DESIGNATE_BY == LoginUser.UserID
                && o.IS_DESIGNATE == "Y"
                && o.SSD_UDF10 != "Y");
            // The whole call fails if none of the given orders has a qualifying line, before any
            // transaction is opened.
            if (!stockup_detail.Any())
            {
                throw new BusinessException("订单" + string.Join(",", orderIds) + ",没有需要推送的备货任务");
            }
            //打开事务
            var strWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // One transaction spans all orders, so the per-order commits below become final only
            // at transaction.Commit.
            var transaction = strWork.UnitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                var result = new List<string>();
                foreach (var orderId in orderIds
                    )
                {
                    // 加锁
                    using (var qmm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerPick", orderId, skuId: skuId))
                    {
                        qmm.SetWhId(CommonMethod.GetWhGid(unity));
                        // The lock is keyed by "ShippingContainerPick" and the order id within the
                        // current warehouse, and it is released when the using block ends.
                        qmm.Lock();
                        // Lines are sorted by line id so they reach the device in order-line
                        // sequence.
                        var gp = stockup_detail.Where(n => n.SHIPPING_ORDER_ID == orderId).OrderBy(n => n.ORDER_LINE_ID).ToList();
                        if (gp.Any())
                        {
                            foreach (var d in gp)
                            {
                                if (string.IsNullOrEmpty(d.SKU_NAME))
                                { d.SKU_NAME = d.SKU_ID; }
                            }
                            // Each order that has lines adds one send result; orders without lines
                            // add nothing.
                            result.Add(SendDeviceInteractiveStockupTask(deviceInteractiveRequest, orderId, gp));
                            gp.ForEach(n =>
                            {
                                // Setting SSD_UDF10 to "Y" keeps these lines out of later calls to
                                // this method.
                                n.SSD_UDF10 = "Y";
                            });
                            strWork.Commit();
                        }
                    }
                }
                transaction.Commit();
                return result;
            }
            catch (Exception e)
            {
                try
                {
                    // The unit of work is reset before rollback so its tracked changes are
                    // dropped, and the original exception is then rethrown.
                    strWork.UnitOfWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception exc)
                {
                    throw;
                }
                throw;
            }
            finally
            {
                transaction.Dispose();
            }
        }
        private void SendDeviceInteractivContaineTask(DeviceInteractiveTaskRequestDTO request, MaterialsCarPositioningDTO materialsCarPositioningDTO)
        {
            var task = unity.Resolve<DeviceInteractiveTaskBase>(Module.ZJJ.ToString());
            //注册接口任务
            task.RegisterTaskInfo(request.Operation, request.Options);
            List<MaterialsCarPositioningDTO> deities = new List<MaterialsCarPositioningDTO>();
            deities.Add(materialsCarPositioningDTO);
            // The DTO is sent under "FeedCarContainer" both by itself and as a one-item list.
            task.SendTask<MaterialsCarPositioningDTO, List<MaterialsCarPositioningDTO>>("FeedCarContainer", materialsCarPositioningDTO, deities);
        }
        private void SendEmptyDeviceInteractivContaineTask(DeviceInteractiveTaskRequestDTO request, EmptyContainerDTO emptyContainerDTO)
        {
            var task = unity.Resolve<DeviceInteractiveTaskBase>(Module.ZJJ.ToString());
            //注册接口任务
            task.RegisterTaskInfo(request.Operation, request.Options);
            List<EmptyContainerDTO> deities = new List<EmptyContainerDTO>();
            deities.Add(emptyContainerDTO);
            // The empty-container message follows the same pattern under "EmptyContainer".
            task.SendTask<EmptyContainerDTO, List<EmptyContainerDTO>>("EmptyContainer", emptyContainerDTO, deities);
        }
    }
}
