/*
 * Checks imported shipping order detail rows against the order lines already stored for the same
 * orders, collecting every problem rather than stopping at the first one. CheckOrderDetailLotattr
 * compares each row's location, LPN, case, vendor, lot attributes, SKU property, external lot and
 * dates with each stored line and its lot record. CheckOrderDetailShipQty limits the total
 * imported ship quantity per order and SKU to the ordered quantity plus the SKU surplus factor,
 * less quantity already in progress. Both load their data once for the given order ids, append
 * [row, message] pairs to the shared errorList, and then pass that list to CheckErrorMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Applications.Extensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.RF;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.Applications.DataAccess;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService.Shipping;
using Quantum.FrameWorkCore.Fsm;
using SCM.WMS7.Controller.Common.Aspect;
using Newtonsoft.Json;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// Reports a conflict only when both the stored value and the imported value are present
        /// and they differ, so a blank on either side never produces an error. Each error entry is
        /// a two-item list holding the import row and a localized message. That message is
        /// formatted with the order id, the SKU and the conflicting imported value.
        /// </summary>
        private void CheckOrderDetailLotattr(List<ShippingOrderDetailImportDTO> ImporData, List<string> orderids, List<object> errorList)
        {
            // Order lines and lot records are fetched once for all order ids and then filtered in
            // memory for each import row, rather than queried row by row.
            var orderdetails = this._crud.GetByQuery<shipping_order_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true, false);
            var lotattrList = this._crud.GetByQuery<shipping_detail_lot>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true, false);
            foreach (var item in ImporData)
            {
                // Matching uses only order id and SKU, so a row is checked against every stored
                // line of that SKU. If two lines disagree with it, the row gets two errors for the
                // same field.
                var detaillist = orderdetails.Where(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.SKU_ID == item.SKU_ID).ToList();
                foreach (var od in detaillist)
                {
                    // A line without a lot record gets an empty shipping_detail_lot, so every lot
                    // attribute, SKU property, external lot and date check below is skipped for
                    // it.
                    var attr = lotattrList.Where(q => q.SHIPPING_ORDER_ID == od.SHIPPING_ORDER_ID && q.LINE_ID == od.LINE_ID).FirstOrDefault() ?? new shipping_detail_lot();
                    // Location and vendor treat only null or empty as unset, unlike LPN and case
                    // below.
                    if (!string.IsNullOrEmpty(od.LOC) && !string.IsNullOrEmpty(item.LOC) && od.LOC != item.LOC)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000425"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOC) });
                    }
                    // For LPN and case, the literal "N/A" counts as unset on both sides, so "N/A"
                    // against "L1" is not a conflict.
                    if (!string.IsNullOrEmpty(od.LPN_ID) && od.LPN_ID != "N/A" && !string.IsNullOrEmpty(item.LPN_ID) && item.LPN_ID != "N/A" && od.LPN_ID != item.LPN_ID)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000426"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LPN_ID) });
                    }
                    if (!string.IsNullOrEmpty(od.CASE_ID) && od.CASE_ID != "N/A" && !string.IsNullOrEmpty(item.CASE_ID) && item.CASE_ID != "N/A" && od.CASE_ID != item.CASE_ID)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000427"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.CASE_ID) });
                    }
                    if ( !string.IsNullOrEmpty(od.VENDOR_ID) && !string.IsNullOrEmpty(item.VENDOR_ID) && od.VENDOR_ID != item.VENDOR_ID)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000428"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.VENDOR_ID) });
                    }
                    // Lot attributes 01 to 15, SKU property and external lot are read from the
                    // line's lot record, not from the order line itself.
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR01) && !string.IsNullOrEmpty(item.LOT_ATTR01) && attr.LOT_ATTR01 != item.LOT_ATTR01)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000429"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR01) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR02) && !string.IsNullOrEmpty(item.LOT_ATTR02) && attr.LOT_ATTR02 != item.LOT_ATTR02)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000430"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR02) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR03) && !string.IsNullOrEmpty(item.LOT_ATTR03) && attr.LOT_ATTR03 != item.LOT_ATTR03)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000431"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR03) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR04) && !string.IsNullOrEmpty(item.LOT_ATTR04) && attr.LOT_ATTR04 != item.LOT_ATTR04)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000432"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR04) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR05) && !string.IsNullOrEmpty(item.LOT_ATTR05) && attr.LOT_ATTR05 != item.LOT_ATTR05)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000433"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR05) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR06) && !string.IsNullOrEmpty(item.LOT_ATTR06) && attr.LOT_ATTR06 != item.LOT_ATTR06)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000434"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR06) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR07) && !string.IsNullOrEmpty(item.LOT_ATTR07) && attr.LOT_ATTR07 != item.LOT_ATTR07)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000435"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR07) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR08) && !string.IsNullOrEmpty(item.LOT_ATTR08) && attr.LOT_ATTR08 != item.LOT_ATTR08)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000436"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR08) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR09) && !string.IsNullOrEmpty(item.LOT_ATTR09) && attr.LOT_ATTR09 != item.LOT_ATTR09)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000437"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR09) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR10) && !string.IsNullOrEmpty(item.LOT_ATTR10) && attr.LOT_ATTR10 != item.LOT_ATTR10)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000438"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR10) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR11) && !string.IsNullOrEmpty(item.LOT_ATTR11) && attr.LOT_ATTR11 != item.LOT_ATTR11)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000439"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR11) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR12) && !string.IsNullOrEmpty(item.LOT_ATTR12) && attr.LOT_ATTR12 != item.LOT_ATTR12)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000440"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR12) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR13) && !string.IsNullOrEmpty(item.LOT_ATTR13) && attr.LOT_ATTR13 != item.LOT_ATTR13)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000441"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR13) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR14) && !string.IsNullOrEmpty(item.LOT_ATTR14) && attr.LOT_ATTR14 != item.LOT_ATTR14)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000442"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR14) });
                    }
                    if (!string.IsNullOrEmpty(attr.LOT_ATTR15) && !string.IsNullOrEmpty(item.LOT_ATTR15) && attr.LOT_ATTR15 != item.LOT_ATTR15)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000443"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.LOT_ATTR15) });
                    }
                    if (!string.IsNullOrEmpty(attr.SKU_PROPERTY) && !string.IsNullOrEmpty(item.SKU_PROPERTY) && attr.SKU_PROPERTY != item.SKU_PROPERTY)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000444"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.SKU_PROPERTY) });
                    }
                    if (!string.IsNullOrEmpty(attr.EXTERNAL_LOT) && !string.IsNullOrEmpty(item.EXTERNAL_LOT) && attr.EXTERNAL_LOT != item.EXTERNAL_LOT)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000445"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.EXTERNAL_LOT) });
                    }
                    // A date counts as unset when CommonMethod.GetDateTimeValue yields
                    // DateTime.MinValue. After that, the raw attr and item values are compared
                    // directly.
                    if (CommonMethod.GetDateTimeValue(attr.PRODUCE_DATE) != DateTime.MinValue && CommonMethod.GetDateTimeValue(item.PRODUCE_DATE) != DateTime.MinValue && attr.PRODUCE_DATE != item.PRODUCE_DATE)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000446"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.PRODUCE_DATE) });
                    }
                    if (CommonMethod.GetDateTimeValue(attr.EXPIRE_DATE) != DateTime.MinValue && CommonMethod.GetDateTimeValue(item.EXPIRE_DATE) != DateTime.MinValue && attr.EXPIRE_DATE != item.EXPIRE_DATE)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000447"), item.SHIPPING_ORDER_ID, item.SKU_ID, item.EXPIRE_DATE) });
                    }
                }
            }
            // errorList may already hold entries from earlier checks, and those are passed on
            // together with the ones added here.
            this.CheckErrorMsg(errorList);
        }
        /// <summary>
        /// Rejects import rows whose combined ship quantity for an order and SKU exceeds the
        /// remaining allowance computed from the stored lines.
        /// </summary>
        private void CheckOrderDetailShipQty(List<ShippingOrderDetailImportDTO> ImporData, List<string> orderids, List<object> errorList)
        {
            var orderdetails = this._crud.GetByQuery<shipping_order_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true, false);
            var ownerIDs = orderdetails.Select(s => s.OWNER_ID).Distinct().ToList();
            var skuids = orderdetails.Select(s => s.SKU_ID).Distinct().ToList();
            // SKUs are loaded for the owners and SKU ids found on the stored lines. The lookup
            // below, however, uses the import row's OWNER_ID, so a row whose owner is not among
            // them finds no SKU.
            var skulist = this._crud.GetByQuery<sku>(n => ownerIDs.Contains(n.OWNER_ID) && skuids.Contains(n.SKU_ID), true, false);
            foreach (var item in ImporData)
            {
                var sku = skulist.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).FirstOrDefault();
                var detaillist = orderdetails.Where(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.SKU_ID == item.SKU_ID).ToList();
                decimal? OrderQty = detaillist.Sum(s => s.ORDER_QTY);
                // A missing SKU or surplus factor counts as 0, so the ceiling is just the ordered
                // quantity. Example: ORDER_QTY 100 with SURPLUS_FACTOR 0.1 gives OverQty 110.
                decimal? OverQty = OrderQty + OrderQty * (sku?.SURPLUS_FACTOR).GetValueOrDefault();
                // Continuing the example, a line with ALLOCATED_QTY 30, PICKED_QTY 10 and
                // SHIPPED_QTY 5 gives DeliveredQty 15, so MaxQty is 110 - 15 = 95.
                decimal? DeliveredQty = detaillist.Sum(s => s.ALLOCATED_QTY-s.PICKED_QTY-s.SHIPPED_QTY);
                decimal? MaxQty = OverQty - DeliveredQty;
                // All import rows with the same order and SKU are summed, so rows of 50 and 46
                // give ShipQty 96. Each of those rows is compared with that same total.
                decimal ShipQty = ImporData.Where(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.SKU_ID == item.SKU_ID).Sum(m=>m.SHIPPED_QTY);
                // With 96 > 95, every row in that order/SKU group is reported separately. If no
                // stored line matches, OrderQty and MaxQty are 0 and any positive quantity fails.
                if (ShipQty > MaxQty)
                {
                    // The message receives the order id, SKU, the allowed MaxQty and the summed
                    // ShipQty, so it shows the group total rather than this row's own quantity.
                    errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000448"), item.SHIPPING_ORDER_ID, item.SKU_ID, MaxQty, ShipQty) });
                }
            }
            this.CheckErrorMsg(errorList);
        }
    }
}
