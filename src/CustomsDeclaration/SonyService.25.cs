/*
 * Confirms a wave pick of one scanned quantity at one location across a set of pick IDs, and
 * returns the outcome as JSON. Each pick ID is locked first. The pick details that still have
 * allocated quantity at that location are loaded, and the quantity is spread over them order by
 * order and line by line. Each line's share goes through the shared outbound processor inside a
 * ReadCommitted transaction; the SQL it collects is run afterwards, and then order status and
 * picked totals are updated. After the commit, OMS messages are sent and the wave status is
 * updated asynchronously. Fresh reads then build the result with the next location and the
 * remaining quantity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Applications.Utils;
using Quantum.Framework.Utils;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.LaneQuery;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Tools;
using static System.Collections.Specialized.BitVector32;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Utility;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Sony服务
    /// </summary>
    public partial class SonyService: BaseService ,ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 一件代发波次拣货根据单据和货位组合拣货
        /// </summary>
        /// <param name="pickId"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public string WavePickCaseByLoc(List<string> pickId, string fromloc, string qty, string pickpackuom)
        {
            string json = string.Empty;//返回json

            if (!string.IsNullOrEmpty(fromloc))
            {
                fromloc = CommonMethod.CoventLoc2DbValue(fromloc, _unity);
            }

            // Parsing happens before any lock or transaction, so a non-numeric or empty qty throws
            // straight to the caller instead of returning the "N" JSON.
            decimal quantity = decimal.Parse(qty);

            #region 锁队列
            // The lock scope wraps the whole rest of the method, so the pick IDs stay locked
            // through processing, messaging and result building.
            using (var locklist = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WavePick", fromloc))
            {
                locklist.SetWhId(CommonMethod.GetWhGid(_unity));
                //锁住列表内每一个数据
                foreach (var item in pickId)
                {
                    // For each ID, Init comes before Lock, so each Lock call acts on the ID just
                    // set.
                    locklist.Init(item);
                    locklist.Lock();
                }
                #endregion
                #region 扫描后主流程
                //获取数据
                var shippingpickdetailList = _repo.GetByQuery<shipping_pick_detail>(s => pickId.Contains(s.PICK_ID) && s.LOC == fromloc && s.ALLOCATED_QTY > 0).ToList();

                //进行许可的校验
                UserLisenceMethod.UserLisenceExec("PK", shippingpickdetailList, _whModel);

                // The licence check runs before this emptiness check. Like the quantity check
                // below, this failure is thrown as a BusinessException rather than turned into
                // JSON, because it happens outside the try block.
                if (!shippingpickdetailList.Any())
                {
                    throw new BusinessException(C.R("没有需要处理的数据"));
                }
                // These distinct order IDs are reused after the commit to reload wave, line and
                // pick data.
                var orderIds = shippingpickdetailList.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

                List<shipping_order> orderList = _repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, orderIds, false);

                List<shipping_order_detail> shippingorderdetailList = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true,false);


                #region 数据验证

                //实际拣选数量不可大于分配数量
                if (quantity > shippingpickdetailList.Sum(s => s.ALLOCATED_QTY))
                {
                    throw new BusinessException(C.R("WebApiService_000167"));
                }

                // Only the first loaded order's wave is passed to the asynchronous wave status
                // update.
                var WaveId = orderList.First().WAVE_ID;

                bool isSuccssful = false;
                var waveOrderLine = new List<shipping_pick_detail>();
                shipping_order order = null;
                shipping_order_detail detail = null;

                var shippingOrderOptions = new ShippingOrderOptions
                {
                    IsNotReloadDetail = false,
                    IsNotCheckOrderCancel = true
                };

                // SQL text produced by the processor for each order is gathered here and run only
                // after every order has been processed.
                var sqlExecList = new List<string>();

                #endregion

                // Holds one entry per processed order: the processor's Detail after that order's
                // last line, mapped to the quantity picked for the whole order. Dictionary.Add
                // throws on a repeated key, which would roll back everything.
                var pickqtydic = new Dictionary<shipping_order_detail, decimal>();

                Dictionary<shipping_pick_detail, decimal> detlist = null;

                //开始事务
                using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        //遍历订单，一单一单处理
                        foreach (var item in orderList)
                        {
                            // The processor is shared by all orders, so its detail info is reset
                            // at the start of each order.
                            _pickProc.ResetDetailInfo();
                            //分配数量如果为0直接跳出遍历
                            if (quantity <= 0)
                            {
                                // Once the quantity runs out, the remaining orders are skipped and
                                // get no entry in pickqtydic.
                                break;
                            }
                            //订单拣选量
                            decimal thisorderqty = 0;
                            //遍历行，一行一行处理
                            foreach (var detl in shippingpickdetailList.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList().GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }).ToList())
                            {
                                // A new dictionary is built for each order line, so the processor
                                // only receives that line's picks and their shares.
                                detlist = new Dictionary<shipping_pick_detail, decimal>();
                                foreach (var pick in detl)
                                {
                                    if (quantity <= 0) { break; }

                                    // Each pick takes the smaller of what is left and its
                                    // allocation. Example: 10 scanned, picks allocated 4 and 8,
                                    // gives shares of 4 and then 6, leaving 0.
                                    decimal currentqty = quantity >= pick.ALLOCATED_QTY ? pick.ALLOCATED_QTY.Value : quantity;

                                    detlist.Add(pick, currentqty);

                                    quantity = CommonMethod.GetDecReduce(quantity, currentqty);//实拣数量遍历减一次分配数量
                                }

                                // First throws if the order has no detail matching the line ID;
                                // that is caught below and the transaction is rolled back.
                                detail = shippingorderdetailList.First(n => n.SHIPPING_ORDER_ID == detl.Key.SHIPPING_ORDER_ID
                                                                                      && n.LINE_ID == detl.Key.ORDER_LINE_ID);


                                ((OutboundProcessor)_pickProc).SetProcessData(item, detail, null, true, false, true, false, true);
                                _pickProc.SetPickDetails(detlist);
                                _pickProc.UpdateWave = false;  //由于同一波次下可能会有多个单据被扫描，此参数为true容易死锁
                                _pickProc.HasStockup = false;
                                _pickProc.SetOptions(shippingOrderOptions);
                                _pickProc.IgnoreStatus();
                                // Runs the pick for this line's picks with the process data,
                                // options and flags set just above.
                                _pickProc.ManualExceute(detlist.Keys.ToList());

                                thisorderqty += detlist.Values.Sum();
                                // The line's picks are all recorded for the result, including
                                // picks that got no share because the quantity had already run
                                // out.
                                waveOrderLine.AddRange(detl.ToList());


                                //必要时break出来
                                if (quantity <= 0) { break; }

                            }

                            // Keyed by the processor's Detail as it stands after the order's final
                            // line, with the total of every line of the order.
                            pickqtydic.Add(_pickProc.Detail, thisorderqty);

                            if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                            {
                                sqlExecList.Add(_pickProc.ExecSqlStr);
                            }
                        }

                        //统一执行sql语句
                        sqlExecList.ForEach(s => _unitofWork.ExecuteSqlCommand(s));
                        // Processor changes are saved only after all collected SQL has run.
                        _unitofWork.Commit();

                        foreach (var kv in pickqtydic)
                        {
                            //CreateOrderDetailInfo会影响_pickProc.Detail导致报错
                            _pickProc.SkipStep = null;
                            ((OutboundProcessor)_pickProc).SetProcessData(order, kv.Key, null, false, true, true, true, false, true);
                            // Clearing AllDetailStatus before each order's status update keeps one
                            // entry's detail statuses from feeding into the next.
                            _pickProc.AllDetailStatus = null;
                            _pickProc.UpdateOrderStatus2();
                            _pickProc.UpdateOrderInfo(kv.Value);
                            // Each entry is committed on its own, but every commit stays inside
                            // the outer transaction until tran.Commit.
                            _unitofWork.Commit();
                        }

                        // Reached only when every order has been processed and updated;
                        // isSuccssful gates all the post-commit work.
                        tran.Commit();
                        isSuccssful = true;
                    }
                    catch (Exception ex)
                    {
                        // Any failure inside the transaction is logged and rolled back. The caller
                        // then gets EXEC_RESULT "N" with the message, and the post-commit section
                        // is skipped.
                        LogEx.LogError(ex);
                        Rollback(_unitofWork, tran);
                        //处理异常
                        json = new WavePickResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R("WebApiService_000168：") + ex.Message.ToString()

                        }.JsonSerializer();
                    }
                }
                // OMS messages and wave updates are sent only after a successful commit, so
                // nothing is announced for rolled-back work.
                if (isSuccssful)
                {
                    // Messages for each order are sent only once the transaction is committed.
                    foreach (var kv in pickqtydic)
                    {
                        // A failed message for one order is logged and the loop continues; the
                        // pick result is not affected.
                        try
                        {
                            _pickProc.SkipStep = null;
                            ((OutboundProcessor)_pickProc).SetProcessData(order, kv.Key, null, false, true, true, true, false, true);
                            _pickProc.SendMessageToOMS();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError(ex);
                        }
                    }
                    // Runs with the wave ID taken from the first order before the transaction.
                    _outboundCommonMethod.AsyncUpdateWaveStatus(WaveId, _whModel);
                    //异常信息不再抛出
                    using (var childContainer = UnityTool.GetCreateChildContainer(ref _whModel))
                    {

                        // The result data is resolved from a child container and read after the
                        // commit.
                        CrudRepository<shipping_order_detail> crud = childContainer.Resolve<CrudRepository<shipping_order_detail>>();

                        CrudRepository<wave_detail> crud_wd = childContainer.Resolve<CrudRepository<wave_detail>>();

                        CrudRepository<shipping_pick_detail> crud_pd = childContainer.Resolve<CrudRepository<shipping_pick_detail>>();

                        CrudRepository<shipping_order> crud_so = childContainer.Resolve<CrudRepository<shipping_order>>();

                        var dbContext = childContainer.Resolve<UnitOfWork<scmwmsContext>>().DataContext;

                        // Change detection is turned off because these entities are only read to
                        // build the response.
                        dbContext.ChangeTracker.AutoDetectChangesEnabled = false;

                        SearchParameters search1 = new SearchParameters();
                        // A page size of 99999 loads every matching row for these orders in one
                        // page.
                        search1.PageInfo.PageSize = 99999;
                        search1.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.in_, Value = orderIds.ToArray() });
                        //根据订单查询所有组成订单的据点方便后续更新波次
                        var waveDetailBack = crud_wd.GetByPage(search1).ToList();
                        //根据订单查询行信息
                        var orderDetailsBack = crud.GetByPage(search1).ToList();
                        //根据订单查询据点信息
                        var pdBack = crud_pd.GetByPage(search1).ToList();
                        
                        // Grouped from the in-memory pick entities collected during processing,
                        // summing their PICKED_QTY per order line.
                        var waveOrderLines = (from p in waveOrderLine
                                             group p by new { p.SHIPPING_ORDER_ID, p.ORDER_LINE_ID } into g
                                             select new WaveOrderLineResult
                                             {
                                                 ShippingOrderID = g.Key.SHIPPING_ORDER_ID,
                                                 Num = g.Key.ORDER_LINE_ID.ToString(),
                                                 QTY = g.Sum(p => p.PICKED_QTY).ToString()
                                             }).ToList();
                        // The remaining quantity per SKU is ordered minus picked minus shipped;
                        // for example, 10 ordered, 3 picked and 2 shipped leaves 5.
                        var waveSkuList = (from p in orderDetailsBack
                                           group p by p.SKU_ID into g
                                           select new WaveSkusResult
                                           {
                                               SKU_ID = g.Key,
                                               SKU_NAME = g.FirstOrDefault().SKU_NAME,
                                               TOTAL_QTY = g.Sum(p => p.ORDER_QTY).ToString(),
                                               SURPLUS_PICK_QTY = g.Sum(p => p.ORDER_QTY - p.PICKED_QTY - p.SHIPPED_QTY).ToString()
                                           }).ToList();
                        // If no wave detail rows are found, json stays empty even though the pick
                        // succeeded.
                        if (waveDetailBack.Count > 0)
                        {
                            var tempwaveid = waveDetailBack.FirstOrDefault().WAVE_ID;
                            //第一条订单据点交易ID一定是最小ID
                            var orderidlist = crud_wd.GetByQuery(q => q.WAVE_ID == tempwaveid).ToList().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            // Covers every order in that wave that still has allocated quantity,
                            // not just the orders scanned here.
                            var OrderBackList = crud_so.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID) && q.TOTAL_ALLOCATED_QTY > 0).ToList();
                            if (OrderBackList.Count > 0) 
                            {
                                var pickorderidlist = OrderBackList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                                //查询存储点
                                var pickdetailsBack = crud_pd.GetByQuery(q => pickorderidlist.Contains(q.SHIPPING_ORDER_ID)
                                                                                 && q.ALLOCATED_QTY > 0).OrderBy(o=>o.LOC).ToList();
                                // The picks are sorted by LOC, so NEXT_LOC is the lowest location.
                                // All rows have ALLOCATED_QTY above 0, so Status is "Y" only when
                                // the list is empty. Num is a string, so line "10" sorts before
                                // "2".
                                var result = new WavePickResult
                                {
                                    EXEC_RESULT = "Y",
                                    WaveId = "N",
                                    Status = pickdetailsBack.Sum(s => s.ALLOCATED_QTY) == 0 ? "Y" : "N",
                                    NEXT_LOC = pickdetailsBack.Count > 0 ? pickdetailsBack.FirstOrDefault().LOC : "",
                                    TotalPickQty = pickdetailsBack.Sum(s => s.ALLOCATED_QTY).ToString(),
                                    waveOrderLine = waveOrderLines.OrderBy(o => o.Num).ToList(),
                                    waveSkuList = waveSkuList
                                };
                                json = result.JsonSerializer();
                            }
                            else
                            {
                                //返回成功数据
                                json = new WavePickResult
                                {
                                    EXEC_RESULT = "Y",
                                    WaveId = "N",
                                    Status = "Y",
                                    TotalPickQty = "",
                                    waveOrderLine = waveOrderLines,
                                    waveSkuList = waveSkuList
                                }.JsonSerializer();
                            }
                        }
                    }
                }
                #endregion
            }
            // Holds either the success JSON, the "N" error JSON, or an empty string when the pick
            // succeeded but no wave detail was found.
            return json;
        }
    }
}
