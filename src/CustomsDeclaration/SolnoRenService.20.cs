/*
 * Builds the data for warehouse dashboards: container packing, picking tasks, pick summaries and
 * receipt summaries. QueryContainerDashboard and QueryPickDashBoardOld run one large MySQL
 * subquery string several times, once for each count and once for the page of rows. Each of them
 * then turns every row into a dictionary and adds elapsed minutes and a warning flag.
 * QueryPickDashBoard and SearchPickingTaskBoard fill the #WHERE# placeholder of a shared SQL
 * template, sort the result with rank dictionaries, and pass the list to ProcessData, which sets
 * status, duration and delay fields in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework.WebApp;
using SCM.WMS7.Model.Models;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Newtonsoft.Json;
using System.Xml.Serialization;
using SCM.Contract.WebWork.IService;
using AutoMapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.Contract.ConvertValue.WMS7;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Dapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// SolnoRenService
    /// </summary>
    public partial class SolnoRenService: BaseService
    {
        /// <summary>
        /// Returns an anonymous object with today's container count, the count of orders not fully
        /// packed, the page of rows and the pagination info. If the data set holds no table, it
        /// returns an empty list instead.
        /// </summary>
        public object QueryContainerDashboard(SearchParameters search)
        {
            // Code-to-name lookups used below to replace the raw OrderType and OrderStatus codes
            // in each row.
            Dictionary<string, string> orderStatusDictionary = CommonMethod.GetSysCodeDictonary("OrderStatus", unity);
            Dictionary<string, string> orderTypeDictionary = CommonMethod.GetSysCodeDictonary("ShippingOrderType", unity);
            var userConvert = ConvertValueRegister.ResolveConvertValue<IConvertUserId>();
            CommonMethod.SetConvertWhModel(CommonMethod.GetWh(unity));
            // The user converter's dictionary is used further down to map each row's Person value
            // to PERSON_NAME.
            var allDic = (userConvert as IConvertValue).GetConvertDictionary(null);
            int pageSize = search.PageInfo.PageSize;
            // The offset is computed before the page size default is applied. For example,
            // CurrentPage 3 with PageSize 10 gives offset 20, while page 0 gives -10, which is
            // clamped to 0 below.
            int rowOffset = (search.PageInfo.CurrentPage - 1) * pageSize;
            if (rowOffset < 0)
            {
                rowOffset = 0;
            }
            if (pageSize <= 0)
            {
                pageSize = 10;
            }
            var strSql = @"(select t.*,
       if (t.FinishedOrderItemCount = 0,'未装箱',if (t.FinishedOrderItemCount > 0 and t.FinishedOrderItemCount < t.PickOrderItemCount,'装箱中','装箱完成')) FinishStatus,
       if(t.PickOrderItemCount - t.FinishedOrderItemCount<0,0,t.PickOrderItemCount - t.FinishedOrderItemCount) ToDoOrderItemCount,
       case when t.OrderType='SO02' then 0 when t.OrderType='SO01' then 1 when t.OrderType='SO03' then 2 when t.OrderType is null then 1000 else 100 end Sort1,
       case when t.TransportModeId='空运' then 0 when t.TransportModeId='专车' then 1 when t.TransportModeId='快递' then 2 when t.TransportModeId='零担' then 3 when t.TransportModeId='自提' then 4 when t.TransportModeId is null then 1000 else 100 end Sort2
       from(select
       so.SHIPPING_ORDER_ID,
       so.EXTERNAL_ORDER_ID ExternalOrderId,
       so.ORDER_TYPE_SC OrderType,
       (select TRANSPORT_MODE_ID from shipping_transport st where st.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID limit 1) TransportModeId,
       (select DATE_FORMAT(spl.EXECUTE_E_DATE,'%Y-%m-%d %H:%i:%s')  from shipping_process_list spl where spl.ORDER_ID = so.SHIPPING_ORDER_ID and EXECUTE_OPSTEP_SC = 30 limit 1) StockUpFinishedTime,
       ifnull((select count(1) from shipping_pick_detail spd where spd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID),0) OrderItemCount,
       ifnull((select count(1) from shipping_pick_detail spd where spd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID and spd.ORDER_STATUS_SC = 30),0) PickOrderItemCount,
       ifnull((select count(1) from shipping_pick_detail spd where spd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID and spd.ORDER_STATUS_SC = 30 and spd.IS_BIND_CONTAINER='Y'),0) FinishedOrderItemCount,
       ifnull((select max(spd.PICKED_DATE) from shipping_pick_detail spd where spd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID and spd.ORDER_STATUS_SC = 30),'1900-01-01') LastPickOrderDate,
       (select scd.CREATED_BY from shipping_container_detail scd where scd.SHIPPING_ORDER_ID = so.SHIPPING_ORDER_ID limit 1) Person,
       (select sku_count from (select count(1) sku_count,t_sku.SHIPPING_ORDER_ID from (select scd.SKU_ID,scd.SHIPPING_ORDER_ID from shipping_pick_detail scd group by scd.SKU_ID,scd.SHIPPING_ORDER_ID)t_sku group by t_sku.SHIPPING_ORDER_ID)t_sku where t_sku.SHIPPING_ORDER_ID=so.SHIPPING_ORDER_ID) SkuCount,
       so.ORDER_STATUS_SC OrderStatus
      from shipping_order so)t where SkuCount>1 and LastPickOrderDate>curdate())t1 ";
            // Counts containers created since local midnight through the entity query. This count
            // is separate from the SQL subquery counts.
            var todayContainerCount = repo.GetQueryableByQuery<shipping_container>(a => a.CREATED_DATE >= DateTime.Now.Date).Count();
            // Orders whose FinishStatus is anything other than the packing-complete text count as
            // unfinished.
            var toDayUnFinishContainerCount = repo.SqlCount($"select count(1) from {strSql} where FinishStatus!='装箱完成'");
            string countSql = $"select count(1) from {strSql} ";
            var count = repo.SqlCount(countSql);
            search.PageInfo.TotalCount = count;
            // Sorts by the order-type rank, then the transport-mode rank, and applies the clamped
            // offset and size as the MySQL limit.
            var pageSql = string.Format("select * from {0} order by Sort1,Sort2 limit {1},{2}", strSql, rowOffset, pageSize);
            DataSet ds = new DataSet();
            // A separate connection is built from the EF context's connection string. The data
            // adapter's Fill opens and closes it as needed.
            using (MySqlConnection conn = new MySqlConnection(unitofWork.DataContext.Database.GetDbConnection().ConnectionString))
            {
                MySqlCommand cmd = new MySqlCommand(pageSql, conn);
                MySqlDataAdapter da = new MySqlDataAdapter() { SelectCommand = cmd };
                da.Fill(ds);
                if (ds.Tables.Count > 0)
                {
                    var list = new List<Dictionary<string, object>>();
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        var p = new Dictionary<string, object>();
                        foreach (DataColumn dc in ds.Tables[0].Columns)
                        {
                            // Every column value is stored as a string. A database null becomes ""
                            // through DBNull's ToString.
                            p[dc.ColumnName] = row[dc] == null ? "" : row[dc].ToString();
                        }
                        // The raw code is kept when the dictionary has no entry for it, or when
                        // the entry's value is null.
                        p["OrderType"] = orderTypeDictionary.TryGetValue(p["OrderType"].ToString(), out var orderTypeName) ? orderTypeName ?? p["OrderType"] : p["OrderType"];
                        p["OrderStatus"] = orderStatusDictionary.TryGetValue(p["OrderStatus"].ToString(), out var orderStatusName) ? orderStatusName ?? p["OrderStatus"] : p["OrderStatus"];
                        string shipping_order_id = row["SHIPPING_ORDER_ID"].ToString();

                        #region 处理容器任务完成时间，超过2小时为异常单子

                        // Loads this order's container details. Their earliest and latest
                        // CREATED_DATE bound the packing time.
                        var tempContainerList = repo.GetQueryableByQuery<shipping_container_detail>(a => a.SHIPPING_ORDER_ID == shipping_order_id).ToList();

                        // On an empty list, Min over a nullable date returns null. FinishedTime
                        // then stays null and Warning is false.
                        DateTime? beginTime = tempContainerList.Min(a => a.CREATED_DATE);
                        DateTime endTime = DateTime.Now;
                        // When every picked item is bound, the clock stops at the last container's
                        // creation time. Otherwise it runs to now. The two counts are compared as
                        // their string forms.
                        if (p["PickOrderItemCount"].ToString() == p["FinishedOrderItemCount"].ToString())
                        {
                            endTime = tempContainerList.Max(a => a.CREATED_DATE) ?? DateTime.Now;
                        }
                        DateTime now = endTime;
                        TimeSpan? ts = beginTime == null ? (TimeSpan?)null : (now - (DateTime)beginTime); //当前时间与开始装箱的时间差，单位：分
                        double? totalMinutes = ts == null ? (double?)null : ((TimeSpan)ts).TotalMinutes;
                        // Whole minutes, rounded. For example, a start 125.6 minutes ago gives
                        // "126" and Warning true, because 125.6 > 120.
                        p["FinishedTime"] = totalMinutes == null ? null : $"{totalMinutes:0}";
                        // A null totalMinutes compares as false, so rows without containers never
                        // warn.
                        p["Warning"] = totalMinutes > 120;
                        // Row numbers continue from the page offset: page 3 of size 10 numbers its
                        // rows 21 to 30.
                        p["rownum"] = ++rowOffset;

                        #endregion 处理容器任务完成时间，超过2小时为异常单子

                        if (p.ContainsKey("Person"))
                        {
                            string key = Convert.ToString(p["Person"]);
                            string dicCode = null;
                            // An empty Person or one missing from the converter dictionary is
                            // copied unchanged into PERSON_NAME.
                            if (!string.IsNullOrEmpty(key) && allDic.ContainsKey(key))
                                dicCode = allDic[key];
                            else
                                dicCode = key;
                            p.Add("PERSON_NAME", dicCode);
                        }

                        list.Add(p);
                    }
                    return new { TodayOrderCount = todayContainerCount, TodayUnFinishedOrderCount = toDayUnFinishContainerCount, Rows = list, Pagination = search.PageInfo };
                }
            }
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Runs the pick summary SQL as it stands and maps the rows to DTOs.
        /// </summary>
        public List<QueryPickSummaryDashBoardDTO> QueryPickSummaryDashBoard()
        {
            return repo.SqlQuery<QueryPickSummaryDashBoardDTO>(QueryPickSummaryDashBoardSql);
        }

        public List<QueryPickDashBoardDTO> QueryPickDashBoard()
        {
            // Restricts the template to orders created on or after today's date string, then ranks
            // by order type (SO02, SO01, SO03), transport mode (air, dedicated vehicle, express,
            // LTL, self-pickup) and finally by order id.
            List<QueryPickDashBoardDTO> data = repo.SqlQuery<QueryPickDashBoardDTO>(QueryPickDashBoardSql.Replace("#WHERE#", "AND SO.CREATED_DATE >= '" + DateTime.Now.ToDate("-") + "'"));
            var sortList = data.Sort("ORDER_TYPE_SC", new Dictionary<string, int>
            {
               { ShippingOrderType.SO02.ToString(), 1 },
               { ShippingOrderType.SO01.ToString(), 2 },
               { ShippingOrderType.SO03.ToString(), 3 },
            })
            .ThenBy("TRANSPORT_MODE_ID", new Dictionary<string, int>
            {
                { "空运", 1 },
                { "专车", 2 },
                { "快递", 3 },
                { "零担", 4 },
                { "自提", 5 }
            })
            .ThenBy(n => n.SHIPPING_ORDER_ID).ToList();
            data = sortList;
            // ProcessData runs after sorting because it numbers items by their position in the
            // list.
            ProcessData(data);
            return data;
        }

        /// <summary>
        /// 拣货任务查询
        /// </summary>
        /// <returns></returns>
        public List<QueryPickDashBoardDTO> SearchPickingTaskBoard()
        {
            // Uses the template with no extra filter. Newest orders come first, and the order-type
            // rank only breaks ties between equal creation dates.
            List<QueryPickDashBoardDTO> data = repo.SqlQuery<QueryPickDashBoardDTO>(QueryPickDashBoardSql.Replace("#WHERE#", string.Empty));
            data = data.OrderByDescending(x => x.CREATED_DATE)
                       .ThenBy("ORDER_TYPE_SC", new Dictionary<string, int>
                       {
                           { ShippingOrderType.SO04.ToString(), 1 },
                           { ShippingOrderType.TO01.ToString(), 2 },
                           { ShippingOrderType.AO01.ToString(), 3 },
                           { ShippingOrderType.AO04.ToString(), 4 },
                           { ShippingOrderType.OO03.ToString(), 5 },
                           { ShippingOrderType.PO01.ToString(), 6 },
                           { ShippingOrderType.SO01.ToString(), 7 },
                           { ShippingOrderType.SO02.ToString(), 8 },
                           { ShippingOrderType.SO03.ToString(), 9 },
                           { ShippingOrderType.TO03.ToString(), 10 },
                           { ShippingOrderType.TO06.ToString(), 11 },
                           { ShippingOrderType.TO07.ToString(), 12 }
                       }).ToList();

            ProcessData(data);
            return data;
        }

        /// <summary>
        /// 归整拣货任务数据
        /// </summary>
        /// <param name="data">拣货任务信息</param>
        private void ProcessData(List<QueryPickDashBoardDTO> data)
        {
            // Mutates each DTO in place. SERIAL_NUMBER is the item's 1-based position in the list.
            foreach (var item in data)
            {
                item.SERIAL_NUMBER = data.IndexOf(item) + 1;
                var isFinished = false;
                // Null quantities count as 0. Nothing picked means not started, picked equal to
                // stock-up means finished, and any other amount means picking in progress.
                if (item.PICKED_QTY.GetValueOrDefault() == 0)
                    item.PICK_STATUS = "未开始";
                else if (item.PICKED_QTY.GetValueOrDefault() == item.STOCKUP_QTY.GetValueOrDefault())
                {
                    item.PICK_STATUS = "拣货完成";
                    isFinished = true;
                }
                else
                    item.PICK_STATUS = "拣货中";
                // A finished item's clock stops at its last pick date. Unfinished items, or items
                // with no last pick date, are measured to now.
                DateTime lastPickDate = item.MAX_PICKED_DATE.HasValue && isFinished ? item.MAX_PICKED_DATE.Value : DateTime.Now;
                double totalMinutes = 0;
                if (item.MIN_PICKED_DATE.HasValue)
                {
                    // A start later than the end gives a zero span. Durations are stored as
                    // DateTime.MinValue plus the span so they can be formatted as clock text: 90
                    // minutes becomes 01:30:00.
                    var time = item.MIN_PICKED_DATE.Value > lastPickDate ? TimeSpan.Zero : (lastPickDate - item.MIN_PICKED_DATE.Value);
                    totalMinutes = time.TotalMinutes;
                    item.PICK_DURATION_TIME = DateTime.MinValue.Add(time);
                }
                if (item.MIN_DESIGNATE_DATE.HasValue)
                {
                    item.STOCK_DURATION_TIME = DateTime.MinValue.Add(item.MIN_DESIGNATE_DATE.Value > lastPickDate ? TimeSpan.Zero : (lastPickDate - item.MIN_DESIGNATE_DATE.Value));
                }

                #region 处理超时订单数据

                var warnTime = 0;
                if (totalMinutes > 0)
                {
                    // && binds tighter than ||. SO02 orders, air freight or dedicated vehicle warn
                    // past 60 pick minutes, and express warns past 120. Other modes never warn.
                    // The check uses pick duration, not stock-up duration.
                    if (((item.ORDER_TYPE_SC == ShippingOrderType.SO02.ToString()) || item.TRANSPORT_MODE_ID.IsIn("空运,专车".Split(','))) && (totalMinutes > 60) ||
                        (item.TRANSPORT_MODE_ID == "快递" && totalMinutes > 120))
                    {
                        // The threshold is chosen the same way: an SO02 order shipped by express
                        // that warns at 90 minutes gets warnTime 60.
                        warnTime = (item.ORDER_TYPE_SC == ShippingOrderType.SO02.ToString() || item.TRANSPORT_MODE_ID.IsIn("空运,专车".Split(','))) ? 60 : 120;
                        item.WARNING = "Warning";
                    }
                }
                // Missing durations are set to MinValue so they show as 00:00:00.
                if (!item.PICK_DURATION_TIME.HasValue)
                {
                    item.PICK_DURATION_TIME = DateTime.MinValue;
                }
                // When the stock-up duration was missing, DELAY_TIME is not set on this pass.
                if (!item.STOCK_DURATION_TIME.HasValue)
                {
                    item.STOCK_DURATION_TIME = DateTime.MinValue;
                }
                else if (warnTime > 0)
                {
                    // Delay is stock-up time beyond the threshold, floored at zero. For example, a
                    // stock-up of 02:30:00 with warnTime 60 gives 01:30:00.
                    item.DELAY_TIME = item.STOCK_DURATION_TIME.Value > DateTime.MinValue.AddMinutes(warnTime) ? item.STOCK_DURATION_TIME.Value.AddMinutes(-warnTime) : DateTime.MinValue;
                }
                else
                {
                    // Items without a warning get zero delay.
                    item.DELAY_TIME = DateTime.MinValue;
                }
                if (item.STOCK_DURATION_TIME.HasValue)
                {
                    item.STOCK_DURATION_TIME_STR = item.STOCK_DURATION_TIME.Value.ToString("HH:mm:ss");
                }
                if (item.DELAY_TIME.HasValue)
                {
                    item.DELAY_TIME_STR = item.DELAY_TIME.Value.ToString("HH:mm:ss");
                }

                #endregion 处理超时订单数据
            }
        }

        /// <summary>
        /// 装箱拣货主面板
        /// </summary>
        /// <returns></returns>
        public object QueryPickDashBoardOld(SearchParameters search)
        {
            // Uses the same paging rules as QueryContainerDashboard: a negative offset becomes 0
            // and a non-positive size becomes 10.
            int pageSize = search.PageInfo.PageSize;
            int rowOffset = (search.PageInfo.CurrentPage - 1) * pageSize;
            if (rowOffset < 0)
            {
                rowOffset = 0;
            }
            if (pageSize <= 0)
            {
                pageSize = 10;
            }
            // Groups stock-up lines by order, order type, transport mode, status and designator,
            // keeping orders in status 20, 25 or 55 that have positive stock-up quantities. sort1
            // ranks the business type's Chinese description and Sort2 ranks the transport mode.
            // PICK_STATUS is derived from the summed stock-up and picked quantities.
            var strSql = $@"(select t.*,
       case t.BUSINESS_TYPE when 'omsou' then 0 when 'InvCount' then 1 when 'CrossDock' then 2 else 100 end sort1,
        case t.TRANSPORT_MODE_ID when '空运' then 0 when '专车' then 1 when '快递' then 2 when '零担' then 3 when '自提' then 4 else 100 end Sort2
       from
       (SELECT SO.SHIPPING_ORDER_ID AS SHIPPING_ORDER_ID,SCD.SYS_CODE_DESCR_CH AS BUSINESS_TYPE,ST.TRANSPORT_MODE_ID  AS TRANSPORT_MODE_ID,CASE SO.ORDER_STATUS_SC when 20 THEN '分配完成' WHEN  25 THEN '部分拣货' ELSE '部分发货' END AS ORDER_STATUS_SC,
SSD.DESIGNATE_BY  AS DESIGNATE_BY,count(SSD.SKU_ID) AS TASK_COUNT,sum(SSD.PICKED_QTY) AS PICKED_QTY,
CASE WHEN sum(SSD.STOCKUP_QTY)>sum(SSD.PICKED_QTY) AND sum(SSD.PICKED_QTY)>0 THEN '拣货中' when sum(SSD.STOCKUP_QTY)=sum(SSD.PICKED_QTY) THEN '拣货完成' ELSE '未开始' END AS PICK_STATUS,
date_format(date_sub(from_unixtime(CASE WHEN sum(SSD.STOCKUP_QTY)=sum(SSD.PICKED_QTY) THEN TIMESTAMPDIFF(SECOND,MIN(SSD.DESIGNATE_DATE), MAX(SPD.PICKED_DATE)) ELSE TIMESTAMPDIFF(SECOND,MIN(SSD.DESIGNATE_DATE),NOW()) END), INTERVAL 8 HOUR), '%H:%i:%s') AS STOCKUP_TIME
FROM SHIPPING_ORDER  AS SO
INNER JOIN SHIPPING_TRANSPORT    AS ST
ON SO.SHIPPING_ORDER_ID =ST.SHIPPING_ORDER_ID 
INNER JOIN SHIPPING_STOCKUP_DETAIL SSD  
ON SO.SHIPPING_ORDER_ID =SSD.SHIPPING_ORDER_ID 
INNER  JOIN (SELECT SHIPPING_ORDER_ID, MAX(PICKED_DATE) AS PICKED_DATE FROM SHIPPING_PICK_DETAIL GROUP BY SHIPPING_ORDER_ID) SPD  ON 
SO.SHIPPING_ORDER_ID =SPD.SHIPPING_ORDER_ID 
INNER JOIN SYS_CODE_DETAIL SCD  ON SO.ORDER_TYPE_SC =SCD.SYS_CODE 
WHERE SSD.STOCKUP_QTY >0 AND  SO.ORDER_STATUS_SC  IN (20,25,55) AND  SYS_CODE_TYPE ='ShippingOrderType' 
GROUP  BY SO.SHIPPING_ORDER_ID ,SO.ORDER_TYPE_SC,ST.TRANSPORT_MODE_ID,SO.ORDER_STATUS_SC,SSD.DESIGNATE_BY) t)t1";

            // Two extra counts over the same subquery: every order whose business type is '三包',
            // and those of them whose pick status is not finished.
            var sanbaoNum = repo.SqlCount($"select count(1) from {strSql} where BUSINESS_TYPE='三包'");
            var sanbaoToDoNum = repo.SqlCount($"select count(1) from {strSql} where BUSINESS_TYPE='三包' and PICK_STATUS!='拣货完成'");

            string countSql = $"select count(1) from {strSql}";
            var count = repo.SqlCount(countSql);
            search.PageInfo.TotalCount = count;

            var pageSql = string.Format("select * from {0} order by sort1,sort2 limit {1},{2}", strSql, rowOffset, pageSize);
            DataSet ds = new DataSet();
            using (MySqlConnection conn = new MySqlConnection(unitofWork.DataContext.Database.GetDbConnection().ConnectionString))
            {
                MySqlCommand cmd = new MySqlCommand(pageSql, conn);
                MySqlDataAdapter da = new MySqlDataAdapter() { SelectCommand = cmd };
                da.Fill(ds);
                if (ds.Tables.Count > 0)
                {
                    var list = new List<Dictionary<string, object>>();
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        var p = new Dictionary<string, object>();
                        foreach (DataColumn dc in ds.Tables[0].Columns)
                        {
                            // The ranking columns are used only for ordering and are left out of
                            // the returned rows.
                            if (dc.ColumnName == "sort1" || dc.ColumnName == "sort2")
                            {
                                continue;
                            }
                            if (dc.ColumnName == "PICKED_QTY")
                            {
                                // PICKED_QTY is returned as a number. Every other column is
                                // returned as a string.
                                p[dc.ColumnName] = row[dc] == null ? 0 : Convert.ToInt32(row[dc]);
                            }
                            else
                            {
                                p[dc.ColumnName] = row[dc] == null ? "" : row[dc].ToString();
                            }
                        }

                        // The serial number continues from the page offset, as in the container
                        // dashboard.
                        p["SERIAL_NUMBER"] = ++rowOffset;

                        #region 处理任务完成时间，超过2小时为异常单子

                        string shipping_order_id = row["SHIPPING_ORDER_ID"].ToString();

                        // Loads every pick detail for the order. DELAY_TIME is the span between
                        // its earliest and latest PICKED_DATE.
                        var tempDetailList = repo.GetQueryableByQuery<shipping_pick_detail>(a => a.SHIPPING_ORDER_ID == shipping_order_id).ToList();

                        DateTime? beginTime = tempDetailList.Min(a => a.PICKED_DATE);
                        DateTime? endTime = tempDetailList.Max(a => a.PICKED_DATE);
                        // If either bound is null, the span is null, so DELAY_TIME is null and
                        // every Warning comparison is false.
                        TimeSpan? ts = endTime - beginTime;
                        double? totalMinutes = ts == null ? (double?)null : ((TimeSpan)ts).TotalMinutes;
                        p["DELAY_TIME"] = totalMinutes == null ? null : $"{totalMinutes:0}";
                        string businessType = row["BUSINESS_TYPE"].ToString(), transport = row["TRANSPORT_MODE_ID"].ToString();
                        // The '三包' business type, air freight and dedicated vehicle warn past 60
                        // minutes, express warns past 120, and every other mode is false.
                        if (businessType == "三包" || transport == "空运" || transport == "专车")
                        {
                            p["Warning"] = totalMinutes > 60;
                        }
                        else if (transport == "快递")
                        {
                            p["Warning"] = totalMinutes > 120;
                        }
                        else
                        {
                            p["Warning"] = false;
                        }

                        #endregion

                        list.Add(p);
                    }
                    // Returns the '三包' counts with the rows and pagination. An empty list is
                    // returned only when no table was filled.
                    return new { SanBaoOrderCount = sanbaoNum, SanBaoToDoOrderCount = sanbaoToDoNum, Rows = list, Pagination = search.PageInfo };
                }

            }
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Fills the receipt summary template's #WHERE# placeholder with the shared receipt
        /// condition, then maps the rows to DTOs.
        /// </summary>
        public List<QueryReceiptSummaryDashBoardDTO> QueryReceiptSummaryDashBoard()
        {
            return repo.SqlQuery<QueryReceiptSummaryDashBoardDTO>(QueryReciptDashBoardSummarySql.Replace("#WHERE#", QueryReciptDashBoardWhere));
        }
    }
}
