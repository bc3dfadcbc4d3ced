/*
 * Builds read-only views for customs declaration screens from inventory, shipping and receipt data
 * read through the shared _repo. The in-stock query loads pick details, shipping list rows and LPN
 * records for all the given inventory lines in three batch queries. It then filters those
 * in-memory lists for each group instead of querying once per row. The two receipt summaries
 * return the same shape: a distinct list of unreceived lines plus totals for planned and received
 * quantity and LPN counts. Two small lookups read one receipt-detail LPN row or one LPN by key.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Entity;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IService.IYLYNService, IAppService
    {
        /// <summary>
        /// 根据条件查询,在库列表
        /// </summary>
        /// <returns></returns>
        public List<object> GetInvQueryList(List<vinventory> invs)
        {
	
            // The distinct LPN ids drive all three batch queries below, so each group can later be
            // filtered in memory.
            var lpnIDList = invs.Select(d=>d.LPN_ID).Distinct();
            // Only pick details that still hold an allocated or picked quantity are loaded, so
            // rows with both at zero never add trailer numbers.
            var allspd = _repo.GetByQuery<shipping_pick_detail>(p => lpnIDList.Contains(p.LPN_ID) && (p.ALLOCATED_QTY > 0 || p.PICKED_QTY > 0), true, false);
            var shippingOrderIDList = allspd.Select(d => d.SHIPPING_ORDER_ID);
            // Shipping list rows are matched through the shipping orders of those pick details,
            // and they supply TRAILER_NUMBER for TRANS_NUM.
            var allsll = _repo.GetByQuery<v_shipping_list>(p => shippingOrderIDList.Contains(p.SHIPPING_ORDER_ID), true, false);
            var alllpn = _repo.GetByQuery<lpn>(p => lpnIDList.Contains(p.LPN_ID), true, false);
            List<object> result = new List<object>();


            // Each group becomes one output row, and inventory lines that share SKU, lot
            // attributes, LPN, produce date, property and location have their quantities summed.
            foreach (var gr in invs
                .GroupBy(d => new
                {
                    d.SKU_ID,
                    d.SKU_NAME,
                    d.LOT_ATTR02,
                    d.LOT_ATTR03,
                    d.LOT_ATTR04,
                    d.LOT_ATTR06,
                    d.LOT_ATTR07,
                    d.LPN_ID,
                    d.PRODUCE_DATE,
                    d.SKU_PROPERTY,
                    d.LOC

                }))
            {
                // The checks below run in order, and each later match overwrites the status, so
                // the last true check wins. Hold beats picked, picked beats allocated, and a group
                // whose sums are all zero keeps the empty string. Example: available 5, allocated
                // 3, picked 0 and hold 0 gives 在库, then 分配, then 部分分配.
                string inventoryStatusCode = "";
                //在库
                if (gr.Sum(d => d.AVAILABLE_QTY) > 0)
                {
                    inventoryStatusCode = "在库";
                }
                //分配值    状态码
                if (gr.Sum(d => d.ALLOCATED_QTY) > 0)
                {
                    inventoryStatusCode = "分配";

                }
                //部分分配
                if (gr.Sum(d => d.AVAILABLE_QTY) > 0)
                {

                    if (gr.Sum(d => d.ALLOCATED_QTY) > 0)
                    {
                        inventoryStatusCode = "部分分配";

                    }
                }
                //拣货
                if (gr.Sum(d => d.PICKED_QTY) > 0)
                {
                    inventoryStatusCode = "拣货";
                }
                //部分拣货
                if (gr.Sum(d => d.AVAILABLE_QTY) > 0)
                {

                    if (gr.Sum(d => d.PICKED_QTY) > 0)
                    {
                        inventoryStatusCode = "部分拣货";

                    }
                }
                //冻结

                if (gr.Sum(d => d.HOLD_QTY) > 0)
                {
                    inventoryStatusCode = "冻结";
                }
                // Allocated and picked details are matched by LPN and SKU only, not by lot or
                // location, so every group on the same LPN and SKU gets the same trailer numbers.
                var sls = allspd.FindAll(d => d.LPN_ID == gr.Key.LPN_ID && d.SKU_ID == gr.Key.SKU_ID && d.ALLOCATED_QTY > 0);
                var assls = sls.Select(a => a.SHIPPING_ORDER_ID);
                var slss = allsll.FindAll(d => assls.Contains(d.SHIPPING_ORDER_ID));
                var ps = allspd.FindAll(d => d.LPN_ID == gr.Key.LPN_ID && d.SKU_ID == gr.Key.SKU_ID && d.PICKED_QTY > 0);
                var psshippingIDS = ps.Select(a => a.SHIPPING_ORDER_ID);
                var pss = allsll.FindAll(d => psshippingIDS.Contains(d.SHIPPING_ORDER_ID));
                var lpnInfo = alllpn.FirstOrDefault(d => d.LPN_ID == gr.Key.LPN_ID);
                // Trailer numbers are de-duplicated and joined with "-", and no match gives an
                // empty string.
                var ShippingOrdersString = slss == null || slss.Count == 0 ? "" : string.Join("-", slss.Select(d => d.TRAILER_NUMBER).Distinct());
                var ShippingOrdersString2 = pss == null || pss.Count == 0 ? "" : string.Join("-", pss.Select(d => d.TRAILER_NUMBER).Distinct());
                // TRANS_NUM appends the picked string directly after the allocated one with no
                // separator, and it is blanked for the 在库 and 冻结 statuses. LPN_UDF1 is null when
                // no LPN record matches.
                result.Add(new
                {
                    gr.Key.SKU_ID,
                    gr.Key.SKU_NAME,
                    gr.Key.LOT_ATTR02,
                    gr.Key.LOT_ATTR03,
                    gr.Key.LOT_ATTR04,
                    gr.Key.LOT_ATTR06,
                    gr.Key.LOT_ATTR07,
                    gr.Key.LPN_ID,
                    INV_QTY = gr.Sum(d => d.INV_QTY),
                    HOLD_QTY = gr.Sum(d => d.HOLD_QTY),
                    ALLOCATED_QTY = gr.Sum(d => d.ALLOCATED_QTY),
                    PICKED_QTY = gr.Sum(d => d.PICKED_QTY),
                    INVSTATUS = inventoryStatusCode,
                    lpnInfo?.LPN_UDF1,
                    gr.Key.PRODUCE_DATE,
                    gr.Key.SKU_PROPERTY,
                    TRANS_NUM = inventoryStatusCode == "在库" || inventoryStatusCode == "冻结" ? "" : ShippingOrdersString + ShippingOrdersString2,
                    LOC = gr.Key.LOC
                });
            }
            return result;
        }
        /// <summary>
        /// 根据入库单主键查询入库单瞬时数据
        /// </summary>
        /// <param name="receiptID">入库单主键</param>
        /// <returns></returns>
        public object GetReceiptGroupInfoByReceiptID(string receiptID)
        {
            var list = GetReceiptDetailList(receiptID);
            var codeList = GetLotAttributeCodeList("SCSX");
            // Only rows with RECEIPT_STATUS_SC equal to 10 are listed, and grouping on every field
            // while keeping only the keys yields distinct combinations. SCSX maps LOT_ATTR04 to
            // its code name from the SCSX code list, or to null when no code matches.
            var dataList = list.FindAll(d => d.RECEIPT_STATUS_SC == 10).GroupBy(d => new { d.SKU_ID, d.SKU_NAME, d.LPN_ID, d.ORIGINAL_QTY, d.PRODUCE_DATE, SCSX = codeList.FirstOrDefault(c => c.CODE_ID == d.LOT_ATTR04)?.CODE_NAME, d.LOT_ATTR06, d.LOT_ATTR07 }).Select(d => d.Key).ToList();
            // Totals cover every detail row, whatever its status.
            var totalQty = list.Sum(d => d.ORIGINAL_QTY);
            // This counts rows, so an LPN that appears on several detail rows is counted each
            // time.
            var LPNCount = list.Select(d => d.LPN_ID).Count();
            var realRecQty = list.Sum(d => d.RECEIVED_QTY);
            // Received LPNs are rows with a status above 10, again counted per row.
            var realRecLPNCount = list.FindAll(d => d.RECEIPT_STATUS_SC > 10).Select(d => d.LPN_ID).Count();
            return new { DataList = dataList, TotalQty = totalQty, LPNCount = LPNCount, RealRecQty = realRecQty, RealRecLPNCount = realRecLPNCount };
        }

        /// <summary>
        /// 根据入库单主键查询码盘明细瞬时数据
        /// </summary>
        /// <param name="receiptID">入库单主键</param>
        /// <returns></returns>
        public object GetPalletizedDetailGroupInfoByReceiptID(string receiptID)
        {
            var list = GetReceiptDetailLpnList(receiptID);
            var codeList = GetLotAttributeCodeList("SCSX");
            // The result has the same shape as the receipt summary, but unreceived rows are those
            // with IS_RECEIVED "N" and quantities come from PALLETIZED_QTY.
            var dataList = list.FindAll(d => d.IS_RECEIVED == "N").GroupBy(d => new { d.SKU_ID, d.SKU_NAME, d.LPN_ID, d.PALLETIZED_QTY, d.PRODUCE_DATE, SCSX = codeList.FirstOrDefault(c => c.CODE_ID == d.LOT_ATTR04)?.CODE_NAME, d.LOT_ATTR06, d.LOT_ATTR07 }).Select(d => d.Key).ToList();
            var totalQty = list.Sum(d => d.PALLETIZED_QTY);
            var paletLPNCount = list.Select(d => d.LPN_ID).Count();
            // Received figures use only IS_RECEIVED "Y". Rows with any other value count toward
            // the totals but appear in neither the list nor the received figures.
            var realRecQty = list.FindAll(d => d.IS_RECEIVED == "Y").Sum(d => d.PALLETIZED_QTY);
            var realRecLPNCount = list.FindAll(d => d.IS_RECEIVED == "Y").Select(d => d.LPN_ID).Count();
            return new { DataList = dataList, TotalQty = totalQty, LPNCount = paletLPNCount, RealRecQty = realRecQty, RealRecLPNCount = realRecLPNCount };
        }
        /// <summary>
        /// 入库单详情中LPN是否已经存在
        /// </summary>
        /// <param name="receiptdetailLpnEditDTO">入库上详情lpn-edit</param>
        /// <returns></returns>
        public bool ChekcReceiptDetailLpnByLpnIsExist(ReceiptDetailLpnEditDTO receiptdetailLpnEditDTO)
        {
            // Matches on the same receipt and LPN, restricted to rows not yet received.
            var existRDlpnItem = _repo.Get<receipt_detail_lpn>(p=>p.RECEIPT_ID == receiptdetailLpnEditDTO.RECEIPT_ID && p.LPN_ID==receiptdetailLpnEditDTO.LPN_ID && p.IS_RECEIVED=="N", false);
            
            // The result is true only when no such unreceived row was found.
            if (existRDlpnItem == null)
            { 
              return true;
            }
            return false;
        }
        public lpn GetLpnInfoByID(string lpn)
        {
            return _repo.Get<lpn>(d => d.LPN_ID == lpn,false);
        }
    }
}
