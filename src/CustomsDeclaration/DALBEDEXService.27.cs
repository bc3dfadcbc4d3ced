/*
 * Reads warehouse data through the shared repository: shipping orders and their details, pick
 * details, inventory count lines, receipt lines and lot attribute codes. The direct-shipping
 * summary pages the order view, then loads every detail line of those orders and rolls them up by
 * SKU. The pick summary chains the waybill/customer order lookup into the pick detail lookup. Only
 * the count-line stamping method writes, editing loaded lines and then committing through the unit
 * of work.
 */
using SCM.WMS7.DTO.CustomsDeclaration.DALBEDEX;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using QCCommon = Quantum.FrameWorkCore.CommonModels;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        public List<DirectShippingOrderDetail> GetDirectShippingOrderDetail(DynamicSearch.SearchParameters queryparameters)
        {
            List<DirectShippingOrderDetail> result = new List<DirectShippingOrderDetail>();

            List<v_shipping_list> shippingorders = _repo.GetByPage<v_shipping_list>(queryparameters).ToList();
            // Only orders in the requested page are covered; duplicate order ids are removed
            // before the detail query.
            IEnumerable<string> orderIds = shippingorders.Select(a => a.SHIPPING_ORDER_ID).Distinct();
            List<v_shipping_detail_list> details = this._repo.GetByQuery<v_shipping_detail_list>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));
            // Groups across all selected orders, so one SKU on several orders yields a single row.
            foreach (var item in details.GroupBy(a => new { a.SKU_ID }))
            {
                // Name and produce date come from the first matching line only, even if other
                // lines of the SKU differ.
                v_shipping_detail_list detail = details.First(a => a.SKU_ID == item.Key.SKU_ID);

                decimal? orderQTY = details.Where(a => a.SKU_ID == item.Key.SKU_ID).Sum(a => a.ORDER_QTY);
                // Picked counts both picked and allocated quantity; a line where either is null
                // adds nothing to the sum. Example: lines (order 5, picked 2, allocated 1) and
                // (order 3, picked 1, allocated 0) give ORDER 8, PICKED 4, WAIT 4.
                decimal? pickedQTY = details.Where(a => a.SKU_ID == item.Key.SKU_ID).Sum(a => a.PICKED_QTY + a.ALLOCATED_QTY);
                result.Add(new DirectShippingOrderDetail() { SKU_ID = detail.SKU_ID, SKU_NAME = detail.SKU_NAME, PRODUCE_DATE = detail.PRODUCE_DATE, ORDER_QTY = orderQTY.Value, PICKED_QTY = pickedQTY.Value, WAIT_QTY = (orderQTY - pickedQTY).Value });
            }

            // Rows with the largest ordered quantity come first.
            return result.OrderByDescending(a => a.ORDER_QTY).ToList();
        }

        public object GetPickQtyAndPlatform(string waybillNo, string customerId)
        {
            object result = new object();
            List<v_shipping_list> shippingorders = GetShippingOrdersByWayNoAndCustomer(waybillNo, customerId);
            if (!shippingorders.Any())
            {
                // With no matching order the caller gets a bare object with no properties.
                return result;
            }
            List<string> orderIds = shippingorders.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_pick_detail> detail = GetPickDetails(orderIds);
            // Waybill, platform (SO_UDF15) and trailer are read from the first matched order;
            // quantity and LPNs cover all matched orders.
            result = new
            {
                PickedQty = detail.Sum(a => a.PICKED_QTY + a.ALLOCATED_QTY),
                WaybillNo = shippingorders.First().WAYBILL_NO,
                Platform = shippingorders.First().SO_UDF15,
                Trailer = shippingorders.First().TRAILER_NUMBER,
                Lpns = detail.Select(a => a.LPN_ID).Distinct()
            };
            return result;
        }

        public List<vinv_lot_loc_lpn_case> GetInvByLpn(string lpnId)
        {
            return this._repo.GetByQuery<vinv_lot_loc_lpn_case>(a => a.LPN_ID == lpnId);
        }

        public List<shipping_pick_detail> GetPickDetails(List<string> orderIds)
        {
            return this._repo.GetByQuery<shipping_pick_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID));
        }

        public List<v_shipping_list> GetShippingOrdersByWayNoAndCustomer(string waybillNo, string customerId)
        {
            return _repo.GetByQuery<v_shipping_list>(s => s.CUSTOMER_ID == customerId && s.WAYBILL_NO == waybillNo);
        }

        public bool CheckInvCountIsAllSubmit(string id)
        {
            // A count is treated as fully submitted only when none of its lines has a status below
            // 30; a count with no lines returns true.
            var details = _repo.GetByQuery<inv_count_detail>(a => id == a.INVCOUNT_ID).FindAll(d => d.INVCOUNT_STATUS_SC < 30);
            if (details != null && details.Count > 0)
                return false;
            else
                return true;
        }

        public void SetUserInvCountDetail(string InvCountId, List<decimal> LineIDs)
        {
            var details = _repo.GetByQuery<inv_count_detail>(a => InvCountId == a.INVCOUNT_ID);
            // A null or empty LineIDs list stamps every line of the count.
            if (LineIDs != null && LineIDs.Count > 0)
            {
                details = details.FindAll(d => LineIDs.Contains(d.LINE_ID));
            }
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            details.ForEach(d =>
            {
                // Appends to a comma-separated list, adding the comma only when the field already
                // has text, e.g. "amy" becomes "amy,bob".
                d.IC_DUDF3 = d.IC_DUDF3 + ((!string.IsNullOrEmpty(d.IC_DUDF3)) ? "," : "") + LoginUser?.UserName;
                // The timestamp list is appended in the same step as the user list, so entries
                // stay paired by position.
                d.IC_DUDF4 = d.IC_DUDF4 + ((!string.IsNullOrEmpty(d.IC_DUDF4)) ? "," : "") + dateStr;
            });
            // One commit is made after every selected line has been edited.
            _unitofWork.Commit(true);
        }

        public List<v_receipt_detail_list> GetReceiptDetailList(string receiptID)
        {
            return this._repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_ID == receiptID);
        }

        public List<receipt_detail_lpn> GetReceiptDetailLpnList(string receiptID)
        {
            return this._repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_ID == receiptID);
        }

        public List<lot_attribute_code> GetLotAttributeCodeList(string code)
        {
            return this._repo.GetByQuery<lot_attribute_code>(d => d.GROUP_ID == code);
        }
    }
}
