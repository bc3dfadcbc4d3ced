/*
 * Turns pooled stock quantities into pick rows for an outbound order and carries out ZoneLPN
 * picking in LFService. PickByZoneLpn locks the order, loads stockup rows, release data and
 * inventory, then runs the overflow step, GeneratePickInfo and the LPN pick processing before
 * committing, and resets the unit of work if a step inside the try throws. The generators share
 * instance state: they read _stockupSumdata, _stockupDetails, _details and _releaseData, and they
 * refill _processPicks and _processStockups for the steps that follow. When _isOverQty is set,
 * pooled quantity beyond what is still outstanding is first pushed into stockup, order line and
 * order totals so the pick rows can absorb it.
 */
using Autofac;
using Dapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Interface;
using Quantum.Framework;
using Quantum.Framework.Log;
using Quantum.Framework.Service.Base;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Common.CommonInterface.ServiceBase;
using SCM.Contract.Mobile;
using SCM.Contract.WebApi.Domain.ServiceInterface;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.MobileManagement;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Conver;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Exception;
using SCM.WMS7.Service.Common.Extend;
using SCM.WMS7.Service.Common.MessageDefinition;
using SCM.WMS7.Service.Common.Util;
using SCM.WMS7.Service.CrossBorder;
using SCM.WMS7.Service.DbContextInterface;
using SCM.WMS7.Service.Enums;
using SCM.WMS7.Service.Interface;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Service.Api;
using SCM.WMS7.Service.Service.Api.Common.CarLoadFIFO;
using SCM.WMS7.Service.Service.Api.Outbound.ShippingSync;
using SCM.WMS7.Service.Service.TMS;
using SCM.WMS7.Service.Service.Wcs;
using SCM.WMS7.Service.Service.Web;
using Panda.DynamicWebApi.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 拣货一步发货关闭
    /// </summary>
    public partial class LFService : BaseService, ILFService
    {
        /// <summary>
        /// 根据出库单明细生成拣货数据
        /// </summary>
        private void GeneratePickInfoByDetail()
        {
            // Both output lists are replaced, so anything left from an earlier run is dropped
            // before new picks are built.
            _processStockups = new List<ShippingWaveStockupDTO>();
            _processPicks = new List<ShippingPickDetailQueryDTO>();

            // The nested pool is flattened into one map from location key to available quantity;
            // this working copy is drawn down as lines consume it, so lines earlier in _details
            // take stock first.
            var stockupSumdata = _stockupSumdata?.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value);
            _details.ForEach(d =>
            {
                // Quantity still open on the line: ORDER_QTY reduced by the allocated, shipped and
                // picked amounts.
                var orderQty = CommonMethod.GetDecReduce(d.ORDER_QTY, d.ALLOCATED_QTY, d.SHIPPED_QTY, d.PICKED_QTY);

                // Keys are copied with ToList so the loop can write reduced quantities back into
                // the same dictionary.
                foreach (var item in stockupSumdata.Keys.ToList())
                {
                    var qty = stockupSumdata[item];
                    if (qty == 0) continue;
                    if (orderQty <= 0)
                    {
                        break;
                    }

                    var pick = new ShippingPickDetailQueryDTO();
                    pick.Extend(d, null);
                    pick.Extend(item);
                    pick.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New.ToString();
                    // Quantity fields are zeroed after the fields copied from the line and the
                    // pool key, so only ALLOCATED_QTY, set below, carries a value.
                    pick.ALLOCATED_QTY = 0;
                    pick.PICKED_QTY = 0;
                    pick.SHIPPED_QTY = 0;
                    pick.REVIEWED_QTY = 0;
                    pick.STOCKUP_QTY = 0;

                    // Each pool entry is taken whole or in part: with 10 open and entries of 6 and
                    // 8, the first pick gets 6 and empties its entry, the second gets 4 and leaves
                    // 4 in its entry, and the next pass breaks.
                    if (orderQty >= qty)
                    {
                        pick.ALLOCATED_QTY = qty;
                        orderQty = CommonMethod.GetDecReduce(orderQty, qty);
                        stockupSumdata[item] = 0;
                    }
                    else
                    {
                        pick.ALLOCATED_QTY = orderQty;
                        stockupSumdata[item] = CommonMethod.GetDecReduce(qty, pick.ALLOCATED_QTY);
                        orderQty = 0;
                    }

                    pick.EDI_SYNC_FLG = "N";
                    pick.ORDER_LINE_ID = d.LINE_ID;
                    pick.TO_CASE_ID = item.CASE_ID;
                    pick.TO_LPN_ID = item.LPN_ID;
                    pick.LOC = item.LOC;
                    _processPicks.Add(pick);
                }
            });
        }

        /// <summary>
        /// 根据出库单明细清单生成拣货数据
        /// </summary>
        private void GeneratePickInfo()
        {
            _processStockups = new List<ShippingWaveStockupDTO>();
            _processPicks = new List<ShippingPickDetailQueryDTO>();
            var details = _releaseData.GetDetails();

            // Same flattening as in GeneratePickInfoByDetail, but the outer loop runs over stockup
            // rows and only pool entries with the row's SKU_ID are used.
            var stockupSumdata = _stockupSumdata.SelectMany(n => n.Value).ToDictionary(n => n.Key, n => n.Value);
            foreach (var stockup in _stockupDetails)
            {
                // Order line matching the stockup row; it is the template that each pick below is
                // mapped from.
                var releaseOrderDetail = details.FirstOrDefault(d => d.LINE_ID == stockup.ORDER_LINE_ID);
                var detailAllocatedQty = 0m;

                // Amount still to pick on the stockup row: STOCKUP_QTY reduced by PICKED_QTY.
                var stockupQty = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);
                foreach (var item in stockupSumdata.Keys.Where(n => n.SKU_ID == stockup.SKU_ID).ToList())
                {
                    var qty = stockupSumdata[item];
                    if (qty == 0) continue;
                    if (stockupQty <= 0)
                    {
                        break;
                    }

                    var pick = AutoMapperTool.Map<shipping_order_detail, ShippingPickDetailQueryDTO>(releaseOrderDetail);
                    pick.Extend(item);
                    pick.ORDER_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.New.ToString();
                    pick.ALLOCATED_QTY = 0;
                    pick.PICKED_QTY = 0;
                    pick.SHIPPED_QTY = 0;
                    pick.REVIEWED_QTY = 0;
                    pick.STOCKUP_QTY = 0;

                    if (stockupQty >= qty)
                    {
                        pick.ALLOCATED_QTY = qty;
                        stockupQty = CommonMethod.GetDecReduce(stockupQty, qty);
                        stockupSumdata[item] = 0;
                    }
                    else
                    {
                        pick.ALLOCATED_QTY = stockupQty;
                        stockupSumdata[item] = CommonMethod.GetDecReduce(qty, pick.ALLOCATED_QTY);
                        stockupQty = 0;
                    }
                    // Running total of what this stockup row received across pool entries, used
                    // below as its PICKED_QTY.
                    detailAllocatedQty += pick.ALLOCATED_QTY;

                    pick.EDI_SYNC_FLG = "N";
                    pick.ORDER_LINE_ID = stockup.ORDER_LINE_ID.Value;
                    pick.TO_CASE_ID = item.CASE_ID;
                    pick.TO_LPN_ID = item.LPN_ID;
                    pick.LOC = item.LOC;
                    _processPicks.Add(pick);
                }

                var stockupModel = AutoMapperTool.Map<shipping_stockup_detail, ShippingWaveStockupDTO>(stockup);
                // PICKED_QTY of the copied row is set to the amount allocated in this pass, not
                // added to the value the row already held.
                stockupModel.PICKED_QTY = detailAllocatedQty;
                _processStockups.Add(stockupModel);
            }

        }

        /// <summary>
        /// 拣货方式 ZoneLPN
        /// 按lpn上架，拣货阶段，拣lpn并组盘发货
        /// </summary>
        public void PickByZoneLpn()
        {
            _orderId = _allocatedApiDto.SHIPPING_ORDER_ID;
            UnitOfWorkWrap.ProhibitCommit();
            // A NoWait "Pick" lock is taken on the order and SKU for the warehouse; the using
            // declaration holds it until the method returns or throws, so it also covers the
            // rollback below.
            using var @lock = FunctionStatusProxyService.QuantumLockManagerProxy
                .GetQuantumLockManager("Pick", _orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, _allocatedApiDto.SKU_ID);
            @lock.SetWhId(_unity.GetWhGid());
            @lock.Lock();
            SetStockupDetail();
            CheckStockupDetail();
            // Line ids of the stockup rows, with a null ORDER_LINE_ID taken as 0.
            _lineIds = _stockupDetails.Select(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToList();
            SetReleaseData();
            SetInventory();
            CheckInv();
            try
            {
                //订单和详情乐观锁
                Tracking();
                UnitOfWorkWrap.Trackings(_releaseData.GetDetails());
                UnitOfWorkWrap.Trackings(_releaseData.GetStockupDetails());

                // Overflow runs before GeneratePickInfo so the raised STOCKUP_QTY values on
                // _stockupDetails are what the pick rows draw against.
                ProcessOverQty();
                //生成拣货数据
                GeneratePickInfo();
                ProcessPickByLpn();
                //修改预配批次状态
                UpdateOrderUdf();
                this.Commit();
            }
            catch (System.Exception)
            {
                // Pending changes in the unit of work are discarded and the original exception is
                // rethrown.
                UnitOfWorkWrap.Reset();
                throw;
            }
        }

        private decimal GetOverQty()
        {
            // Overflow is the pooled total reduced by what stockup rows still need; with 120
            // pooled and 100 outstanding it is 20, and zero or less means there is no overflow.
            decimal?[] qtys = new decimal?[]
            {
                _stockupSumdata?.SelectMany(n => n.Value).Select(n => n.Value).Sum(),
                _stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)
            };
            return CommonMethod.GetDecReduce(qtys);
        }

        private decimal GetDetailOverQty()
        {
            // Same calculation, measured against open order-line quantity instead of outstanding
            // stockup quantity.
            decimal?[] qtys = new decimal?[]
            {
                _stockupSumdata?.SelectMany(n => n.Value).Select(n => n.Value).Sum(),
                _details.Sum(n => n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY)
            };
            return CommonMethod.GetDecReduce(qtys);
        }

        /// <summary>
        /// 备货超发处理
        /// </summary>
        private void ProcessOverQty()
        {
            if (!_isOverQty) return;
            var overQty = GetOverQty();
            if (overQty <= 0) return;

            //增加出库单数量
            GeneralOverQty(overQty);
            // Overflow changes are committed here, before any pick rows are generated.
            this.Commit();
        }

        /// <summary>
        /// 生成超发数据
        /// </summary>
        /// <param name="overQty">超发数量</param>
        private void GeneralOverQty(decimal overQty)
        {
            var order = _releaseData.GetOrder();
            var stockupQty = 0m;
            //补备货分配数量直至超发分配结束
            foreach (var stockup in _stockupDetails)
            {
                var releaseOrderDetail = _releaseData.GetDetail(stockup.ORDER_LINE_ID.GetValueOrDefault());
                // Key of the stockup row built from trackingFields; pool groups whose key contains
                // it are treated as belonging to this row.
                var keys = stockup.GenerateUniqueKey(trackingFields);
                foreach (var detail in _stockupSumdata)
                {
                    if (detail.Key.Contains(keys))
                    {
                        // Each matching group adds its surplus over the row's outstanding amount,
                        // capped by what overflow is left: group sum 65, STOCKUP_QTY 50,
                        // PICKED_QTY 0 and overQty 20 give min(15, 20) = 15, leaving 5; a later
                        // group sees the already raised STOCKUP_QTY.
                        var qty = Math.Min(CommonMethod.GetDecReduce(_stockupSumdata[detail.Key].Sum(n => n.Value), CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY)), overQty);
                        if (qty > 0)
                        {
                            // The previous STOCKUP_QTY is kept as text in SSD_UDF1 before it is
                            // raised.
                            stockup.SSD_UDF1 = stockup.STOCKUP_QTY.ToString();
                            stockup.STOCKUP_QTY += qty;
                            overQty -= qty;
                            releaseOrderDetail.STOCKUP_QTY += qty;
                            order.TOTAL_STOCKUP_QTY += qty;
                        }
                    }
                    if (overQty == 0) break;
                }
                //订单量与备货量不匹配删减订单量
                if (releaseOrderDetail.ORDER_QTY < releaseOrderDetail.STOCKUP_QTY)
                {
                    // When stockup now exceeds the order, the line's ORDER_QTY is lifted to match;
                    // in the example above, 50 ordered and 65 stocked adds 15 here, and the summed
                    // lift goes into TOTAL_ORDER_QTY after the loop.
                    stockupQty += CommonMethod.GetDecReduce(releaseOrderDetail.STOCKUP_QTY, releaseOrderDetail.ORDER_QTY);
                    releaseOrderDetail.ORDER_QTY = releaseOrderDetail.STOCKUP_QTY;
                }
                if (overQty == 0) break;
            }
            order.TOTAL_ORDER_QTY += stockupQty;
        }

        /// <summary>
        /// 订单行超发处理
        /// </summary>
        private void OrderDetailProcessOverQty()
        {
            if (!_isOverQty) return;
            var overQty = GetDetailOverQty();
            // No surplus over open line quantity is treated as a business error, unlike
            // ProcessOverQty, which simply returns.
            if (overQty <= 0) throw new BusinessException("库存不满足尾盘发货");
            var order = _releaseData.GetOrder();
            order.TOTAL_ORDER_QTY += overQty;
            // The whole surplus goes to the first line in _details; First throws if _details is
            // empty.
            var detail = _details.First();
            detail.ORDER_QTY += overQty;
            // The matching release-data line gets the same increase, keeping it in step with the
            // line in _details.
            var releaseDetail = _releaseData.GetDetail(detail.LINE_ID);
            releaseDetail.ORDER_QTY += overQty;
            this.Commit();
        }
    }
}
