/*
 * Runs stock-up for a batch of pick rows, one shipping order at a time. Rows are grouped by order
 * and then by order line, and each line is allocated and then issued inside one database
 * transaction per order. The order headers, lines, existing picks, transport, process and
 * process-list rows for every order in the batch are loaded once. They are then filtered in memory
 * for each order and line. A failed order is rolled back and retried through
 * RepeatStockupExecByOrder. The result list gets a Y or N entry for each order.
 */
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using Autofac;
using Quantum.Framework;
using System.Threading;
using Microsoft.EntityFrameworkCore.Storage;
using Nest;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// dicskuPickType is keyed by OWNER_ID followed directly by SKU_ID, so owner "O1" and SKU
        /// "S9" are looked up as "O1S9". A match copies the value into PICK_UDF1 of each allocated
        /// pick for that owner and SKU. wh is handed by reference to the child container factory.
        /// </summary>
        private List<SyncResult> StockupExecByOrder(List<ShippingPickDetailQueryDTO> pickList, Dictionary<string, string> dicskuPickType, DTO_LOGIN_USER_INFO loginUser, string userssid, RoleManage.DTO.WHConfigQueryDTO wh)
        {

            var result = new List<SyncResult>();
            //手动缓存处理
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // All processors, the repository and the unit of work are resolved from this one
            // scope, so they share its work context and database context for the whole batch.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var wmsWorkContext = scope.WorkContext as IWmsWorkContext;
                var allocationProcessor = wmsWorkContext.Resolve<AllocationProcessor>();
                var pickProcessor = wmsWorkContext.Resolve<PickProcessor>();
                var repository = wmsWorkContext.Resolve<CrudRepositoryBase>();
                var uow = wmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                // The lookups below run once for the whole batch, not once per order. Their
                // results are never reloaded after earlier orders in the batch commit.
                var orderids = pickList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineids = pickList.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                var dborder = repository.GetByQuery<shipping_order>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
                var dborderdetail = repository.GetByQuery<shipping_order_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains(q.LINE_ID));
                var dbortherPicks = repository.GetByQuery<shipping_pick_detail>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains(q.ORDER_LINE_ID.Value));
                var dbship = repository.GetByQuery<shipping_transport>(q => orderids.Contains(q.SHIPPING_ORDER_ID));
                var dbeprocesses = repository.GetByQuery<shipping_process>(q => orderids.Contains(q.ORDER_ID));
                var dbeprocesslists = repository.GetByQuery<shipping_process_list>(q => orderids.Contains(q.ORDER_ID));
                // Both processors keep these options for every order in the loop, because the
                // options are set only once, here.
                allocationProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });
                pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true });

                var addpicklist = new List<shipping_pick_detail>();

                foreach (var orderitem in pickList.GroupBy(g => g.SHIPPING_ORDER_ID))
                {
                    decimal allocatedqty = 0;
                    decimal pickedqty = 0;
                    addpicklist = new List<shipping_pick_detail>();

                    // Each order gets its own transaction, so a failure rolls back that order
                    // alone. Orders already committed earlier in the batch stay saved.
                    using (var transaction = uow.DataContext.Database.BeginTransaction())
                    {

                        try
                        {
                            // First throws when the order was not loaded. That exception takes the
                            // rollback-and-retry path like any other failure.
                            var order = dborder.First(f => f.SHIPPING_ORDER_ID == orderitem.Key);

                            // These two settings are applied again for each order on the same
                            // shared pick processor.
                            pickProcessor.IgnoreStatus();
                            pickProcessor.UpdateWave = false;
                            foreach (var group in orderitem.GroupBy(n => n.ORDER_LINE_ID))
                            {
                                var detailpicks = group.ToList();

                                // This sums ALLOCATED_QTY over the incoming rows of the line,
                                // counting null values as nothing. Lines with 5 and 3 add 8 to the
                                // order's running total.
                                allocatedqty += detailpicks.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                                var orderdetail = dborderdetail.First(f => f.SHIPPING_ORDER_ID == orderitem.Key && f.LINE_ID == group.Key);
                                var otherpicks = dbortherPicks.Where(f => f.SHIPPING_ORDER_ID == orderitem.Key && f.ORDER_LINE_ID == group.Key).ToList();

                                //拣配部分
                                allocationProcessor.SetProcessData(order, orderdetail, otherpicks, true, false, true, false, true, false);

                                allocationProcessor.SetProcessRelatedData(null, null,
                                       dbship.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.Key),
                                       null, null, null, null, null,
                                       dbeprocesses.FirstOrDefault(f => f.ORDER_ID == orderitem.Key),
                                       dbeprocesslists.Where(w => w.ORDER_ID == orderitem.Key).ToList()
                                       , null, null, null);

                                // If SetProcessData left no detail, this raises a business error,
                                // which sends the order to the catch block.
                                if (allocationProcessor.Detail == null)
                                {
                                    throw new BusinessException(C.R("Outbound_000006"));
                                }

                                // Allocation has to run before the issue step, because the pick
                                // processor below works on the PickDetails that allocation
                                // produced.
                                allocationProcessor.ManualExceute(detailpicks);

                                foreach (var item in allocationProcessor.PickDetails)
                                {
                                    var opkey = item.OWNER_ID + item.SKU_ID;
                                    if (dicskuPickType.ContainsKey(opkey))
                                    {
                                        item.PICK_UDF1 = dicskuPickType[opkey];
                                    }
                                }
                                //下发部分
                                pickProcessor.SetProcessData(order, orderdetail, otherpicks, true, false, true, false, true, false);

                                pickProcessor.SetProcessRelatedData(null, null,
                                       dbship.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.Key),
                                       null, null, null, null, null
                                       , dbeprocesses.FirstOrDefault(f => f.ORDER_ID == orderitem.Key)
                                       , dbeprocesslists.Where(w => w.ORDER_ID == orderitem.Key).ToList()
                                       , null, null, null
                                       );

                                // addpicklist and pickedqty are built from
                                // allocationProcessor.PickDetails, the same rows the pick
                                // processor was given.
                                pickProcessor.ManualExceute(allocationProcessor.PickDetails, false, null, false);
                                addpicklist.AddRange(allocationProcessor.PickDetails);
                                // Sum over nullable decimals yields 0 rather than null, so .Value
                                // does not fail on an empty list. Picks of 2 and 4 add 6.
                                pickedqty += allocationProcessor.PickDetails.Sum(s => s.PICKED_QTY).Value;

                            }

                            // The allocated total comes from the incoming rows only. The order
                            // quantity, by contrast, is summed over every loaded line of the
                            // order, including lines with no rows in this batch.
                            allocationProcessor.UpdateOrderInfo(allocatedqty, dborderdetail.Where(w => w.SHIPPING_ORDER_ID == orderitem.Key).Sum(s => s.ORDER_QTY).Value);
                            pickProcessor.UpdateOrderInfo(pickedqty);


                            // SQL text that the processors built up is run here, inside the same
                            // transaction as the entity changes.
                            if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
                            {
                                uow.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);
                            }
                            if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                            {
                                uow.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                            }
                            // addpicklist is renewed at the start of each order, so it holds only
                            // this order's pick rows, and the success result's DATA carries them too.
                            if (addpicklist.Any())
                            {
                                uow.DataContext.shipping_pick_detail.AddRange(addpicklist);
                            }
                            if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                            {
                                uow.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                            }
                            // The first commit saves the inserted picks and operations.
                            // UpdateOrderStatus then makes further changes, which the second
                            // commit saves. Only after that is the database transaction committed.
                            uow.Commit();
                            pickProcessor.UpdateOrderStatus();
                            uow.Commit();
                            transaction.Commit();
                            // The order system is notified only after the database transaction has
                            // committed. If the send throws, the error is logged and the saved
                            // order is still reported as done.
                            try
                            {
                                pickProcessor.SendMessageToOMS();
                            }
                            catch (Exception exSend)
                            {
                                LogEx.LogDebug(exSend.Message);
                            }

                            result.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = orderitem.Key,
                                DATA = addpicklist,
                                ERROR_MSG = C.R("Outbound_000367")
                            });

                            // Once the success result has been added, this skips straight to the
                            // next order.
                            continue;

                        }


                        catch (Exception ex)
                        {

                            try
                            {
                                // The unit of work is reset before rollback so that its unsaved
                                // changes do not carry over to the next order. Any error during
                                // cleanup is only logged, so the retry still runs.
                                uow.Reset();
                                transaction.Rollback();
                            }
                            catch (Exception ex0)
                            {
                                LogEx.LogDebug(ex0.Message);
                            }

                            // There are up to three retries. Next(0, 5) gives 0 to 4, so each
                            // attempt waits 0 to 4 whole seconds, and a 0 means no wait at all.
                            // Each retry gets only this order's rows.
                            var re_time = 3;
                            while (re_time > 0)
                            {
                                var time = new Random().Next(0, 5);
                                if (time > 0)
                                {
                                    System.Threading.Thread.Sleep(time * 1000);
                                }
                                var list = RepeatStockupExecByOrder(orderitem.Key, orderitem.ToList(), dicskuPickType, wh);
                                // The first Y entry from a retry stands for the order, and the
                                // loop stops with re_time still above zero.
                                if (list.Any(a => a.IS_OK == "Y"))
                                {
                                    result.Add(list.First(f => f.IS_OK == "Y"));
                                    break;
                                }
                                re_time--;
                            }
                            // re_time reaches zero only after three attempts that returned no Y.
                            // In that case the failure is reported with the message of the first
                            // exception, not the messages from the retries.
                            if (re_time == 0)
                            {
                                result.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA_ID = orderitem.Key,
                                    ERROR_MSG = ex.Message
                                });
                            }
                        }
                    }
                }

            }
            // Results follow the order in which the orders were first met in pickList.
            return result;
        }



    }
}
