/*
 * Handles two WCS requests against outbound stock: finishing a pick task, and allocating one
 * single-line shipping order. JalvovikWcsFinishPick finds the pick row for a task. It compares the
 * row's allocated quantity with the stock on the same LPN, lot, SKU and location. If they match,
 * it auto-picks the detail; if not, it moves the available quantity to a temporary location inside
 * an explicit database transaction. JalvovikWcsShippingOrderAllocate chooses an open single-SKU
 * order with enough unallocated quantity and runs the allocation processor on one of its lines. It
 * then returns the start location, pick id and LPN of the first pick. Both methods resolve their
 * repository from unity on each call and write through the shared _unitofWork.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWork.WebApp;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DataAccess;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using BaseService = Quantum.FrameWorkCore.BaseClass.Service.BaseService;
using SCM.WMS7.Service.Common.Processor.Alloc;

using Microsoft.AspNetCore.Http;
using System.Transactions;
using SCM.Mobile.Static.Configration;
using System.Net.Http;
using SCM.WMS7.Service.Common.Processor.Waves;
using SCM.WMS7.Model.Models.Extensions;
using SCM.WMS7.Model.Models.Persistence;
using SCM.WMS7.DTO.Query.COConfig;
using SCM.WMS7.Service.Common.PublishMessageCommon.MessageModels.Create;
using SCM.WMS7.Service.Common.PublishMessageCommon;
using SCM.WMS7.Model.Models.Constants;
using SCM.WMS7.Service.ScanAction;
using SCM.WMS7.Service.Common.MQ;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Processor.Waves.ScanActionProcessing;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService :  BaseService  ,IBaseInfoService,IInternalBaseInfoService
    {
        public void JalvovikWcsFinishPick(string wmsTaskId, List<string> shippingOrderType, string tmpLoc, string priority)
        {
            var _repository = unity.Resolve<CrudRepositoryBase>();
            InvMoveProcessor InvMoveProcessor = null;
            var configDto = unity.Resolve<WHConfigQueryDTO>();

            try
            {
                // The order type must be one of shippingOrderType, so a task whose order has any
                // other type ends in the not-found error at the bottom.
                var shippPickDetail = _repository.Get<v_shipping_pick_list>(s => s.PICK_ID == wmsTaskId && shippingOrderType.Contains(s.ORDER_TYPE_SC));

                if (shippPickDetail != null)
                {
                    // Only rows with positive quantity at the exact pick source count, so a
                    // drained LPN ends in the no-inventory error.
                    var invtories = _repository.GetByQuery<vinventory>(s => s.LPN_ID == shippPickDetail.LPN_ID &&
                                                                         s.LOT == shippPickDetail.LOT &&
                                                                         s.SKU_ID == shippPickDetail.SKU_ID &&
                                                                         s.LOC == shippPickDetail.LOC &&
                                                                         s.INV_QTY > 0
                                                                         , true);
                    if (invtories != null && invtories.Count > 0)
                    {
                        // These totals drive the branch below: with allocated 10 and stock 10 the
                        // detail is auto-picked, while with allocated 6, stock 10 and available 4,
                        // four units are moved to tmpLoc.
                        decimal invQty = invtories.Sum(s => s.INV_QTY);
                        decimal? avlInvQty = invtories.Sum(s => s.AVAILABLE_QTY);

                        // Equality means the pick claims everything held at this LPN, lot and
                        // location.
                        if (shippPickDetail.ALLOCATED_QTY == invQty)
                        {
                            //执行自动拣货

                            string autoPickResult = _outboundInfoService.DetailAutoPick(shippPickDetail.SHIPPING_ORDER_ID, shippPickDetail.PICK_ID,
                               "", "", "", configDto);

                            // A non-empty string from DetailAutoPick is treated as the failure
                            // reason and is formatted into the error with the task id.
                            if (!string.IsNullOrEmpty(autoPickResult))
                            {
                                throw new BusinessException(string.Format(C.R("WebApiOutboundService_000002"), wmsTaskId, autoPickResult));
                            }
                        }
                        else
                        {
                            //执行提前移库到移库区域，给wcs用

                            //货有剩余可用数量，可以执行移库才执行移库,如果没有可用数量，只能傻傻的等待下一次激活3次了
                            if (avlInvQty > 0)
                            {
                                // The explicit transaction wraps the processor's inventory changes
                                // and the unit-of-work commit, so a failure in either undoes both.
                                var tran = _unitofWork.DataContext.Database.BeginTransaction();

                                try
                                {
                                    InvMoveProcessor = unity.Resolve<InvMoveProcessor>();
                                    // The LPN stays the same and only the location changes to
                                    // tmpLoc, and the quantity is the whole available amount from
                                    // the sums above.
                                    InvMoveProcessor
                                        .Init(new InvMoveDetailDTO
                                        {
                                            ownerid = shippPickDetail.OWNER_ID,
                                            skuid = shippPickDetail.SKU_ID,
                                            fromloc = shippPickDetail.LOC,
                                            fromlpnid = shippPickDetail.LPN_ID,
                                            tolpnid = shippPickDetail.LPN_ID,
                                            toloc = tmpLoc,
                                            lots = new List<string> { shippPickDetail.LOT },
                                            qty = CommonMethod.GetDecDivide(avlInvQty),
                                            Mode = "OrderMove",
                                            moveEqualToQty = true //允许移库数量与输入相等
                                        });
                                    // The order is Move, then the unit-of-work commit, then the
                                    // transaction commit; committing the transaction first would
                                    // leave the pending changes outside it.
                                    InvMoveProcessor.Move();
                                    _unitofWork.Commit(true);
                                    tran.Commit();
                                }
                                catch (Exception ex)
                                {
                                    // A failure during reset or rollback is only logged, so the
                                    // caller still receives the original move error.
                                    try
                                    {
                                        _unitofWork.Reset();
                                        tran.Rollback();
                                    }
                                    catch (Exception el)
                                    {
                                        LogEx.LogDebug(el.Message);
                                    }
                                    throw new BusinessException(ex.Message.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        // The pick row exists, but no stock with positive quantity remains at its
                        // source.
                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000003"), wmsTaskId));
                    }
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("WebApiOutboundService_000004"), wmsTaskId, string.Join(", ", shippingOrderType)));
                }
            }
            catch (Exception e)
            {
                // Every exception, including the business errors raised above, is rewrapped with
                // only its message, so the original stack trace is not kept.
                throw new BusinessException(e.Message);
            }
        }

        public JALVOVIKSupplyTrayQuery JalvovikWcsShippingOrderAllocate(List<string> orderTypes, int allocatedQty, DateTime createdDate)
        {
            // Orders whose status is one of these codes are excluded from the search.
            List<int> status = new List<int> { 160, 150, 60 };
            var _repository = unity.Resolve<CrudRepositoryBase>();
            // The remaining quantity is order minus allocated, picked and shipped. For example, 20
            // − 5 − 3 − 0 = 12 qualifies for allocatedQty 10, but 9 does not.
            var waveshippingOrderQuery = _repository.GetByQuery<Model.Models.shipping_order>(c => orderTypes.Contains(c.ORDER_TYPE_SC)
                                                                                    && !status.Contains(c.ORDER_STATUS_SC)
                                                                                    && c.TOTAL_ORDER_QTY- c.TOTAL_ALLOCATED_QTY
                                                                                    -c.TOTAL_PICKED_QTY-c.TOTAL_SHIPPED_QTY>= allocatedQty
                                                                                    && (c.SKU_COUNT == 1)
                                                             , true);

            // With no matching order, the error includes the requested quantity and the order
            // types.
            if (waveshippingOrderQuery == null || !waveshippingOrderQuery.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiOutboundService_000005"), allocatedQty, string.Join(", ", orderTypes)));
            }

            var orderIds = waveshippingOrderQuery.Select(o => o.SHIPPING_ORDER_ID).ToList();
            // Details are grouped by order, only orders with exactly one line are kept, and the
            // first line of the first such group is taken; no sort is applied, so the choice among
            // several candidates follows query order.
            var shippingOrder = _repository.GetByQuery<Model.Models.shipping_order_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID), true)
                                    .GroupBy(o => o.SHIPPING_ORDER_ID).Where(d => d.ToList().Count == 1)
                                    ?.FirstOrDefault()?.FirstOrDefault();

            if (shippingOrder == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiOutboundService_000006"), allocatedQty, string.Join(", ", orderTypes)));
            }

            // The processor is set up in this order before Exceute: the target line, options
            // carrying createdDate as the assign time, the single-inventory mode and the quantity.
            var allocationProcessor = unity.Resolve<AllocationProcessor>();
            allocationProcessor.SetProcessData(shippingOrder.SHIPPING_ORDER_ID, shippingOrder.LINE_ID);
            allocationProcessor.SetOptions(new ShippingOrderOptions()
            {
                AssignCreateTime = createdDate
            });
            allocationProcessor.AutoAllocatedSingleInv();
            allocationProcessor.SetAllocatedQty(allocatedQty);
            allocationProcessor.Exceute();

            // Only the first pick detail is reported back, even if the allocation produced more.
            var pickDetail = allocationProcessor.PickDetails.FirstOrDefault();

            if (pickDetail == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiOutboundService_000007"), allocatedQty, string.Join(", ", orderTypes)));
            }

            if (allocationProcessor.ShppingOperations != null && allocationProcessor.ShppingOperations.Any())
            {
                // Tagging every generated operation with "WCS" marks them as coming from this
                // request before they are saved.
                allocationProcessor.ShppingOperations.ForEach(o => o.REFERRAL_ID = "WCS");
                _unitofWork.DataContext.shipping_operation.AddRange(allocationProcessor.ShppingOperations);
                // Operations are added and committed only when the processor produced some.
                _unitofWork.Commit(true);
            }
            // The tray starts at the pick's source location, and its code is the pick's target
            // LPN.
            return new JALVOVIKSupplyTrayQuery() { STARTNODE = pickDetail.LOC, WMSTASKID = pickDetail.PICK_ID, TRAYCODE = pickDetail.TO_LPN_ID };
        }
    }
}
