/*
 * Computes inventory and shipment statistics for a set of warehouses over a creation-date window
 * and returns them as one anonymous object of totals, volume strings and a paged table.
 * GetDataView clears the instance lists and builds an Oracle WHERE clause on CREATED_DATE. It
 * passes that clause to GetavaQty and the excuteSQL methods of this partial class, then blocks on
 * the tasks in listT before it reads listinv, listship, listloc and listlpnpack. These lists are
 * shared instance fields, so calls on one instance must not overlap. With exactly one warehouse id
 * the table has one row per SKU; otherwise it has one row per warehouse.
 */
using AutoMapper;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService;
using SCM.Extensions.UnifyFormat.DecimalExtensions;
using SCM.WMS7.Model.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Mysql;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Extends;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.CommonModels;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.SVMulti;
using SCM.WMS7.Model.Constants;
using SCM.WMS7.Model.WslModel;
using SCM.WMS7.Model.Database;
using SCM.WMS7.Model.Schema;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.HttpApiClient;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// listinv holds inventory rows and listship holds shipment rows, both typed
        /// T_wms_inventory; listship is later repointed to listships after the status-150 filter.
        /// </summary>
        private List<T_wms_inventory> listinv = new List<T_wms_inventory>(), listship = new List<T_wms_inventory>(), listships = new List<T_wms_inventory>();
        private List<location> listloc = new List<location>();
        private List<int> listlpn = new List<int>();
        private List<pack_detail> listlpnpack = new List<pack_detail>();
        /// <summary>
        /// SQL text buckets, one per result list; GetDataView clears invsqls, shippedqls, locsqls
        /// and lpnpacksqls before GetavaQty runs.
        /// </summary>
        private List<string> invsqls = new List<string>(), shippedqls = new List<string>(), locsqls = new List<string>(), lpnsqls = new List<string>(), lpnpacksqls = new List<string>();
        /// <summary>
        /// Tasks that GetDataView waits on with Task.WaitAll before it reads any result list.
        /// </summary>
        private List<Task> listT = new List<Task>();

        /// <summary>
        /// whs holds WH_ID values and must not be null; an empty list keeps every warehouse and
        /// selects the per-warehouse layout. pageindex starts at 1.
        /// </summary>
        public object GetDataView(List<string> whs, string startdataTime,string enddataTime, int pageindex, int pagesize)
        {
            // Drops rows left from a previous call, so the sums below cover only this call's
            // results.
            listinv.Clear();
            listship.Clear();
            listloc.Clear();
            listlpnpack.Clear();
            var warehauses = GetListWmsWareHouses();
            if (whs.Count > 0)
            {
                warehauses = warehauses.FindAll(d => whs.Contains(d.WH_ID));
            }
            // A missing or unparseable start falls back to today at 00:00:00; a parsed value is
            // rewritten as yyyy-MM-dd HH:mm:ss with the invariant culture so it fits the to_date
            // mask below.
            if (string.IsNullOrEmpty(startdataTime) || !DateTime.TryParse(startdataTime, out var startTime))
            {
                startdataTime = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");
            }
            else
            {
                startdataTime = startTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // The same rule applies to the end, which defaults to today at 23:59:59, so with both
            // values empty the range covers the whole current day.
            if (string.IsNullOrEmpty(enddataTime) || !DateTime.TryParse(enddataTime, out var endTime))
            {
                enddataTime = DateTime.Now.ToString("yyyy-MM-dd 23:59:59");
            }
            else
            {
                enddataTime = endTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // BETWEEN includes both ends, and both strings have the layout that the 'yyyy-mm-dd
            // hh24:mi:ss' mask expects.
            var wheresql = $@" WHERE CREATED_DATE BETWEEN to_date('{startdataTime}','yyyy-mm-dd hh24:mi:ss') AND to_date('{enddataTime}','yyyy-mm-dd hh24:mi:ss')";
            invsqls.Clear();
            shippedqls.Clear();
            locsqls.Clear();
            lpnpacksqls.Clear();
            // GetavaQty receives the filtered warehouses and the clause; nothing reads the result
            // lists until Task.WaitAll below.
            GetavaQty(warehauses, "", wheresql);
            excuteSQLSHPList();
            excuteSQLInvList();
            excuteSQLLocList();
            excuteSQLLPNPackList();
            Task.WaitAll(listT.ToArray());
            var todayStart = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
            var todayEnd = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 23:59:59"));
            // Status-150 shipments are kept only when created strictly inside today, while rows of
            // any other status are kept whatever their date; a 150 row from yesterday is dropped,
            // and so is one stamped exactly 00:00:00 today, because of the strict >.
            var liststart = listship.FindAll(d=>d.ORDER_STATUS_SC == 150 && d.CREATED_DATE >todayStart && d.CREATED_DATE <todayEnd).ToList();
            listship = listship.FindAll(d => d.ORDER_STATUS_SC != 150);

            // listships receives the non-150 rows first and today's 150 rows after them, and
            // listship then points to that same list object.
            listships.AddRange(listship);
            listships.AddRange(liststart);
            listship = listships;
            var totalAva = listinv.FindAll(d => d.AVAILABLE_QTY > 0).Sum(d => d.AVAILABLE_QTY);
            // Plan and shipped totals cover every retained shipment row of all selected
            // warehouses; the nullable Sum skips nulls.
            var totalPlan = listship.Sum(d => d.ORIGINAL_QTY); //计划
            var totalShipped = listship.Sum(d => d.SHIPPED_QTY); //实际
            // Exactly one id selects per-SKU output for that warehouse; zero or several ids select
            // per-warehouse output.
            if (whs.Count == 1)
            {
                var data = new List<object>();
                // The id in whs must match a returned warehouse, because whinfo is used with no
                // null check; inventory rows are then matched on WH_GID, not WH_ID.
                var whinfo = warehauses.FirstOrDefault(d=>whs.Contains(d.WH_ID));
                listinv = listinv.FindAll(d => d.WH_ID == whinfo.WH_GID);
               // Groups are keyed by SKU_ID and SKU_NAME, but rows are fetched again by SKU_ID
               // only, so two names under one SKU_ID yield two entries with the same totals.
               var bb = listinv.GroupBy(d => new { d.SKU_ID,d.SKU_NAME});
                var list1 = new List<ZJDATA>();
                foreach(var inv in bb)
                {
                    var list = listinv.FindAll(d => d.SKU_ID == inv.Key.SKU_ID);
                    var packID = list.FirstOrDefault();
                    // Available stock leaves out rows whose LOT_ATTR04 is MDYKGJ or MDYBC; those
                    // rows are reported separately as zr_g.
                    var g = list.FindAll(d => d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC").Sum(d => d.AVAILABLE_QTY);
                    // The pack size comes from the first pack_detail whose PACK_ID matches the
                    // SKU's first inventory row; a missing record or a null or zero PACK_QTY gives
                    // 1, so the later division stays defined.
                    var p = listlpnpack.FirstOrDefault(d=>d.PACK_ID == packID.PACK_ID);
                    var m = p ==null ||p.PACK_QTY ==null|| p.PACK_QTY == 0 ? 1 : p.PACK_QTY.Value;
                    // In this branch WHID carries the SKU_ID, not a warehouse id.
                    list1.Add(new ZJDATA()
                    {
                        WHID = inv.Key.SKU_ID,
                        NAME = inv.Key.SKU_NAME,
                        num = g.Value, //可用
                        lpn_qty = m, //包装
                    });
                }
                // Rows are ranked by available quantity, largest first, and ROW_NUM follows that
                // order.
                list1 = list1.OrderByDescending(d => d.num).ToList();
                decimal d_num = 0;
                decimal yukc = 0;
                decimal realvolume = 0;
                decimal planvolume = 0;
                var i = 1;
                foreach (var item in list1)
                {
                    var list = listinv.FindAll(d => d.SKU_ID == item.WHID); //库存条码数
                    // Shipments are matched on SKU_ID only, with no warehouse filter on listship.
                    var listps = listship.FindAll(d => d.SKU_ID == item.WHID);
                    var paln = listship.FindAll(d => d.SKU_ID == item.WHID).Sum(d => d.ORIGINAL_QTY); //计划量
                    var real = listps.Sum(d => d.SHIPPED_QTY); // 实际量
                    // Available plus held quantity is turned into whole packs, rounding up: 25
                    // available and 5 held with a pack size of 12 give 30 / 12 = 2.5, counted as
                    // 3. A null AVAILABLE_QTY makes .Value throw.
                    yukc += Math.Ceiling(list.Sum(d => d.AVAILABLE_QTY.Value + d.HOLD_QTY) / (item.lpn_qty == 0 ? 1 : item.lpn_qty)); //余库存
                  // bj is shipped over planned quantity, with a zero plan treated as 1; 40 shipped
                  // of 50 planned gives 0.8.
                  data.Add(new
                    {
                        ROW_NUM = i++,
                        cat01name = item.NAME, //箱规格
                        whstock = item.num.ToIntNum(), //可用库存
                        zr_g = list.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC").Sum(d => d.AVAILABLE_QTY).Value.ToIntNum(), //终端库存
                        zsl=paln.Value.ToIntNum(), //装载量
                        zffl=real.Value.ToIntNum(), //发运量
                        sy=(paln -real).Value.ToIntNum(),//剩余量
                        bj = real / (paln == 0 ? 1 : paln),
                       
                    });
                    // d_num totals the planned quantity over this warehouse's SKUs and feeds wcl,
                    // wclsj and fyl.
                    d_num += paln.Value;
                }
                
                // Each row adds its quantity times NET_WGT, with a zero weight counted as 1.
                // realvolume takes ORIGINAL_QTY and planvolume takes SHIPPED_QTY, so 10 planned
                // and 4 shipped at weight 2 add 20 and 8, and sytj is their difference.
                foreach(var item in listship)
                {
                    var r = item.NET_WGT == 0 ? 1 : item.NET_WGT;
                    realvolume += item.ORIGINAL_QTY.Value * r.Value;
                    planvolume += item.SHIPPED_QTY.Value * r.Value;
                }
                
                // Counts the distinct LPN_ID values among the warehouse's inventory rows.
                var lot = listinv.Select(d => d.LPN_ID).Distinct().Count(); //批次数
                int numzz = list1.Sum(d => d.num).ToIntNum(); //总箱数
                var orderstatus1 = listinv.Sum(d => d.HOLD_QTY).ToIntNum(); //待处理单
                var orderstatus2 = listinv.Sum(d => d.HOLD_QTY * d.NET_WGT).ToIntNum(); //冻结总体积
                var nzt = listinv.Sum(d => d.AVAILABLE_QTY.Value * d.NET_WGT).ToIntNum(); //库存总体积
                // WHCONFIGUDF14 of each selected warehouse is converted with Convert.ToInt32 and
                // summed; this total is the divisor of pjkc.
                var warehouse = warehauses?.Select(d => d.WHCONFIGUDF14).Sum(d => Convert.ToInt32(d)); //总货架数
                var loc = listloc.Sum(d => d.MAX_LPN_QTY); //示图
                var zsxm = whinfo.WH_NAME+ "库存可视化中心";//装载项目
                var kccl = numzz; //库存数量
                var wclzs = orderstatus1; //未处理量
                var wcl = d_num; //完成量
                var kyfy = totalShipped.Value.ToIntNum(); //可用发运
                var wclsj = (d_num - totalShipped).Value.ToIntNum(); //未处理数据
                // Paging applies to the finished rows: page 2 with size 10 skips 10 rows and takes
                // rows 11 to 20, while total still counts every row.
                IEnumerable<object> data2 = data.Skip((pageindex - 1) * pagesize).Take(pagesize);
                var page = data.Count();
                // Volumes are divided by 1000 and formatted with three decimals, so 12345 becomes
                // "12.345".
                var xcptst = (nzt / 1000.000).ToString("f3"); //现存体数据
                var ftpsj = (orderstatus2 / 1000.000).ToString("f3"); //冻体数据
                // totalShipped spans all retained shipments, while d_num covers only this
                // warehouse's SKUs; a zero d_num is treated as 1.
                var fyl = totalShipped.Value / (d_num == 0 ? 1 : d_num);
                var ztj = (realvolume.ToIntNum() / 1000.000).ToString("f3");
                var dqltb = (planvolume.ToIntNum() / 1000.000).ToString("f3"); //当前流体脉冲
                var sytj = ((realvolume - planvolume).ToIntNum() / 1000.000).ToString("f3");
                var lpncc = loc;
                var pcs = lot; //批次数
                // Distinct LPN count divided by the summed MAX_LPN_QTY of listloc, with a zero sum
                // treated as 1.
                var jlzlx = pcs / (loc == 0 ? 1 : loc); //计量占料型
                // Rounded pack stock per shelf, with a zero shelf total treated as 1.
                var pjkc = yukc / (warehouse == 0 ? 1 : warehouse);
                return new
                {
                    
                    zsxm,//装载项目
                    kccl,//库存数量
                    wclzs,//未处理量
                    wcl,//完成量
                    kyfy,//可用发运
                    wclsj,//未处理数据
                    table = data2,
                    total = page,
                    xcptst,//现存体数据
                    ftpsj,//冻体数据
                    fyl,
                    ztj,
                    dqltb,//当前流体脉冲
                    sytj,
                    lpncc,
                    pcs,//批次数
                    jlzlx,//计量占料型
                    warehouse,//总货架数
                    yukc,//余库存
                    pjkc
                };

            }
            else
            {
                var data = new List<object>();
                #region MyRegion
                var list1 = new List<ZJDATA>();
                decimal count = 0;
                foreach(var wh in warehauses)
                {
                    // Inventory rows belong to a warehouse when their WH_ID equals the warehouse's
                    // WH_GID.
                    var list =listinv.FindAll(d => d.WH_ID == wh.WH_GID);
                    var a1 = list.FindAll(d => d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC").Sum(d => d.AVAILABLE_QTY);
                    var a2 = list.GroupBy(d => new { d.SKU_ID, d.SKU_NAME });
                    foreach (var inv in a2)
                    {
                        var l = list.FindAll(d => d.SKU_ID == inv.Key.SKU_ID);
                        var packID = l.FirstOrDefault();
                        // Here the pack size is the largest PACK_QTY among matching pack_detail
                        // rows; with no match, Max over the nullable values returns null and m
                        // becomes 1.
                        var p = listlpnpack.FindAll(d => d.PACK_ID == packID.PACK_ID).Max(d => d.PACK_QTY);
                        var m = p ==null||p == 0 ? 1 : p;
                        // Uses the same round-up to whole packs as the single-warehouse branch,
                        // summed over every SKU of every selected warehouse into count.
                        count += Math.Ceiling(l.Sum(d =>((decimal) d.AVAILABLE_QTY+d.HOLD_QTY)) / m.Value); //余库存
                    }
                      
                    // WHID carries the warehouse's WH_GID here, so each table row stands for one
                    // warehouse.
                    list1.Add(new ZJDATA()
                    {
                        NAME = wh.WH_NAME,
                        num = a1.Value, //可用
                        WHID =wh.WH_GID
                    });
                }
                list1 = list1.OrderByDescending(d => d.num).ToList();
                var i = 1;
                #region 
                foreach (var item in list1)
                {
                   var list = listinv.FindAll(d => d.WH_ID == item.WHID); //库存条码数
                    // Shipments are tied to a warehouse through WH_ID equal to WH_GID, the same
                    // key used for inventory.
                    var listps = listship.FindAll(d => d.WH_ID == item.WHID);
                    var paln = listps.Sum(d => d.ORIGINAL_QTY); //计划量
                    var real = listps.Sum(d => d.SHIPPED_QTY); // 实际量         
                    data.Add(new
                    {
                        ROW_NUM = i++,
                        cat01name = item.NAME, //箱规格
                        whstock = item.num.ToIntNum(), //可用库存
                        zr_g = list.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC").Sum(d => d.AVAILABLE_QTY).Value.ToIntNum(), //终端库存
                        zsl = paln.Value.ToIntNum(), //装载量
                        zffl = real.Value.ToIntNum(), //发运量
                        sy = (paln - real).Value.ToIntNum(),//剩余量
                        bj = real / (paln == 0 ? 1 : paln),

                    });
                   
                }
                #endregion
                #endregion
                #region MyRegion
                var lot = listinv.Select(d => d.LPN_ID).Distinct().Count(); //批次数
                int numzz = list1.Sum(d => d.num).ToIntNum(); //总箱数
                var orderstatus1 = listinv.Sum(d => d.HOLD_QTY).ToIntNum(); //待处理单
                var orderstatus2 = listinv.Sum(d => d.HOLD_QTY * d.NET_WGT).ToIntNum(); //冻结总体积
                var nzt = listinv.Sum(d => d.AVAILABLE_QTY.Value * d.NET_WGT).ToIntNum(); //库存总体积
                var warehouse = warehauses?.Select(d => d.WHCONFIGUDF14).Sum(d => Convert.ToInt32(d)); //总货架数
                var loc = listloc.Sum(d => d.MAX_LPN_QTY); //示图
                decimal realvolume =0;
                decimal planvolume = 0;
                foreach (var item in listship)
                {
                    var r = item.NET_WGT == 0 ? 1 : item.NET_WGT;
                    realvolume += item.ORIGINAL_QTY.Value * r.Value;
                    planvolume += item.SHIPPED_QTY.Value * r.Value;
                }


                var url = "冷饮物流库存可视化中心";//装载项目
                var kccl = numzz; //库存数量
                var wclzs = orderstatus1; //未处理量
                // Unlike the single-warehouse branch, the plan figures come from totalPlan over
                // all retained shipments.
                var wcl = totalPlan.Value.ToIntNum(); //完成量
                var kyfy = totalShipped.Value.ToIntNum(); //可用发运
                var wclsj = (totalPlan - totalShipped).Value.ToIntNum(); //未处理数据
                IEnumerable<object> data2 = data.Skip((pageindex - 1) * pagesize).Take(pagesize);
                var page = data.Count();
                // Shipped share of the total plan, with a zero plan treated as 1; 300 shipped of
                // 400 planned gives 0.75.
                var fyl = totalShipped.Value / (totalPlan.Value == 0 ? 1 : totalPlan.Value);
                var xcptst = (nzt / 1000.000).ToString("f3"); //现存体数据
                var ftpsj = (orderstatus2 / 1000.000).ToString("f3"); //冻体数据
                var ztj = (realvolume.ToIntNum() / 1000.000).ToString("f3");
                var dqltb = (planvolume.ToIntNum() / 1000.000).ToString("f3"); //当前流体脉冲
                var sytj = ((realvolume - planvolume).ToIntNum() / 1000.000).ToString("f3");
                var lpncc = loc;
                var pcs = lot; //批次数
                var jlzlx = pcs / (loc == 0 ? 1 : loc); //计量占料型
                // count divided by the WHCONFIGUDF14 shelf total, with zero treated as 1.
                var pjkc = count / (warehouse == 0 ? 1 : warehouse);

                #endregion

                return new
                {

                    zsxm = url,//装载项目
                    kccl,//库存数量
                    wclzs,//未处理量
                    wcl,//完成量
                    kyfy,//可用发运
                    wclsj,//未处理数据
                    table = data2,
                    total = page,
                    fyl,
                    xcptst,//现存体数据
                    ftpsj,//冻体数据
                    ztj,
                    dqltb,//当前流体脉冲
                    sytj,
                    lpncc,
                    pcs,//批次数
                    jlzlx,//计量占料型
                    warehouse,//总货架数
                    yukc = count,//余库存
                    pjkc
                };

            }
        }
    }




}
