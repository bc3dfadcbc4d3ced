/*
 * AutoAllocate runs automatic stock allocation for a comma-separated batch of shipping orders. It
 * takes two no-wait locks per order, drops orders that fail locking or business checks, and
 * records a SyncResult for each rejection. It then allocates the surviving orders, either per SKU
 * group through AllocateSKU or in one Allocate call. In wave mode it first splits orders by
 * distribution mode. Afterwards it updates order status with one retry, logs operation traces for
 * successes, and runs wave replenishment and partial-allocation cancellation. Last, it queues
 * outbound tasks in the background for orders with a success result, and always collects results
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Dapper;
using FluentFTP.Helpers;
using MySqlConnector;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Transaction;
using Quantum.Framework.Core.Web;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CoreEx;
using Quantum.FrameWorkCore.CoreModel.DTO;
using Quantum.FrameWorkCore.CoreModel.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CRUD;
using Quantum.FrameWorkCore.EFEx.CRUD.Base;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Extension.CoreExtend;
using Quantum.FrameWorkCore.Extension.SessionFactory;
using Quantum.FrameWorkCore.Extension.SessionFactoryCore;
using Quantum.FrameWorkCore.Jwt;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Network;
using Quantum.FrameWorkCore.Serialize.Json;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Validator.Metadata;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ZE;
using Quantum.Framework;
using Quantum.Framework.Core.Enum;
using Quantum.Framework.Core.FileUpload;
using Quantum.Framework.Core.FluentValidation;
using Quantum.Framework.Core.Logs;
using Quantum.Framework.Core.Network.Web.Transform;
using Quantum.Framework.ExceptionExtensions;
using Quantum.Framework.Exceptions;
using Quantum.Framework.Extensions.Extensions.JsonEx;
using Quantum.Framework.Extensions.Net;
using Quantum.Framework.Extensions.SessionFactory;
using Quantum.Framework.Extensions.SessionFactory.Models;
using Quantum.Framework.Extensions.Validator;
using Quantum.Framework.Hosting;
using Quantum.Framework.Net;
using Quantum.Framework.ObjectMapper;
using Quantum.Framework.Runtime.Session;
using Quantum.Framework.Serialize.Json;
using Quantum.Framework.Serialize.Json.Json;
using Quantum.Framework.Threading;
using Quantum.Framework.Timing;
using Quantum.Framework.Web.Context.Impl;
using Quantum.Framework.WebEx;
using SCM.Contract.Cloud;
using SCM.RoleManage.DTO;
using SCM.WebWork.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WOT;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Helper;
using SCM.WMS7.Service.Common.OrderInterception.ProcessorNew;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.ExtensionMethod;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SignalRService;
using Quantum.FrameWorkCore.InitCode;
using Quantum.Framework.Application.Service;
using Quantum.Framework.Web;
using SCM.WMS7.DTO.BaseData;
using SCM.WMS7.DTO.Wap;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inbound.Privozo;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Messaging;
using SCM.WMS7.Model.Models.Datawarehouse;
using SCM.WMS7.Model.Models.SignalR;
using SCM.WMS7.DTO.WOT.DataReconciliationRplenishment;
using SCM.WMS7.Service.WOT.Common;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        public List<SyncResult> AutoAllocate(string shippingorderids, WHConfigQueryDTO wh = null, IWmsWorkContext unityc = null, bool isWave = false)
        {
            // The mode is written to the instance field before any work starts; the checks below
            // read the parameter of the same name, which holds the same value.
            this.isWave = isWave;
            IWmsWorkContext unityContext = null;
            // A caller-supplied context is reused as is; otherwise a new one is built, and wh is
            // passed by ref so that call can fill it in.
            if (unityc == null)
            {
                unityContext = UnityTool.GetUnityContainer(ref wh);
            }
            else
            {
                unityContext = unityc;
            }
            // If wh is still null after the context is settled, it is derived from that context,
            // so every later step that takes wh receives a value.
            if (wh == null)
            {
                wh = CommonMethod.GetWh(unityContext);
            }
            var repoShippingOrder = unityContext.Resolve<CrudRepository<shipping_order>>();
            var repoShippingOrderdetail = unityContext.Resolve<CrudRepository<shipping_order_detail>>();
            var repoWave = unityContext.Resolve<CrudRepository<wave>>();
            var cool = unityContext.Resolve<OutboundCommonMethod>();
            var OutboundFunctionRefer = unityContext.Resolve<OutboundFunction>();
            var repositoryBase = unityContext.Resolve<CrudRepositoryBase>();
            var _orderUnitOfWork = unityContext.Resolve<UnitOfWork<scmwmsContext>>();
            var _processorD = unityContext.Resolve<IOrderInterceptionManager>();
            var _unitOfWorkD = unityContext.Resolve<IOutboundProcessDataProvide>();
            // The interception manager is set to the outbound module and bound to the data
            // provider before use; the threaded path later loads each order's detail lines into
            // that provider before calling Intercept for the order.
            _processorD.Init(Module.Outbound);
            _processorD.SetProvide(_unitOfWorkD);
        
            LogEx.LogInfo("自动分配:开始初始化数据".R());
            var user = UserContext.GetLoginUser();
            var session = UserContext.GetUserSessionID();
            // Empty entries are dropped, so "A,,B," yields ["A","B"]; repeated ids are not
            // removed.
            List<string> listKey = shippingorderids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<SyncResult> ResList = new List<SyncResult>();
            List<string> processOrderIds = new List<string>();
            QuantumLockManagerProxy lockman = null;
            try
            {
                // The AutoAllocate lock is scoped to the current warehouse and expires after 30 *
                // 60 * 1000 ms, which is 30 minutes.
                lockman = QuantumLockManagerProxy.GetQuantumLockManager($"AutoAllocate", null, null);
                lockman.SetWhId(CommonMethod.GetWhGid(unityContext));
                lockman.SetExpireTime(30 * 60 * 1000);
                using (var lockman2 = QuantumLockManagerProxy.GetQuantumLockManager($"ShippingOrderProcessing", null, null))
                {
                    lockman.SetExpireTime(30 * 60 * 1000);
                    lockman.SetWhId(CommonMethod.GetWhGid(unityContext));
                    var cacheManager = unityContext.Resolve<CacheManagerEx>();
                    foreach (string oitem in listKey)
                    {
                        SendBeginEventLog(unityContext, oitem, "自动分配".R());
                        // Each order is locked under both names with NoWait, so an order already
                        // held elsewhere makes Lock throw at once instead of blocking; that order
                        // gets an "N" result and is skipped.
                        lockman.Init(oitem, null, QuantumLockManagerProxy.LockCondition.NoWait);
                        // A cache entry marks the order as being processed for allocation, with
                        // the same lifetime in seconds as the ShippingOrderProcessing lock.
                        cacheManager.Set(new[] { "ShippingOrderProcessingDescr", oitem }, "Allocate", lockman2.ExpireSecondTime);
                        lockman2.Init(oitem, null, QuantumLockManagerProxy.LockCondition.NoWait);
                        try
                        {
                            lockman.Lock();
                            lockman2.Lock();
                            // Only ids whose two locks both succeeded go on to the database query
                            // below.
                            processOrderIds.Add(oitem);
                        }
                        catch (Exception ex)
                        {
                            ResList.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = oitem,
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                    // If no order could be locked, only the lock failures are returned; the
                    // finally block still disposes the first lock manager.
                    if (processOrderIds.Count == 0)
                    {
                        return ResList;
                    }
                    List<string> orderlist = new List<string>();
                    var tempList = repoShippingOrder.GetByQuery(q => processOrderIds.Contains(q.SHIPPING_ORDER_ID));
                    // When this system setting is "Y", orders are handled oldest first by creation
                    // date; otherwise the query's own order is kept.
                    var setting = CacheMethod.GetSysSetting("SYS-AD-10001", unityContext); //自动分配是否按照创建时间
                    if (setting != null && setting.VALUE == "Y")
                    {
                        tempList = tempList.OrderBy(d => d.CREATED_DATE).ToList();
                    }
                    LogEx.LogInfo(("自动分配:开始循环订单" + string.Join("|", processOrderIds)).R());
                    foreach (var eachList in tempList)
                    {
                        LogEx.LogInfo($"自动分配:订单{eachList.SHIPPING_ORDER_ID}-波次单检查".R());
                        var waveIns = repoWave.GetByID(eachList.WAVE_ID);
                        // An order whose wave is closed is rejected, and the result is keyed by
                        // the wave id, not the order id.
                        if (waveIns != null && waveIns.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            ResList.Add(new SyncResult { WH_ID = "", DATA_ID = waveIns.WAVE_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "OutboundInfoService_000133".R() });
                        }
                        else
                        {
                            LogEx.LogInfo($"自动分配:订单{eachList.SHIPPING_ORDER_ID}-贸易伙伴检查".R());
                            var tempitem = repositoryBase.GetByID<shipping_trade_partner>(eachList.SHIPPING_ORDER_ID);
                            // The customer check applies only when the order's trade-partner
                            // record names a customer and that customer has an outbound strategy
                            // set.
                            if (!String.IsNullOrEmpty(tempitem.CUSTOMER_ID))
                            {
                                var customerIns = repositoryBase.GetByID<customer>(tempitem.CUSTOMER_ID);
                                if (customerIns != null && !string.IsNullOrEmpty(customerIns.OUTBOUND_CELUE))
                                {
                                    // A strategy string containing "20" blocks automatic
                                    // allocation for that customer's orders.
                                    if(customerIns.OUTBOUND_CELUE.Contains("20"))
                                    {
                                        ResList.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = eachList.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = ("出库订单" + eachList.SHIPPING_ORDER_ID + ",【" + tempitem.CUSTOMER_ID + "】客户出库策略设置不允许自动分配").R()
                                        });
                                        continue;
                                    }
                                }
                            }
                            LogEx.LogInfo($"自动分配:订单{eachList.SHIPPING_ORDER_ID}-校验要求发货日期大于当天日期检查".R());
                            // This owner-level setting turns on the ship-date check; it is skipped
                            // when the request date is null or default(DateTime).
                            var settingIns = CacheMethod.GetSetting("SYS-10044", eachList.OWNER_ID, unityContext);//校验要求发货日期大于当天判断
                            if (settingIns != null && settingIns.VALUE == "Y" && eachList.REQUEST_SHIP_DATE != null && eachList.REQUEST_SHIP_DATE != default(DateTime))
                            {
                                // Both dates are cut to their short date form and parsed back,
                                // which drops the time of day. A request date of yesterday 09:00
                                // against now is rejected, while a request date of today 00:01
                                // against today 18:00 passes because the two dates are equal.
                                var strDt = eachList.REQUEST_SHIP_DATE.Value.ToShortDateString();
                                string str = DateTime.Now.ToShortDateString();
                                if (DateTime.Parse(str) > DateTime.Parse(strDt))
                                {
                                    ResList.Add(new SyncResult { WH_ID = "", DATA_ID = eachList.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "OutboundInfoService_000114".R() });
                                    continue;
                                }
                            }
                            // Cancelled or closed orders and orders flagged IS_CANCEL get an "N"
                            // result without a continue, but the if/else leaves them out of
                            // orderlist all the same.
                            if (eachList.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || eachList.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                            {
                                ResList.Add(new SyncResult { WH_ID = "", DATA_ID = eachList.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "OutboundInfoService_000134".R() });
                            }
                            else if (eachList.IS_CANCEL == "Y")
                            {
                                ResList.Add(new SyncResult { WH_ID = "", DATA_ID = eachList.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "Outbound_001260".R() });
                            }
                            else
                            {
                                try
                                {
                                    LogEx.LogInfo($"自动分配:订单{eachList.SHIPPING_ORDER_ID}-状态检查".R());
                                    // Any exception from the status check for the Allocate step
                                    // becomes that order's failure message, and the order is
                                    // skipped.
                                    OutboundFunctionRefer.CheckShippingOrderStatus(unityContext, eachList.SHIPPING_ORDER_ID, OrderOptionStep.Allocate);
                                }
                                catch (Exception ex)
                                {
                                    ResList.Add(new SyncResult { WH_ID = "", DATA_ID = eachList.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                                    continue;
                                }
                                // From here on, orderlist holds the orders that passed every
                                // check; the status update, operation traces and outbound tasks
                                // below are all driven by it.
                                orderlist.Add(eachList.SHIPPING_ORDER_ID);
                                // Outside wave mode, a configured pre-processor is bound to the
                                // context and initialised per order, and it reports whether the
                                // order may be handled on the threaded path.
                                if (!isWave && orderPreProcess != null)
                                {
                                    orderPreProcess.SetIWmsWorkContext(unityContext);
                                    orderPreProcess.Init(eachList.SHIPPING_ORDER_ID);
                                    if (!orderPreProcess.IsAllowThread && CommonMethod.IsEnableThread())
                                    {
                                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = eachList.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format("不支持多线程处理".R()) });
                                    }
                                }
                            }
                        }
                    }
                    // orderIdList starts as the same list instance as orderlist and is replaced
                    // only when wave mode regroups the orders.
                    List<string> orderIdList = orderlist;
                    List<string> summaryOrderIds = null;
                    if (isWave)
                    {
                        //先根据配货模式过滤
                        var dic = this.GenerateDistributionModeOrderDic(tempList.Where(d => orderlist.Contains(d.SHIPPING_ORDER_ID)).ToList(), unityContext);
                        // The dictionary splits orders under the keys "normal", "order" and
                        // "customer". Normal and order-mode orders are allocated together below,
                        // order-mode ids are passed on as summaryOrderIds, and customer-mode
                        // orders are allocated at once by WaveAllocateByCustomer. An empty
                        // dictionary leaves the lists unchanged.
                        if (dic.Any())
                        {
                            tempList = dic["normal"].ToList();
                            tempList.AddRange(dic["order"]);
                            orderIdList = tempList.Select(x => x.SHIPPING_ORDER_ID).ToList();
                            summaryOrderIds = dic["order"].Select(x => x.SHIPPING_ORDER_ID).ToList();
                            var customerIdList = dic["customer"].Select(x => x.SHIPPING_ORDER_ID).ToList();
                            if (customerIdList.Any())
                            {
                                ResList.AddRange(WaveAllocateByCustomer(customerIdList, wh));
                            }
                        }
                    }
                    if (orderIdList.Any())
                    {
                        if (CommonMethod.IsEnableThread())
                        {
                            LogEx.LogInfo($"自动分配:订单{string.Join("|", orderIdList)}-多线程(查询分配的订单明细信息)".R());
                            // Only open detail lines with quantity still to allocate are loaded.
                            // For example, order 10, allocated 4, picked 3, shipped 0 leaves 3 and
                            // is included, while 10, 5, 5, 0 leaves 0 and is excluded.
                            var ls2 = repoShippingOrderdetail.GetByQuery(q => orderIdList.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY - 0 > 0 && q.ORDER_STATUS_SC != CommonStatus.Closed);
                            //数据处理
                            foreach (var q in ls2.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                // Each order's detail lines are loaded into the shared provider
                                // just before intercepting that order, so the provider always
                                // holds the lines of the order being intercepted.
                                _unitOfWorkD.SetProcessData(q.ToList());
                                _processorD.Intercept(q.Key);
                            }
                            summaryOrderIds = tempList.Where(x => x.IS_BOM_SPLIT_LINE != "Y").Select(n => n.SHIPPING_ORDER_ID).ToList();
                            foreach (var oitem in orderlist)
                            {
                                List<shipping_order_detail> orderdetailList = ls2.Where(w => w.SHIPPING_ORDER_ID == oitem).ToList();
                                // Lines are grouped by BOM_SKU when any line of the order has one,
                                // otherwise by SKU_ID, and each group becomes one unit of work.
                                var group = GroupDetails(orderdetailList, orderdetailList.Any(a => !String.IsNullOrWhiteSpace(a.BOM_SKU)) ? "BOM_SKU" : "SKU_ID");
                                List<object> list = new List<object>();
                                LogEx.LogInfo($"自动分配:订单{string.Join("|", orderIdList)}-多线程(循环按货品分组信息)".R());
                                foreach (var d in group)
                                {
                                    List<shipping_order_detail> ls = d.ToList();
                                    list.Add(ls);
                                }
                                // The per-SKU groups are handed to ThreadExecLimit, and their
                                // results are gathered by running AllocateSKU on each group with
                                // the same warehouse.
                                var taskList = list.ThreadExecLimit<shipping_order_detail>();
                                var result = taskList.GetResult<object, SyncResult>((d, i) => AllocateSKU(d, wh));
                                ResList.AddRange(result);
                            }
                        }
                        else
                        {
                            // On the single-threaded path every order is allocated in one call;
                            // summaryOrderIds is null here unless wave mode set it.
                            ResList.AddRange(Allocate(orderIdList, wh, summaryOrderIds));
                        }
                    }
                    // If not a single result exists by this point, one generic failure keyed by
                    // the whole input string is returned, and the status update and later steps
                    // are skipped.
                    if (ResList.Count == 0)
                    {
                        ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "OutboundInfoService_000135".R() });
                        return ResList;
                    }
                    LogEx.LogInfo("更新订单状态开始：" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(orderlist));
                    string str2 = "";
                    // A configured additional process is passed to OutboundFunction before the
                    // status update so that the update can use it.
                    if (additionalProcess != null)
                    {
                        OutboundFunctionRefer.SetAdditionalProcess(additionalProcess);
                    }
                    // UpdateOrderStatus returns an error text, with empty meaning success. A
                    // non-empty text triggers exactly one retry, and only a second failure is
                    // recorded as a batch-level result.
                    str2 = OutboundFunctionRefer.UpdateOrderStatus(orderlist, OrderOptionStep.Allocate, false, ResList, wh);
                    if (!string.IsNullOrEmpty(str2))
                    {
                        str2 = OutboundFunctionRefer.UpdateOrderStatus(orderlist, OrderOptionStep.Allocate, false, ResList, wh);
                        if (!string.IsNullOrEmpty(str2))
                        {
                            ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "VAS_000273".R() + "," + "VAS_000274".R() + ":" + str2 });
                        }
                    }
                    LogEx.LogInfo("更新订单状态结束，错误信息：" + str2);
                    foreach (var receiptid in orderlist)
                    {
                        LogEx.LogInfo($"自动分配:订单{receiptid}-添加操作追踪".R());
                        // Operation traces are written only for orders that have at least one "Y"
                        // result; str2 is appended, so it holds the last update error if there was
                        // one.
                        if (ResList.FirstOrDefault(c => c.IS_OK == "Y" && c.DATA_ID == receiptid) != null)
                        {
                            ShippingOrderOperationNew(receiptid, "OutboundInfoService_000136", "{1}" + str2, "OutboundInfoService_000137", "SHIPPING_ORDER");
                        }
                    }
                    LogEx.LogInfo("自动分配:检验波次自动分配".R());
                    // Wave replenishment is checked for the full original input string, including
                    // orders that failed locking or checks.
                    OutboundFunctionRefer.WaveAutoReplenisment(shippingorderids, user, session, wh);
                    LogEx.LogInfo("自动分配:处理波次整单分配".R());
                    int[] status = { OrderStatus.New, OrderStatus.PartAllocated };
                    //处理波次整单分配
                    var partShippingOrderList = repoShippingOrder.GetByQuery(p => listKey.Contains(p.SHIPPING_ORDER_ID) && status.Contains(p.ORDER_STATUS_SC)).Select(s => s.SHIPPING_ORDER_ID).ToList();
                    if (partShippingOrderList != null && partShippingOrderList.Any())
                    {
                        //处理波次整单取消分配
                        LogEx.LogInfo("自动分配:处理波次整单取消分配".R());
                        CancelWavePartAllocated(partShippingOrderList, ResList, unityContext);
                    }
                    // The filter is lazy and is evaluated both by Count and by ToList; it selects
                    // checked orders with at least one "Y" result.
                    var needExcuteList = orderlist.Where(c => ResList.Any(n => n.DATA_ID == c && n.IS_OK == "Y"));
                    if (needExcuteList.Count() > 0)
                    {
                        LogEx.LogInfo("自动分配:发送分配消息".R());
                        var task = new TaskContextWithWh(unityContext);
                        // Outbound tasks run in the background on a task context tied to the
                        // warehouse, receiving the successful order ids and that context, so the
                        // method returns without waiting for them.
                        task.RunAsync((q1, q2) =>
                        {
                            q2.Resolve<OutboundFunction>().ExecuteOutboundTask((List<string>)q1, q2);
                        }, needExcuteList.ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the main block adds one failure keyed by the whole input
                // string; results gathered before the exception are kept and returned.
                ResList.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "VAS_000274".R() + ":" + ex.Message });
                LogEx.LogError(ex);
                LogEx.LogInfo(($"自动分配:订单-分配失败【" + ex.Message + ex.InnerException + "】").R());
            }
            finally
            {
                // The second lock manager is disposed by its using block, and this one is disposed
                // here on every exit path, including the early returns.
                lockman?.Dispose();
            }

            return ResList;
        }
    }
}
