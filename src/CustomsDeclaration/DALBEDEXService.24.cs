/*
 * Builds the data for an inventory dashboard. It picks warehouses and turns the optional date
 * range into an Oracle WHERE clause. It then runs the class's query helpers and filters and
 * aggregates the inventory, shipment, location and pack lists they leave behind. Those lists
 * (listinv, listship, listships, listloc, listlpnpack) are instance state shared with the rest of
 * the class, so the method clears them and the SQL lists before querying and reads them only after
 * the excute calls. With exactly one warehouse id the rows are per SKU; otherwise they are per
 * warehouse, and both return an anonymous object with totals, weights divided by 1000 and one page
 * of rows.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;





using Quantum.DataAccess.Repository;
using Quantum.FrameWorkCore.BaseClass.Mapping;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkServices;
 
using SCM.Contract.Common.Interface;
using SCM.Contract.ConvertValue.Interface;
using SCM.Contract.WMS7.Dtos;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.IRepository;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WMSModel;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 液奶内网
    /// </summary>
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// whs holds WH_ID values: empty means every warehouse, and exactly one selects the per-SKU
        /// branch. pageindex is 1-based for the Skip/Take at the end, so pageindex 2 with pagesize
        /// 20 returns rows 21 to 40 of the sorted list.
        /// </summary>
        public object GetDataView(List<string> whs,string startdataTime,string enddataTime, int pageindex, int pagesize)
        {
            // These lists are instance state filled by the query calls below, so anything left
            // from an earlier call is cleared first.
            listinv.Clear();
            listship.Clear();
            listloc.Clear();
            listlpnpack.Clear();
            var warehouseinfolist = GetListWmsWareHouses();

            // The list is narrowed only when ids are given; an empty whs keeps every warehouse
            // GetListWmsWareHouses returned.
            if(whs.Count>0)
            {
                warehouseinfolist = warehouseinfolist.FindAll(d => whs.Contains(d.WH_ID));
            }
            // A missing bound defaults to the whole current day, midnight to 23:59:59.
            if (string.IsNullOrEmpty(startdataTime))
            {
                startdataTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
            }
            if (string.IsNullOrEmpty(enddataTime))
            {
                enddataTime = DateTime.Now.ToString("yyyy-MM-dd 23:59:59");
            }
            //只接受合法时间，避免拼接到SQL中
            DateTime parsedTime;
            // Each bound is parsed and rewritten in the fixed invariant format that the to_date
            // mask below expects; text that does not parse falls back to today's start or end
            // instead of reaching the SQL.
            startdataTime = DateTime.TryParse(startdataTime, out parsedTime) ? parsedTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
            enddataTime = DateTime.TryParse(enddataTime, out parsedTime) ? parsedTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DateTime.Now.ToString("yyyy-MM-dd 23:59:59");
            // cell filters CREATED_DATE with both bounds inclusive and is passed to GetavaQty as
            // the date condition.
            string cell = $@" WHERE CREATED_DATE BETWEEN to_date('{startdataTime}','yyyy-mm-dd hh24:mi:ss') AND to_date('{enddataTime}','yyyy-mm-dd hh24:mi:ss')";

            //清空
            invsqls.Clear();
            // The SQL lists are emptied here so nothing from an earlier call is still in them when
            // GetavaQty and the excute methods run.
            shippedqls.Clear();
            locsqls.Clear();
            lpnpacksqls.Clear();

            //获取当前时间可发货、已发货数量 当前货位库存
            GetavaQty(warehouseinfolist, "", cell);

            //执行查询
            excuteSQLSHPList();
            // These calls must come after GetavaQty, and everything below reads listinv, listship,
            // listloc and listlpnpack only after they have run.
            excuteSQLInvList();
            excuteSQLLocList();
            excuteSQLLPNPackList();

            // Today's bounds are rebuilt from strings so the times are exactly midnight and
            // 23:59:59; they drive the status-150 rule below, independent of the requested range.
            DateTime todayStart = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
            DateTime todayEnd = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 23:59:59"));

            // Only SKUs whose id starts with "2" are counted, both in inventory here and in
            // shipments below.
            listinv = listinv.FindAll(d => d.SKU_ID.StartsWith("2"));
            // Orders in status 150 are kept only when created today, strictly between todayStart
            // and todayEnd.
            var tempship=listship.FindAll(d => d.SKU_ID.StartsWith("2") && (d.ORDER_TYPE_SC == "Sales" || d.ORDER_TYPE_SC == "AllocateOutBound") && d.ORDER_STATUS_SC == 150
            && d.CREATED_DATE > todayStart && d.CREATED_DATE<todayEnd).ToList();
            
            // Orders in any other status are kept across the whole requested range, under the same
            // SKU and order type rules.
            listship = listship.FindAll(d => d.SKU_ID.StartsWith("2") && (d.ORDER_TYPE_SC == "Sales" || d.ORDER_TYPE_SC == "AllocateOutBound") && d.ORDER_STATUS_SC != 150);
            // Both sets are appended to listships, and listship then points at that combined list,
            // so every later sum sees both.
            listships.AddRange(listship);
            listships.AddRange(tempship);
            listship = listships;

            // Totals over all kept orders for every selected warehouse; the multi-warehouse result
            // uses them directly.
            var qtyeach = listship.Sum(d => d.ORIGINAL_QTY); //已订单量
            var shippedqtyeach = listship.Sum(d => d.SHIPPED_QTY); //已发货量

            //只有单库房
            if (whs.Count == 1)
            {
                var resultlist = new List<object>();
                var whinfo = warehouseinfolist.FirstOrDefault(d => whs.Contains(d.WH_ID));
                // Inventory rows carry the warehouse's WH_GID in their WH_ID field, so the
                // warehouse chosen by WH_ID is matched through its WH_GID.
                listinv = listinv.FindAll(d => d.WH_ID == whinfo.WH_GID);
                //商品种类
                var groupinv = listinv.GroupBy(d => new { d.SKU_ID, d.SKU_NAME, });
                 
                List<ZJDATA> tempdatalist = new List<ZJDATA>();
                foreach (var item in groupinv)
                {

                    var arr = listinv.FindAll(d => d.SKU_ID == item.Key.SKU_ID);
                    var skuinfo = arr.FirstOrDefault();
                    var name = item.Key.SKU_NAME;

                    // num counts available quantity except lots whose LOT_ATTR04 is one of the two
                    // listed codes; those lots are reported separately as zghm.
                    var num = arr.FindAll(d => d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC").Sum(d => d.AVAILABLE_QTY);

                    var packDetailInfo = listlpnpack.FirstOrDefault(d => d.PACK_ID == skuinfo.PACK_ID);
                    // Units per pallet come from the first pack row for the SKU's PACK_ID; a
                    // missing row or a null or zero PACK_QTY falls back to 1, so the later
                    // division never divides by zero.
                    var skulpnqty = (packDetailInfo != null && packDetailInfo.PACK_QTY != null && packDetailInfo.PACK_QTY != 0) ? packDetailInfo.PACK_QTY.Value : 1;
                    tempdatalist.Add(new ZJDATA() { WHID = item.Key.SKU_ID, NAME = name, num = num.Value, lpn_qty = skulpnqty });

                }

                // Rows are ranked by available quantity, largest first, and seq numbers follow
                // that order before paging.
                tempdatalist = tempdatalist.OrderByDescending(d => d.num).ToList();
                int index = 1;
                decimal p1 = 0, p2 = 0, p3 = 0, p4 = 0;
                foreach (var item in tempdatalist)
                {
                    var tempv = item;
                    var tempinv = listinv.FindAll(d => d.SKU_ID == tempv.WHID);
                    var tempshipped = listship.FindAll(d => d.SKU_ID == tempv.WHID);
                    var qtyofwh = listship.FindAll(d => d.SKU_ID == tempv.WHID).Sum(d => d.ORIGINAL_QTY);
                    var shipedqtyofwh = tempshipped.Sum(d => d.SHIPPED_QTY);

                    // Pallets for a SKU round up available plus held units over units per pallet:
                    // 95 available and 5 held at 40 per pallet gives ceil(100 / 40) = 3. p1
                    // collects these counts.
                    var sku = Math.Ceiling(tempinv.Sum(d => d.AVAILABLE_QTY.Value + d.HOLD_QTY) / (tempv.lpn_qty == 0 ? 1 : tempv.lpn_qty));
                    p1 += sku;

                    // zkc is shipped over ordered quantity, with a zero order total replaced by 1
                    // so it divides by 1 instead of failing.
                    resultlist.Add(new
                    {
                        seq = index,
                        skuname = tempv.NAME,
                        num = tempv.num.ToIntNum(),
                        zghm = tempinv.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC").Sum(d => d.AVAILABLE_QTY).Value.ToIntNum(),
                        qty = qtyofwh.Value.ToIntNum(),
                        shippedqty = shipedqtyofwh.Value.ToIntNum(),
                        tongjiqty = (qtyofwh.Value - shipedqtyofwh.Value).ToIntNum(),
                        zkc = shipedqtyofwh / (qtyofwh == 0 ? 1 : qtyofwh)
                    });

                    index++;
                    // p2 sums ordered quantity only over SKUs listed here, so orders for SKUs with
                    // no inventory row are left out of zlkc.
                    p2 += qtyofwh.Value;
                }
                foreach (var tj in listship)
                {
                    // Weight is quantity times NET_WGT, with a zero weight counted as 1: 10
                    // ordered at 2.5 adds 25 to p3. p3 is ordered weight and p4 shipped weight.
                    var temp = tj.NET_WGT == 0 ? 1 : tj.NET_WGT;
                    p3 += (tj.ORIGINAL_QTY.Value * temp.Value);
                    p4 += (tj.SHIPPED_QTY.Value * temp.Value);
                }

                
                // zl counts distinct LPN_ID values among inventory rows, and wbl below sums
                // MAX_LPN_QTY over location rows; dwblpnj is their ratio.
                var zl = listinv.Select(d => d.LPN_ID).Distinct().Count();
                var tpzl = tempdatalist.Sum(d => d.num).ToIntNum();
                var djtp = listinv.Sum(d => d.HOLD_QTY).ToIntNum();
                //冻结量
                var djl = listinv.Sum(d => d.HOLD_QTY * d.NET_WGT).ToIntNum();
                var zts = listinv.Sum(d => d.AVAILABLE_QTY.Value * d.NET_WGT).ToIntNum();
                // zdrl adds up WHCONFIGUDF14 of the selected warehouses as integers and is the
                // divisor for xqbl.
                var zdrl = warehouseinfolist?.Sum(d => Convert.ToInt32(d.WHCONFIGUDF14));
                var wbl = listloc.Sum(d => d.MAX_LPN_QTY);
                // Weight figures are divided by 1000 and printed with three decimals, so 25000
                // becomes "25.000". Every ratio swaps a zero divisor for 1, and datalist holds
                // only the requested page while datatotalcount keeps the full row count.
                return new
                {
                    viewname = whinfo.WH_NAME + "库存可视化中心",
                    zlzs = tpzl,
                    dktps = djtp,
                    zlkc = p2,
                    kybl = shippedqtyeach.Value.ToIntNum(),
                    djtps = (p2 - shippedqtyeach).Value.ToIntNum(),
                    datalist = resultlist.Skip((pageindex - 1) * pagesize).Take(pagesize),
                    datatotalcount = resultlist.Count(),
                    txzl = (zts / 1000d).ToString("f3"),
                    djzl = (djl / 1000d).ToString("f3"),
                    khpj = shippedqtyeach.Value / (p2 == 0 ? 1 : p2),
                    kdcc = (p3.ToIntNum() / 1000d).ToString("f3"),
                    kscc = (p4.ToIntNum() / 1000d).ToString("f3"),
                    ztxl = ((p3 - p4).ToIntNum() / 1000d).ToString("f3"),
                    dwbl1 = wbl,
                    dwbl = zl,
                    dwblpnj = (zl / (wbl == 0 ? 1 : wbl)),
                    zdrll = zdrl,
                    tpbl = p1,
                    xqbl = p1 / (zdrl == 0 ? 1 : zdrl)
                };
            }
            else
            {

                // With several ids or none, each row summarizes one warehouse instead of one SKU.
                var tempdatalist0 = new List<object>();

                List<ZJDATA> tempdatalist = new List<ZJDATA>();
                decimal p1 = 0;
                foreach (var item in warehouseinfolist)
                {
                    var tempinv = listinv.FindAll(d => d.WH_ID == item.WH_GID);
                    var num = tempinv.FindAll(d => d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC").Sum(d => d.AVAILABLE_QTY);

                    var groupinv1 = tempinv.GroupBy(d => new { d.SKU_ID, d.SKU_NAME, });
                    foreach (var g1 in groupinv1)
                    {
                        var arr1 = tempinv.FindAll(d => d.SKU_ID == g1.Key.SKU_ID);
                        var skuinfo1 = arr1.FirstOrDefault();
                        //取上层包装数量
                        var utilResult = listlpnpack.FindAll(d => d.PACK_ID == skuinfo1.PACK_ID).Max(p => p.PACK_QTY);
                        // Here units per pallet take the largest PACK_QTY among the SKU's pack
                        // rows; Max over no rows gives null, which, like 0, becomes 1. Pallets
                        // still round up per SKU and add to p1.
                        var pnum = Math.Ceiling(arr1.Sum(d => d.AVAILABLE_QTY.Value + d.HOLD_QTY) / (utilResult == null || utilResult == 0 ? 1 : utilResult.Value));

                        p1 += pnum;
                    }
                    // WHID holds the warehouse's WH_GID in this branch, which is what the WH_ID of
                    // inventory and shipment rows is compared with below.
                    tempdatalist.Add(new ZJDATA() { NAME = item.WH_NAME, num = num.Value, WHID = item.WH_GID });
                }

                // Warehouses are ranked by available quantity, largest first, and numbered in that
                // order.
                tempdatalist = tempdatalist.OrderByDescending(d => d.num).ToList();
                int index = 1;
                foreach (var item in tempdatalist)
                {
                    var tempv = item;
                    var tempinv = listinv.FindAll(d => d.WH_ID == tempv.WHID);
                    // Ordered and shipped quantities are grouped by the shipment rows' WH_ID here,
                    // not by SKU.
                    var tempshipped = listship.FindAll(d => d.WH_ID == tempv.WHID);
                    var qtyofwh = tempshipped.Sum(d => d.ORIGINAL_QTY);
                    var shipedqtyofwh = tempshipped.Sum(d => d.SHIPPED_QTY);

                    tempdatalist0.Add(new
                    {
                        seq = index,
                        skuname = tempv.NAME,
                        num = tempv.num.ToIntNum(),
                        zghm = tempinv.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC").Sum(d => d.AVAILABLE_QTY).Value.ToIntNum(),
                        qty = qtyofwh.Value.ToIntNum(),
                        shippedqty = shipedqtyofwh.Value.ToIntNum(),
                        tongjiqty = (qtyofwh.Value - shipedqtyofwh.Value).ToIntNum(),
                        zkc = shipedqtyofwh / (qtyofwh == 0 ? 1 : qtyofwh)
                    });
                    index++;
                }


                // These totals are built the same way as in the single-warehouse branch, but
                // across all selected warehouses.
                var zl = listinv.Select(d => d.LPN_ID).Distinct().Count();
                var tpzl = tempdatalist.Sum(d => d.num).ToIntNum();
                var djtp = listinv.Sum(d => d.HOLD_QTY).ToIntNum();
                //冻结量
                var djl = (listinv.Sum(d => d.HOLD_QTY * d.NET_WGT)).ToIntNum();
                var wbl = listloc.Sum(d => d.MAX_LPN_QTY);
                var zdrl = warehouseinfolist?.Sum(d => Convert.ToInt32(d.WHCONFIGUDF14));
                var zts = listinv.Sum(d => d.AVAILABLE_QTY.Value * d.NET_WGT).ToIntNum();

                decimal p3 = 0, p4 = 0;

                foreach (var tj in listship)
                {
                    var temp = tj.NET_WGT == 0 ? 1 : tj.NET_WGT;
                    p3 += (tj.ORIGINAL_QTY.Value * temp.Value);
                    p4 += (tj.SHIPPED_QTY.Value * temp.Value);
                }

                // zlkc, djtps and khpj use qtyeach over all kept orders instead of a per-row sum,
                // and the view name is fixed.
                return new
                {
                    viewname = "液奶物流库存可视化中心",
                    zlzs = tpzl,
                    dktps = djtp,
                    zlkc = qtyeach.Value.ToIntNum(),
                    kybl = shippedqtyeach.Value.ToIntNum(),
                    djtps = (qtyeach - shippedqtyeach).Value.ToIntNum(),
                    datalist = tempdatalist0.Skip((pageindex - 1) * pagesize).Take(pagesize),
                    datatotalcount = tempdatalist0.Count(),
                    khpj = shippedqtyeach.Value / (qtyeach.Value == 0 ? 1 : qtyeach.Value),
                    txzl = (zts / 1000d).ToString("f3"),
                    djzl = (djl / 1000d).ToString("f3"),
                    kdcc = (p3.ToIntNum() / 1000d).ToString("f3"),
                    kscc = (p4.ToIntNum() / 1000d).ToString("f3"),
                    ztxl = ((p3 - p4).ToIntNum() / 1000d).ToString("f3"),
                    dwbl1 = wbl,
                    dwbl = zl,
                    dwblpnj = zl / (wbl == 0 ? 1 : wbl),
                    zdrll = zdrl,
                    tpbl = p1,
                    xqbl = p1 / (zdrl == 0 ? 1 : zdrl)
                };
            }
        }
    }
}
