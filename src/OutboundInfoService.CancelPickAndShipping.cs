/*
 * Cancels picked shipping pick records and moves their picked quantities to the location toLoc,
 * handling one shipping order at a time. CancelPickDetailToLoc first checks the pick ids and
 * rejects the request if any linked shipping container is no longer New, PartPick or Pick. For
 * each order it opens a database transaction, then removes the container details, cancels pick
 * info and allocations through OutboundFunction, and recalculates the order status. It then runs
 * the inventory-move additional process, commits and writes an event log entry. A failing order is
 * rolled back and recorded, the loop moves on, and all collected errors are thrown together at the
 * end. Shipping only forwards to an overload with a null condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WH;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 指令Service
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 取消拣货记录
        /// <remarks>
        /// <para>1、入参取消拣货pickid</para>
        /// <para>3、取消pick表记录，并且置为没拣货状态</para>
        /// <para>3、取消库存alloc数量</para>
        /// </remarks>
        /// </summary>
        public void CancelPickDetailToLoc(List<string> pickIdList, string toLoc, WHConfigQueryDTO wh = null)
        {
            // wh is passed by ref, and later lines read wh.WH_GID and pass wh on, so they use
            // whatever value this call leaves in it.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repository = unity.Resolve<CrudRepositoryBase>();
            var containerservice = unity.Resolve<ContainerService>();
            var unitWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // This second unit of work is the one whose commits are held back and then released
            // around the additional process further down.
            var unitWork1 = unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            // Ids in pickIdList that match no row are ignored; the only check on the lookup is the
            // zero-row case below.
            var pickDetail = repository.GetByQuery<shipping_pick_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (pickDetail.Count == 0)
            {
                throw new BusinessException(C.R("OutboundInfoService_000168"));
            }
            // A single row in any status other than Picked aborts the whole request before
            // anything is changed.
            if (pickDetail.Any(n => n.ORDER_STATUS_SC!= OrderStatus.Picked))
            {
                throw new BusinessException(C.R("OutboundInfoService_000169"));
            }
            //如果拣货标签中包含周转箱，则取消拣货的时候不取消拣货，则返回提示
            var shippingcontainerDetail = repository.GetByQuery<shipping_container_detail>(n => pickIdList.Contains(n.PICK_ID));
            if (shippingcontainerDetail.Any())
            {
                List<string> shippingcontainerIdList = shippingcontainerDetail.Select(p => p.SHIPPING_CONTAINER_ID).Distinct().ToList();
                // Only containers outside the New, PartPick and Pick statuses are kept here; any
                // such container blocks the cancellation.
                var shippingContainers = repository.GetByQuery<shipping_container>(n => shippingcontainerIdList.Contains(n.SHIPPING_CONTAINER_ID)).Where(p => !(new List<int>() { ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick }).Contains(p.STATUS.Value)).ToList();
                if (shippingContainers != null && shippingContainers.Any())
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (var container in shippingContainers)
                    {
                        List<string> linkpickids = shippingcontainerDetail.Where(p => p.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).Select(p => p.PICK_ID).Distinct().ToList();
                        // The format receives one argument, the pick ids followed by the container
                        // id, e.g. "P1, P2, SC9", and one message is appended per blocking
                        // container.
                        sb.Append(string.Format(C.R("OutboundInfoService_000170"), string.Join(", ", new object[] { string.Join(", ", linkpickids), container.SHIPPING_CONTAINER_ID })));
                    }
                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000171"), sb.ToString()));
                }
            }

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            List<SyncResult> result = new List<SyncResult>();
            var function = unity.Resolve<OutboundFunction>();
            var shippingContainerService = unity.Resolve<ShippingContainerService>();
            var addProcess = unity.Resolve<SCM.WMS7.Service.Common.Processor.AdditionalProcess.InvMovePickAdditionalProcess>();
            var inboundFunc = unity.Resolve<InboundFunction>();
            List<string> lots = pickDetail.Select(p => p.LOT).ToList();
            var lotAttributes = repository.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT));
            // Picks are grouped by order, e.g. P1 and P2 on SO1 and P3 on SO2 give two groups,
            // each handled in its own transaction.
            var pickDetailList = pickDetail.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var keyValue in pickDetailList)
            {
                var tran = unitWork.DataContext.Database.BeginTransaction();
                var list = keyValue.Value;
                var pickIds = list.Select(p => p.PICK_ID).ToList();
                // result is shared across orders, so resultStart marks where this order's entries
                // begin, letting the check after the commit look only at them.
                var resultStart = result.Count;
                try
                {
                    string soId = keyValue.Key;
                    var orderlinedidlist = list.Select(n => n.ORDER_LINE_ID).Distinct().ToList();
                    // The owner of the first row is used for the whole order's move record and
                    // serial-control setting.
                    var ownerid = list.FirstOrDefault().OWNER_ID;
                    var ownerEntity = repository.GetByID<owner>(ownerid);
                    InvMoveEditDTO invmovedto = new InvMoveEditDTO
                    {
                        WH_ID = wh.WH_GID,
                        OWNER_ID = ownerid,
                        MOVE_STATUS_SC = InvMoveStatus.Confirmed,
                        MOVE_MODE_SC = "OrderMove",
                        MOVE_TYPE_SC = "CancelPicked",
                        EXTERNAL_MOVE_ID2 = soId,
                        MOVE_DATE = System.DateTime.Now,
                        SERIAL_CONTROL = ownerEntity.SERIAL_CONTROL,
                        SKU_OWNER_ID = ownerid,
                        TOTAL_MOVE_QTY = list.Sum(n => n.PICKED_QTY)
                    };
                    // Each loaded pick row is mapped to its PICKED_QTY; this map later becomes the
                    // additional process's Data.
                    Dictionary<shipping_pick_detail, decimal> pickdetialDic = list.ToDictionary(n => n, n => n.PICKED_QTY.Value);
                    //取消交接容器
                    var scContainers = shippingcontainerDetail.Where(p => pickIds.Contains(p.PICK_ID)).ToList();
                    if (scContainers != null && scContainers.Any())
                    {
                        // Container details for this order's picks are grouped per container, and
                        // the details of each container are deleted in one call.
                        foreach (var containerdetails in scContainers.GroupBy(p => p.SHIPPING_CONTAINER_ID).ToDictionary(k => k.Key, v => v.ToList()))
                        {
                            List<ShippingContainerDetailQueryDTO> detailqueryedit = WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(containerdetails.Value);
                            List<string> tempPickIds = detailqueryedit.Select(d => d.PICK_ID).Distinct().ToList();
                            List<shipping_pick_detail> temppickDetailList = list.Where(p => tempPickIds.Contains(p.PICK_ID)).ToList();
                            // The same service instance is reused for every container, and
                            // IsCheckStatus is set to false before each delete.
                            shippingContainerService.IsCheckStatus = false;
                            shippingContainerService.DeleteShippingContainerDetail(containerdetails.Key, detailqueryedit, temppickDetailList);
                            // The container's LPN is emptied only when the delete reported that
                            // all of its details were removed.
                            if (shippingContainerService.IsDeleteAllDetails)
                            {
                                if (!string.IsNullOrEmpty(shippingContainerService.Order.LPN_NO))
                                {
                                    containerservice.Init(shippingContainerService.Order.LPN_NO);
                                    if (containerservice.HasData())
                                    {
                                        containerservice.EmptyLoadInTheWarehouse();
                                    }
                                }
                            }
                        }
                    }
                    foreach (var pick in list)
                    {
                        // Each pick is mapped into a new shipping_pick_detail object before it is
                        // passed on. Every result, failed or not, is collected.
                        result.Add(function.ExecuteCancelPickinfo(unity, unitWork, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pick, new shipping_pick_detail()), user.UserID));
                    }
                    // Allocations are cancelled in a second pass, after pick info has been
                    // cancelled for every pick of the order.
                    foreach (var pick in list)
                    {
                        result.Add(function.ExecuteCancelAllocate(unity, unitWork, WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pick, new shipping_pick_detail()), user.UserID));
                    }
                    // The changes are committed inside the still-open transaction before the order
                    // status is recalculated.
                    unitWork.Commit();
                    function.UpdateShippingOrderSatus(soId, wh, null, unity);
                    // A failed step for this order throws here, which sends control to the catch
                    // block and rolls back the transaction.
                    if (result.Skip(resultStart).Any(n => n.IS_OK == "N"))
                    {
                        throw new BusinessException(string.Format(C.R("OutboundInfoService_000172"), string.Join(",", result.Skip(resultStart).Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList())));
                    }
                    // ProhibitCommit is called before the move process runs and ResetCommit after
                    // it, so unitWork1 then commits once.
                    unitWork1.ProhibitCommit();
                    addProcess.Init(toLoc);
                    addProcess.Data = pickdetialDic;
                    addProcess.Exceute();
                    // The move id created by the process is copied into the DTO that is serialized
                    // into the event log.
                    invmovedto.MOVE_ID = addProcess.MoveId;
                    unitWork.Commit();
                    unitWork1.ResetCommit();
                    unitWork1.Commit();
                    // The database transaction is committed only after both units of work have
                    // committed.
                    tran.Commit();
                    // The event log is written through ScopedTask after the transaction has been
                    // committed.
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("库存移动新建"), Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invmovedto), user, userssid);
                    });
                    // Two operation records are written for the order, using the same operation
                    // key and different message keys.
                    ShippingOrderOperationNew(soId, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000161", "SHIPPING_ORDER");
                    ShippingOrderOperationNew(soId, "OutboundInfoService_000140", string.Empty, "OutboundInfoService_000146", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    // The error is logged, unitWork is reset and the transaction is rolled back,
                    // and a failure entry is added so the loop goes on to the next order.
                    LogEx.LogInfo("订单" + keyValue.Key + "取消拣货到货位异常," + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex));
                    unitWork.Reset();
                    tran.Rollback();
                    result.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message ?? ""
                    });

                }
                finally
                {
                    tran.Dispose();
                }
            }
            // After every order has been tried, all failure messages are joined with commas into
            // one exception; orders that committed earlier stay committed.
            if (result != null && result.Count > 0)
            {
                if (result.Any(p => p.IS_OK == "N"))
                {
                    throw new BusinessException(string.Join(",", result.Where(n => n.IS_OK == "N").Select(p => p.ERROR_MSG).ToList()) ?? "");
                }
            }
        }
		
		/// <summary>
        /// 出库发货
        /// </summary>
		 public List<SyncResult> Shipping(string shippingorderids, WHConfigQueryDTO wh = null, string operationType = "SHIPPING_ORDER")
        {
            // The null is cast to ShippingCondition so that the call binds to that overload.
            return Shipping(shippingorderids, (ShippingCondition)null, wh, operationType);
        }
    }
}
