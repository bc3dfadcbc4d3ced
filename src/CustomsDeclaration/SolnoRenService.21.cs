/*
 * Builds receipt dashboard rows, suggests dock locations for putaway, and looks up shipping
 * orders, all through the shared repo and unity container of BaseService. The current dashboard
 * runs a templated SQL query, orders rows by business type, transport mode, receipt and SKU, and
 * then fills serial numbers, warnings and location names from the configuration client. The older
 * dashboard pages a raw MySQL query and adds a per-picker summary. Suggested locations come from
 * current dock inventory first and fall back to recent inventory transactions.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Infrastructure.ExtensionMethod;
using SCM.Contract.WebWork.ViewModel.Http;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Repository;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RepositoryCondition = SCM.WMS7.Service.Common.Repository.RepositoryCondition;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// Returns the dashboard rows after sorting and enriching them in memory; the SQL
        /// template's #WHERE# placeholder is replaced by QueryReciptDashBoardWhere before it runs.
        /// </summary>
        public List<QueryReciptDashBoardDTO> QueryReceiptDashBoard()
        {
            var resultData = this.repo.SqlQuery<QueryReciptDashBoardDTO>(QueryReciptDashBoardSql.Replace("#WHERE#", QueryReciptDashBoardWhere));
            //业务分类 + 运输方式 + 按单号排序
            var businessOrder = new Dictionary<string, int>()
            {
                { "三包", 1 }
            };
            // Rank of each RD_UDF9 transport mode used as the second sort key; for example a "专车"
            // row (2) comes after an "空运" row (1) within the same business type.
            var transType = new Dictionary<string, int>()
            {
                { "空运", 1 },
                { "专车", 2 },
                { "快递", 3 },
                { "零担", 4 },
                { "自提", 5 },
            };
            // Business type sorts first, then transport mode, then receipt and SKU, so serial
            // numbers assigned below follow this order.
            resultData = resultData.Sort("RD_UDF8", businessOrder)
                .ThenBy("RD_UDF9", transType).ThenBy(n => n.RECEIPT_ID).ThenBy(n => n.SKU_ID).ToList();
            int serialNumber = 1;
            // A location key is factory code RD_UDF4 concatenated with warehouse RD_UDF5, for
            // example "F1" + "W01" gives "F1W01"; duplicates are removed so each key is queried
            // once.
            var warehouseIds = resultData.Select(n => n.RD_UDF4 + n.RD_UDF5).Distinct().ToList();
            // One call fetches every needed location, sized by the number of distinct keys,
            // instead of one lookup per row.
            var queryResult = SCMConfigrationClinet.GetInstance().SearchLocation(CommonMethod.BuildSearchParameters(warehouseIds.Count
                , new ConditionItem()
                {
                    Field = "LocationID",
                    Method = QueryMethod.In,
                    Value = warehouseIds
                }));
            foreach (var item in resultData)
            {
                // Serial numbers are 1-based and consecutive in sorted order.
                item.SERIAL_NUMBER = serialNumber++;
                // Any other status, including null, is shown as "生产未发货".
                if (item.RD_UDF6 != "生产已发")
                {
                    item.RD_UDF6 = "生产未发货";
                }
                // RD_UDF7 overrides the received quantity only when it parses as a decimal;
                // otherwise RECEIVED_QTY keeps its queried value.
                if (decimal.TryParse(item.RD_UDF7, out var actualQty))
                {
                    item.RECEIVED_QTY = actualQty;
                }
                // Nulls count as zero: expected 10 with RD_UDF7 "8" gives received 8 and a
                // warning, while both null gives 0 < 0 and no warning.
                if (item.RECEIVED_QTY.GetValueOrDefault() < item.EXPECTED_QTY.GetValueOrDefault())
                {
                    item.WARNING = "Warning";
                }
                var locId = item.RD_UDF4 + item.RD_UDF5;
                var loc = queryResult.FirstOrDefault(n => n.LocationID == locId);
                // Rows whose key has no matching location get a null ADDRESS_NAME.
                item.ADDRESS_NAME = loc?.LocationName;
            }

            return resultData;
        }

        /// <summary>
        /// Older dashboard that returns an anonymous object with paged detail rows, per-picker
        /// totals and the page info with TotalCount set.
        /// </summary>
        public object QueryReciptDashBoardOld(SearchParameters search)
        {
            // Loads up to 2000 warehouses, newest update first, to resolve pick addresses for the
            // rows of this page.
            var param = new SearchParameters()
            {
                PageInfo = new PageInfo()
                {
                    CurrentPage = 1,
                    PageSize = 2000,
                    SortField = "UPDATED_DATE",
                    SortDirection = "DESC"
                }
            };
            var warehouses = SCMConfigrationClinet.GetInstance().SearchWareHouseByPage(param);
            int rows = search.PageInfo.PageSize;
            // Page 3 with size 20 gives offset 40; a page number below 1 gives a negative offset,
            // which is clamped to 0.
            int offset = (search.PageInfo.CurrentPage - 1) * rows;
            if (offset < 0)
            {
                offset = 0;
            }
            if (rows <= 0)
            {
                rows = 10;
            }
            // Derived table of today's open receipts (status below 40, type TI03), grouped per
            // receipt, SKU and detail attributes with summed quantities; Sort1 ranks SO02, SO01,
            // SO03 as 0 to 2 and Sort2 ranks transport modes 0 to 4, with anything else 100 so it
            // sorts last.
            string receiptTable = @"(select t.*,
        case t.BUSINESS_TYPE when 'SO02' then 0 when 'SO01' then 1 when 'SO03' then 2 else 100 end Sort1,
       case t.TRANSPORT_MODE_ID when '空运' then 0 when '专车' then 1 when '快递' then 2 when '零担' then 3 when '自提' then 4 else 100 end Sort2
       from
       (SELECT R.RECEIPT_ID  AS RECEIPT_ID,RDU.RD_UDF8  AS BUSINESS_TYPE, RDU.RD_UDF9  AS TRANSPORT_MODE_ID,ifnull(RU.R_UDF12 ,'无') AS PICKING_PERSON,
RD.SKU_ID  AS 'SKU_ID',RD.SKU_NAME  AS SKU_NAME,sum(RD.EXPECTED_QTY) AS EXPECTED_QTY, sum(RDU.RD_UDF7) AS 'ACTUAL_QTY',
CASE RDU.RD_UDF6 WHEN '生产已发' THEN '生产已发'   ELSE  '生产未发货' END  AS 'PRODUCT_DELIVER_STATUS',
RDU.RD_UDF10 AS 'PICK_STATUS',RDU.RD_UDF3 AS 'ARRIVE_LOC',RDU.RD_UDF4 AS 'FACTORY_CODE' ,RDU.RD_UDF5 AS 'WARHOURCE_ID'
FROM RECEIPT  R  
INNER JOIN RECEIPT_UDF RU
ON R.RECEIPT_ID =RU.RECEIPT_ID 
INNER JOIN RECEIPT_DETAIL RD ON R.RECEIPT_ID =RD.RECEIPT_ID 
INNER JOIN RECEIPT_DETAIL_UDF RDU  ON R.RECEIPT_ID =RDU.RECEIPT_ID  AND RD.LINE_ID =RDU.LINE_ID 
INNER JOIN RECEIPT_TRANSPORT RT ON R.RECEIPT_ID =RT.RECEIPT_ID 
WHERE R.RECEIPT_STATUS_SC < 40  AND R.RECEIPT_TYPE_SC ='TI03' AND R.CREATED_DATE >='" + DateTime.Now.ToDate("-") + @"'
GROUP BY R.RECEIPT_ID ,RDU.RD_UDF8 ,RDU.RD_UDF9,RD.SKU_ID,RD.SKU_NAME,RDU.RD_UDF10,RDU.RD_UDF3,RDU.RD_UDF6,RDU.RD_UDF4,RDU.RD_UDF5 ) t)t1";
            // The count runs over the same derived table so TotalCount matches the rows the paged
            // query can return.
            string countSql = "select count(1) from " + receiptTable;
            var total = repo.SqlCount(countSql);
            search.PageInfo.TotalCount = (int)total;
            // MySQL LIMIT takes offset first and row count second.
            string sql = string.Format(@"select * from {0} order by sort1,sort2 limit {1},{2}", receiptTable, offset, rows);
            var res = new System.Data.DataSet();
            // Separate MySqlConnections are built from the EF context's connection string; the
            // data adapter opens and closes each connection during Fill.
            var conn = unitofWork.DataContext.Database.GetDbConnection().ConnectionString;
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            using (MySqlConnection connection = new MySqlConnection(conn))
            {
                MySqlCommand command = new MySqlCommand(sql, connection);
                var adapter = new MySqlDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(res);
                if (res.Tables.Count > 0)
                {
                    foreach (DataRow row in res.Tables[0].Rows)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        foreach (DataColumn key in res.Tables[0].Columns)
                        {
                            // Columns named sort1 or sort2 are left out of the returned row.
                            if (key.ColumnName == "sort1" || key.ColumnName == "sort2")
                            {
                                continue;
                            }

                            item[key.ColumnName] = row[key] == null ? "" : row[key].ToString();
                        }
                        if (warehouses.Any())
                        {
                            // The pick address is the name of the warehouse whose factory and
                            // warehouse IDs both match the row, or null when none matches.
                            item["PICK_ADDRESS"] = warehouses.FirstOrDefault(o => o.FACTORY_ID == row["FACTORY_CODE"].ToString() && o.WAREHOUSE_ID == row["WARHOURCE_ID"].ToString())?.WAREHOUSE_NAME;
                        }
                        // Pre-increment continues numbering from the page offset, so page 3 with
                        // size 20 starts at 41.
                        item["SERIAL_NUMBER"] = ++offset;
                        data.Add(item);
                    }
                }
            }

            List<Dictionary<string, object>> collectData = new List<Dictionary<string, object>>();
            // Per picking person, excluding the '无' placeholder that ifnull puts in for a missing
            // picker, counts rows whose PICK_STATUS is '生产已发' and rows whose PICK_STATUS is
            // '生产未发货'.
            string collectSql = "select PICKING_PERSON, sum(case PICK_STATUS when '生产已发'  then 1 else 0 end)  as 'TOTAL_PICKING',sum(case PICK_STATUS when '生产未发货'  then 1 else 0 end)  as 'TOTAL_PICKING_NO_COMPLETE'   from " + receiptTable + "  where PICKING_PERSON!='无'  Group by PICKING_PERSON ";
            res = new System.Data.DataSet();
            using (MySqlConnection connection = new MySqlConnection(conn))
            {
                MySqlCommand command = new MySqlCommand(collectSql, connection);
                var adapter = new MySqlDataAdapter();
                adapter.SelectCommand = command;
                adapter.Fill(res);
                if (res.Tables.Count > 0)
                {
                    foreach (DataRow row in res.Tables[0].Rows)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        foreach (DataColumn key in res.Tables[0].Columns)
                        {
                            item[key.ColumnName] = row[key] == null ? "" : row[key].ToString();
                        }
                        collectData.Add(item);
                    }
                }
            }
            return new
            {
                Collect = collectData,
                Data = data,
                PageInfo = search.PageInfo
            };
        }

        /// <summary>
        /// Suggests a dock location for a receipt's SKU from the first matching receipt detail, or
        /// returns an empty list when the receipt has no line for that SKU.
        /// </summary>
        public List<string> GetSuggestLocs(string receipt, string skuId, LotAttribute lotInfo)
        {
            var receiptDetail = this.repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receipt && n.SKU_ID == skuId).FirstOrDefault();
            if (receiptDetail == null)
            {
                return new List<string>();
            }
            //是否启用了商品品级管控
            var isEnablingSkuRule = this.repo.GetQueryableByQuery<sku_rule>(n => n.OWNER_ID == receiptDetail.OWNER_ID && n.SKU_ID == receiptDetail.SKU_ID && n.FREIGHT_CLASS_SC == "Y").AsNoTracking().Any();
            // The inventory repository is resolved per call, and IncludeLocation is called before
            // the ZONE_ID condition is added.
            var invService = unity.Resolve<DynamicInvRepository>();
            invService.IncludeLocation();
            var conditionItems = new List<ConditionItem>
            {
                new ConditionItem()
                {
                    Field = "OWNER_ID",
                    Value = receiptDetail.OWNER_ID,
                },
                new ConditionItem()
                {
                    Field = "SKU_ID",
                    Value = receiptDetail.SKU_ID,
                },
                new ConditionItem()
                {
                    Field = "ZONE_ID",
                    Method = QueryMethod.ContainsProperty,
                    Value = "DOCK"
                }
            };
            // Inventory is summed per owner, SKU and location, with LOT, LPN_ID and CASE_ID held
            // constant, so lots and containers at one location merge into one row.
            var relationSetting = new RepositoryCondition.GroupRelationTableSetting()
            {
                GroupFields = new List<string>() { "OWNER_ID", "SKU_ID", "LOC" },
                SumFields = new List<string> { "AVAILABLE_QTY", "INV_QTY", "ALLOCATED_QTY", "PICKED_QTY", "HOLD_QTY" },
                ConstantFields = new List<RepositoryCondition.ConstantFieldRelationTable> {
                     new RepositoryCondition.ConstantFieldRelationTable
                     {
                          Field = "LOT",
                          Constant = string.Empty
                     },
                     new RepositoryCondition.ConstantFieldRelationTable
                     {
                          Field = "LPN_ID",
                          Constant = string.Empty
                     },
                     new RepositoryCondition.ConstantFieldRelationTable
                     {
                          Field = "CASE_ID",
                          Constant = string.Empty
                     },
                }
            };
            // Lot attribute conditions are added only when the SKU has a grade-control rule with
            // FREIGHT_CLASS_SC "Y"; otherwise any lot matches.
            if (isEnablingSkuRule)
            {
                //启动商品品级管控
                conditionItems.AddRange(CommonMethod.BuildConditionItems(lotInfo).Items);
            }
            // A single row sorted by AVAILABLE_QTY is requested without a total count.
            var vinvs = invService.Search(conditionItems,groupSetting: relationSetting, page: new PageInfo { PageSize = 1, SortField = "AVAILABLE_QTY", IsGetTotalCount = false });
            var result = vinvs.Select(n => n.LOC).ToList();
            // When no dock location holds the SKU now, falls back to the FROM_LOC of the latest
            // dock transaction for it.
            if (result.Count == 0)
            {
                var transInvService = unity.Resolve<DynamicRepository<inv_trans>>();
                transInvService.IncludeLocation("FROM_LOC");
                // The conditions are rebuilt rather than extended because the transaction search
                // uses TRANS_DATE and FROM_LOC joins.
                conditionItems = new List<ConditionItem>
                {
                    new ConditionItem()
                    {
                        Field = "OWNER_ID",
                        Value = receiptDetail.OWNER_ID,
                    },
                    new ConditionItem()
                    {
                        Field = "SKU_ID",
                        Value = receiptDetail.SKU_ID,
                    },
                    new ConditionItem()
                    {
                        Field = "ZONE_ID",
                        Method = QueryMethod.ContainsProperty,
                        Value = "DOCK"
                    },
                    new ConditionItem()
                    {
                        Field = "TRANS_DATE",
                        Method = QueryMethod.GreaterThanOrEqual,
                                 //回退时间，暂时设置为自然月的2个月内
                        Value = DateTime.Now.Date.AddMonths(-2)
                    },
                };

                if (isEnablingSkuRule)
                {
                    //启动商品品级管控
                    conditionItems.AddRange(CommonMethod.BuildConditionItems(lotInfo).Items);
                }
                // Newest transaction first, one row, so the result holds at most that
                // transaction's source location.
                var results = transInvService.Search<inv_trans>(conditionItems, page: new PageInfo
                {
                    PageSize = 1,
                    SortField = "TRANS_DATE DESC",
                    IsGetTotalCount = false
                });
                result = results.Select(n => n.FROM_LOC).ToList();
            }
            return result;
        }

        private bool IsTransferringOrder(string orderType)
        {
            // Only the order type code "TO01" counts as a transfer.
            return orderType == "TO01";
        }

        /// <summary>
        /// Searches the shipping list view; each filter is applied only when its argument is
        /// non-empty, so calling with all nulls returns every row.
        /// </summary>
        public List<ShippingOrderQueryDTO> SearchOrderInfo(string externalOrderId, List<string> shippingOrderTypes, string CustomerId)
        {
            var queryable = this.repo.GetQueryableByQuery<v_shipping_list>();
            if (!string.IsNullOrEmpty(externalOrderId))
            {
                queryable = queryable.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId);
            }

            if (shippingOrderTypes != null && shippingOrderTypes.Any())
            {
                // Contains on the list is evaluated inside the queryable as a membership filter on
                // ORDER_TYPE_SC.
                queryable = queryable.Where(o => shippingOrderTypes.Contains(o.ORDER_TYPE_SC));
            }

            if (!string.IsNullOrEmpty(CustomerId))
            {
                queryable = queryable.Where(o => CustomerId == o.CUSTOMER_ID);
            }

            // The view rows are loaded and then mapped into a new DTO list.
            var result = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderQueryDTO>>(queryable.ToList(), new List<ShippingOrderQueryDTO>());
            return result;
        }
    }
}
