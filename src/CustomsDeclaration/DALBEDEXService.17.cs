/*
 * Allocates available inventory to the open lines of shipping orders and builds one pick-detail
 * row per line and inventory row used, while consuming open stock-up quantity at the same
 * locations. Inside one database transaction, each order's pick details then pass line by line
 * through the shared allocation processor and, when setting SYS-10190 is on, through the pick and
 * stock-up processors. This saves pick details, stock-up statuses, order status and queued SQL
 * statements. Wave status updates start only after the transaction succeeds. Two small lookups
 * return putaway or receipt detail rows for a receipt id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extend;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.ExceptionExtend;
using Quantum.Framework.Log;
using Quantum.Framework.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebApp;
using Quantum.QuantumWebContextExtensions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Atapi;
using SCM.WMS7.DTO.Client;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Dapper;
using SCM.WMS7.Service.Common.GzEntity;
using SCM.WMS7.Service.Common.InSer;
using SCM.WMS7.Service.Common.MqOp.Inner;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Remote.IRemote;
using SCM.WMS7.Service.Common.TaskServices;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Stockup;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.LocalConfig;
using System.Security.Policy;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
		/// 生成波次分配任务 【自动分配使用】
		/// </summary>
		/// <param name="invavs">库存信息</param>
		/// <param name="orderInfos">订单信息</param>
		/// <param name="isAllocationByStockup">是否按备货单进行预分配</param>

		private void AllocationMain(List<vinventory> invavs, List<shipping_order> orderInfos, string sord, bool isAllocationByStockup)
        {
            // Empty or null inventory, orders or qualifying lines stop the run with a business
            // exception before any number is generated or transaction opened.
            if (invavs == null || !invavs.Any())
            {
                throw new BusinessException("未查询到符合条件的库存信息");
            }
            if (orderInfos == null || !orderInfos.Any())
            {
                throw new BusinessException("未查询到符合条件的订单信息");
            }
            var shippingService = _unity.Resolve<OutboundInfoService>();
            // This switch decides whether picking and stock-up run straight after allocation, and
            // which processor later updates order status and messages OMS.
            bool isDL = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10190");
            // Taken from the full order list before it is narrowed further down, so the UDF lookup
            // near the end still finds every order's row.
            var udfs = orderInfos.Select(s => s.shipping_udf).ToList();
            ///加载订单明细信息
            var orderDetails = orderInfos.FindAll(d => d.shipping_order_detail != null && d.shipping_order_detail.Count > 0).SelectMany(s => s.shipping_order_detail).Where(w => w.STOCKUP_QTY.Value - (w.ALLOCATED_QTY - w.PICKED_QTY - w.SHIPPED_QTY - w.REVIEWED_QTY) > 0).ToList();
            // The filter above drops a line if any quantity in its expression is null, since
            // lifted nullable arithmetic makes the comparison false; it is not the same formula as
            // qtyRemain below, so a kept line may still have nothing left to allocate.
            if (orderDetails == null || !orderDetails.Any())
            {
                throw new BusinessException("未查询到符合条件的订单明细信息");
            }

            var stockupProc = _unity.Resolve<StockupProcessor>();
            List<string> orderIds = orderInfos.Select(s => s.SHIPPING_ORDER_ID).ToList();
            // Only stock-up rows with status 10 or 20 for these orders are loaded; their
            // PICKED_QTY is raised in memory below to track how much each location has covered.
            List<ShippingWaveStockupDTO> stockups = _repo.GetByQuery<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)).MapTo<List<ShippingWaveStockupDTO>>();
            List<ShippingPickDetailQueryDTO> pickDetails = new List<ShippingPickDetailQueryDTO>();
            List<ShippingWaveStockupDTO> allstockups = new List<ShippingWaveStockupDTO>();

            foreach (var item in orderDetails)
            {
                ///加载库存信息

                var invs = invavs.FindAll(d => d.SKU_ID == item.SKU_ID && d.AVAILABLE_QTY > 0);
                // Nulls count as zero; for example stock-up 10 with 3 allocated and nothing
                // picked, shipped or reviewed leaves 7 to allocate.
                decimal qtyRemain = (item.STOCKUP_QTY ?? 0) - (item.ALLOCATED_QTY ?? 0) - (item.PICKED_QTY ?? 0) - (item.SHIPPED_QTY ?? 0) - (item.REVIEWED_QTY ?? 0);

                foreach (var inv in invs)
                {
                    // Once the line is covered, remaining inventory rows for the SKU stay
                    // untouched for later lines.
                    if (qtyRemain <= 0)
                    {
                        break;
                    }
                    // The whole available quantity of this inventory row is offered to the
                    // stock-ups, which is separate from the quantity allocated to the line further
                    // down.
                    decimal qtyAllctn = inv.AVAILABLE_QTY ?? 0;
                    ///加载备货库位的数据
                    var stockupList = stockups.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.LINE_ID && w.LOC == inv.LOC && w.STOCKUP_QTY > w.PICKED_QTY).ToList();
                    // When allocating by stock-up, an inventory row with no open stock-up at its
                    // location is skipped, and later locations are still tried.
                    if (isAllocationByStockup && !stockupList.Any())
                    {
                        continue;
                    }

                    // Worked case: a stock-up needing 5 against 8 available gets PICKED_QTY +5 and
                    // leaves 3 for the next stock-up; one needing 10 against 4 gets +4, leaves 0
                    // and ends the loop.
                    foreach (var stockup in stockupList)
                    {
                        decimal qtyNeed = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);
                        //备货单备货数量大于预分配数量时
                        if (qtyNeed >= qtyAllctn)
                        {
                            stockup.PICKED_QTY += qtyAllctn;
                            qtyNeed = CommonMethod.GetDecReduce(qtyNeed, qtyAllctn);
                            qtyAllctn = 0;
                        }
                        else
                        {
                            stockup.PICKED_QTY += qtyNeed;
                            qtyAllctn = CommonMethod.GetDecReduce(qtyAllctn, qtyNeed);
                            qtyNeed = 0;
                        }
                        // Only the first stock-up seen for an order, line and location is added to
                        // allstockups, even though later ones at that location also had PICKED_QTY
                        // raised.
                        if (!allstockups.Any(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && a.ORDER_LINE_ID == item.LINE_ID && a.LOC == inv.LOC))
                        {
                            allstockups.Add(stockup);
                        }
                        //当预分配数量等于0时，订单明细不能继续分配
                        if (qtyAllctn == 0)
                        {
                            break;
                        }
                    }
                    //对预分配明细表赋值

                    var pickDetail = item.MapTo<ShippingPickDetailQueryDTO>();

                    pickDetail.Extend<ShippingPickDetailQueryDTO, vinventory>(inv);
                    // Whatever quantities the mapping carried over are cleared, so only
                    // ALLOCATED_QTY set below is non-zero.
                    pickDetail.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    pickDetail.ALLOCATED_QTY = 0;
                    pickDetail.PICKED_QTY = 0;
                    pickDetail.SHIPPED_QTY = 0;
                    pickDetail.REVIEWED_QTY = 0;
                    pickDetail.STOCKUP_QTY = 0;
                    // With 7 remaining and 5 available the row gets 5, 2 stay remaining and the
                    // inventory drops to 0; with 2 remaining and 5 available it gets 2 and 3 stay
                    // available. Because invavs is changed in place, later lines of the same SKU
                    // see the reduced availability.
                    if (qtyRemain >= inv.AVAILABLE_QTY)
                    {
                        pickDetail.ALLOCATED_QTY = (decimal)inv.AVAILABLE_QTY;
                        qtyRemain -= (decimal)inv.AVAILABLE_QTY;
                        inv.AVAILABLE_QTY = 0;
                    }
                    else
                    {
                        pickDetail.ALLOCATED_QTY = qtyRemain;
                        inv.AVAILABLE_QTY -= pickDetail.ALLOCATED_QTY;
                        qtyRemain = 0;
                    }

                    pickDetail.EDI_SYNC_FLG = "N";
                    pickDetail.ORDER_LINE_ID = item.LINE_ID;

                    // The pick targets the case and LPN of the inventory row it was allocated
                    // from.
                    pickDetail.TO_CASE_ID = inv.CASE_ID;
                    pickDetail.TO_LPN_ID = inv.LPN_ID;
                    pickDetails.Add(pickDetail);
                }
            }
            ///给预分配表的PICK_ID赋值
            Queue<string> Ids = new Queue<string>();

            // One number is generated per pick detail and handed out through the queue in list
            // order, so every row gets a distinct PICK_ID.
            _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", pickDetails.Count, null, _whModel).ForEach((f) => { Ids.Enqueue(f); });
            pickDetails.ForEach(f => f.PICK_ID = Ids.Dequeue());

            // Orders that received no pick detail are dropped, so they are neither processed nor
            // counted for wave updates.
            List<string> pickOrderIds = pickDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            orderInfos = orderInfos.Where(w => pickOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();


            //自动分配处理
            IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            // SQL text produced by the processors is gathered here and executed only after all
            // orders, still inside the transaction.
            List<string> execSqlStrs = new List<string>();

            try
            {
                foreach (var orderitem in orderInfos)
                {
                    decimal qtyOrderAllocated = 0;
                    decimal qtyOrderPicked = 0;
                    // The processors are shared fields, so they are reset for each order to keep
                    // the previous order's details out of this one.
                    _allocationProc.ResetDetailInfo();
                    _pickProc.ResetDetailInfo();
                    List<shipping_pick_detail> pickDetailStore = new List<shipping_pick_detail>();
                    List<shipping_stockup_detail> stockupStius = new List<shipping_stockup_detail>();
                    // Grouping by order and line runs the processors once per order line.
                    foreach (var item in pickDetails.Where(w=>w.SHIPPING_ORDER_ID == orderitem.SHIPPING_ORDER_ID).GroupBy(g => new { g.SHIPPING_ORDER_ID, LINE_ID = g.ORDER_LINE_ID }))
                    {
                        _allocationProc.SetProcessData(item.Key.SHIPPING_ORDER_ID, item.Key.LINE_ID.Value, null, true, true, true, false, false);
                        _allocationProc.ManualExceute(item.ToList());
                        qtyOrderAllocated += _allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY)??0;
                        //进行备货的作业 20200514

                        if (isDL)
                        {
                            // The pick processor takes the order, line and pick details produced
                            // by the allocation step just before, so this order of calls matters.
                            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                            _pickProc.UpdateWave = false;
                            _pickProc.HasStockup = false;
                            _pickProc.IgnoreStatus();
                            _pickProc.ManualExceute(_allocationProc.PickDetails);
                            qtyOrderPicked += _pickProc.PickDetails.Sum(s => s.PICKED_QTY)??0;
                            pickDetailStore.AddRange(_pickProc.PickDetails);
                            ///进行拣货或备货任务

                            stockupProc.SetProcessData(_pickProc.Detail, null, true, false, false, true, true, true);
                            // The stock-up processor gets the stock-ups collected for this line
                            // and is driven by the total quantity just picked.
                            stockupProc.SetStockup(allstockups.Where(w => w.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == item.Key.LINE_ID).ToList());
                            stockupProc.Exceute(_pickProc.PickDetails.Sum(s => s.PICKED_QTY) ?? 0);
                            stockupStius.AddRange(stockupProc.Stockups);
                            stockupProc.ClearInventoryCache();
                        }
                        else
                        {
                            pickDetailStore.AddRange(_allocationProc.PickDetails);
                        }
                    }

                    //更新订单预分配数量
                    _allocationProc.UpdateOrderInfo(qtyOrderAllocated, 0);
                    // Allocation's order update may yield a batch of SQL text, kept for the end of
                    // the run.
                    if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                    {
                        execSqlStrs.Add(_allocationProc.ExecSqlStr);
                    }

                    if (isDL)
                    {
                        _pickProc.UpdateOrderInfo(qtyOrderPicked);
                        if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                        {
                            execSqlStrs.Add(_pickProc.ExecSqlStr);
                        }
                    }

                    // In SYS-10190 mode the stored rows are the pick processor's output; otherwise
                    // they are the allocation processor's.
                    if (pickDetailStore.Any())
                    {
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(pickDetailStore);
                    }

                    if (stockupStius.Any())
                    {
                        //更新备货单的状态
                        stockupStius.ForEach(f =>
                        {
                            // Nulls count as zero; stock-up 10 with 10 picked becomes Stockup,
                            // with 6 picked it becomes PartStockup.
                            f.STOCKUP_STATUS_SC = ((f.STOCKUP_QTY ?? 0) - (f.PICKED_QTY ?? 0)) <= 0 ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
                            f.UPDATED_DATE = DateTime.Now;
                            f.UPDATED_BY = LoginUser.UserID;
                            _repo.Update(f);
                        });
                    }
                    // This runs while the transaction opened above is still open, so an exception
                    // in any later order reaches the rollback in the catch block.
                    _unitofWork.Commit();
                    //更新订单状态
                    if (isDL)
                    {
                        _pickProc.UpdateOrderStatus();
                    }
                    else
                    {
                        _allocationProc.UpdateOrderStatus();
                    }

                    if (_pickProc.ShppingOperations != null && _pickProc.ShppingOperations.Any())
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(_pickProc.ShppingOperations);
                    }

                    // Found in the list captured before filtering; an order without a UDF row is
                    // skipped.
                    shipping_udf udf = udfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderitem.SHIPPING_ORDER_ID);
                    if (udf != null)
                    {
                        udf.SO_UDF35 = sord;
                    }
                    _unitofWork.Commit();

                    //发送更新报文给OMS
                    if (isDL)
                    {
                        _pickProc.SendMessageToOMS();
                    }
                    else
                    {
                        _allocationProc.SendMessageToOMS();
                    }
                }

                // Each batch is split on semicolons, empty pieces dropped, and every statement
                // passed through SpecStrMethod before raw execution.
                if (execSqlStrs.Any())
                {
                    List<string> updateData = new List<string>();
                    execSqlStrs.ForEach(f =>
                    updateData.AddRange(f.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(s => CommonMethod.SpecStrMethod(s))));
                    updateData.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                }

                _unitofWork.Commit();

                transaction.Commit();
            }
            catch (Exception exp)
            {
                // Rollback failures are only logged at debug level so that the original exception
                // is the one rethrown.
                try
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }
                throw exp;
            }
            finally
            {
                // The transaction is disposed whether the run committed or failed.
                transaction.Dispose();
            }

            //更新波次状态
            foreach (var gr in orderInfos.GroupBy(f => f.WAVE_ID))
            {
                // Reached only after a successful commit; each distinct non-empty wave of the
                // processed orders gets one asynchronous status update.
                if (!string.IsNullOrEmpty(gr.Key))
                {
                    LogEx.LogInfo($"更新波次单：{gr.Key}");
                    _outboundCommonMethod.AsyncUpdateWaveStatus(gr.Key, _whModel);
                }
            }
        }



        //根据上架单头获取上架单明细表

        public List<putaway_detail> GetputwaydetailByreceiptID(string receiptID)
        {
            // Returns the putaway detail rows whose RECEIPT_ID equals the given id, with the same
            // query flags as the receipt lookup below.
            return _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == receiptID, true, false);
        }

        public List<receipt_detail> GetReceiptDetailByreceiptID(string receiptID)
        {
            // Returns the receipt detail rows whose RECEIPT_ID equals the given id.
            return _repo.GetByQuery<receipt_detail>(p => p.RECEIPT_ID == receiptID, true, false);
        }
        
    }
}
