/*
 * Picks allocated stock for a wave from a source pallet onto a target pallet, and also reports
 * per-pallet pick totals for a wave and pre-checks whether a shipped order's delivery may be
 * cancelled. WavePick validates the quantity and loads the wave's allocated pick rows for one SKU
 * on the source pallet. It narrows them to one order, and in mode "20" to one customer as well,
 * then checks that the target pallet holds nothing incompatible. It sorts the rows and splits the
 * requested quantity across pick details per order. Under a lock keyed by order and line ids and a
 * ReadCommitted transaction, it moves each detail to the target pallet, runs PickProcessor once
 * per order, commits, and refreshes the wave status.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Extension.Collections;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Bill.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DTO = SCM.WMS7.DTO;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService: BaseService,IMitanoService
    {
        /// <summary>
        /// 波次拣货
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="fromLpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="toLpnId"></param>
        /// <param name="pickQty"></param>
        /// <param name="distributionMode"></param>
        /// <param name="customerId"></param>
        /// <param name="shippingOrderId"></param>
        public void WavePick(string waveId, string fromLpnId, string skuId, string toLpnId, decimal pickQty, string distributionMode,string customerId,string shippingOrderId)
        {
            // Zero or negative quantities are rejected before any query runs.
            CheckQty(pickQty);
            // Only rows that still have allocated quantity are candidates, so detail lines that
            // are already fully picked on this pallet are ignored.
            var vPicks = _repo.GetByQuery<v_shipping_pick_list>(p => p.WAVE_ID == waveId && p.ALLOCATED_QTY > 0 && p.SKU_ID == skuId && p.LPN_ID == fromLpnId, true, false);

            // In mode "20" the rows must match both the customer and the order; in every other
            // mode the order alone decides.
            if (distributionMode == "20")
            {
                vPicks = vPicks.Where(p => p.CUSTOMER_ID == customerId && p.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            }
            else
            {
                vPicks = vPicks.Where(p => p.SHIPPING_ORDER_ID == shippingOrderId).ToList();
            }

            // Throws when nothing matched, so the checks and the quantity split below can rely on
            // at least one row.
            CheckPickDetailExists(vPicks);

            var status = new List<int>{ DTO.Enum.OrderStatus.PartPicked, DTO.Enum.OrderStatus.Picked };
            // These are the target pallet's current contents: rows with allocated or picked
            // quantity whose order is part picked or picked. The query is not limited to this
            // wave, so an empty list means the pallet is free.
            var vToPicks = _repo.GetByQuery<v_shipping_pick_list>(p => ((p.ALLOCATED_QTY > 0 || p.PICKED_QTY > 0) && p.TO_LPN_ID == toLpnId && status.Contains(p.ORDER_STATUS_SC)), true, false);

            // Mode "20" lets several orders of one customer share the target pallet; otherwise the
            // pallet may carry only one order.
            if (distributionMode == "20")
            {
                CheckSameCustomer(vPicks, vToPicks);
            }
            else
            {
                CheckSameOrder(vPicks, vToPicks);
            }

            // The sorted order decides which allocations OrganizationPickDetail consumes first.
            vPicks = SortByShippingOrder(waveId, vPicks);

            var pickDetails = OrganizationPickDetail(vPicks, pickQty);
            // Builds the lock keys: one entry per order, with the distinct ORDER_LINE_ID values of
            // its chosen details. A detail with a null ORDER_LINE_ID makes .Value throw.
            var orderIds = pickDetails.Select(x => new DTO.Other.OrderDetailAction()
            {
                OrderId = x.Key,
                LineIds = x.Value.Keys.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList()
            }).ToList();
            // The lock is taken before the transaction opens, and its scope covers the commit and
            // the wave status update.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderIds))
            {
                //设置whId
                locker.SetWhId(CommonMethod.GetWhGid(_unity));
                //操作锁
                locker.Lock();
                using (var trans = _unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // One processor instance with one options object serves every order in the
                        // loop.
                        var processor = _unity.Resolve<PickProcessor>();
                        ShippingOrderOptions option = new ShippingOrderOptions()
                        {
                            IsNotReloadDetail = true
                        };
                        processor.SetOptions(option);

                        // For each order, each chosen detail is pointed at the target pallet and
                        // staged for update. The detail-to-quantity map then goes to the processor
                        // for that order id.
                        foreach (var d in pickDetails)
                        {
                            foreach (var d1 in d.Value.Keys)
                            {
                                d1.TO_LPN_ID = toLpnId;
                                _repo.Update(d1);
                            }
                            processor.SetProcessData(d.Value);
                            processor.Exceute(d.Key);
                        }

                        // Pending unit-of-work changes are committed before the database
                        // transaction. The wave status update also sits inside the try, so a
                        // failure there goes through the same catch.
                        _unitOfWork.Commit(true);
                        trans.Commit();

                        //更新波次状态
                        _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(_unity), _unity, true);
                    }
                    catch (Exception ex)
                    {
                        // The log entry records every input together with the serialized
                        // exception.
                        LogEx.LogInfo(string.Concat($"波次单[{waveId}]",
                           $"来源托盘号[{fromLpnId}]",
                           $"货品ID[{skuId}]",
                           $"目标托盘号[{toLpnId}]",
                           $"客户ID[{customerId}]",
                           $"出库订单ID[{shippingOrderId}]",
                           $"分配方式[{distributionMode}]",
                           $"出库拣货失败,原因:{JsonConvert.JsonSerializer(ex,false)}"));
                        // Errors during cleanup are only logged, so the original exception still
                        // reaches the rethrow below.
                        try
                        {
                            _unitOfWork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception ex1)
                        {
                            LogEx.LogDebug(ex1.Message);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 构建实际拣货信息
        /// </summary>
        /// <param name="vPicks"></param>
        /// <param name="pickQty"></param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<shipping_pick_detail, decimal>> OrganizationPickDetail(List<v_shipping_pick_list> vPicks, decimal pickQty)
        {
            // Loads the shipping_pick_detail entities behind the view rows, matched by PICK_ID.
            var pickDetails = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, vPicks.Select(p => p.PICK_ID).ToList(), false);
            var result = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
            // GroupBy keeps the order in which each order first appears, so the sorting from
            // SortByShippingOrder still decides which order is consumed first.
            var orderGroup = vPicks.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var order in orderGroup)
            {
                foreach (var pickItem in order.Value)
                {
                    // A view row without a loaded detail is skipped, and its allocation does not
                    // count toward the requested quantity.
                    var pickDetail = pickDetails.FirstOrDefault(p => p.PICK_ID == pickItem.PICK_ID);
                    if (pickDetail is null)
                    {
                        continue;
                    }

                    decimal qty = 0;
                    // Takes from each row in turn. Example: with pickQty 10 and allocations 4 then
                    // 8, the first row gives 4 (6 left) and the second gives 6 (0 left), and the
                    // loop stops.
                    if (pickItem.ALLOCATED_QTY > pickQty)
                    {
                        qty = pickQty;
                        pickQty = 0;
                    }
                    else
                    {
                        qty = pickItem.ALLOCATED_QTY;
                        pickQty = CommonMethod.GetDecReduce(pickQty, pickItem.ALLOCATED_QTY);
                    }

                    // If the same detail appears again under the same order, its quantities are
                    // added together instead of replacing the earlier one.
                    if (result.ContainsKey(order.Key))
                    {
                        if (result[order.Key].ContainsKey(pickDetail))
                        {
                            result[order.Key][pickDetail] = CommonMethod.GetDecPlus(result[order.Key][pickDetail], qty);
                        }
                        else
                        {
                            result[order.Key].Add(pickDetail, qty);
                        }
                    }
                    else
                    {
                        var n = new Dictionary<shipping_pick_detail, decimal>() { { pickDetail, qty } };
                        result.Add(order.Key, n);
                    }

                    if (pickQty <= 0)
                    {
                        break;
                    }
                }

                // Both the inner and the outer loop stop once pickQty reaches zero, so orders
                // after that point get no entry and are neither locked nor processed. If the
                // allocations run out first, the quantity left over is rejected after the loop.
                if (pickQty <= 0)
                {
                    break;
                }
            }

            // A remainder here means the request is larger than the allocation. Example: 10
            // requested against 4 + 3 leaves 3, so the call throws.
            if (pickQty > 0)
            {
                throw new BusinessException(C.R("拣货数量大于分配数量,请检查!"));
            }

            return result;
        }

        /// <summary>
        /// 检查是否同一订单
        /// </summary>
        /// <param name="vPickList"></param>
        /// <param name="vToPickList"></param>
        private void CheckSameOrder(List<v_shipping_pick_list> vPickList, List<v_shipping_pick_list> vToPickList)
        {
            // The source rows must resolve to exactly one shipping order.
            var orderIds0 = vPickList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderIds0.Count != 1)
            {
                throw new BusinessException(C.R($"查询到来源托盘符合条件的拣货明细订单不相同[{string.Join(",", orderIds0)}],请检查!"));
            }

            // A target pallet with no rows can accept any order.
            if (vToPickList is null || !vToPickList.Any())
            {
                return;
            }

            // The target pallet must itself hold a single order, and it must be the same order as
            // the source rows.
            var orderIds1 = vToPickList.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderIds1.Count != 1)
            {
                throw new BusinessException(C.R($"查询到目标托盘符合条件的拣货明细订单不相同[{string.Join(",", orderIds1)}],请检查!"));
            }

            if (orderIds1.First() != orderIds0.First())
            {
                throw new BusinessException(C.R($"当前目标托盘已拣其他出库订单[{string.Join(",", orderIds1)}]货品,请检查!"));
            }
        }

        /// <summary>
        /// 检查是否同一客户
        /// </summary>
        /// <param name="vPickList"></param>
        /// <param name="vToPickList"></param>
        private void CheckSameCustomer(List<v_shipping_pick_list> vPickList, List<v_shipping_pick_list> vToPickList)
        {
            // Same rule as CheckSameOrder, applied to CUSTOMER_ID: one customer on the source side
            // and, if the target pallet is in use, the same single customer there.
            var customerIds0 = vPickList.Select(p => p.CUSTOMER_ID).Distinct().ToList();
            if (customerIds0.Count != 1)
            {
                throw new BusinessException(C.R($"查询到来源托盘符合条件的拣货明细客户不相同[{string.Join(",", customerIds0)}],请检查!"));
            }

            if (vToPickList is null || !vToPickList.Any())
            {
                return;
            }

            var customerIds1 = vToPickList.Select(p => p.CUSTOMER_ID).Distinct().ToList();
            if (customerIds1.Count != 1)
            {
                throw new BusinessException(C.R($"查询到目标托盘符合条件的拣货明细客户不相同[{string.Join(",", customerIds1)}],请检查!"));
            }

            if (customerIds1.First() != customerIds0.First())
            {
                throw new BusinessException(C.R($"当前目标托盘已拣其他客户[{string.Join(",", customerIds1)}]货品,请检查!"));
            }
        }

        /// <summary>
        /// 检查是否为空
        /// </summary>
        /// <param name="vPickList"></param>
        private void CheckPickDetailExists(List<v_shipping_pick_list> vPickList)
        {
            // A null list and an empty list are both treated as no match.
            if (vPickList is null || !vPickList.Any())
            {
                throw new BusinessException(C.R($"未查询到符合条件的拣货明细,请检查!"));
            }
        }

        /// <summary>
        /// 检查数量
        /// </summary>
        /// <param name="pickQty"></param>
        private void CheckQty(decimal pickQty)
        {
            // Zero is rejected as well as negative values.
            if (pickQty <= 0)
            {
                throw new BusinessException(C.R("拣货数量不能小于0,请检查!"));
            }
        }

        /// <summary>
        /// 获取已拣货托盘信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<object> GetWavePieckedInfo(string waveId,string skuId)
        {
            // Takes every row of the wave, whatever its quantities. The SKU filter applies only
            // when skuId is non-empty.
            var list = _repo.GetByQuery<v_shipping_pick_list>(p => p.WAVE_ID == waveId, true, false);
            if (!string.IsNullOrEmpty(skuId))
            {
                list = list.Where(p => p.SKU_ID == skuId).ToList();
            }

            if (list is null || !list.Any())
            {
                return new List<object>();
            }

            // Builds one entry per pallet and SKU key, with allocated, picked and shipped
            // quantities summed over the group. Pallet, SKU and name come from the group's first
            // row.
            return list.GroupBy(p => CommonMethod.GenerateUniqueKey(p.LPN_ID,p.SKU_ID))
                  .Select(s =>
                  {
                      var first = s.FirstOrDefault();
                      return new kr<string, string, string, decimal, decimal, decimal>(first?.LPN_ID,first?.SKU_ID, first?.SKU_NAME, s.Sum(p => p.ALLOCATED_QTY), s.Sum(p => p.PICKED_QTY), s.Sum(p => p.SHIPPED_QTY));
                  }).Cast<object>().ToList();
        }

        /// <summary>
        /// 取消出库发货前置检查
        /// </summary>
        /// <param name="shippingId"></param>
        /// <returns></returns>
        public string CancelDeliveryCheck(string shippingId)
        {
            // Returns an empty string when cancelling is allowed, and otherwise the first failing
            // reason. It checks, in order, that the order exists, that it is in shipped status,
            // and that it has not been EDI synced.
            var order = _repo.GetByID<shipping_order>(shippingId);
            if (order is null)
            {
                return $"出库单{shippingId}不存在";
            }

            if (order.ORDER_STATUS_SC != DTO.Enum.OrderStatus.Shipped)
            {
                return $"出库单{shippingId}不是发货状态";
            }

            // The flag is compared after ToUpper, so "y" also blocks cancelling; a null or empty
            // flag does not.
            if (!string.IsNullOrEmpty(order.IS_EDI_SYNC) && order.IS_EDI_SYNC.ToUpper().Equals("Y"))
            {
                return $"已过账订单不可取消发货！";
            }

            return string.Empty;
        }
    }
}
