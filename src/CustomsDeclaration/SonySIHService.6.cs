/*
 * Ships external order lines in three ways: it records a shipped quantity on an order line without
 * allocating stock, it allocates stock and writes pick details, or it records scanned serial
 * numbers against pick details. It also validates shipping requests and runs serial cancellation
 * inside a transaction. The first two paths find the same single order line: they look it up by
 * external order id and SKU, then match SOD_UDF1 against the external receipt id, with or without
 * its last character. SerialShipping places unmatched serials on a list of pick details like the
 * one OrderShipping returns. All paths work through the shared _repo, _unitofWork and _unity.
 */
using Quantum.FrameWork.SQLEx;
using Quantum.FrameWorkCore.Log;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.ObjectExtensions;
using Quantum.FrameWork.Standard;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EntityFrameworkCoreEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Receving;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Quantum.FrameWorkCore.SqlSugar;
using Microsoft.Extensions.DependencyInjection;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        #region 发货相关
        /// <summary>
        /// Records a shipped quantity in the text field SOD_UDF25 of the order line's UDF rows
        /// without allocating stock. It reduces data.SHIPPED_QTY as it goes, so the caller's DTO is
        /// changed.
        /// </summary>
        private void OnlyShippingFlag(SonySIHSerialShippingDTO data)
        {
            var soId = data.EXTERNAL_RECEIPT_ID;
            // Drops the last character of the receipt id, so the receipt id must not be empty or
            // Substring throws.
            var soIdNoStar = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);
            var details = _repo.GetByQuery<v_shipping_detail_list>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID && q.SKU_ID == data.SKU_ID);
            // Keeps a line whose SOD_UDF1 equals the receipt id, equals it without its last
            // character, or equals it once its own last character is dropped. For receipt "SO9X",
            // the values "SO9X", "SO9" and "SO9XY" all match.
            details = details.Where(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soIdNoStar || (!string.IsNullOrEmpty(q.SOD_UDF1) && q.SOD_UDF1.Substring(0, q.SOD_UDF1.Length - 1) == soId)).ToList();
            // Exactly one line must match; both zero matches and several matches throw the same
            // error.
            if (details == null || (!details.Any()) || details.Count > 1)
            {
                throw new BusinessException("未查询到符合条件的订单明细".R());
            }
            var orderId = details.First().SHIPPING_ORDER_ID;
            var lineIds = details.Select(n => n.LINE_ID).ToList();
            List<shipping_order_detail> shippingDetails = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderId && lineIds.Contains(q.LINE_ID));
            List<shipping_detail_udf> detailUdf = _repo.GetByQuery<shipping_detail_udf>(q => q.SHIPPING_ORDER_ID == orderId && lineIds.Contains(q.LINE_ID));
            decimal shippedQty = 0;
            decimal sodQty = 0;
            // Totals what is already shipped; a null or non-numeric SOD_UDF25 counts as 0 because
            // TryParse sets the out value to 0 on failure.
            foreach (var item in detailUdf)
            {
                decimal.TryParse(item.SOD_UDF25, out sodQty);
                shippedQty += sodQty;
            }
            // Open quantity comes from GetDecReduce of total ordered and total already shipped;
            // zero means nothing is left to ship.
            var detailQty = CommonMethod.GetDecReduce(shippingDetails.Sum(n => n.ORDER_QTY), shippedQty);
            if (detailQty == 0)
            {
                throw new BusinessException("订单" + orderId + ",货品" + data.SKU_ID + ",发货已完成");
            }
            // A request of zero means ship everything still open.
            if (data.SHIPPED_QTY == 0)
            {
                data.SHIPPED_QTY = detailQty;
            }
            if (detailQty < data.SHIPPED_QTY)
            {
                throw new BusinessException("发货数量不能大于可发货数量".R());
            }
            decimal tempQty = 0;
            decimal tempPickedQty = 0;
            decimal thisQty = 0;
            shipping_order_detail detail;
            var updSql = new StringBuilder();
            var updParams = new List<object>();
            // Spreads the request over the UDF rows. Each row takes the smaller of its own open
            // quantity and what is still to ship. Example: ORDER_QTY 10, SOD_UDF25 "4", request 3
            // gives open 6 and thisQty 3. SOD_UDF25 becomes "7", the request drops to 0, and the
            // loop stops.
            foreach (var item in detailUdf)
            {
                // First throws if a UDF row has no matching order detail; both lists are loaded
                // with the same order and line filter.
                detail = shippingDetails.First(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.LINE_ID == item.LINE_ID);
                decimal.TryParse(item.SOD_UDF25, out sodQty);
                tempPickedQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, sodQty);
                if (tempPickedQty == 0)
                {
                    continue;
                }
                thisQty = tempPickedQty > data.SHIPPED_QTY ? (decimal)data.SHIPPED_QTY : tempPickedQty;
                if (_serialEntity != null && _serialEntity.IsAllZero)
                {
                    // Each statement's placeholders are numbered from the current parameter count,
                    // so they point at the three values added next. The second statement, for
                    // example, uses {3}, {4} and {5]. The tripled braces in string.Format leave
                    // literal braces around each index for ExecuteSqlRaw.
                    updSql.Append(string.Format("UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF26=CAST(IFNULL(SOD_UDF26,0) AS DECIMAL) + {{{0}}} WHERE SHIPPING_ORDER_ID = {{{1}}} AND LINE_ID = {{{2}}};", updParams.Count, updParams.Count + 1, updParams.Count + 2));
                    updParams.Add(thisQty);
                    updParams.Add(item.SHIPPING_ORDER_ID);
                    updParams.Add(item.LINE_ID);
                }
                tempQty = sodQty + thisQty;
                // "F0" writes the new total with no decimal places.
                item.SOD_UDF25 = tempQty.ToString("F0");
                item.SOD_UDF23 = "S";
                data.SHIPPED_QTY = CommonMethod.GetDecReduce(data.SHIPPED_QTY - thisQty);
                if (data.SHIPPED_QTY == 0)
                {
                    break;
                }
            }
            // The batched SOD_UDF26 updates run in one ExecuteSqlRaw call, and only when
            // _serialEntity reports IsAllZero, which is the same test used to build them.
            if (_serialEntity != null && _serialEntity.IsAllZero)
            {
                _unitofWork.DataContext.Database.ExecuteSqlRaw(updSql.ToString(), updParams.ToArray());
            }
        }

        /// <summary>
        /// Allocates stock for the matched order line with AllocationProcessor. It then saves pick
        /// details and operations, updates line and order statuses, commits, and returns the new
        /// pick details.
        /// </summary>
        private List<shipping_pick_detail> OrderShipping(SonySIHSerialShippingDTO data)
        {
            _unity.Resolve<OutboundCommonMethod>();
            var allocationProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.AllocationProcessor>();
            var shippingOrderOptions = new ShippingOrderOptions
            {
                IsNotReloadDetail = false
            };
            var soId = data.EXTERNAL_RECEIPT_ID;
            var soIdNoStar = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);
            var details = _repo.GetByQuery<v_shipping_detail_list>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID && q.SKU_ID == data.SKU_ID, true, true);
            details = details.Where(q => q.SOD_UDF1 == soId || q.SOD_UDF1 == soIdNoStar || (!string.IsNullOrEmpty(q.SOD_UDF1) && q.SOD_UDF1.Substring(0, q.SOD_UDF1.Length - 1) == soId)).ToList();
            if (details == null || !details.Any() || details.Count > 1)
            {
                throw new BusinessException("未查询到符合条件的订单明细".R());
            }
            // When SHIPPED_QTY is not positive, shippingQty stays null. The lifted comparison at
            // the loop's first test is then false, so the processor is given a null cap and
            // shippingQty becomes 0.
            decimal? shippingQty = null;
            if (data.SHIPPED_QTY > 0)
            {
                shippingQty = data.SHIPPED_QTY;
            }
            decimal totalAllQty = 0;
            allocationProcessor.ResetDetailInfo();
            var pickDetails = new List<shipping_pick_detail>();
            var execDetailQtys = new Dictionary<shipping_order_detail, decimal>();
            foreach (var item in details)
            {
                //无序列号扫描，需逐个明细循环分配
                allocationProcessor.SetProcessData(item.SHIPPING_ORDER_ID, item.LINE_ID);
                if (allocationProcessor.Detail == null)
                {
                    throw new BusinessException("数据不存在或已删除".R());
                }
                // Clears any cap left from an earlier line before deciding this line's cap.
                allocationProcessor.SetAllocatedQty(null);
                decimal diffQty = CommonMethod.GetDecReduce(allocationProcessor.Detail.ORDER_QTY, allocationProcessor.Detail.ALLOCATED_QTY, allocationProcessor.Detail.PICKED_QTY, allocationProcessor.Detail.SHIPPED_QTY);
                // If the request covers the line's open quantity, the line is allocated with no
                // cap and the rest carries on. Otherwise the request becomes the cap. Example:
                // request 5 against open 7 caps allocation at 5 and sets shippingQty to 0, which
                // ends the loop.
                if (shippingQty >= diffQty)
                {
                    shippingQty = CommonMethod.GetDecReduce(shippingQty, diffQty);
                }
                else
                {
                    allocationProcessor.SetAllocatedQty(shippingQty);
                    shippingQty = 0;
                }
                allocationProcessor.SetOptions(shippingOrderOptions);
                // The first attempt allocates stock whose LOT_ATTR01 equals the full SOD_UDF1.
                item.LOT_ATTR01 = item.SOD_UDF1;
                allocationProcessor.SetAssingData(item);
                allocationProcessor.SetLastAllocate(false);
                allocationProcessor.Exceute();
                // If that finds no picks, it retries with SOD_UDF1 minus its last character,
                // marked as the last allocation. A line with empty SOD_UDF1 skips the retry and is
                // only marked last.
                if (!string.IsNullOrEmpty(item.SOD_UDF1) && ((allocationProcessor.PickDetails == null) || (!allocationProcessor.PickDetails.Any())))
                {
                    item.LOT_ATTR01 = item.SOD_UDF1.Substring(0, item.SOD_UDF1.Length - 1);
                    allocationProcessor.SetAssingData(item);
                    allocationProcessor.SetLastAllocate(true);
                    allocationProcessor.Exceute();
                }
                else
                {
                    allocationProcessor.SetLastAllocate(true);
                }
                // ALLOCATED_QTY is nullable, so an empty sum falls back to 0.
                var allocatedQty = allocationProcessor.PickDetails.Sum(s => s.ALLOCATED_QTY) ?? 0;
                totalAllQty += allocatedQty;
                pickDetails.AddRange(allocationProcessor.PickDetails);
                // Stores the line's total committed quantity after this allocation: existing
                // allocated, picked and shipped plus the new allocation. The status update
                // compares this with ORDER_QTY.
                execDetailQtys.Add(allocationProcessor.Detail, CommonMethod.GetDecPlus(allocationProcessor.Detail.ALLOCATED_QTY, allocationProcessor.Detail.PICKED_QTY, allocationProcessor.Detail.SHIPPED_QTY, allocatedQty));
                if (shippingQty == 0)
                {
                    break;
                }
            }
            // UpdateOrderInfo may fill ExecSqlStr, which runs raw before the entity changes are
            // committed.
            allocationProcessor.UpdateOrderInfo(totalAllQty, 0);
            if (!string.IsNullOrEmpty(allocationProcessor.ExecSqlStr))
            {
                _unitofWork.DataContext.Database.ExecuteSqlRaw(allocationProcessor.ExecSqlStr);
            }
            if (pickDetails.Any())
            {
                _unitofWork.DataContext.shipping_pick_detail.AddRange(pickDetails);
            }
            if (allocationProcessor.ShppingOperations != null && allocationProcessor.ShppingOperations.Any())
            {
                _unitofWork.DataContext.shipping_operation.AddRange(allocationProcessor.ShppingOperations);
            }
            execDetailQtys.ForEach(f =>
            {
                // A line whose committed total equals ORDER_QTY is set to Shipped, and any other
                // line to PartShipped. Example: ORDER_QTY 10 with 10 committed gives Shipped, with
                // 6 gives PartShipped. Either way SOD_UDF23 is set to 'S'.
                _unitofWork.DataContext.Database.ExecuteSqlRaw("UPDATE SHIPPING_ORDER_DETAIL SET ORDER_STATUS_SC = {0} WHERE SHIPPING_ORDER_ID = {1} AND LINE_ID = {2};UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF23 = 'S' WHERE SHIPPING_ORDER_ID = {1} AND LINE_ID = {2} ", (int)(f.Value == f.Key.ORDER_QTY ? OrderStatus.Shipped : OrderStatus.PartShipped), f.Key.SHIPPING_ORDER_ID, f.Key.LINE_ID);
            });
            allocationProcessor.UpdateOrderStatus();
            // The pick details and operations added above are only persisted by this commit.
            _unitofWork.Commit(true);
            return pickDetails;
        }

        /// <summary>
        /// Scans the serials through ShippingSerialService. Then any serial not yet in
        /// shipping_serial_detail_history gets a history row written directly, spread over pick
        /// details that still have room.
        /// </summary>
        private void SerialShipping(SonySIHSerialShippingDTO data, List<shipping_pick_detail> hisDetails)
        {
            int packQty;
            // Each serial inserted here counts as one unit.
            packQty = 1;
            var orderId = data.SHIPPING_ORDER_ID;
            var ownerId = data.OWNER_ID;
            var serialProcesser = _unity.Resolve<ShippingSerialService>();
            serialProcesser.SetProcessData(orderId, ownerId, data.SKU_ID, false, false);
            serialProcesser.ScanSerial(data.SERIAL_NOS, null, null, false, true);
            var serials = _repo.GetByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == orderId && q.SKU_ID == data.SKU_ID && data.SERIAL_NOS.Contains(q.SERIAL_NO));
            // When every serial already has history, nothing is inserted and only the commit runs.
            if (serials.Count != data.SERIAL_NOS.Count)
            {
                var lotIds = hisDetails.Select(s => s.LOT).Distinct().ToList();
                var lotAttrs = _repo.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT));
                List<shipping_serial_detail_history> inserts = new List<shipping_serial_detail_history>();
                var hisSerialNos = serials.Select(s => s.SERIAL_NO).ToList();
                var leftserialNos = data.SERIAL_NOS.Where(w => !hisSerialNos.Contains(w)).ToList();
                if (leftserialNos.Any())
                {
                    // Sums recorded PACK_QTY by SKU, location and lot. Anonymous-type keys compare
                    // by value, so the new key built in the loop finds a matching group.
                    var pickGroups = serials.GroupBy(g => new { g.SKU_ID, g.LOC, g.LOT }).ToDictionary(k => k.Key, v => v.Sum(s => s.PACK_QTY));
                    foreach (var item in hisDetails)
                    {
                        // Room on a pick detail is its allocated quantity minus serials already
                        // recorded for the same SKU, location and lot. Example: allocated 5 with 3
                        // recorded leaves room for 2.
                        decimal? diffQty = ((decimal?)item.ALLOCATED_QTY) - (pickGroups.ContainsKey(new { item.SKU_ID, item.LOC, item.LOT }) ? pickGroups[new { item.SKU_ID, item.LOC, item.LOT }] : 0);
                        if (diffQty > 0)
                        {
                            var tempSerialNos = leftserialNos.Take(System.Convert.ToInt32(diffQty)).ToList();
                            foreach (var serialNo in tempSerialNos)
                            {
                                diffQty--;
                                var ust = new shipping_serial_detail_history();
                                // Each row is filled from the pick detail and then from that lot's
                                // attribute row. First throws if the lot has no attribute row.
                                ust.Extend(item);
                                ust.Extend(lotAttrs.First(f => f.LOT == item.LOT));
                                ust.WH_ID = CommonMethod.GetWhGid(_unity);
                                ust.SERIAL_GUID = Guid.NewGuid().ToString("N");
                                ust.ORIGINAL_SERIAL_NO = serialNo;
                                ust.SERIAL_NO = serialNo;
                                ust.FROM_SERIAL_NO = _fromSerialNo;
                                ust.SHIPPING_SERIAL_STATUS = 10;
                                ust.PACK_QTY = packQty;
                                CommonMethod.ClearInDtoUserInfo(ust);
                                CommonMethod.AutoFillModelData(ust, _unity, true);
                                inserts.Add(ust);
                                if (diffQty == 0)
                                {
                                    break;
                                }
                            }
                            // Removes the assigned serials so a later pick detail cannot take them
                            // again.
                            leftserialNos.RemoveAll(r => tempSerialNos.Contains(r));
                        }
                        // Stops once every leftover serial has a row.
                        if (!leftserialNos.Any())
                        {
                            break;
                        }
                    }
                }

                if (inserts.Any())
                {
                    _unitofWork.DataContext.shipping_serial_detail_history.AddRange(inserts);
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Rejects a null request or a missing external order id or receipt id. The SKU check is
        /// skipped when isCheckSku is false.
        /// </summary>
        private void CheckSerialShippingData(SonySIHShippingDataQuery data, bool isCheckSku = true)
        {
            if (data == null)
            {
                throw new BusinessException("发货数据不能为空".R());
            }
            if (string.IsNullOrEmpty(data.EXTERNAL_ORDER_ID))
            {
                throw new BusinessException("VL不能为空".R());
            }
            if (string.IsNullOrEmpty(data.EXTERNAL_RECEIPT_ID))
            {
                throw new BusinessException("SO不能为空".R());
            }
            if (isCheckSku && string.IsNullOrEmpty(data.SKU_ID))
            {
                throw new BusinessException("货品不能为空".R());
            }
        }

        /// <summary>
        /// Requires at least one serial, then runs CancelSerialShipping inside an explicit database
        /// transaction.
        /// </summary>
        public void CancelShipping(SonySIHSerialShippingDTO data)
        {
            CheckSerialShippingData(data);
            if (data.SERIAL_NOS == null || !data.SERIAL_NOS.Any())
            {
                throw new BusinessException("序列号不能为空");
            }
            using (var trx = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    CancelSerialShipping(data);
                    trx.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged at debug level, so the original exception
                    // is the one rethrown.
                    try
                    {
                        trx.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
        #endregion
    }
}
