/*
 * Builds warehouse task dashboard data for the logged-in user, limited to orders whose SO_UDF11 is
 * one of that user's areas. SQL text is assembled by filling #...# placeholders in string
 * templates and run through repo. Summary, PickedData and ShippedData load order headers with
 * SummaryDashBoardSql and pass them through ConvertToPickAndShip, which turns each status into
 * picked and shipped flags. UrgentData loads headers with the urgent template instead. The three
 * list methods then fetch detail rows for the chosen order ids and number and label each row. The
 * user id and area filter are fixed in the constructor, so an instance serves one user.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Common.Processor.Customized.DashBoard.Solnoren
{
    /// <summary>
    /// 定制 - 仓库任务看板
    /// </summary>
    public class WarehouseTaskDashBoard : IDashBoard
    {
        #region 仓库任务看板用到的实体类
        /// <summary>
        /// Holds the two header columns that both summary templates select.
        /// </summary>
        private class SHIPPING_ORDER_PART
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public int ORDER_STATUS_SC { get; set; }
        }

        /// <summary>
        /// Per-order flags produced by ConvertToPickAndShip; IsAllShipped implies IsShipped, since
        /// both are true for Shipped status.
        /// </summary>
        private class OrderPickAndShipCount
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public bool IsAllPicked { get; set; } = false;//已拣
            public bool IsAllShipped { get; set; } = false;//已配送
            public bool IsShipped { get; set; } = false;//配送中
        }
        #endregion

        /// <summary>
        /// The order of steps matters: UserID must be set before userareaSql is read, and
        /// SO_UDF11Where is built last from the area ids. For areas A1 and B2, the join gives
        /// "A1,B2", the replace turns it into "A1','B2", and the filter becomes UDF.SO_UDF11 in
        /// ('A1','B2').
        /// </summary>
        public WarehouseTaskDashBoard(CrudRepositoryBase repo)
        {
            this.repo = repo;
            UserID = UserContext.GetLoginUser().UserID;
            AreaList = repo.SqlQuery(userareaSql).ToList();
            AreaString = string.Join(",", AreaList.ToArray()).Replace(",", "','");
            SO_UDF11Where = "UDF.SO_UDF11 in ('" + AreaString + "')";
        }

        CrudRepositoryBase repo;
        string UserID = string.Empty;
        List<string> AreaList = new List<string>();
        string AreaString = string.Empty;
        string SO_UDF11Where = string.Empty;
        /// <summary>
        /// Expression-bodied, so it reads UserID at each access rather than when the field list is
        /// initialised.
        /// </summary>
        private string userareaSql => $" SELECT area_id FROM   user_area WHERE user_id = '{UserID}'";


        /// <summary>
        /// Field initializers run once when the instance is created, so this date cutoff stays
        /// fixed for the life of the instance.
        /// </summary>
        readonly string dateWhere = $"O.CREATED_DATE >='{DateTime.Now.ToDate("-")}'";
        readonly string orderStatusWhere = $@"O.ORDER_STATUS_SC NOT IN ('{CommonStatus.Cancelled}','{CommonStatus.Closed}')";
        /// <summary>
        /// Used only by the urgent template.
        /// </summary>
        readonly string urgentWhere = $"UDF.SO_UDF7 = '1' AND O.ORDER_TYPE_SC ='AO06'";

        #region SQL
        /// <summary>
        /// The #...# placeholders are filled in by SummaryDashBoardSql before the query runs.
        /// </summary>
        readonly string summaryDashBoardSql = $@"SELECT O.SHIPPING_ORDER_ID,O.ORDER_STATUS_SC
                        FROM SHIPPING_ORDER O
                        INNER JOIN SHIPPING_UDF UDF ON O.SHIPPING_ORDER_ID = UDF.SHIPPING_ORDER_ID
                        WHERE #DateWhere# AND #OrderStatusWhere# AND  #SO_UDF11Where#
                        ORDER BY SHIPPING_ORDER_ID";

        readonly string summaryDashBoardSqlUrgentPart = $@"SELECT O.SHIPPING_ORDER_ID,O.ORDER_STATUS_SC
                        FROM SHIPPING_ORDER O
                        INNER JOIN SHIPPING_UDF UDF ON O.SHIPPING_ORDER_ID = UDF.SHIPPING_ORDER_ID
                        WHERE #DateWhere# AND #OrderStatusWhere# AND #UrgentWhere# AND  #SO_UDF11Where#
                        ORDER BY SHIPPING_ORDER_ID";

        /// <summary>
        /// Reads the status of each detail line, not the header status. GROUP BY merges detail
        /// lines that share order, SKU and status into one row. The quotes around
        /// #SHIPPING_ORDER_ID# belong to the template, so the GetSqlIn result is inserted between
        /// them.
        /// </summary>
        readonly string detailDashBoardSql = $@"SELECT O.SHIPPING_ORDER_ID,D.SKU_ID,D.ORDER_STATUS_SC
                        FROM SHIPPING_ORDER O
                        INNER JOIN SHIPPING_UDF UDF ON O.SHIPPING_ORDER_ID = UDF.SHIPPING_ORDER_ID
                        INNER JOIN SHIPPING_ORDER_DETAIL D ON O.SHIPPING_ORDER_ID = D.SHIPPING_ORDER_ID
                        WHERE O.SHIPPING_ORDER_ID IN ('#SHIPPING_ORDER_ID#') AND D.ORDER_STATUS_SC != '{CommonStatus.Closed}' AND  #SO_UDF11Where#
                        GROUP BY O.SHIPPING_ORDER_ID,D.SKU_ID,D.ORDER_STATUS_SC
                        ORDER BY SHIPPING_ORDER_ID";

        string BuildDetailDashBoardSql(IEnumerable<string> shippingOrderIds)
        {
            return detailDashBoardSql.Replace("#SHIPPING_ORDER_ID#", CommonMethod.GetSqlIn(shippingOrderIds)).Replace("#SO_UDF11Where#", SO_UDF11Where);
        }
        /// <summary>
        /// Recomputed on each access, so it always uses the SO_UDF11Where set by the constructor.
        /// </summary>
        string SummaryDashBoardSql => summaryDashBoardSql
                                     .Replace("#DateWhere#", dateWhere)
                                     .Replace("#OrderStatusWhere#", orderStatusWhere).Replace("#SO_UDF11Where#", SO_UDF11Where);

        string SummaryDashBoardSqlUrgentPart => summaryDashBoardSqlUrgentPart
                                                    .Replace("#DateWhere#", dateWhere)
                                                    .Replace("#OrderStatusWhere#", orderStatusWhere)
                                                    .Replace("#UrgentWhere#", urgentWhere)
                                                    .Replace("#SO_UDF11Where#", SO_UDF11Where);
        #endregion

        #region 汇总信息
        /// <summary>
        /// Runs two header queries and derives six counts. With one order each at Picked, Shipped,
        /// PartShipped with a complete pick step, and some other status, the result is 1 waiting
        /// picking, 3 picked, 2 waiting shipping and 1 shipped. Waiting picking plus picked always
        /// equals the number of headers.
        /// </summary>
        public QueryWarehouseTaskSummaryDashBoardDTO Summary()
        {
            var allData = ConvertToPickAndShip(repo.SqlQuery<SHIPPING_ORDER_PART>(SummaryDashBoardSql));
            var urgentData = ConvertToPickAndShip(repo.SqlQuery<SHIPPING_ORDER_PART>(SummaryDashBoardSqlUrgentPart));
            var summaryInfo = new QueryWarehouseTaskSummaryDashBoardDTO
            {
                WAITING_PICKING_ORDER_COUNT = allData.Count(n => !n.IsAllPicked),
                PICKED_ORDER_COUNT = allData.Count(n => n.IsAllPicked),
                WAITING_SHIPPING_ORDER_COUNT = allData.Count(n => n.IsAllPicked && !n.IsAllShipped),
                SHIPPED_ORDER_COUNT = allData.Count(n => n.IsAllShipped),
                URGENT_ORDER_WAITING_SHIPPING_ORDER_COUNT = urgentData.Count(n => !n.IsAllShipped),
                URGENT_ORDER_SHIPPED_ORDER_COUNT = urgentData.Count(n => n.IsAllShipped)
            };
            return summaryInfo;
        }
        #endregion

        /// <summary>
        /// 已拣
        /// </summary>
        public List<QueryWarehouseTaskDashBoardDTO> PickedData()
        {
            var allData = ConvertToPickAndShip(repo.SqlQuery<SHIPPING_ORDER_PART>(SummaryDashBoardSql));
            // Traced per status: Picked and any status outside Picked, PartShipped and Shipped are
            // kept. PartShipped is kept only while its pick step is not Complete. Shipped is
            // dropped.
            var shippingOrderIds = allData.Where(n => !n.IsAllShipped && (!n.IsAllPicked || !n.IsShipped)).Select(n => n.SHIPPING_ORDER_ID);
            return ProcessPickedData(allData, repo.SqlQuery<QueryWarehouseTaskDashBoardDTO>(BuildDetailDashBoardSql(shippingOrderIds)));
        }

        /// <summary>
        /// 已配送
        /// </summary>
        public List<QueryWarehouseTaskDashBoardDTO> ShippedData()
        {
            var allData = ConvertToPickAndShip(repo.SqlQuery<SHIPPING_ORDER_PART>(SummaryDashBoardSql));
            var shippingOrderIds = allData.Where(n => n.IsAllPicked).Select(n => n.SHIPPING_ORDER_ID);
            // Only orders flagged IsAllPicked get detail rows, and each row is labelled by its own
            // detail status.
            return ProcessShippedData(repo.SqlQuery<QueryWarehouseTaskDashBoardDTO>(BuildDetailDashBoardSql(shippingOrderIds)));
        }

        /// <summary>
        /// 急单
        /// </summary>
        public List<QueryWarehouseTaskDashBoardDTO> UrgentData()
        {
            // These ids skip ConvertToPickAndShip, because ProcessUrgentData labels rows by detail
            // status alone.
            var shippingOrderIds = repo.SqlQuery<SHIPPING_ORDER_PART>(SummaryDashBoardSqlUrgentPart).Select(n => n.SHIPPING_ORDER_ID).ToArray();
            return ProcessUrgentData(repo.SqlQuery<QueryWarehouseTaskDashBoardDTO>(BuildDetailDashBoardSql(shippingOrderIds)));
        }

        List<OrderPickAndShipCount> ConvertToPickAndShip(List<SHIPPING_ORDER_PART> orderData)
        {
            // Only PartShipped orders need process rows; for any other status, the header status
            // alone decides the flags.
            var ap = orderData.Where(n => n.ORDER_STATUS_SC == OrderStatus.PartShipped).ToList();
            List<shipping_process_list> process = null;
            if(ap.Count > 0)
            {
                var shippingOrderIds = ap.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                var orderSteps = new[] { OrderOptionStep.Pick, OrderOptionStep.Shipping };
                // A single query loads the Pick and Shipping step rows for all PartShipped orders.
                // The else branch avoids a query when there are none.
                process = repo.GetByQuery<shipping_process_list>(n => shippingOrderIds.Contains(n.ORDER_ID) && orderSteps.Contains(n.EXECUTE_OPSTEP_SC));
            }
            else
            {
                process = new List<shipping_process_list>();
            }
            // For each header, FirstOrDefault finds that order's pick and shipping step rows, or
            // null if none exists. The helpers below then turn status plus step row into flags.
            return orderData.Select(n => new OrderPickAndShipCount
            {
                SHIPPING_ORDER_ID = n.SHIPPING_ORDER_ID,
                IsAllPicked = OrderIsAllPicked(n.ORDER_STATUS_SC, process.FirstOrDefault(m => m.ORDER_ID == n.SHIPPING_ORDER_ID && m.EXECUTE_OPSTEP_SC == OrderOptionStep.Pick)),
                IsAllShipped = OrderIsAllShipping(n.ORDER_STATUS_SC, process.FirstOrDefault(m => m.ORDER_ID == n.SHIPPING_ORDER_ID && m.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping)),
                IsShipped = OrderIsShipping(n.ORDER_STATUS_SC)
            }).ToList();
        }
        bool OrderIsAllPicked(int orderStatus, shipping_process_list pickStepProcess)
        {
            // A PartShipped order counts as fully picked only when its pick step row exists and is
            // Complete. Any other order is fully picked when its status is Picked or Shipped.
            if (orderStatus == OrderStatus.PartShipped) { return pickStepProcess != null && pickStepProcess.PROCESS_STATUS == ProcessStatus.Complete; }
            else { return orderStatus.IsIn(OrderStatus.Picked, OrderStatus.Shipped); }
        }

        bool OrderIsShipping(int orderStatus)
        {
            // True for PartShipped and Shipped, so it is true whenever OrderIsAllShipping is.
            return orderStatus.IsIn(OrderStatus.PartShipped, OrderStatus.Shipped);
        }

        bool OrderIsAllShipping(int orderStatus, shipping_process_list shippingStepProcess)
        {
            // Only the Shipped header status counts as fully shipped.
            return orderStatus == OrderStatus.Shipped;
        }

        List<QueryWarehouseTaskDashBoardDTO> ProcessPickedData(List<OrderPickAndShipCount> orderPickAndShip, List<QueryWarehouseTaskDashBoardDTO> data)
        {
            // Serial numbers start at 1 and follow the row order returned by the detail query.
            int sn = 1;
            foreach (var d in data)
            {
                d.SERIAL_NUMBER = sn++;
                // ORDER_STATUS_SC is a string in this DTO, so the integer status constants are
                // compared as text.
                if (d.ORDER_STATUS_SC.IsIn(OrderStatus.Picked.ToString(), OrderStatus.Shipped.ToString()))
                {
                    d.ORDER_STATUS = "已拣";
                }
                else if (d.ORDER_STATUS_SC == OrderStatus.PartShipped.ToString())
                {
                    // First always finds a match, because every detail row's order id came from
                    // orderPickAndShip. The label then follows the order-level pick flag rather
                    // than the row's own status.
                    var o = orderPickAndShip.First(n => n.SHIPPING_ORDER_ID == d.SHIPPING_ORDER_ID);
                    d.ORDER_STATUS = o.IsAllPicked ? "已拣" : "待拣";
                }
                else
                {
                    d.ORDER_STATUS = "待拣";

                }

            }
            return data;
        }
        List<QueryWarehouseTaskDashBoardDTO> ProcessShippedData(List<QueryWarehouseTaskDashBoardDTO> data)
        {
            int sn = 1;
            foreach (var d in data)
            {
                d.SERIAL_NUMBER = sn++;
                // Any detail status other than Shipped, including PartShipped, gets the pending
                // label.
                if (d.ORDER_STATUS_SC == OrderStatus.Shipped.ToString())
                {
                    d.ORDER_STATUS = "已配送";
                }
                else
                {
                    d.ORDER_STATUS = "待配送";
                }
            }
            return data;
        }
        List<QueryWarehouseTaskDashBoardDTO> ProcessUrgentData(List<QueryWarehouseTaskDashBoardDTO> data)
        {
            int sn = 1;
            foreach (var d in data)
            {
                d.SERIAL_NUMBER = sn++;
                // Three labels: Shipped rows, PartShipped rows, and every other status.
                if (d.ORDER_STATUS_SC == OrderStatus.Shipped.ToString())
                {
                    d.ORDER_STATUS = "已完成";
                }
                else if (d.ORDER_STATUS_SC == OrderStatus.PartShipped.ToString())
                {
                    d.ORDER_STATUS = "出库中";
                }
                else
                {
                    d.ORDER_STATUS = "待出库";
                }
            }
            return data;
        }

    }
}
