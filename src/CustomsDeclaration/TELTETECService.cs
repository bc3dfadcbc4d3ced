/*
 * Builds result DTOs for receipt lines and shipping orders. Each method first reads a page of rows
 * through the repository, then enriches every row with aggregates taken from a second query.
 * Receipt lines get their received quantity summed from history records. Shipping orders get
 * counts of distinct picked and shipped LPNs. The related rows for the whole page are loaded in
 * one query and then grouped in memory per row. An empty page yields an empty list.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.DTO.Dicts;
using SCM.WMS7.DTO.StockTransactionManagement;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Auditing;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Rule;
using SCM.WMS7.Service.Unity;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility;
using m = Quantum.FrameWorkCore.EFEx.AutoMapperTool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class TELTETECService : AppServiceBase
    {
        private CrudRepositoryBase _repo;
        /// <summary>
        /// 获取收货单操作历史记录 
        /// </summary>
        public List<ReceiptHistoryResponseDTO> GetReceiptHistoryInfo(SearchParameters Search)
        {

            List<ReceiptHistoryResponseDTO> list = new List<ReceiptHistoryResponseDTO>();
            List<receipt_detail> items = _repo.GetByPage<receipt_detail>(Search, "", true).ToList();
            if (StringHelper.IsEmpty(items))
                return list;





            // History is queried only for the first row's receipt id, combined with every line id
            // on the page, in a single round trip.
            var receiptId = items.First().RECEIPT_ID;
            var lineIds = items.Select(x => x.LINE_ID).ToList();
            var logs = _repo.GetByQuery<receipt_detail_history>(x => x.RECEIPT_ID == receiptId && lineIds.Contains(x.RECEIPT_LINE_ID)).ToList();




            // If no history is found, the method returns an empty list even though detail lines
            // were read, so callers get no rows rather than rows with zero quantity.
            if (StringHelper.IsEmpty(logs))
                return list;

            foreach (var detail in items)
            {
                var dto = new ReceiptHistoryResponseDTO();
                dto.Extend(detail);
                // Sum over nullable quantities skips nulls and yields 0 for a line with no
                // matching history, so Value is always defined. For example, history rows of 3,
                // null and 2 give 5.
                dto.RECEIVED_QTY = logs.Where(x => x.RECEIPT_LINE_ID == detail.LINE_ID).Sum(x => x.RECEIVED_QTY).Value;
                list.Add(dto);
            }


            return list;
        }

        #region 出库单查询列表

        public List<ShippingOrderExtendQueryDTO> GetShippingOrderQueryList(SearchParameters search, string mercyType = null, bool isCheckPriority = false, string sqlWhere = null)
        {
            List<ShippingOrderExtendQueryDTO> list = new List<ShippingOrderExtendQueryDTO>();
            List<v_shipping_list> items = _repo.GetByPage<v_shipping_list>(search, "", true).ToList();
            if (!StringHelper.IsEmpty(items))
            {
                var shippingOrderIds = items.Select(x => x.SHIPPING_ORDER_ID).ToList();
                // Both LPN lists are loaded once for all orders on the page and filtered per order
                // in the loop. Only rows with a positive picked or shipped quantity are included.
                var pickLpns = _repo.GetByQuery<shipping_pick_detail>(x => x.PICKED_QTY > 0 && shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => new { SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID, LPN_ID = x.LPN_ID }).ToList();
                var executedLpns = _repo.GetByQuery<shipping_detail_history>(x => x.SHIPPED_QTY > 0 && shippingOrderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => new { SHIPPING_ORDER_ID = x.SHIPPING_ORDER_ID, LPN_ID = x.LPN_ID }).ToList();







                foreach (var item in items)
                {
                    var dto = new ShippingOrderExtendQueryDTO();
                    dto.Extend(item);
                    dto = dto.ToConvertValue<ShippingOrderExtendQueryDTO>();
                    // After conversion, missing dates show up as MinValue. They are set to null so
                    // consumers see no date instead of year 1.
                    if (dto.REQUEST_SHIP_DATE == DateTime.MinValue)
                        dto.REQUEST_SHIP_DATE = null;
                    if (dto.ACTUAL_SHIP_DATE == DateTime.MinValue)
                        dto.ACTUAL_SHIP_DATE = null;
                    if (dto.REQUEST_ARRIVAL_DATE == DateTime.MinValue)
                        dto.REQUEST_ARRIVAL_DATE = null;
                    // Counts distinct LPN ids per order. For example, pick rows carrying LPNs A, A
                    // and B give a pick count of 2, and the shipped count is built the same way
                    // from history rows.
                    dto.LPN_PICK_COUNT = pickLpns.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Select(x => x.LPN_ID).Distinct().Count();
                    dto.LPN_SHIPPING_COUNT = executedLpns.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).Select(x => x.LPN_ID).Distinct().Count();
                    list.Add(dto);
                }
            }
            return list;
        }
        #endregion
    }
}
