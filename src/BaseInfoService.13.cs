/*
 * Handles serial numbers on both sides of the warehouse. On receipt, BuildReceiptDetailEditDto
 * collapses per-serial history rows into one receipt-detail row per distinct combination of
 * receipt line, location, LPN and lot attributes. It then writes each detail row's generated GUID
 * back into its serial rows as RDH_GUID, so every serial row points at its detail row. On
 * shipping, CheckSerialShip expands a scanned barcode into serial numbers and checks them against
 * packed history, picked quantity and, through checkSerialRuleShip, the serial rule's shipping
 * type, raising every failure as a BusinessException. DeleteShippingSerial deletes an order's
 * serial records and commits at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using SCM.WMS7.Contract.ConvertValue.Service;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Dapper;
using MySqlConnector;
using SCM.Contract.Cloud.Service;
using SCM.WMS7.DTO.Enum.ValueEnum;
using Quantum.FrameWorkCore.EFEx.Repository;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.CommonBody.ValueSet;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Cloud;
using SCM.WMS7.DTO.Enum.AttributeExt;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.ValueEnum;
using SCM.WMS7.Contract.TMS7.IService;
using SCM.WMS7.Service.Data;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.Contract.Cloud.DTO;
using SCM.WMS7.DTO.OutBody.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Groups the serial rows so each distinct key becomes one detail row whose RECEIVED_QTY is
        /// the group's row count; for example, 50 serials scanned onto the same receipt line, LPN
        /// and lot values give one row with quantity 50. The input is enumerated several times
        /// (Any, GroupBy, First).
        /// </summary>
        List<ReceiptDetailHistoryEditDTO> BuildReceiptDetailEditDto(IWmsWorkContext unity,IEnumerable<ReceiptSerialDetailHistoryEditDTO> serialdetailhistory)
        {
            //射频按序列号入库生成的历史数据量比较多,分组分方法加快效率

            if (!serialdetailhistory.Any())
            {
                // Returning early here keeps First() below from throwing on an empty sequence.
                return new List<ReceiptDetailHistoryEditDTO>();
            }

            // Owner, pack, UOM and pack quantity are not part of this key. They are taken from the
            // first row of each group, so rows that differ only in those fields collapse together.
            var groups = serialdetailhistory
                .GroupBy(n=>new
                {
                    n.CASE_ID,
                    n.EXPIRE_DATE,
                    n.EXTERNAL_LOT,
                    n.PRODUCE_DATE,
                    n.LOC,
                    n.LOT,
                    n.SKU_PROPERTY,
                    n.LOT_ATTR01,
                    n.LOT_ATTR02,
                    n.LOT_ATTR03,
                    n.LOT_ATTR04,
                    n.LOT_ATTR05,
                    n.LOT_ATTR06,
                    n.LOT_ATTR07,
                    n.LOT_ATTR08,
                    n.LOT_ATTR09,
                    n.LOT_ATTR10,
                    n.LOT_ATTR11,
                    n.LOT_ATTR12,
                    n.LOT_ATTR13,
                    n.LOT_ATTR14,
                    n.LOT_ATTR15,
                    n.LOT_ATTR16,
                    n.LOT_ATTR17,
                    n.LOT_ATTR18,
                    n.LOT_ATTR19,
                    n.LOT_ATTR20,
                    n.LOT_ATTR21,
                    n.LOT_ATTR22,
                    n.LOT_ATTR23,
                    n.LOT_ATTR24,
                    n.LOT_ATTR25,
                    n.LOT_ATTR26,
                    n.LOT_ATTR27,
                    n.LOT_ATTR28,
                    n.LOT_ATTR29,
                    n.LOT_ATTR30,
                    n.FACTORY_CODE,
                    n.STORAGE_LOCATION,
                    n.KEY_LOT,
                    n.VENDOR_ID,
                    n.LPN_ID,
                    n.RECEIPT_ID,
                    n.RECEIPT_LINE_ID,
                    n.SKU_ID,
                    n.SKU_NAME
                })
                .ToDictionary(n=>n.Key,n=>n.ToList());

            var receiptDetailList = new List<ReceiptDetailHistoryEditDTO>();
            // Both settings are read once, for the owner of the first row, and applied to every
            // group.
            var fistserialdetailhistory = serialdetailhistory.First();
            var workSetting = CacheMethod.GetSetting("SYS-10018", fistserialdetailhistory.OWNER_ID, unity);
            var produceDateSetting = CacheMethod.GetSetting("SYS-10011", fistserialdetailhistory.OWNER_ID, unity);
            // A null value becomes empty, so the Trim calls below cannot fail and the setting
            // counts as unset.
            produceDateSetting.VALUE = produceDateSetting.VALUE ?? "";

            foreach (var g in groups)
            {
                var k = g.Key;
                var line = g.Value.First();
                // One GUID per group links the detail row to its serial rows through RDH_GUID
                // below.
                var guid = Guid.NewGuid().ToString("N");

                DateTime? produceDate = null;
                // SYS-10011 holds a date format: the current time is formatted with it and parsed
                // back, so the format yyyy-MM-dd yields today at midnight on any day.
                if (!string.IsNullOrEmpty(produceDateSetting.VALUE.Trim()))
                {
                    try
                    {
                        // The converted value is discarded; this call only checks that the format
                        // gives a parseable date, turning a bad setting into a BusinessException
                        // naming SYS-10011.
                        Convert.ToDateTime(DateTime.Now.ToString(produceDateSetting.VALUE));
                    }
                    catch
                    {
                        throw new BusinessException("SYS-10011" + R("InboundInfoService_000235"));
                    }

                    produceDate = DateTime.Parse(DateTime.Now.ToString(produceDateSetting.VALUE));
                }

                // With SYS-10018 set to Y, the receipt date may not fall before today. The
                // comparison uses date parts only, so a time earlier today still passes.
                if (workSetting?.VALUE == "Y")
                {
                    // produceDate is null here only when SYS-10011 is empty, and then the else
                    // branch sets it to the current time.
                    if (!produceDate.HasValue || produceDate == DateTime.MinValue)
                    {
                        if (!string.IsNullOrEmpty(produceDateSetting.VALUE.Trim()))
                        {
                            produceDate = DateTime.Parse(DateTime.Now.ToString(produceDateSetting.VALUE));
                        }
                        else
                        {
                            produceDate = DateTime.Now;
                        }
                    }

                    var produceDaysJudge = Convert.ToDateTime(produceDate.GetDateTimeValue().ToString("yyyy-MM-dd"));
                    var dayNow = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    if (produceDaysJudge < dayNow)
                    {
                        throw new BusinessException(R("InboundInfoService_000236"));
                    }
                }

                // Without the SYS-10011 format, the receipt date falls back to the current time.
                if (!produceDate.HasValue)
                {
                    produceDate = DateTime.Now;
                }


                // MinValue expiry or production dates are written as null. RECEIPT_DATE takes the
                // computed date, not the group's PRODUCE_DATE.
                receiptDetailList.Add(new ReceiptDetailHistoryEditDTO
                {
                    CASE_ID = k.CASE_ID,
                    EXPIRE_DATE = k.EXPIRE_DATE == null || k.EXPIRE_DATE == DateTime.MinValue ? null : k.EXPIRE_DATE,
                    PRODUCE_DATE = k.PRODUCE_DATE == null || k.PRODUCE_DATE == DateTime.MinValue
                        ? null
                        : k.PRODUCE_DATE,
                    LOC = k.LOC,
                    SKU_PROPERTY = k.SKU_PROPERTY,
                    LOT_ATTR01 = k.LOT_ATTR01,
                    LOT_ATTR02 = k.LOT_ATTR02,
                    LOT_ATTR03 = k.LOT_ATTR03,
                    LOT_ATTR04 = k.LOT_ATTR04,
                    LOT_ATTR05 = k.LOT_ATTR05,
                    LOT_ATTR06 = k.LOT_ATTR06,
                    LOT_ATTR07 = k.LOT_ATTR07,
                    LOT_ATTR08 = k.LOT_ATTR08,
                    LOT_ATTR09 = k.LOT_ATTR09,
                    LOT_ATTR10 = k.LOT_ATTR10,
                    LOT_ATTR11 = k.LOT_ATTR11,
                    LOT_ATTR12 = k.LOT_ATTR12,
                    LOT_ATTR13 = k.LOT_ATTR13,
                    LOT_ATTR14 = k.LOT_ATTR14,
                    LOT_ATTR15 = k.LOT_ATTR15,
                    LOT_ATTR16 = k.LOT_ATTR16,
                    LOT_ATTR17 = k.LOT_ATTR17,
                    LOT_ATTR18 = k.LOT_ATTR18,
                    LOT_ATTR19 = k.LOT_ATTR19,
                    LOT_ATTR20 = k.LOT_ATTR20,
                    LOT_ATTR21 = k.LOT_ATTR21,
                    LOT_ATTR22 = k.LOT_ATTR22,
                    LOT_ATTR23 = k.LOT_ATTR23,
                    LOT_ATTR24 = k.LOT_ATTR24,
                    LOT_ATTR25 = k.LOT_ATTR25,
                    LOT_ATTR26 = k.LOT_ATTR26,
                    LOT_ATTR27 = k.LOT_ATTR27,
                    LOT_ATTR28 = k.LOT_ATTR28,
                    LOT_ATTR29 = k.LOT_ATTR29,
                    LOT_ATTR30 = k.LOT_ATTR30,
                    FACTORY_CODE = k.FACTORY_CODE,
                    STORAGE_LOCATION = k.STORAGE_LOCATION,
                    LPN_ID = k.LPN_ID,
                    RECEIVED_QTY = g.Value.Count,
                    EXTERNAL_LOT = k.EXTERNAL_LOT,

                    VENDOR_ID = k.VENDOR_ID,

                    RECEIPT_ID = k.RECEIPT_ID,
                    RECEIPT_LINE_ID = k.RECEIPT_LINE_ID,
                    OWNER_ID = line.OWNER_ID,
                    SKU_ID = k.SKU_ID,
                    SKU_NAME = k.SKU_NAME,
                    GUID = guid,
                    PACK_ID = line.PACK_ID,
                    UOM_ID = line.UOM_ID,
                    EA_UOM_ID = line.EA_UOM_ID,
                    PACK_QTY = line.PACK_QTY,

                    RECEIPT_DATE = produceDate,
                });
                // Mutates the caller's serial rows: a missing SERIAL_GUID is filled in, an
                // existing one is kept, and every row gets its group's GUID as RDH_GUID.
                foreach (var l in g.Value)
                {
                    if (string.IsNullOrEmpty(l.SERIAL_GUID))
                    {
                        l.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    }

                    l.RDH_GUID = guid;
                }
            }

            return receiptDetailList;
        }
        
        /// <summary>
        /// 删除序列号: the shipping serial records of the order and SKU with the given serial numbers
        /// </summary>
        public void DeleteShippingSerial(List<string> serialList, string skuId, string orderId, IWmsWorkContext _unity)
        {
            // A null or empty list deletes nothing and skips the commit.
            if (serialList == null || serialList.Count == 0)
            {
                return;
            }
            // Rows must match the order, the SKU and one of the serial numbers, so serials of
            // other SKUs on the same order are untouched.
            _unity.Resolve<CrudRepositoryBase>().Delete<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == orderId && n.SKU_ID == skuId && serialList.Contains(n.SERIAL_NO));
            // The unit of work is committed right after the delete, inside this call.
            _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// Returns the serial numbers a scan may ship for this order and SKU, or throws a
        /// BusinessException. For serial-managed SKUs the barcode is expanded and then checked in
        /// this order: not yet packed, within the picked quantity not yet covered by serials, and
        /// accepted by the rule's shipping type. checkType is only passed through, to choose
        /// between the scan and shipping check flags.
        /// </summary>
        public List<string> CheckSerialShip(string skuId, string ownerId, string serialNum, string orderType,
          string skuProperty, IWmsWorkContext _unity, string orderId, string checkType = "RF")
        {
            List<string> analyzeSerialList = new List<string>();//可分配出来的序列号集合
            CrudRepositoryBase crudRepository = _unity.Resolve<CrudRepositoryBase>();

            // The SKU rule is looked up by owner and SKU, and a missing rule throws before any
            // other check.
            var skuset = crudRepository.GetByID<sku_rule>(ownerId, skuId);
            if (skuset == null)
            {
                throw new BusinessException(string.Format(R("BaseInfoService_000031"), ownerId, skuId));
            }
            if (skuset.IS_SERIAL == "Y")
            {
                // A serial-managed SKU needs a serial rule, because its id drives the
                // shipping-type check below.
                if (string.IsNullOrEmpty(skuset.SERIAL_RULE_ID))
                {
                    throw new BusinessException(string.Format(R("BaseInfoService_000032"), ownerId, skuId));
                }
                //获取条码解析后的序列号
                analyzeSerialList = GetSerialByBarcode(ownerId, skuId, serialNum).SERIAL_NO_LIST;
                // A barcode that yields no serials is rejected in the else branch, with the raw
                // scan in the message.
                if (analyzeSerialList.Any())
                {
                    //判断序列号是否已经出库
                    var hasshipserial = crudRepository.GetQueryableByQuery<shipping_serial_detail_history>(
                            n => analyzeSerialList.Contains(n.SERIAL_NO) && n.SHIPPING_ORDER_ID.Equals(orderId) && n.SKU_ID.Equals(skuId) && !string.IsNullOrEmpty(n.SDH_GUID), false)
                        .ToList();//历史装箱不能用有没出库来判断，出库后会删除序列号

                    // Serials that already carry an SDH_GUID on this order and SKU count as
                    // packed, and all of them are listed in one error.
                    if (hasshipserial.Count > 0)
                    {
                        var repeatSerialNoStr = string.Join(",", hasshipserial.Select(n => n.SERIAL_NO).ToList());
                        throw new BusinessException(
                            string.Format(R("BaseInfoService_000033"), orderId, skuId, repeatSerialNoStr));
                    }

                    // The pick-detail filter is built from the ORDER_STATUS_SC values Cancelled
                    // and Closed, then extended with SKU_ID; the compiled expression is applied in
                    // memory below.
                    var fillterPeading = new List<object[]>();
                    fillterPeading.Add(new object[] { "ORDER_STATUS_SC", CommonStatus.Cancelled });
                    fillterPeading.Add(new object[] { "ORDER_STATUS_SC", CommonStatus.Closed });
                    var where = CommonMethod.ScreenListWhere<shipping_pick_detail>(null, fillterPeading, false);

                    var lotList = new List<string>();
                    var filterList = new List<object[]>();
                    filterList.Add(new object[] { "SKU_ID", skuId });
                    where = CommonMethod.ScreenListWhere<shipping_pick_detail>(where, filterList, true, false);
                    //判断批属性与批
                    if (!string.IsNullOrEmpty(skuProperty))
                    {
                        // When a SKU property is given, only lots carrying that property count
                        // toward the picked quantity, and finding no such lot is an error.
                        lotList = CommonMethod.GetLotListByLotAttribute(new List<string>() { skuId }, new LotAttributeDTO() { SKU_PROPERTY = skuProperty }, unity);

                        if (lotList.Count == 0)
                        {
                            throw new BusinessException(R("BaseInfoService_000034"));
                        }
                    }
                    // Sums PICKED_QTY over the order's pick lines that pass the filter, have
                    // PICKED_QTY above zero and, when a property is given, sit on a matching lot.
                    // The OrderBy does not change the sum.
                    var pikcNum = crudRepository.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId, true, false).Where(where.Compile()).Where(w => w.PICKED_QTY > 0 && (string.IsNullOrEmpty(skuProperty) || lotList.Contains(w.LOT))).OrderBy(o => o.PICKED_QTY).ToList().Sum(s => s.PICKED_QTY);//pick_detail不分QTY 和PICKED_QTY 
                    // Serials already recorded for this order, SKU and property but not yet
                    // packed. Ones in this scan are excluded so a rescan is not counted twice.
                    var pickserial =
                       crudRepository.GetQueryableByQuery<shipping_serial_detail_history>(
                           d => d.SHIPPING_ORDER_ID == orderId && d.SKU_PROPERTY.Equals(skuProperty) && d.SKU_ID.Equals(skuId) && string.IsNullOrEmpty(d.SDH_GUID) && !analyzeSerialList.Contains(d.SERIAL_NO), false).ToList();
                    // Remaining room for new serials: with 10 picked and 7 unpacked serials
                    // recorded, this is 3. Scanning 4 then throws because 4 > 3, while scanning 3
                    // passes.
                    var diffnum = pikcNum - pickserial.Count;
                    if ((decimal)analyzeSerialList.Count > diffnum)
                    {
                        throw new BusinessException(string.Format(R("BaseInfoService_000035"), analyzeSerialList.Count, Convert.ToInt32(diffnum!.Value)));
                    }
                    //判断序列号是否按顺序扫描
                    var checkserialrule = checkSerialRuleShip(
                        analyzeSerialList, skuset.SERIAL_RULE_ID.ToString(), orderType, skuProperty, _unity, checkType);
                    // A non-empty message from the rule check aborts the scan.
                    if (!string.IsNullOrEmpty(checkserialrule))
                    {
                        throw new BusinessException(checkserialrule);
                    }
                }
                else
                {
                    throw new BusinessException(string.Format(R("BaseInfoService_000030"), serialNum));
                }
            }
            else
            {
                //不启用序列号的直接传单据指定的序列号进来过验证
                analyzeSerialList.Add(serialNum);
            }
            // The list holds either the parsed serials or, for a SKU without serial management,
            // the single raw scan.
            return analyzeSerialList;
        }

        /// <summary>
        /// Checks scanned serials against the shipping type of the serial rule for the order type, as
        /// SerialService does (CheckSerialRuleShippingTypeSkuProperty / ReceivingRecord): the SKU property
        /// must be one the type lists, and when the type asks for a receiving record (RF: scan check,
        /// otherwise shipping check) every serial must be in serial stock with status 10. Returns the
        /// error message, empty when the check passed.
        /// </summary>
        private string checkSerialRuleShip(List<string> serials, string serialRuleId, string orderType, string skuProperty, IWmsWorkContext unity, string checkType)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Only the first shipping type for this rule and order type is used; when none is
            // configured, every serial passes.
            var shippingType = crud.GetByQuery<serial_rule_shipping_type>(t => t.RULE_ID == serialRuleId && t.ORDER_TYPE_SC == orderType).FirstOrDefault();
            if (shippingType == null)
            {
                return string.Empty;
            }
            // The type's SKU_PROPERTY is a comma-separated list, so A,B rejects property C. An
            // empty list or an empty property skips this check.
            if (!string.IsNullOrEmpty(shippingType.SKU_PROPERTY) && !string.IsNullOrEmpty(skuProperty) && !shippingType.SKU_PROPERTY.Split(',').Contains(skuProperty))
            {
                return C.R($"货品属性[{skuProperty}]和序列号出库类型货品属性[{shippingType.SKU_PROPERTY}]不匹配");
            }
            // The receiving-record check runs only when the rule asks for it and the flag for the
            // caller's context is on: IS_SCAN_CHECK when checkType is RF, IS_SHIPPING_CHECK for
            // any other value.
            if (shippingType.IS_RECEIVING_RECORD_CHECK == "Y" && (checkType == "RF" ? shippingType.IS_SCAN_CHECK == "Y" : shippingType.IS_SHIPPING_CHECK == "Y"))
            {
                // Stock serials are matched on SERIAL_NO alone, without SKU or owner.
                var invSerials = crud.GetByQuery<inv_serial>(n => serials.Contains(n.SERIAL_NO));
                var missing = serials.Except(invSerials.Select(n => n.SERIAL_NO)).ToList();
                // Serials absent from stock are checked before status, so a list with both
                // problems reports only the missing ones.
                if (missing.Count > 0)
                {
                    return string.Format(C.R("Processor_Serial_000050"), string.Join(",", missing));
                }
                var illegal = invSerials.Where(n => !n.SERIAL_STATUS.Equals(10)).Select(n => n.SERIAL_NO).ToList();
                if (illegal.Count > 0)
                {
                    return string.Format(C.R("Processor_Serial_000051"), string.Join(",", illegal));
                }
            }
            return string.Empty;
        }
    }
}
