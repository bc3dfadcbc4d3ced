using System;
using System.Data;
using SCM.WMS7.Service.Inventory;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Repository;
using Quantum.FrameWorkCore.EntitySQLEx;
using Quantum.FrameWorkCore.EFEx.Repository.QueryExpressionExtension;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Caching;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.CommonModels.Log;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.Service.CustomerOut;
using SCM.WMS7.Service.Pick;
using SCM.WMS7.Service.Ship;
using SCM.WMS7.Service.Move;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.Works;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.MonitorManagement;
using Quantum.Framework;
using SCM.WMS7.DTO.Api.DALBEDEX;
using SCM.WMS7.Service.CustomsApi;
using SCM.WMS7.Service.Common.ApplicationService;
using Newtonsoft.Json;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.CustomsApi;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;
using SCM.WMS7.Service.DeviceAPI;
using Quantum.FrameWorkCore.Validate;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {

        /// <summary>
        /// 大屏展示
        /// </summary>
        /// <param name="whs"></param>
        /// <returns></returns>
        public object GetDataLOCLPNView(List<string> whs)
        {
            List<DTO_WMS_WAREHOUSE_INFO> dtos = this.GetListWmsWareHouses();
            // An empty list means all warehouses; otherwise only the listed warehouse IDs are
            // kept.
            if (whs.Count>0)
            {
                dtos = dtos.FindAll(d => whs.Contains(d.WH_ID));
            }
            // These shared collections are filled by GetavaQty and the two execute calls, so they
            // are cleared first to keep counts from an earlier call out of this result.
            locsqls.Clear();
            lpnsqls.Clear();
            listloc.Clear();
            listlpn.Clear();
            GetavaQty(dtos, "", "");
            excuteSQLLocList();
            excuteSQLLPNList();
            // The totals come from WHCONFIGUDF11 to WHCONFIGUDF14, which GetavaQty fills as
            // numeric strings; Convert.ToInt32 turns null into 0 but throws on text that is not a
            // number.
            return new
            {
               LocCount= dtos?.Select(d => d.WHCONFIGUDF11).Sum(d => Convert.ToInt32(d)),
               LocUesCount=listloc?.Count,
               OrderCount= dtos?.Select(d => d.WHCONFIGUDF14).Sum(d => Convert.ToInt32(d)),
               PickCount= dtos?.Select(d => d.WHCONFIGUDF12).Sum(d => Convert.ToInt32(d)),
               InCount = dtos?.Select(d => d.WHCONFIGUDF13).Sum(d => Convert.ToInt32(d))
            };
        }

        

#if CANNOT_COMPILE // never called; ShippingProcessor.SetProcessData(id, line, picks, isPick:, hasShipping:, isSkipProcessor:, enabledTask:) and a SetPara() without its ShippingCondition are written nowhere in the tree
        /// <summary>
        /// 出库订单结果回传
        /// </summary>
        /// <param name="lpn"></param>
        /// <param name="shippingorderid"></param>
        /// <param name="shippingorderline"></param>
        /// <param name="isPick"></param>
        /// <param name="isShipping"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string ShippingOrderResultReturn(List<AllcationLpn> lpn, string shippingorderid, decimal shippingorderline, bool isPick, bool isShipping)
        {

            string msg = "";

            LogEx.LogInfo("出库订单结果回传:开始执行");

            var outboundInfoService = _unity.Resolve<OutboundInfoService>();

            //明细
            LogEx.LogInfo("出库订单结果回传:查询明细");
            var item = _repo.Get<shipping_order_detail>(p => p.SHIPPING_ORDER_ID == shippingorderid && p.LINE_ID == shippingorderline);

            if (item == null)
            {
                throw new Exception("未查询到明细");
            }

            //根据货号去库存查询
            var listLpn = lpn.Select(d => d.lpnid);

            LogEx.LogInfo("出库订单结果回传:查询库存");
            var listInv = _repo.GetByQuery<vinventory>(p =>
                                    listLpn.Contains(p.LPN_ID)
                                    &&
                                    p.AVAILABLE_QTY > 0
                                    ,true);

            // No available stock for any requested LPN stops the call before anything is written.
            if (listInv == null || !listInv.Any())
            {
                throw new Exception("未查询到库存");
            }

            List<VInventoryQueryDTO> dtos = WmsAutoMapper.Mapper.Map<List<vinventory>, List<VInventoryQueryDTO>>(listInv);

            var save = new List<ShippingPickDetailQueryDTO>();

            // Allocation creates no device tasks for this flow.
            var taskOptions = new ShippingOrderOptions { IsCreateDeviceTask = false };

            // Keep only stock whose item code equals the line's ITEM_CODE.
            dtos = dtos.FindAll(p => p.ITEM_CODE == item.ITEM_CODE);

            LogEx.LogInfo("出库订单结果回传:循环分配");
            try
            {
                //分配
                if ((item.ORDER_STATUS_SC == OrderStatus.New
                        || item.ORDER_STATUS_SC == OrderStatus.PartAllocated
                        || item.ORDER_STATUS_SC == OrderStatus.PartPicked
                        || item.ORDER_STATUS_SC == OrderStatus.PartShipped
                        ))
                {
                    // Every requested LPN must match filtered stock; one miss throws before
                    // anything is allocated, so allocation is all or nothing for the list.
                    lpn.ForEach(p =>
                    {
                        var dto = dtos.FirstOrDefault(d => d.LPN_ID == p.lpnid);

                        if (dto != null)
                        {
                            // Each pallet is allocated with the line's LOTTABLE09 as its quantity,
                            // not the pallet's available stock.
                            save.Add(new ShippingPickDetailQueryDTO()
                            {
                                ITEM_CODE = item.ITEM_CODE,
                                ORDER_LINE_ID = item.LINE_ID,
                                SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                                WH_ID = item.WH_ID,
                                QUANTITY = item.LOTTABLE09,
                                PICK_LOC = dto.LOC_ID,
                                PICK_LPN = dto.LPN_ID,
                                PICK_LICENSEPLATE_NUM = dto.LICENSEPLATE_NUM,
                                PICK_MANAGENO = dto.MANAGENO
                            });
                        }
                        else
                        {
                            // Thrown when the LPN has no stock with AVAILABLE_QTY > 0 or its item
                            // code does not match the line.
                            throw new Exception("未找到指定LPN匹配的库存");
                        }
                    });

                    LogEx.LogInfo("出库订单结果回传:执行分配");
                    //执行分配
                    msg += outboundInfoService.ManualAllocate(save, false, options: taskOptions);

                    // Reload the detail so the pick and ship checks below see the status written
                    // by the allocation, not the status read at the start.
                    _repo.Reload(item);

                }


                // The status is read after the reload, so a line allocated above in this call can
                // move on to picking in the same call.
                if ((item.ORDER_STATUS_SC == OrderStatus.Allocated
                        || item.ORDER_STATUS_SC == OrderStatus.PartAllocated
                        || item.ORDER_STATUS_SC == OrderStatus.PartPicked
                        || item.ORDER_STATUS_SC == OrderStatus.PartShipped
                        )
                    && string.IsNullOrEmpty(msg)
                    && isPick
                    )
                {
                    // Pick runs only when allocation left no message and the caller asked for it;
                    // its own transaction means a later shipping failure does not undo committed
                    // picks.
                    var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        LogEx.LogInfo("出库订单结果回传:开始拣货");

                        //开启时间刻度
                        var startTime = DateTime.Now;

                        var options = new ShippingOrderOptions { IsNotReloadDetail = false };

                        var processor = _unity.Resolve<PickProcessor>();

                        processor.ResetDetailInfo();

                        //找到并校验分配单
                        LogEx.LogInfo("出库订单结果回传:查询分配明细");
                        // Only pick rows that still hold allocated quantity for this line are
                        // passed to the picker.
                        var details = _repo.GetByQuery<shipping_pick_detail>(p =>
                                                     p.SHIPPING_ORDER_ID == shippingorderid
                                                     && p.ORDER_LINE_ID == shippingorderline
                                                     && p.ALLOCATED_QTY > 0, true);

                        processor.SetProcessData(item, true, true, null, true);

                        processor.UpdateWave = false;

                        processor.HasStockup = false;

                        //拣货过程需要跳过状态判断
                        processor.SetOptions(options);

                        // The processor is told to skip its status checks, because the line may be
                        // in any of the partial states tested above.
                        processor.IgnoreStatus();

                        processor.ManualExceute(details);

                        //提交事务
                        _unitofWork.Commit(true);
                        tran.Commit();

                        // Reload again so the shipping check sees the status after picking.
                        _repo.Reload(item);

                        LogEx.LogInfo($"CustomShippingExec,拣货耗时:{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Reset discards the unit of work's pending changes before rolling
                            // back, so a failed step leaves nothing tracked for the next one.
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception rErr)
                        {
                            // A failed rollback is only logged; the original exception is still
                            // rethrown below.
                            LogEx.LogDebug(rErr.Message);
                        }

                        throw ex;
                    }
                }


                // PartPicked and PartShipped appear here as well as in the pick check, so one call
                // can allocate, pick and ship the same line when isPick and isShipping are both
                // set.
                if ((item.ORDER_STATUS_SC == OrderStatus.PartPicked
                        || item.ORDER_STATUS_SC == OrderStatus.Picked
                        || item.ORDER_STATUS_SC == OrderStatus.PartShipped
                        )
                       && string.IsNullOrEmpty(msg)
                       && isShipping
                       )
                {
                    LogEx.LogInfo("出库订单结果回传:开始发货");

                    var tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {

                        //开启时间刻度
                        var startTime = DateTime.Now;

                        var options = new ShippingOrderOptions { IsNotReloadDetail = false };

                        var processor = _unity.Resolve<ShippingProcessor>();

                        processor.ResetDetailInfo();

                        LogEx.LogInfo("出库订单结果回传:查询拣货明细");
                        // Shipping works on rows that already hold picked quantity, whether picked
                        // in this call or earlier.
                        var details = _repo.GetByQuery<shipping_pick_detail>(p =>
                                             p.SHIPPING_ORDER_ID == shippingorderid
                                             && p.ORDER_LINE_ID == shippingorderline
                                             && p.PICKED_QTY > 0, true);

                        processor.IgnoreStatus();
                        processor.SetOptions(options);

                        //允许部分发货
                        processor.SetProcessData(shippingorderid, shippingorderline, details
                            , isPick: true, hasShipping: false, isSkipProcessor: false, enabledTask: true);

                        processor.SetPara();

                        processor.Exceute();

                        _unitofWork.Commit(true);

                        // Commit order matches the pick step: unit of work first, then the
                        // transaction.
                        tran.Commit();

                        LogEx.LogInfo($"CustomShippingExec,单条发货耗时:{(DateTime.Now - startTime).TotalMilliseconds}ms");

                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception rErr)
                        {
                            LogEx.LogDebug(rErr.Message);
                        }

                        throw ex;
                    }
                }

                LogEx.LogInfo("出库订单结果回传:操作成功");

            }
            catch (Exception err)
            {
                throw err;
            }

            // Empty when every requested step succeeded; otherwise the allocation message, which
            // also stopped picking and shipping.
            return msg;

        }
#endif


    }
}
