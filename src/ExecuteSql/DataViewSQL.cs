/*
 * Builds warehouse dashboard figures by running the same view or table query against each of the
 * logged-in user's warehouse databases and merging the rows in static lists. GetDataView and
 * GetDataLOCLPNView each hold one shared lock while they work. They clear the static lists, call
 * GetavaQty to fill the statement lists (one statement per warehouse, with the database name put
 * in place of @_@), start two ScopedTask jobs, wait for both, and then aggregate. Each job runs
 * its statements through Dapper on a scoped connection and appends the results under a lock on the
 * target list. Results are correct only if the lists are cleared first and both jobs finish before
 * aggregation.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Quantum.Framework;
using Dapper;

namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// 库存视图看板
    /// 跨库查询 多线程
    /// </summary>
    public static class DataViewSQL
    {

        /// <summary>
        /// 存放sql语句集合
        /// </summary>
        private static List<string> invsqls = new List<string>();
        /// <summary>
        /// Statement lists filled by GetavaQty and read by the background jobs, one entry per
        /// selected warehouse.
        /// </summary>
        private static List<string> shippedqls = new List<string>();
        private static List<string> locsqls = new List<string>();
        private static List<string> lpnsqls = new List<string>();

        public static readonly string invStr = "SELECT * FROM @_@.VINV_LOT_LOC_LPN_CASE WHERE AVAILABLE_QTY>0";
        public static readonly string shippedStr = "SELECT * FROM @_@.V_SHIPPING_DETAIL_LIST";
        public static readonly string locStr = "SELECT COUNT(*) FROM @_@.LOCATION";
        /// <summary>
        /// Each COUNT(*) statement returns one integer, so listloc and listlpn gain one entry per
        /// warehouse.
        /// </summary>
        public static readonly string lpnStr = "SELECT COUNT(*) FROM @_@.LPN";

        #region 单车接口

        /// <summary>
        /// Result buffers filled by the jobs and read only after Task.WaitAll returns.
        /// </summary>
        private static List<vinv_lot_loc_lpn_case> listinv = new List<vinv_lot_loc_lpn_case>();
        private static List<v_shipping_detail_list> listship = new List<v_shipping_detail_list>();
        private static List<int> listloc = new List<int>();
        private static List<int> listlpn = new List<int>();
        private static List<ZJDATA> listzjinv = new List<ZJDATA>();
        private static List<Task> listT = new List<Task>();
        private static List<Task> listT1 = new List<Task>();
        /// <summary>
        /// Serialises both public entry points, since they share every static list above.
        /// </summary>
        private static readonly object dataViewLock = new object();

        /// <summary>
        /// 库存视图数据
        /// </summary>
        /// <param name="whs">仓库id</param>
        /// <param name="startdataTime">开始时间</param>
        /// <param name="enddataTime">结束时间</param>
        /// <returns></returns>
        public static object GetDataView(List<string> whs, string startdataTime, string enddataTime, int pageindex, int pagesize)
        {
            // Held for the whole call so that a concurrent request cannot clear or refill the
            // lists while this call's jobs are still writing to them.
            lock (dataViewLock)
            {
            //报表用的查白单证的预计数量=1 为求准确 乘以1
            int num = 1;
            // Without these clears, rows from the previous call would be added into this call's
            // totals.
            listinv.Clear();
            listship.Clear();
            listT.Clear();
            // An empty whs keeps every warehouse the user may see, and any other value narrows the
            // list by WH_ID.
            List<DTO_WMS_WAREHOUSE_INFO> whls = GetListWmsWareHouses();
            if (whs.Count > 0)
            {
                whls = whls.FindAll(d => whs.Contains(d.WH_ID));
            }

            #region 预计完成时间
            //预计完成时间
            var start = string.IsNullOrEmpty(startdataTime) || !DateTime.TryParse(startdataTime, out DateTime startTime) ? DateTime.Now.ToString("yyyy-MM-dd 00:00:00") : startTime.ToString("yyyy-MM-dd HH:mm:ss");
            // A missing or unparsable bound falls back to the current day, so an empty start and
            // end select 00:00:00 through 23:59:59 of today.
            var end = string.IsNullOrEmpty(enddataTime) || !DateTime.TryParse(enddataTime, out DateTime endTime) ? DateTime.Now.ToString("yyyy-MM-dd 23:59:59") : endTime.ToString("yyyy-MM-dd HH:mm:ss");

            // Both bounds are formatted DateTime strings at this point, matching the yyyy-mm-dd
            // hh24:mi:ss mask passed to to_date.
            string strModel = " WHERE CREATED_DATE BETWEEN to_date('" + start + "','yyyy-mm-dd hh24:mi:ss') AND to_date('" + end + "','yyyy-mm-dd hh24:mi:ss')";
            #endregion

            invsqls.Clear();
            shippedqls.Clear();
            // Inventory statements get no extra filter; only the shipping statements get the date
            // range.
            GetavaQty(whls, "", strModel);

            //开启线程
            excuteSQLInvList();

            // Both jobs are added to listT, so the wait below covers inventory and shipping.
            excuteSQLSHPList();

            // If either job throws, WaitAll throws an AggregateException and no result is
            // returned.
            Task.WaitAll(listT.ToArray());

            // Rows are already limited to AVAILABLE_QTY>0 by invStr, so this filter matches what
            // the query returns.
            decimal avaTotal = listinv?.FindAll(d => d.AVAILABLE_QTY > 0)?.Sum(d => d.AVAILABLE_QTY) ?? 0;

            // The ?? 0 turns a null sum into zero.
            decimal expqtyTotal = listship?.Sum(d => d.ORIGINAL_QTY) ?? 0;

            decimal actualTotal = listship?.Sum(d => d.SHIPPED_QTY) ?? 0;

            //单个仓库时按商品统计
            if (whs.Count == 1)
            {
                // This single-warehouse branch ranks SKUs instead of warehouses.
                List<object> lmm = new List<object>();

                var skuzu = listinv.GroupBy(d => new { d.SKU_ID, d.SKU_NAME });

                List<ZJDATA> cmm = new List<ZJDATA>();

                foreach (var inv in skuzu)
                {
                    // Rows whose LOT_ATTR04 is MDYKGJ or MDYBC are left out of the SKU count. The
                    // same rows are counted separately as notexpir below.
                    decimal skucount = listinv?.FindAll(d => d.SKU_ID == inv.Key.SKU_ID)?.FindAll(d => d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC")?.Sum(d => d.AVAILABLE_QTY) ?? 0;

                    // WHID holds the SKU_ID here, and the loop below matches on it.
                    cmm.Add(new ZJDATA { WHID = inv.Key.SKU_ID, NAME = inv.Key.SKU_NAME, num = skucount });
                }

                // The ranking is descending by counted quantity. skunum gives the first row rank
                // 1.
                var skuleftoff = cmm.OrderByDescending(d => d.num).ToList();

                int skunum = 1;
                foreach (var item in skuleftoff)
                {
                    List<vinv_lot_loc_lpn_case> skuinvs = listinv.FindAll(d => d.SKU_ID == item.WHID);

                    List<v_shipping_detail_list> listShipdetail = listship.FindAll(d => d.SKU_ID == item.WHID);

                    decimal expqty = listShipdetail.Sum(d => d.ORIGINAL_QTY) ?? 0;

                    decimal actual = listShipdetail.Sum(d => d.SHIPPED_QTY) ?? 0;

                    // colsumj divides expected by shipped. When nothing has shipped it divides by
                    // num (1), so expected 50 and shipped 0 gives 50, while shipped 25 gives 2.
                    lmm.Add(new
                    {
                        num = skunum,
                        name = item?.NAME,
                        total = item.num,
                        notexpir = skuinvs.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC")?.Sum(d => d.AVAILABLE_QTY) ?? 0,
                        qtyexp = expqty,
                        qtyact = actual,
                        colsump = (expqty - actual),
                        colsumj = (expqty) / (actual == 0 ? num : actual),
                    });
                    skunum += 1;
                }

                // This is the sum of the ranked counts, so the two excluded LOT_ATTR04 codes are
                // not in it.
                decimal skuqty = skuleftoff.Sum(d => d.num);

                decimal skuinvtotal = listinv.Sum(d => d.INV_QTY);

                decimal skuavatotal = listinv.Sum(d => d.AVAILABLE_QTY) ?? 0;

                // Example: INV_QTY 120 and available 100 give 20 in ismidlle.
                decimal skuotherqty = skuinvtotal - skuavatotal;

                decimal skutotal_exp = expqtyTotal - actualTotal;

                // pageindex is 1-based. Page 2 with pagesize 10 skips 10 rows and takes the next
                // 10.
                var skulistdetail = lmm.Skip(((pageindex - 1) * pagesize)).Take(pagesize);

                // listcount is the count before paging, so the caller can work out the number of
                // pages.
                var skudatacount = lmm.Count();

                // leftover carries the expected total and leftover_notexpir carries the shipped
                // total, over the whole warehouse selection.
                return new
                {
                    total = skuqty,
                    ismidlle = skuotherqty,
                    leftover = expqtyTotal,
                    leftover_notexpir = actualTotal,
                    sumtotal = skutotal_exp,
                    list = skulistdetail,
                    listcount = skudatacount
                };
            }

            //以实际查询库为基准数据，查询所有仓库

            List<object> lm = new List<object>();
            // In the multi-warehouse path WHID holds the warehouse WH_GID.
            List<ZJDATA> cm = new List<ZJDATA>();

            foreach (var wh in whls)
            {
                // Inventory rows are matched to a warehouse by comparing the row's WH_ID with the
                // warehouse's WH_GID.
                decimal whcount = listinv?.FindAll(d => d.WH_ID == wh.WH_GID)?.FindAll(d=>d.LOT_ATTR04 != "MDYKGJ" && d.LOT_ATTR04 != "MDYBC")?.Sum(d => d.AVAILABLE_QTY) ?? 0;

                cm.Add(new ZJDATA { NAME = wh.WH_NAME, num = whcount, WHID = wh.WH_GID });
            }

            var leftoff = cm.OrderByDescending(d => d.num).ToList();

            int numj = 1;
            foreach (var item in leftoff)
            {
                List<vinv_lot_loc_lpn_case> skuinvs = listinv.FindAll(d => d.WH_ID == item.WHID);

                List<v_shipping_detail_list> listShipdetail = listship.FindAll(d => d.WH_ID == item.WHID);

                decimal expqty = listShipdetail.Sum(d => d.ORIGINAL_QTY) ?? 0;

                decimal actual = listShipdetail.Sum(d => d.SHIPPED_QTY) ?? 0;

                lm.Add(new
                {
                    num = numj,
                    name = item?.NAME,
                    total = item.num,
                    notexpir = skuinvs.FindAll(d => d.LOT_ATTR04 == "MDYKGJ" || d.LOT_ATTR04 == "MDYBC")?.Sum(d => d.AVAILABLE_QTY) ?? 0,
                    qtyexp = expqty,
                    qtyact = actual,
                    colsump = (expqty - actual),
                    colsumj = (expqty) / (actual == 0 ? num : actual),
                });
                numj += 1;
            }


            decimal jteqty = leftoff.Sum(d => d.num);

            decimal othertotal = listinv.Sum(d => d.INV_QTY);

            // avaTotal was computed before the branch, from every selected warehouse.
            decimal otherqty = othertotal - avaTotal;

            decimal total_exp = expqtyTotal - actualTotal;

            // Paging works the same way as in the SKU branch.
            var listdetail = lm.Skip(((pageindex - 1) * pagesize)).Take(pagesize);

            var datacount = lm.Count();

            return new
            {
                total = jteqty,
                ismidlle = otherqty,
                leftover = expqtyTotal,
                leftover_notexpir = actualTotal,
                sumtotal = total_exp,
                list = listdetail,
                listcount = datacount
            };

            }
        }

        #endregion

        #region 批量接口重构
        /// <summary>
        /// 库存视图数据
        /// </summary>
        /// <param name="whs">仓库id</param>
        /// <returns></returns>
        public static object GetDataLOCLPNView(List<string> whs)
        {
            // Takes the same lock as GetDataView, because both methods fill the statement lists
            // through GetavaQty.
            lock (dataViewLock)
            {


            List<DTO_WMS_WAREHOUSE_INFO> whls = GetListWmsWareHouses();
            if (whs.Count > 0)
            {
                whls = whls.FindAll(d => whs.Contains(d.WH_ID));
            }

            locsqls.Clear();
            lpnsqls.Clear();
            listloc.Clear();
            listlpn.Clear();
            listT1.Clear();
            // With no filters, the location and pallet count statements run over whole tables.
            GetavaQty(whls);

            //开启线程

            excuteSQLLocList();

            excuteSQLLPNList();

            // Waits on listT1 only, which holds just the location and pallet jobs.
            Task.WaitAll(listT1.ToArray());

            // A null WHCONFIGUDF11 counts as 0. Text that is not an integer throws.
            int WEB2COUNT = whls?.Sum(d => Convert.ToInt32(d.WHCONFIGUDF11)) ?? 0;
            // This adds up the per-warehouse COUNT(*) results.
            int LOCALCOUNT = listloc?.Sum(d => d) ?? 0;
            int LPNALCOUNT = listlpn?.Sum(d => d) ?? 0;
            int LPNWBCOUNT = whls?.Sum(d => Convert.ToInt32(d.WHCONFIGUDF12)) ?? 0;
            int LPNWZCOUNT = whls?.Sum(d => Convert.ToInt32(d.WHCONFIGUDF13)) ?? 0;

            return new
            {
                web2COUNT = WEB2COUNT,
                loclCOUNT = LOCALCOUNT,
                lpnlCOUNT = LPNALCOUNT,
                lpnwbCOUNT = LPNWBCOUNT,
                lpnwzCOUNT = LPNWZCOUNT
            };

            }
        }

        #endregion


        #region 多线程查询

        //单线程获取库存数据
        public static void excuteSQLInvList()
        {
            UnityTool.GetUnityContainer();
            // ScopedTask supplies the scoped context d, and SQLWMSINV runs on it inside the task.
            Task t = ScopedTask.Run(d => d.SQLWMSINV());
            // GetDataView waits on listT, so a job started here is only awaited by that method.
            listT.Add(t);
        }

        //单线程获取发货数据
        public static void excuteSQLSHPList()
        {
            UnityTool.GetUnityContainer();
            Task t = ScopedTask.Run(d => d.SQLWMSSHIP());
            listT.Add(t);
        }

        //单线程获取库位数量
        public static void excuteSQLLocList()
        {
            UnityTool.GetUnityContainer();
            Task t = ScopedTask.Run(d => d.SQLWMLOC());
            // Only GetDataLOCLPNView waits on listT1.
            listT1.Add(t);
        }

        //单线程获取LPN数量
        public static void excuteSQLLPNList()
        {
            UnityTool.GetUnityContainer();
            Task t = ScopedTask.Run(d => d.SQLWMLPN());
            listT1.Add(t);
        }

        #endregion



        /// <summary>
        /// 获取仓库信息
        /// </summary>
        /// <returns></returns>
        /// <summary>
        /// Runs the stock statements (invsqls) on the scope's connection into listinv.
        /// </summary>
        public static void SQLWMSINV(this IWmsWorkContext unity)
        {
            var rows = QueryAll<vinv_lot_loc_lpn_case>(unity, invsqls);
            // The lock is taken on the list itself, so only one thread appends to it at a time.
            lock (listinv) { listinv.AddRange(rows); }
        }

        /// <summary>
        /// Runs the shipping statements (shippedqls) into listship.
        /// </summary>
        public static void SQLWMSSHIP(this IWmsWorkContext unity)
        {
            var rows = QueryAll<v_shipping_detail_list>(unity, shippedqls);
            lock (listship) { listship.AddRange(rows); }
        }

        /// <summary>
        /// Runs the location counts (locsqls) into listloc.
        /// </summary>
        public static void SQLWMLOC(this IWmsWorkContext unity)
        {
            var rows = QueryAll<int>(unity, locsqls);
            lock (listloc) { listloc.AddRange(rows); }
        }

        /// <summary>
        /// Runs the pallet counts (lpnsqls) into listlpn.
        /// </summary>
        public static void SQLWMLPN(this IWmsWorkContext unity)
        {
            var rows = QueryAll<int>(unity, lpnsqls);
            lock (listlpn) { listlpn.AddRange(rows); }
        }

        /// <summary>
        /// Gets the ADO.NET connection behind the scope's EF Core context and runs each statement
        /// on it in turn. Dapper opens a closed connection for each query and closes it afterwards.
        /// ToList iterates a copy, so additions to sqls during the loop do not disturb this loop.
        /// </summary>
        private static List<T> QueryAll<T>(IWmsWorkContext unity, List<string> sqls)
        {
            var connection = Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(
                unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().DataContext.Database);
            var rows = new List<T>();
            foreach (var sql in sqls.ToList())
            {
                rows.AddRange(connection.Query<T>(sql));
            }
            return rows;
        }

        /// <summary>
        /// The warehouses come from the logged-in user's session.
        /// </summary>
        public static List<DTO_WMS_WAREHOUSE_INFO> GetListWmsWareHouses()
        {
            return UserContext.GetLoginUser().GetListWmsWareHouses();
        }

        /// <summary>
        /// 更改SQL 替换安全仓库的库名
        /// </summary>
        /// <param name="whls"></param>
        /// <param name="strInvWhere"></param>
        /// <param name="strshipWhere"></param>
        public static void GetavaQty(List<DTO_WMS_WAREHOUSE_INFO> whls, string strInvWhere = "", string strshipWhere = "")
        {

            // Every warehouse adds one statement to each of the four lists, in whls order, whether
            // or not the caller will run that list.
            foreach (var item in whls)
            {
                // With a database name DB1 this reads SELECT * FROM DB1.VINV_LOT_LOC_LPN_CASE
                // WHERE AVAILABLE_QTY>0. Because the query already has a WHERE, a non-empty
                // strInvWhere must continue it with AND.
                invsqls.Add(invStr.Replace("@_@", item.WH_DATABASE) + strInvWhere);
                // shippedStr has no WHERE of its own, so the date clause passed in starts with
                // WHERE.
                shippedqls.Add(shippedStr.Replace("@_@", item.WH_DATABASE) + strshipWhere);
                locsqls.Add(locStr.Replace("@_@", item.WH_DATABASE));
                lpnsqls.Add(lpnStr.Replace("@_@", item.WH_DATABASE));
            }


        }
    }
}
