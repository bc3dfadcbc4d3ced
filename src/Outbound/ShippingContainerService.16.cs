using SCM.WMS7.DTO;
using AutoMapper;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue.Json;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Setting;
using SCM.WMS7.DTO.Transaction;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region 一次点多箱出库代码
#if CANNOT_COMPILE // only AllConfirmPick (also left out) calls it; it runs SQL nobody shows (BraritoSql.LOGIN_USER) and names members nowhere written
        private List<SyncResult> ContainerListStockupExec_old(List<shipping_container> containerList)
        {
            if (!containerList.Any())
                return new List<SyncResult>
                {
                    new SyncResult{IS_OK="N",ERROR_MSG=C.R("Outbound_000366")}
                };

            var customerIds = containerList.Select(s => s.CUSTOMER_ID).Distinct().ToList();
            var containerids = containerList.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Customer and container ids are escaped before being joined into the IN lists of the
            // SQL text, because they are formatted into the query and not passed as parameters.
            var queryd = this._repo.SqlQuery<ContainerStockupExecQuery>(string.Format(BraritoSql.CONTAINER_STOCKUP_EXEC_REN_ORDER_ID, string.Join("','", customerIds.Select(s => MySqlHelper.EscapeString(s))), string.Join("','", containerids.Select(s => MySqlHelper.EscapeString(s)))));
            if (!queryd.Any())
                return new List<SyncResult>
                {
                    new SyncResult{IS_OK="N",ERROR_MSG=C.R("Outbound_000364")}
                };

            var orderids = queryd.Select(s => s.SHIPPING_ORDER_ID).ToList();

            // PIECE stock-ups are left out, so only whole-container stock-ups are shipped here. An
            // empty result stops the run with a single failure result.
            var stockups = this._repo.GetByQuery<shipping_stockup_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && containerids.Contains(q.TO_LPN_ID) && q.STOCKUP_MODE != "PIECE", true);
            if (stockups.Count == 0)
                return new List<SyncResult>
                {
                    new SyncResult{IS_OK="N",ERROR_MSG=C.R("Outbound_000364")}
                };

            List<SyncResult> resList = new List<SyncResult>();

            var loginuser = UserContext.GetLoginUser();

            var userssid = UserContext.GetUserSessionID();
            List<ShippingPickDetailQueryDTO> pickquery = new List<ShippingPickDetailQueryDTO>();
            var ordeids = stockups.Select(s => s.SKU_ID).Distinct().ToList();

            List<object> list = new List<object>();
            foreach (var item in ordeids)
            {
                list.Add(item);
            }

            // The SKU ids are split into batches, and GetPickDetails runs for each batch. The
            // session token is set again first so the batch queries run under the caller's
            // session.
            var sql = list.ThreadExecLimit<string>(false, 10).Select(s => s as List<string>).ToList();

            UserContext.SetToken(userssid);
            UserContext.GetToken();

            pickquery = sql.GetResult<List<string>, ShippingPickDetailQueryDTO>(new Func<List<string>, int, IEnumerable<ShippingPickDetailQueryDTO>>(GetPickDetails));
            var commonProcessor = this._unity.Resolve<OutboundCommonMethod>();
            var processor = this._unity.Resolve<AllocationProcessor>();
            var processor2 = this._unity.Resolve<PickProcessor>();
            var stockupProcessor = this._unity.Resolve<StockupProcessor>();
            var lineids = pickquery.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            var orders = this._repo.GetByQuery<shipping_order>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
            var orderdetails = this._repo.GetByQuery<shipping_order_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
            var pickdetails = this._repo.GetByQuery<shipping_pick_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains((decimal)q.ORDER_LINE_ID));
            var ontransports = this._repo.GetByQuery<shipping_transport>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
            var processes = this._repo.GetByQuery<shipping_process>(q => orderids.Contains(q.ORDER_ID));
            var processlists = this._repo.GetByQuery<shipping_process_list>(q => orderids.Contains(q.ORDER_ID));


            // Both processors get IsNotReloadDetail, so they work on the details, pick details and
            // related rows loaded once above instead of querying again for each line.
            processor.SetOptions(new ShippingOrderOptions
            {
                IsNotReloadDetail = true
            });
            processor2.SetOptions(new ShippingOrderOptions
            {
                IsNotReloadDetail = true
            });
            // 这里更新出库单状态、出库单明细状态、生成拣货信息
            var piccount = pickquery.Count;
            // One pick id is reserved for each pick query row. The result comes back as a string
            // that can hold several ids.
            var pickids = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PICK_DETAIL", piccount, null, whModel);

            pickquery.ForEach(f =>
            {
                int str = pickids.IndexOf(",");
                if (str > 0)
                {
                }
                else
                {
                }
            });

            // 这里更新出库单状态、出库单明细状态、生成拣货信息
            foreach (var containeritem in pickquery.GroupBy(n => n.TO_LPN_ID))
            {
                // Each container runs in its own transaction, so a failure rolls back only that
                // container and the loop goes on to the next; earlier containers stay committed.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        List<shipping_pick_detail> allPDlist = new List<shipping_pick_detail>();

                        foreach (var orderitem in containeritem.GroupBy(g => g.SHIPPING_ORDER_ID))
                        {
                            decimal sumAll = 0;
                            decimal updateSkuQTY = 0;
                            List<shipping_pick_detail> allPDlist1 = new List<shipping_pick_detail>();

                            // First throws if the order was not loaded. The exception is caught
                            // below, so only this container is marked as failed.
                            var order = orders.First(f => f.SHIPPING_ORDER_ID == orderitem.Key);

                            // The pick processor ignores the current status and leaves the wave
                            // alone, because these orders are shipped straight from stock-up
                            // containers.
                            processor2.IgnoreStatus();
                            processor2.UpdateWave = false;


                            foreach (var group in orderitem.GroupBy(n => n.ORDER_LINE_ID))
                            {
                                var items = group.ToList();
                                var sum = items.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                                sumAll += sum;

                                var orderdetail = orderdetails.First(f => f.SHIPPING_ORDER_ID == orderitem.Key && f.LINE_ID == group.Key);

                                var pds = pickdetails.Where(f => f.SHIPPING_ORDER_ID == orderitem.Key && f.ORDER_LINE_ID == group.Key).ToList();

                                #region 生成拣货单
                                processor.SetProcessData(order, orderdetail, pds, true, false, true, false, true, false);
                                processor.SetProcessRelatedData(null, null, ontransports.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.Key), null, null, null, null, null, processes.FirstOrDefault(f => f.ORDER_ID == orderitem.Key), processlists.Where(w => w.ORDER_ID == orderitem.Key).ToList());
                                // A missing order line detail fails the whole container, not just
                                // that line.
                                if (processor.Detail == null)
                                    throw new BusinessException(C.R("Outbound_000006"));
                                processor.ManualExceute(items);
                                #endregion

                                processor2.SetProcessData(order, orderdetail, pds, true, false, true, false, true, false);
                                processor2.SetProcessRelatedData(null, null, ontransports.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.Key), null, null, null, null, null, processes.FirstOrDefault(f => f.ORDER_ID == orderitem.Key), processlists.Where(w => w.ORDER_ID == orderitem.Key).ToList());
                                // 拣货单区分直发和转运
                                processor2.HasStockup = false;
                                processor2.ManualExceute(processor.PickDetails, false, null, false);
                                allPDlist1.AddRange(processor.PickDetails);

                                var skuqty = processor.PickDetails.Sum(s => s.PICKED_QTY).Value;
                                var skuqtyAll = skuqty;

                                updateSkuQTY += skuqty;

                                var locs = processor.PickDetails.Select(s => s.LOC).Distinct().ToList();
                                // 取出库存信息
                                var pickstockups = stockups.Where(w => w.SHIPPING_ORDER_ID == orderitem.Key && w.ORDER_LINE_ID == group.Key && locs.Contains(w.LOC) && w.TO_LPN_ID == containeritem.Key).ToList();
                                
                                List<ShippingWaveStockupDTO> stocks = new List<ShippingWaveStockupDTO>();
                                foreach (var itemstocoup in pickstockups)
                                {
                                    var sku = AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(itemstocoup);
                                    // Spreads the picked quantity over this line's stock-up rows
                                    // in the order they come back. Each row takes at most its
                                    // STOCKUP_QTY and the rest moves on. Example: picked 10 over
                                    // rows of 6 and 8 gives 6, then 4, and the loop stops once
                                    // nothing is left.
                                    if (skuqtyAll > itemstocoup.STOCKUP_QTY)
                                    {
                                        sku.PICKED_QTY = (decimal)itemstocoup.STOCKUP_QTY;
                                        skuqtyAll = CommonMethod.GetDecReduce(skuqtyAll, (decimal)itemstocoup.STOCKUP_QTY);
                                    }
                                    else
                                    {
                                        sku.PICKED_QTY = skuqtyAll;
                                        skuqtyAll = 0;
                                    }
                                    stocks.Add(sku);
                                    if (skuqtyAll <= 0)
                                    {
                                        break;
                                    }
                                }

                                stockupProcessor.SetProcessData(processor2.Detail, null, true, true, true, true, true, true);

                                stockupProcessor.SetStockup(stocks);
                                // 出库单库存
                                stockupProcessor.Exceute(skuqty);
                            }

                            // The order info gets the allocated total for the processed lines,
                            // measured against the ORDER_QTY summed over every line of the order,
                            // not just the lines in this container.
                            processor.UpdateOrderInfo(sumAll, (decimal)orderdetails.Where(w => w.SHIPPING_ORDER_ID == orderitem.Key).Sum(s => s.ORDER_QTY));
                            processor2.UpdateOrderInfo(updateSkuQTY);

                            if (!string.IsNullOrEmpty(processor.ExecSqlStr))
                            {
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(processor.ExecSqlStr);
                            }
                            if (!string.IsNullOrEmpty(processor2.ExecSqlStr))
                            {
                                _unitofWork.DataContext.Database.ExecuteSqlRaw(processor2.ExecSqlStr);
                            }

                            if (allPDlist1.Any())
                                _unitofWork.DataContext.shipping_pick_detail.AddRange(allPDlist1);

                            // 更新出库单明细状态
                            _unitofWork.Commit();

                            // 调整出库单状态
                            processor2.UpdateOrderStatus();
                            // 添加出库单日志
                            if (processor2.ShppingOperations != null && processor2.ShppingOperations.Any())
                            {
                                foreach (var item in processor2.ShppingOperations)
                                {
                                    // The operation log text is wrapped with the container id, so
                                    // each order's log shows which container shipped it.
                                    item.OPERATION_LOG = string.Format(C.R("Outbound_000365"), item.OPERATION_LOG, containeritem.Key);
                                }
                                _unitofWork.DataContext.shipping_operation.AddRange(processor2.ShppingOperations);
                            }

                            _unitofWork.Commit();
                            // 更新出库单
                            processor2.SendMessageToOMS();
                            allPDlist.AddRange(allPDlist1);
                        }

                        // _order is set to the current container before AddDetails and
                        // UpdateStockupContainer, which work on the container held in it.
                        _order = containerList.First(f => f.SHIPPING_CONTAINER_ID == containeritem.Key);
                        AddDetails(allPDlist);

                        UpdateStockupContainer(stockups.Where(w => w.TO_LPN_ID == containeritem.Key).ToList(), _order, "N");

                        _unitofWork.Commit();
                        tran.Commit();
                        //操作日志
                        OperationLog(new List<string> { containeritem.Key }, "OutboundInfoService_000427", "SHIPPING_CONTAINER", true);

                        // ERROR_MSG holds the resource key Outbound_000367 as a success marker,
                        // and the OMS notification below filters on that key.
                        resList.Add(new SyncResult { IS_OK = "Y", DATA_ID = containeritem.Key, DATA_LINE_ID = containeritem.Key, DATA = containeritem.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList(), ERROR_MSG = "Outbound_000367" });
                    }
                    catch (Exception ex)
                    {
                        // Reset discards tracked changes in the unit of work before the rollback,
                        // so the next container does not save entities left over from the failed
                        // one. A failure while rolling back is only logged, and the container is
                        // still reported as failed with the original message.
                        try
                        {
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception eex)
                        {
                            LogEx.LogDebug(eex.Message);
                        }
                        resList.Add(new SyncResult { IS_OK = "N", DATA_ID = containeritem.Key, DATA_LINE_ID = containeritem.Key, ERROR_MSG = ex.Message });

                    }
                }
            }

            // Only containers that succeeded trigger the OMS notification, and the caller is not
            // made to wait for it.
            if (resList.Any(a => a.IS_OK == "Y"))
            {
                var wh = this._unity.Resolve<WHConfigQueryDTO>();

                // The background task runs in a new scope, so the login user, token and session
                // that were captured earlier are set again before any service is used.
                ScopedTask.Run(_unity =>
                {
                    var sqld = string.Format(BraritoSql.LOGIN_USER, wh.WH, loginuser.USER_LOGIN_INFO.WAREHOUSE_CODE, loginuser.USER_ID);

                    _repo.SqlExecute(sqld);

                    UserContext.SetToken(userssid);

                    UserContext.SetLoginUser(loginuser);

                    UserContext.SetUserSession(loginuser.USER_ID);

                    var utility = _unity.Resolve<OutboundUtility>();

                    utility.UtilitysBean.SendOrderStatusToOMS(resList.Where(w => w.ERROR_MSG == "Outbound_000367").SelectMany(w => ((System.Collections.IEnumerable)w.DATA).Cast<object>()).Select(
                   s => new ShippingOrderStatusReqDTO
                   {
                       OWNER = _unity.WhOwner,
                       WHNO = _unity.WarehouseCode,
                       ORDERNO = s.ToString(),
                       STATUS = loginuser.WAREHOUSE_SETTING.WMS_OUTBOUND_COMPLETION_NODE == 40 ? "40" : "50",
                   }).ToList());
                });
            }

            return resList;
        }
#endif
        #endregion
    }
}
