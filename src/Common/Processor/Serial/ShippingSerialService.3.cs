/*
 * Moves serial-number records for shipped goods between New and Shipped states in the shipping
 * serial history, and keeps the inventory serial table in step with them. Shipping a history line
 * marks enough New serials as Shipped, links them to the history id and deletes them from
 * inventory. Cancelling does the reverse: records go back to New and are unlinked, and inventory
 * serials that no longer exist are re-inserted as WaitingShipping. The two direct paths call
 * _invSerialService.SetSerialsProcessData before reading its InvSerials list, and end with a
 * single unit-of-work commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Dapper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using MySqlConnector;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ConvertEx;
using SCM.WMS7.Service.Common.LogHelper;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;


namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public partial class ShippingSerialService
    {
        #region 取消发货--保存取消的序列号

        #region 批量取消 包含库存加回的逻辑
        /// <summary>
        /// 包含保存取消发货记录不需要调用 SaveCancelSerialShipped(detail) 方法
        /// </summary>
        /// <param name="historyModel"></param>
        public void SaveCancelSerialShipped(shipping_detail_history historyModel)
        {
            if (historyModel == null)
            {
                return;
            }
            // First look for the serials linked to this history record through SDH_GUID.
            List<shipping_serial_detail_history> serialDetails = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SDH_GUID == historyModel.SHIPPING_HISTORY_ID).ToList();
            if (!serialDetails.Any())
            {
                // Fallback when nothing is linked: take up to SHIPPED_QTY Shipped serials of the
                // same order and line. For example, a quantity of 3 takes at most three.
                // Convert.ToInt32 rounds a fractional decimal, and a null quantity becomes 0, so
                // Take(0) returns nothing.
                int serialCount = Convert.ToInt32(historyModel.SHIPPED_QTY);
                serialDetails = _crud.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == historyModel.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == historyModel.ORDER_LINE_ID && q.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).Take(serialCount).ToList();
            }
            if (serialDetails.Any())
            {
                List<string> deleteSerialNos = serialDetails.Select(s => s.SERIAL_NO).ToList();
                _invSerialService.SetSerialsProcessData(deleteSerialNos, historyModel.SKU_OWNER_ID, historyModel.SKU_ID);
                // The list now holds only the serial numbers that still exist in inventory, as
                // loaded by the call above.
                deleteSerialNos = _invSerialService.InvSerials.Select(s => s.SERIAL_NO).ToList();
                List<inv_serial> invSerials = new List<inv_serial>();

                foreach (var item in serialDetails)
                {
                    item.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.New;
                    // Clearing the link keeps a later cancel by this history id from finding the
                    // record again.
                    item.SDH_GUID = string.Empty;
                    _crud.Update(item);
                    // Only serials missing from inventory are re-created, so existing inventory
                    // rows are not duplicated.
                    if (!deleteSerialNos.Contains(item.SERIAL_NO))
                    {
                        //库存中不存在该序列号，库存加回
                        inv_serial tempSerial = new inv_serial();
                        // Fields are mapped from the history record, then status and origin are
                        // forced to the shipping-cancel values.
                        tempSerial = WmsAutoMapper.Mapper.Map(item, tempSerial);
                        tempSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                        tempSerial.SERIAL_FROM = InvSerialFrom.Shipping;
                        invSerials.Add(tempSerial);
                    }
                }
                if (invSerials.Any())
                    _crud.BatchInsert(invSerials.ToArray());
                // A single commit covers all status updates and inserts.
                _unitofWork.Commit(true);
            }

        }
        #endregion

        #region 依据序列号取消
        /// <summary>
        /// 依据发货订单明细取消已发货的序列号
        /// </summary>
        /// <param name="detail"></param>
        public void SaveCancelSerialShipped(shipping_order_detail detail)
        {
            if (detail == null)
            {
                return;
            }
            // Selects every Shipped serial of the order line, with no limit by quantity.
            List<shipping_serial_detail_history> serialDetails =
                _crud.GetQueryableByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID
                                                                              && q.ORDER_LINE_ID == detail.LINE_ID
                                                                              && q.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.Shipped).ToList();
            if (serialDetails.Any())
            {
                CancelShippingSerialByModels(serialDetails, 50);
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// 发货记录->序列号记录
        /// </summary>
        /// <param name="historyModel">发货历史（发货订单详细）</param>
        /// <param name="shippingSerialList">发货序列</param>
        public void SaveShippingSerialDetail(shipping_detail_history historyModel, List<string> shippingSerialList = null)
        {
            int purchaseRatio = 1;
            _skuId = historyModel.SKU_ID;
            _ownerId = historyModel.SKU_OWNER_ID;
            _analyzeSerials = shippingSerialList;
            // The setting being off turns on SKU property filtering. The negation means a
            // switched-on setting skips that filter.
            bool isOpenSkuProperty = !CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-LP-10001", this._ownerId, false);
            if (isOpenSkuProperty)
            {
                _shippedSerials = ShippedSerials.Where(n => n.SKU_PROPERTY == historyModel.SKU_PROPERTY).ToList();
            }
            else
            {
                _shippedSerials = ShippedSerials;
            }

            // Narrows the candidates to this order, owner and SKU.
            _shippedSerials = _shippedSerials.Where(n => n.SHIPPING_ORDER_ID == historyModel.SHIPPING_ORDER_ID && n.OWNER_ID == this._ownerId && n.SKU_ID == this._skuId).ToList();

            if (_shippedSerials == null || !_shippedSerials.Any())
            {
                // With scanning not required, a line without serials returns with no changes and
                // no commit.
                if (IsAllowWithoutScan)
                {
                    //允许不扫描存储的情况
                    return;
                }
                else
                {
                    string attributeInfo = null;
                    if (isOpenSkuProperty)
                    {
                        attributeInfo = "，货品属性：" + historyModel.SKU_PROPERTY;
                    }
                    // When the property filter is off, attributeInfo is null and adds nothing to
                    // the message.
                    throw new  BusinessException(C.R("单号：" + historyModel.SHIPPING_ORDER_ID + "，货品：" + historyModel.SKU_ID + attributeInfo + "，无可发货的序列号信息"));
                }
            }
            decimal? qty = historyModel.SHIPPED_QTY;//本次执行操作的数量

            //通过发货序列号记录的库存
            List<shipping_serial_detail_history> serialDetails = _shippedSerials.Where(q => q.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New).ToList();
            // Only New serials are candidates, and their numbers are used to load the matching
            // inventory serials.
            List<string> deleteSerialNos = serialDetails.Select(n => n.SERIAL_NO).ToList();
            _invSerialService.SetSerialsProcessData(deleteSerialNos, _ownerId, _skuId);
            List<inv_serial> invSerials = _invSerialService.InvSerials;
            List<string> idsTobeDeleted = new List<string>();

            foreach (var item in serialDetails)
            {
                // A serial whose pack is larger than the remaining quantity is skipped, and the
                // loop goes on. With qty 5 and packs 10, 3, 2, the 10 is skipped, the 3 leaves 2,
                // and the 2 leaves 0. If SHIPPED_QTY is null, this comparison is false and every
                // New serial is taken.
                if (qty < item.PACK_QTY)
                    continue;//满足装箱数才保存数据

                if (!invSerials.Any(n => n.SERIAL_NO == item.SERIAL_NO))
                {
                    //存在序列号，库存减掉的将数据保存到序列号发货记录中
                    AutoMapper.NonMap(item, historyModel);
                }
                item.SDH_GUID = historyModel.SHIPPING_HISTORY_ID;
                item.ORDER_LINE_ID = historyModel.ORDER_LINE_ID.Value;
                item.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                idsTobeDeleted.Add(item.SERIAL_NO);

                // A PACK_QTY of zero or less counts as one unit.
                qty -= item.PACK_QTY > 0 ? item.PACK_QTY : purchaseRatio;

                // The loop stops early only when the remaining quantity is exactly zero.
                if (qty == 0)
                    break;
            }
            //仅清掉发货序列号，前面已保存发货记录序列号
            if (idsTobeDeleted.Any())
            {
                // Removes the consumed serials from inventory for this owner and SKU.
                _invSerialService.Delete(idsTobeDeleted, _ownerId, _skuId);
            }
            // Persists the history changes and the inventory deletions together.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 取消发货-工单并过账的情况下需要取消
        /// </summary>
        /// <param name="serialGuids"></param>
        public void CancelShippingSerial(List<string> serialGuids)
        {
            if (serialGuids == null || serialGuids.Count == 0)
            {
                // An empty or null list is rejected before any query runs.
                throw new BusinessException(C.R("Processor_Serial_000064"));
            }
            List<shipping_serial_detail_history> serialDetails = _crud.GetQueryableByQuery<shipping_serial_detail_history>(n => serialGuids.Contains(n.SERIAL_GUID)).ToList();
            if (serialDetails.Count == 0)
            {
                // The message lists every requested guid when none of them match.
                throw new BusinessException(string.Format(C.R("Processor_Serial_000065"), string.Join(",", serialGuids)));
            }

            // Runs the cancel in an explicit read-committed transaction, so a failure leaves no
            // partial changes.
            using (var transactionCommit = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    CancelSerialShipped(serialDetails);
                    transactionCommit.Commit();
                }
                catch (Exception)
                {
                    // Errors from the reset or rollback are only logged, so the bare throw
                    // rethrows the original exception with its stack.
                    try { UnitOfWorkExtension.Reset(_unitofWork); transactionCommit.Rollback(); } catch (Exception exc) { LogEx.LogError(exc); }
                    throw;
                }
            }
        }
    }
}
