/*
 * Receives scanned serial barcodes against inbound receipt lines, checks serial-collection rules
 * for receipt and shipping order types, and summarises shipping scan progress per external
 * receipt. ScanSerialAndReceiving resolves the receipt, takes a lock on the receipt and SKU, and
 * parses the barcode into serials. It then checks the scanned quantity against what is still
 * receivable and spreads it over the matching detail rows inside one database transaction. The
 * quantity goes either into RD_UDF16 through raw SQL or, when IsAllZero is false, to the receipt
 * serial service as a serial list. The private Check helpers only validate and throw
 * BusinessException; SetIsAllZero writes the shared _allZero field.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UIData;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.IRepository;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Sequence;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IOutbound;
using SCM.WMS7.Service.IService.ISO;
using SCM.WMS7.Service.OutBound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 客户对接
    /// </summary>
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// Each call handles one barcode for one receipt line and SKU; the quantity check and every
        /// write happen while the lock below is held, so two scans of the same receipt and SKU
        /// cannot both pass the capacity check at once.
        /// </summary>
        public void ScanSerialAndReceiving(ReceiptSerialReceivingDto serialReceivingDto)
        {
            DateTime startTime = DateTime.Now;
            // When only the external id is supplied, the first receipt id returned for it is used.
            if (string.IsNullOrEmpty(serialReceivingDto.ReceiptId) && !string.IsNullOrEmpty(serialReceivingDto.ExternalId))
            {
                serialReceivingDto.ReceiptId = _inboundInfoService.GetIdByExtID(_unity, serialReceivingDto.ExternalId).FirstOrDefault();
            }
            decimal ResultQty = 0;
            // The lock is keyed by the "Receiving" function, the receipt id and the SKU, uses the
            // NoWait condition, and is disposed at the end of the using block, after the
            // transaction has finished.
            using (var asncLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", serialReceivingDto.ReceiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, serialReceivingDto.SkuId))
            {
                asncLock.SetWhId(CommonMethod.GetWhGid(_unity));
                asncLock.Lock();
                // Filtering on receipt, line and SKU normally yields one row, but the code below
                // sums and loops over the whole list.
                var recepDetailList = _repo.GetByQuery<Model.Models.receipt_detail>(n => n.RECEIPT_ID == serialReceivingDto.ReceiptId && n.LINE_ID == serialReceivingDto.LineId && n.SKU_ID == serialReceivingDto.SkuId);
                var baseinfoService = _unity.Resolve<BaseInfoService>();

                var receiptDetailModel = recepDetailList.FirstOrDefault();
                if (receiptDetailModel == null)
                {
                    throw new BusinessException("未查询到符合条件的入库单明细");
                }

                // The SKU owner wins when it is set; otherwise the receipt detail owner is used.
                // The chosen owner drives both barcode parsing and the serial service.
                serialReceivingDto.OwnerId = string.IsNullOrEmpty(receiptDetailModel.SKU_OWNER_ID) ? receiptDetailModel.OWNER_ID : receiptDetailModel.SKU_OWNER_ID;
                var serialData = baseinfoService.GetSerialByBarcode(serialReceivingDto.OwnerId, serialReceivingDto.SkuId, serialReceivingDto.OrgSerialNo);
                LogEx.LogInfo(("ScanSerialAndReceiving-GetSerialByBarcode耗时:" + (DateTime.Now - startTime).TotalMilliseconds + "ms").R());

                // A SERIAL_NO_COUNT of zero is the only parse-failure signal checked here; nothing
                // is written before this throw.
                if (serialData.SERIAL_NO_COUNT == 0)
                {
                    throw new BusinessException("货主" + serialReceivingDto.OwnerId + ",货品" + serialReceivingDto.SkuId + ",序列号" + serialReceivingDto.OrgSerialNo + ",解析验证失败");
                }

                // With IsAllZero the parsed count is the quantity; otherwise each serial counts
                // its PACK_QTY, or 1 when that is null. Example: serials with PACK_QTY 2, null and
                // 5 give 2 + 1 + 5 = 8.
                var ScanQty = serialData.IsAllZero ? serialData.SERIAL_NO_COUNT : serialData.SerialList.Sum(n =>
                {
                    int packQty = 1;
                    return n.PACK_QTY == null ? packQty : n.PACK_QTY;
                }).GetValueOrDefault();



                // Remaining receivable is expected minus rejected minus already received, with a
                // null ASYNC_QTY taken as 0. Example: expected 10, rejected 1, received 4 leaves
                // 5, so a scan of 8 is refused.
                var shippingCanQty = recepDetailList.Sum(n => n.EXPECTED_QTY - n.REJECTED_QTY - (n.ASYNC_QTY ?? 0)).GetValueOrDefault();
                if (ScanQty > shippingCanQty)
                {
                    throw new BusinessException("货主" + serialReceivingDto.OwnerId + ",货品" + serialReceivingDto.SkuId + ",收货数量" + ScanQty.ToString("F0") + "不能大于可收货数量" + shippingCanQty.ToString("F0"));
                }
                // Both the raw SQL and the unit-of-work changes run in this transaction, so a
                // failure in ScanSerial also undoes the quantity updates.
                using (var dctrans = _unitofWork.DataContext.Database.BeginTransaction())
                {

                    try
                    {
                        StringBuilder ssb = new StringBuilder();
                        List<object> sqlParams = new List<object>();
                        // Quantity is handed out in list order: each row takes the smaller of its
                        // own remaining capacity and what is still unassigned, and the loop stops
                        // once nothing is left. Example: rows with capacity 3 and 5 and a scan of
                        // 4 get 3 and then 1.
                        foreach (var receipt in recepDetailList)
                        {
                            // ASYNC_QTY goes through GetDecValue before the += below, because
                            // adding to a null nullable decimal leaves it null.
                            receipt.ASYNC_QTY = CommonMethod.GetDecValue(receipt.ASYNC_QTY);
                            decimal CanReceiptQty = CommonMethod.GetDecReduce(receipt.EXPECTED_QTY, receipt.REJECTED_QTY, receipt.ASYNC_QTY);
                            if (CanReceiptQty > 0)
                            {
                                ResultQty = CanReceiptQty > ScanQty ? ScanQty : CanReceiptQty;
                                receipt.ASYNC_STATUS = ReceiptStatus.Received.ToString();
                                receipt.ASYNC_QTY += ResultQty;

                                if (serialData != null && serialData.IsAllZero)
                                {
                                    // Placeholder numbers start at the current parameter count, so
                                    // each appended statement points at its own three values. The
                                    // first row uses {0}, {1}, {2} and the second uses {3}, {4},
                                    // {5}. RD_UDF16 is cast to decimal, with null taken as 0, and
                                    // then increased.
                                    ssb.Append($"UPDATE RECEIPT_DETAIL_UDF SET RD_UDF16=CAST(IFNULL(RD_UDF16,0) AS DECIMAL) + {{{sqlParams.Count}}} WHERE RECEIPT_ID = {{{sqlParams.Count + 1}}} AND LINE_ID = {{{sqlParams.Count + 2}}};");
                                    sqlParams.Add(ResultQty);
                                    sqlParams.Add(receipt.RECEIPT_ID);
                                    sqlParams.Add(receipt.LINE_ID);
                                }

                                ScanQty = CommonMethod.GetDecReduce(ScanQty, ResultQty);
                                if (ScanQty == 0)
                                {
                                    break;
                                }
                            }

                        }
                        // All of the row statements built above are sent in a single ExecuteSqlRaw
                        // call, with the values passed as parameters rather than spliced into the
                        // text.
                        if (serialData != null && serialData.IsAllZero)
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(ssb.ToString(), sqlParams.ToArray());
                        }

                        LogEx.LogInfo(("ScanSerialAndReceiving-构建入库明细耗时:" + (DateTime.Now - startTime).TotalMilliseconds + "ms").R());
                        // When IsAllZero is false, the individual serial numbers are passed to the
                        // receipt serial service. Repeat scanning and the scan-quantity check are
                        // enabled only when the DTO flags equal "Y".
                        if (serialData != null && !serialData.IsAllZero)
                        {
                            _receiptSerialService.SetProcessData(serialReceivingDto.ReceiptId, serialReceivingDto.OwnerId, serialReceivingDto.SkuId, "Y" == serialReceivingDto.IsCanRepectScan ? true : false, "Y" == serialReceivingDto.IsCheckScanQty ? true : false, serialReceivingDto.LineId);
                            _receiptSerialService.SetIsCheckSerialDetailExists(false);
                            // The original barcode and the carton number travel to the serial
                            // service through its Options, set before ScanSerial is called.
                            _receiptSerialService.Options = new ReceiptSerialOptions
                            {
                                FromSerialNo = serialReceivingDto.OrgSerialNo,
                                CartonNumber = serialReceivingDto.CartonNumber
                            };

                            var serialnolist = serialData.SerialList.Select(n => n.SERIAL_NO).ToList();
                            _receiptSerialService.ScanSerial(serialnolist, serialReceivingDto.SkuLot.SKU_PROPERTY);
                            LogEx.LogInfo(("ScanSerialAndReceiving-ScanSerial耗时:" + (DateTime.Now - startTime).TotalMilliseconds + "ms").R());
                        }
                        // The unit of work is committed before the transaction so that its staged
                        // changes are written inside the still-open transaction.
                        _unitofWork.Commit();
                        dctrans.Commit();
                        LogEx.LogInfo(("ScanSerialAndReceiving-Commit耗时:" + (DateTime.Now - startTime).TotalMilliseconds + "ms").R());
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo(("序列号收货失败，失败原因：" + ex.JsonSerializer()).R());
                        try
                        {
                            // If the reset or the rollback itself throws, that error is only
                            // logged, so the caller still receives the original exception.
                            _unitofWork.Reset();
                            dctrans.Rollback();
                        }
                        catch (Exception se)
                        {
                            se.Message.LogDebug();
                        }
                        throw ex;
                    }
                }
            }
        }


        /// <summary>
        /// Acts only when the SKU rule is "STD" and serials were given. The serials are checked in
        /// sorted order, and the method returns on the first one made up of two or more zeros,
        /// leaving _allZero true. Otherwise _allZero holds the last serial's result, which is
        /// false. For other rules or an empty list, _allZero is left unchanged.
        /// </summary>
        private void SetIsAllZero(string ownerId, string skuId, List<string> serialNoList)
        {
            var skurule = _repo.GetByID<Model.Models.sku_rule>(ownerId, skuId);
            if (skurule != null && skurule.SERIAL_RULE_ID == "STD")
            {
                if (serialNoList != null && serialNoList.Any())
                {
                    foreach (var serialNo in serialNoList.OrderBy(n => n).ToList())
                    {
                        _allZero = Regex.IsMatch(serialNo, @"^0+0$");
                        if (_allZero)
                        {
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A SERIAL_RULE_ID on the SKU rule takes precedence over the owner's. A check applies only
        /// when that rule has a mapping for the receipt type. The mapping must then have
        /// COLLECTION_PROPORTION "Y", and at least one collect-ratio row for the rule must have a
        /// business type containing "Inbound". With no mapping, the method passes silently.
        /// </summary>
        private void CheckReceiptSerialRule(string skuid, string owner, string receipt_type_sc)
        {
            var skumodel = _repo.GetByID<Model.Models.sku_rule>(owner, skuid);
            if (!string.IsNullOrEmpty(skumodel?.SERIAL_RULE_ID))
            {
                var ruletyVarRule = _repo.GetByQuery<Model.Models.serial_rule_receipt_type>(x => x.RULE_ID == skumodel.SERIAL_RULE_ID && x.RECEIPT_TYPE_SC == receipt_type_sc).FirstOrDefault();
                if (ruletyVarRule != null)
                {
                    if (ruletyVarRule.COLLECTION_PROPORTION != "Y")
                    {
                        throw new BusinessException("当前订单类型不支持此操作".R());
                    }
                    var colrat = _repo.GetByQuery<Model.Models.serial_collect_ratio>(x => x.SERIAL_RULE_ID == skumodel.SERIAL_RULE_ID && x.BUSINESS_TYPE_SC.Contains("Inbound"));
                    if (colrat == null || colrat.Count == 0)
                    {
                        throw new BusinessException("订单类型没有配置序列号采集比例".R());
                    }
                }
            }
            else
            {
                var ownermodel = _repo.GetByID<Model.Models.owner>(owner);
                if (!string.IsNullOrEmpty(ownermodel.SERIAL_RULE_ID))
                {
                    var ruletyVarRule = _repo.GetByQuery<Model.Models.serial_rule_receipt_type>(x => x.RULE_ID == ownermodel.SERIAL_RULE_ID && x.RECEIPT_TYPE_SC == receipt_type_sc).FirstOrDefault();
                    if (ruletyVarRule != null)
                    {
                        if (ruletyVarRule.COLLECTION_PROPORTION != "Y")
                        {
                            throw new BusinessException("当前订单类型不支持此操作".R());
                        }
                        var colrat = _repo.GetByQuery<Model.Models.serial_collect_ratio>(x => x.SERIAL_RULE_ID == ownermodel.SERIAL_RULE_ID && x.BUSINESS_TYPE_SC.Contains("Inbound"));
                        if (colrat == null || colrat.Count == 0)
                        {
                            throw new BusinessException("订单类型没有配置序列号采集比例".R());
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Mirrors the receipt check using the shipping order type and "Outbound" ratios. The SKU
        /// branch looks up its mapping with Get, and the owner branch with GetByQuery plus
        /// FirstOrDefault.
        /// </summary>
        private void CheckShippingSerialRule(string skuid, string owner, string order_type)
        {
            var skumodel = _repo.GetByID<Model.Models.sku_rule>(owner, skuid);
            if (!string.IsNullOrEmpty(skumodel?.SERIAL_RULE_ID))
            {
                var ruletyVarRule = _repo.Get<Model.Models.serial_rule_shipping_type>(x => x.RULE_ID == skumodel.SERIAL_RULE_ID && x.ORDER_TYPE_SC == order_type);
                if (ruletyVarRule != null)
                {
                    if (ruletyVarRule.COLLECTION_PROPORTION != "Y")
                    {
                        throw new BusinessException("当前订单类型不支持此操作".R());
                    }
                    var colrat = _repo.GetByQuery<Model.Models.serial_collect_ratio>(x => x.SERIAL_RULE_ID == skumodel.SERIAL_RULE_ID && x.BUSINESS_TYPE_SC.Contains("Outbound"));
                    if (colrat == null || colrat.Count == 0)
                    {
                        throw new BusinessException("订单类型没有配置序列号采集比例".R());
                    }
                }


            }
            else
            {
                var ownermodel = _repo.GetByID<Model.Models.owner>(owner);
                if (!string.IsNullOrEmpty(ownermodel.SERIAL_RULE_ID))
                {
                    var ruletyVarRule = _repo.GetByQuery<Model.Models.serial_rule_shipping_type>(x => x.RULE_ID == ownermodel.SERIAL_RULE_ID && x.ORDER_TYPE_SC == order_type).FirstOrDefault();
                    if (ruletyVarRule != null)
                    {
                        if (ruletyVarRule.COLLECTION_PROPORTION != "Y")
                        {
                            throw new BusinessException("当前订单类型不支持此操作".R());
                        }
                        var colrat = _repo.GetByQuery<Model.Models.serial_collect_ratio>(x => x.SERIAL_RULE_ID == ownermodel.SERIAL_RULE_ID && x.BUSINESS_TYPE_SC.Contains("Outbound"));
                        if (colrat == null || colrat.Count == 0)
                        {
                            throw new BusinessException("订单类型没有配置序列号采集比例".R());
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Used where a missing detail should stop the operation with a business message.
        /// </summary>
        private void CheckReceiptDetailExists(Model.Models.receipt_detail receiptDetailModel)
        {
            if (receiptDetailModel == null)
            {
                throw new BusinessException("未查询到符合条件的明细".R());
            }
        }
        /// <summary>
        /// Zero or less remaining, from expected minus rejected minus received, means the line is
        /// fully received.
        /// </summary>
        private void CheckReceiptDetailQty(Model.Models.receipt_detail receiptDetailModel)
        {
            if (CommonMethod.GetDecReduce(receiptDetailModel.EXPECTED_QTY, receiptDetailModel.REJECTED_QTY, receiptDetailModel.ASYNC_QTY) <= 0)
            {
                throw new BusinessException(("货品[" + receiptDetailModel.SKU_ID + "]已收货完成!").R());
            }
        }
        /// <summary>
        /// Relies on _receiptRelatedData having been loaded for the current order before it is
        /// called.
        /// </summary>
        private void CheckReceiptExists()
        {
            if (this._receiptRelatedData.GetOrder() == null)
            {
                throw new BusinessException("订单不存在或已删除".R());
            }
        }

        /// <summary>
        /// 根据条件查出所有下架数据并展示
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<SonySIHShippingDataQuery> GetShippingDatas(SonySIHShippingDataQuery data)
        {

            // Returns null, not an empty list, when no detail rows match.
            var DataDetails = this.GetShippingDataDetails(data, true);
            if (!DataDetails.Any())
            {
                return null;
            }
            // One summary is built per external receipt id; the external order id comes from the
            // group's first row, and the scanned and expected quantities are summed.
            var resGroupList = DataDetails.GroupBy(g => g.EXTERNAL_RECEIPT_ID).Select(s => new SonySIHShippingDataQuery
            {
                EXTERNAL_ORDER_ID = s.First().EXTERNAL_ORDER_ID,
                EXTERNAL_RECEIPT_ID = s.Key,
                NOW_SCAN_QTY = s.Sum(s1 => s1.NOW_SCAN_QTY),
                EXPECTED_QTY = s.Sum(s1 => s1.EXPECTED_QTY)
            }).ToList();
            // Status: nothing scanned gives "未完成" with priority "2", scanned at or above expected
            // gives "已完成" with "3", and anything between gives "部分完成" with "1". Example: expected
            // 10 and scanned 4 gives "1".
            foreach (var res in resGroupList)
            {
                if (res.NOW_SCAN_QTY == 0)
                {
                    res.STATUS_DESCR = "未完成";
                    res.PRIORITY = "2";
                }
                else if (res.NOW_SCAN_QTY >= res.EXPECTED_QTY)
                {
                    res.STATUS_DESCR = "已完成";
                    res.PRIORITY = "3";
                }
                else
                {
                    res.STATUS_DESCR = "部分完成";
                    res.PRIORITY = "1";
                }
            }
            // Sorting by the priority string puts partially scanned receipts first, then unscanned
            // ones, then finished ones.
            return resGroupList.OrderBy(s => s.PRIORITY).ToList();
        }
    }
}
