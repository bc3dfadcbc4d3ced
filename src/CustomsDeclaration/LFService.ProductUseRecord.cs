/*
 * Reads and records product-use (pick-up) data for pallets, identified by LPN, in a customs
 * declaration flow. SearchShippingDetailHistoryByLpn first refuses a pallet that already has a use
 * record, using CheckProductUseRecordByLpnID. It then looks for lines on "UB" orders in three
 * places in turn: shipping history, then the pick list, then available inventory.
 * SaveProductUseRecord writes at most one record per LPN by repeating the same check under a lock.
 * Two page-query helpers wrap receipt rows, or derive a pallet stock quantity, as anonymous
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework.Core.NetCore;
using SCM.WMS7.DTO.CustomsDeclaration.NORVERIA;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LFService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.ILFService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// Returns rows as ShippingDetailHistoryEditDTO whichever source supplies them, with
        /// VENDOR_ID replaced by the vendor's name or an empty string.
        /// </summary>
        public List<ShippingDetailHistoryEditDTO> SearchShippingDetailHistoryByLpn(string Tolpn)
        {
            // CheckProductUseRecordByLpnID returns false when a use record exists, so a pallet
            // already recorded stops here with an exception.
            if (this.CheckProductUseRecordByLpnID(Tolpn) == false)
            {
                throw new Exception("此托盘已经领用，不能重复领用");
            }
            // Newest history rows first; only rows with this destination LPN and status code 60
            // are kept.
            var shipping_detail_historys = _repo.GetQueryableByQuery<shipping_detail_history>(n => n.TO_LPN_ID == Tolpn
                   && n.ORDER_STATUS_SC == 60).OrderByDescending(d => d.CREATED_DATE).ToList();
            var orderIds = shipping_detail_historys.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Narrows the distinct order IDs to orders whose type code is "UB", and the next line
            // drops history rows of any other order.
            orderIds = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_TYPE_SC == "UB").Select(n => n.SHIPPING_ORDER_ID).ToList();
            shipping_detail_historys = shipping_detail_historys.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

            // Falls back to the pick list when no history row survives the "UB" filter.
            if (shipping_detail_historys == null || shipping_detail_historys.Any() == false)
            {
                var result = new List<ShippingDetailHistoryEditDTO>();
                // The pick list is matched on LPN_ID rather than TO_LPN_ID, and LPN_ID fills both
                // fields of the DTO below.
                var shippings = _repo.GetQueryableByQuery<v_shipping_pick_list>(d => d.LPN_ID == Tolpn).ToList();
                orderIds = shippings.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                orderIds = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_TYPE_SC == "UB").Select(n => n.SHIPPING_ORDER_ID).ToList();
                shippings = shippings.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                if (shippings.Any())
                {
                    // Only non-empty vendor IDs go into the vendor lookup; rows without one get an
                    // empty vendor name.
                    var vendroIDs1 = shippings.FindAll(d => { return !string.IsNullOrEmpty(d.VENDOR_ID); }).Select(d => { return d.VENDOR_ID; });
                    var vendorInfos1 = _repo.GetQueryableByQuery<vendor>(n => vendroIDs1.Contains(n.VENDOR_ID));
                    shippings.ForEach(d =>
                    {
                        result.Add(new ShippingDetailHistoryEditDTO()
                        {
                            SKU_ID = d.SKU_ID,
                            SKU_NAME = d.SKU_NAME,
                            SHIPPED_QTY = d.ALLOCATED_QTY + d.PICKED_QTY,
                            LPN_ID = d.LPN_ID,
                            TO_LPN_ID = d.LPN_ID,
                            OWNER_ID = d.OWNER_ID,
                            EXTERNAL_LOT = d.EXTERNAL_LOT,
                            VENDOR_ID = vendorInfos1 == null || vendorInfos1.Any() == false ? "" : vendorInfos1.FirstOrDefault(v => v.VENDOR_ID == d.VENDOR_ID)?.VENDOR_NAME ?? "",
                            LOT_ATTR04 = d.LOT_ATTR04
                        });
                    });
                    return result;
                }
                else
                {
                    // Last fallback: inventory on this LPN with a positive available quantity; if
                    // there is none the method throws.
                    var results = _repo.GetQueryableByQuery<vinventory>(d => d.LPN_ID == Tolpn && d.AVAILABLE_QTY > 0).ToList();
                    if (results == null || results.Any() == false)
                    {
                        throw new Exception("未找到符合条件的数据，请重试！");
                    }
                    var vendroIDs1 = results.FindAll(d => { return !string.IsNullOrEmpty(d.VENDOR_ID); }).Select(d => { return d.VENDOR_ID; });
                    var vendorInfos1 = _repo.GetQueryableByQuery<vendor>(n => vendroIDs1.Contains(n.VENDOR_ID));
                    results.ForEach(d =>
                    {
                        result.Add(new ShippingDetailHistoryEditDTO()
                        {
                            SKU_ID = d.SKU_ID,
                            SKU_NAME = d.SKU_NAME,
                            SHIPPED_QTY = d.AVAILABLE_QTY!.Value,
                            LPN_ID = d.LPN_ID,
                            TO_LPN_ID = d.LPN_ID,
                            OWNER_ID = d.OWNER_ID,
                            EXTERNAL_LOT = d.EXTERNAL_LOT,
                            VENDOR_ID = vendorInfos1 == null || vendorInfos1.Any() == false ? "" : vendorInfos1.FirstOrDefault(v => v.VENDOR_ID == d.VENDOR_ID)?.VENDOR_NAME ?? "",
                            LOT_ATTR04 = d.LOT_ATTR04
                        });
                    });

                }
                return result;

            }
            // History rows are copied by the shared AutoMapper configuration; the vendor ID is
            // then swapped for the vendor name in place.
            List<ShippingDetailHistoryEditDTO> listResult = WmsAutoMapper.Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryEditDTO>>(shipping_detail_historys);
            var vendroIDs = listResult.FindAll(d => { return !string.IsNullOrEmpty(d.VENDOR_ID); }).Select(d => { return d.VENDOR_ID; });
            var vendorInfos = _repo.GetQueryableByQuery<vendor>(n => vendroIDs.Contains(n.VENDOR_ID));
            listResult.ForEach(d =>
            {
                d.VENDOR_ID = vendorInfos == null || vendorInfos.Any() == false ? "" : vendorInfos.FirstOrDefault(v => v.VENDOR_ID == d.VENDOR_ID)?.VENDOR_NAME ?? "";
            });

            return listResult;
        }

        public bool CheckProductUseRecordByLpnID(string lpnID)
        {
            // True means no use record exists yet for the LPN, that is, the pallet is still free
            // to record.
            return _repo.Get<norveria_productuse_record>(d => d.LPN_ID == lpnID) == null;
        }

        public void SaveProductUseRecord(norveriaProductUseRecordEditDTO recordDTO)
        {
            // Check and insert run under one lock, so two saves through the same lock object
            // cannot both pass the check and insert duplicates for one LPN.
            lock (_lock)
            {
                // When a record already exists the call returns silently without an error.
                if (this.CheckProductUseRecordByLpnID(recordDTO.LPN_ID))
                {
                    norveria_productuse_record record = new norveria_productuse_record();
                    WmsAutoMapper.Mapper.Map(recordDTO, record);
                    // The ID is a new GUID string, set after mapping so it is not taken from the
                    // DTO.
                    record.ID = Guid.NewGuid().ToString();
                    this.AutoFillModelData(record);
                    _repo.Insert(record);
                    _unitofWork.Commit(true);
                }
            }
        }

        public List<object> GetReceiptDetailByQuery(SearchParameters search)
        {
            var tableData = _repo.GetByPage<v_receipt_detail_list>(search).ToList();
            var finalResult = new List<object>();
            tableData.ForEach(d =>
            {
                // Each row is wrapped with a fixed StockQty of 0; no stock is computed here.
                finalResult.Add(new { failedLpn = d, StockQty = 0 });
            });
            return finalResult;
        }

        public object GetReceiptDetailLpnByQuery(SearchParameters search)
        {
            var tableData = _repo.GetByPage<receipt_detail_lpn>(search).ToList();
            if (tableData != null && tableData.Count > 0)
            {
                // Only the first row of the page is used for both values.
                var palletized_qty = tableData.FirstOrDefault().PALLETIZED_QTY;//托码量
                var pack_qty = tableData.FirstOrDefault().PACK_QTY;//箱规
                // Stock quantity is pallet quantity divided by pack quantity, e.g. 120 and 12 give
                // 10; it is null if either value is null.
                var tempValue = palletized_qty != null && pack_qty != null ? palletized_qty / pack_qty : null;
                return new { StockQty = tempValue };
            }
            // An empty page gives a StockQty of 0 rather than null.
            return new { StockQty = 0 };
        }

    }
}
