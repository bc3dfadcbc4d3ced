/*
 * Produces SQL text for warehouse inventory and order queries, returning strings that callers run
 * themselves. GetSqlByDB picks a stored statement by a business key and then rewrites IFNULL for
 * the connected database. BuildModelSql assembles a SELECT with joins by reflecting over a result
 * type and a set of table model types. The allocation builders splice escaped owner and SKU values
 * into a fixed stock query and append the caller's tail verbatim. All members are static, share no
 * state and only return text, and EscapeSqlLiteral is the helper the allocation builders pass
 * literal values through.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common
{
    public partial class DBSql
    {
        /// <summary>
        /// Stock rows for one owner and SKU with positive INV_QTY in OK rows at OK locations;
        /// AVAILABLE_QTY is INV_QTY minus allocated, picked, putaway, takeup and hold, so 100, 20,
        /// 10, 0, 5, 5 gives 60. Placeholders are {0} owner, {1} SKU, and {2} and {3} for text
        /// appended after the filter.
        /// </summary>
        private const string RepInvAll = @"SELECT INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID, INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.INV_QTY,
                                            INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY AS AVAILABLE_QTY 
                                            FROM INV_LOT_LOC_LPN_CASE
                                            INNER JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            INNER JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN AREA_DETAIL ON AREA_DETAIL.ZONE_ID = LOCATION.ZONE_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID='{1}' AND INV_LOT_LOC_LPN_CASE.INV_QTY > 0 {2} 
                                            {3} ";

        /// <summary>
        /// Returns the stored statement for busType and then adapts its null-coalescing function to
        /// the connected provider; an unknown key yields an empty string, and the replacements
        /// leave it empty.
        /// </summary>
        public static string GetSqlByDB(DbContext context, string busType)
        {
            string dbSql = string.Empty;
            // Keys are matched exactly and case-sensitively, so "ordertype" falls through with no
            // statement.
            switch (busType)
            {
                case "ReceiptType":
                    dbSql = in_ReceiptTypeSql;
                    break;
                case "OrderType":
                    dbSql = out_OrderTypeSql;
                    break;
                case "ProduceDayWhere":
                    // These keys have only MySQL and Oracle texts, so on SQL Server or any other
                    // provider neither branch runs and the result stays empty.
                    if (context.Database.IsMySql())
                    {
                        dbSql = out_ProduceDayMySql;
                    }
                    else if (context.Database.IsOracle())
                    {
                        dbSql = out_ProduceDayOracle;
                    }
                    break;
                case "AllocateWhere":
                    if (context.Database.IsMySql())
                    {
                        dbSql = out_AllocateWhereMySql;
                    }
                    else if (context.Database.IsOracle())
                    {
                        dbSql = out_AllocateWhereOracle;
                    }
                    break;
                case "PrintStatistic":
                    dbSql = review_StatisticSql;
                    break;
                case "SkuBarcode":
                    if (context.Database.IsMySql())
                    {
                        dbSql = skuBarcodeMySQL;
                    }
                    else if (context.Database.IsOracle())
                    {
                        dbSql = skuBarcodeOracle;
                    }
                    break;
                case "GrpByLocSkuOrLotAttr":
                    dbSql = inv_GroupLocSkuOrLotattr;
                    break;
                case "inv_Arranges":
                    dbSql = inv_Arranges;
                    break;
                case "WavelabelPrint":
                    dbSql = WavelabelPrint;
                    break;
            }
            // 根据不同的数据库进行处理
            if (context.Database.IsSqlServer())
            {
                // The texts are written with IFNULL, which MySQL runs as is; Replace is ordinal
                // and case-sensitive, so a lowercase ifnull would not be rewritten.
                dbSql = dbSql.Replace("IFNULL", "ISNULL");
            }
            else if (context.Database.IsOracle())
            {
                dbSql = dbSql.Replace("IFNULL", "NVL");
            }
            return dbSql;
        }

        /// <summary>
        /// Same lookup as the other overload, except that the chosen template is filled with Para
        /// through string.Format; Para must supply at least as many values as the template's
        /// highest placeholder index plus one, or Format throws FormatException.
        /// </summary>
        public static string GetSqlByDB(DbContext context, string busType, params string[] Para)
        {
            string dbSql = string.Empty;
            switch (busType)
            {
                case "waveStockupDetail":
                    // Para values go into the text as they are, with no escaping or quoting added
                    // here; for an unmatched key Para is ignored.
                    dbSql = string.Format(waveStockupDetailList, Para);
                    break;
                case "waveStockupDetailPackLevelList":
                    dbSql = string.Format(waveStockupDetailPackLevelList, Para);
                    break;
            }
            // 根据不同的数据库进行处理
            if (context.Database.IsSqlServer())
            {
                dbSql = dbSql.Replace("IFNULL", "ISNULL");
            }
            else if (context.Database.IsOracle())
            {
                dbSql = dbSql.Replace("IFNULL", "NVL");
            }
            return dbSql;
        }

        /// <summary>
        /// Builds SELECT, FROM, JOINs, WHERE and ORDER BY as one string, taking each column of T
        /// from the first model type that has a same-named property of the same type. T's
        /// properties come from the reflection cache in its order, and every table name is the
        /// model type's name upper-cased.
        /// </summary>
        public static string BuildModelSql<T>(Dictionary<string, string> computeFields, string where, string orderBy, Type mainModel, Dictionary<Type, List<string>> otherModels, List<Type> otherModelsLeft)
        {
            // Without at least one joined model the statement could not be built, so the method
            // throws a BusinessException carrying the C.R("Common_000081") text instead.
            if (otherModels == null || otherModels.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000081"));
            }
            StringBuilder sb = new StringBuilder();
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            List<string> fields = new List<string>();
            // The search order is mainModel first and then the joined types in the dictionary's
            // enumeration order, which decides the table when several tables hold the same column.
            List<Type> types = new List<Type>() { mainModel };
            types.AddRange(otherModels.Keys.ToList());
            string fTableName = null;
            foreach (var name in properties)
            {
                // A computed field replaces the table lookup entirely; for example {"TOTAL":
                // "A.QTY*A.PRICE"} emits "A.QTY*A.PRICE AS TOTAL".
                if (computeFields != null && computeFields.ContainsKey(name.Name))
                {
                    fields.Add(string.Format("{0} AS {1}", computeFields[name.Name], name.Name)); continue;
                }
                // Reset for each property, so a table found for the previous column does not carry
                // over when this one has no match.
                fTableName = null;
                foreach (var type in types)
                {
                    // A table's column of the name is read only where its type is the model's (a text STATUS of a
                    // table does not fill a numeric STATUS of the model).
                    var column = ReflectionTool.GetPropertyInfoFromCache(type, name.Name);
                    // Nullable wrappers are stripped on both sides, so an int? model column
                    // matches an int property and the reverse.
                    if (column != null && (Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType) == (Nullable.GetUnderlyingType(name.PropertyType) ?? name.PropertyType))
                    {
                        // The first matching type wins and the search stops, giving e.g.
                        // "ORDER_DETAIL.QTY" when ORDER_DETAIL is the main model and holds a QTY
                        // of the same type.
                        fTableName = type.Name.ToUpper();
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(fTableName))
                {
                    fields.Add(string.Format("{0}.{1}", fTableName, name.Name));
                }
                else
                {
                    // A column no table holds is read empty: text as '', any other type (a quantity, a date) as NULL,
                    // which the reader leaves at its default where '' would not parse.
                    fields.Add(string.Format(name.PropertyType == typeof(string) ? "'' AS {0}" : "NULL AS {0}", name.Name));
                }
            }
            // Columns are comma-joined on one line, and the FROM clause follows on the next line.
            sb.AppendFormat("SELECT {0} ", string.Join(",", fields));
            sb.AppendLine();
            sb.AppendFormat("FROM {0} ", mainModel.Name.ToUpper());
            foreach (var otherModel in otherModels)
            {
                List<string> ons = new List<string>();
                foreach (var item in otherModel.Value)
                {
                    // Each listed column becomes an equality between the main table and the joined
                    // table on the same name, so ["OWNER_ID","SKU_ID"] for SKU gives
                    // "MAIN.OWNER_ID = SKU.OWNER_ID  AND MAIN.SKU_ID = SKU.SKU_ID ".
                    ons.Add(string.Format("{0}.{2} = {1}.{2} ", mainModel.Name.ToUpper(), otherModel.Key.Name.ToUpper(), item));
                }
                // LEFT is used only for types in otherModelsLeft, and every other join is INNER.
                // Joins are appended without a newline and rely on the trailing space each ON term
                // carries to stay separated.
                sb.AppendFormat("{2} JOIN {0} ON {1}", otherModel.Key.Name.ToUpper(), string.Join(" AND ", ons), otherModelsLeft != null && otherModelsLeft.Contains(otherModel.Key) ? "LEFT" : "INNER");
            }
            // The where and orderBy texts are added verbatim without their keywords, and each is
            // skipped when null or empty.
            if (!string.IsNullOrEmpty(where))
            {
                sb.AppendLine();
                sb.AppendFormat("WHERE {0} ", where);
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.AppendLine();
                sb.AppendFormat("ORDER BY {0} ", orderBy);
            }

            return sb.ToString();
        }

        public static string GetUpdateInventorySql()
        {
            return @"CALL SP_INVENTORY_EXECUTE (@P_OPERATION_TYPE,@P_IS_CHECK_INV,@P_USER_ID,@P_WH_ID,
                              @P_FROM_OWNER_ID,@P_FROM_SKU_ID,@P_FROM_LOT,@P_FROM_KEY_LOT,@P_FROM_LOC,@P_FROM_LPN_ID,@P_FROM_CASE_ID,
                              @P_TO_OWNER_ID,@P_TO_SKU_ID,@P_TO_LOT,@P_TO_KEY_LOT,@P_TO_LOC,@P_TO_LPN_ID,@P_TO_CASE_ID,@P_QTY,@P_VOLUME,@P_GROSS_WGT,
                              @P_NET_WGT,@P_UNIT_PRICE,@P_TO_QTY,@P_FROM_SKU_OWNER_ID,@P_TO_SKU_OWNER_ID)";
        }
        /// <summary>
        /// 手工分配Sql 查询库存
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <param name="whereAndorderBy"></param>
        /// <returns></returns>
        public static string GetManualAllocate(string ownerId, List<string> skuIds, string whereAndorderBy)
        {
            // Every row needs an OK location, so the LEFT JOIN on LOCATION acts as an inner join
            // and stock without a location row is dropped. Only rows whose available quantity is
            // above zero are returned. Each SKU is escaped, quoted and comma-joined, so
            // ["A1","B'2"] becomes 'A1','B''2'; an empty list gives the text IN (), and a null
            // list throws in Select. whereAndorderBy follows the IN list as it is, so it has to be
            // empty or start with a further condition or ORDER BY.
            return string.Format(@"SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,RECEIPT.RECEIPT_STATUS_SC AS RECEIPT_STATUS,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,VENDOR.VENDOR_NAME,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
											LEFT JOIN VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
                                            LEFT JOIN RECEIPT ON RECEIPT.RECEIPT_ID = LOT_ATTRIBUTE.RECEIPT_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}'AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ({1}) {2}", EscapeSqlLiteral(ownerId), string.Join(",", skuIds.Select(n => { return "'" + EscapeSqlLiteral(n) + "'"; })), whereAndorderBy);
        }

        /// <summary>
        /// Doubles each backslash and then each single quote, so A'B\C becomes A''B\\C; null passes
        /// through as null, which string.Format then inserts as empty text, giving OWNER_ID=''.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 分拆出库专用
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <param name="whereAndorderBy"></param>
        /// <returns></returns>
        public static string GetManualAllocate2(string ownerId, List<string> skuIds, string whereAndorderBy)
        {
            // Produces exactly the same statement text, filters and placeholders as the list
            // overload of GetManualAllocate, including the positive-available filter and the
            // verbatim tail.
            return string.Format(@"SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,RECEIPT.RECEIPT_STATUS_SC AS RECEIPT_STATUS,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,VENDOR.VENDOR_NAME,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
											LEFT JOIN VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
                                            LEFT JOIN RECEIPT ON RECEIPT.RECEIPT_ID = LOT_ATTRIBUTE.RECEIPT_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}'AND INV_LOT_LOC_LPN_CASE.SKU_ID IN ({1}) {2}", EscapeSqlLiteral(ownerId), string.Join(",", skuIds.Select(n => { return "'" + EscapeSqlLiteral(n) + "'"; })), whereAndorderBy);
        }
        /// <summary>
        /// 手工分配Sql 查询库存
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="whereAndorderBy"></param>
        /// <returns></returns>
        public static string GetManualAllocate(string ownerId, string skuId, bool isFilterZeroInv, string whereAndorderBy)
        {
            // Unlike the list overloads, this one matches a single SKU, and the positive-available
            // condition goes in at {0} only when isFilterZeroInv is true; otherwise, rows with
            // zero or negative available quantity are also returned, as long as both statuses are
            // OK. The placeholders shift as a result: {1} owner, {2} SKU, {3} the verbatim tail.
            return string.Format(@"
                                            SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,RECEIPT.RECEIPT_STATUS_SC AS RECEIPT_STATUS,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,
                                            LOT_ATTRIBUTE.LOT_ATTR16,LOT_ATTRIBUTE.LOT_ATTR17,LOT_ATTRIBUTE.LOT_ATTR18,LOT_ATTRIBUTE.LOT_ATTR19,LOT_ATTRIBUTE.LOT_ATTR20,LOT_ATTRIBUTE.LOT_ATTR21,LOT_ATTRIBUTE.LOT_ATTR22,
                                            LOT_ATTRIBUTE.LOT_ATTR23,LOT_ATTRIBUTE.LOT_ATTR24,LOT_ATTRIBUTE.LOT_ATTR25,LOT_ATTRIBUTE.LOT_ATTR26,LOT_ATTRIBUTE.LOT_ATTR27,LOT_ATTRIBUTE.LOT_ATTR28,LOT_ATTRIBUTE.LOT_ATTR29,LOT_ATTRIBUTE.LOT_ATTR30,LOT_ATTRIBUTE.FACTORY_CODE,LOT_ATTRIBUTE.STORAGE_LOCATION,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID,VENDOR.VENDOR_NAME,LPN.PALLET_POSITION,ZONE.VIRTUAL_LOC,LOCATION.PASSAGE,LOT_ATTRIBUTE.FIRST_RECEIPT_DATE
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN ZONE ON ZONE.ZONE_ID = LOCATION.ZONE_ID
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
											LEFT JOIN VENDOR ON VENDOR.VENDOR_ID = LOT_ATTRIBUTE.VENDOR_ID
                                            LEFT JOIN RECEIPT ON RECEIPT.RECEIPT_ID = LOT_ATTRIBUTE.RECEIPT_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK'  
                                            {0}
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{1}'AND INV_LOT_LOC_LPN_CASE.SKU_ID='{2}' {3} ",
                                isFilterZeroInv ? "AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0" : string.Empty,
                                                                    EscapeSqlLiteral(ownerId), EscapeSqlLiteral(skuId), whereAndorderBy);
        }

        /// <summary>
        /// Refused: how the manual-allocate stock query differs when the gray-box switch SYS-10189 is on
        /// (virtual locations) is not shown in this tree, and new SQL may not inline the owner and SKU.
        /// </summary>
        public static string GetGrayBoxAllocate(string ownerId, string skuId, string whereAndorderBy)
        {
            throw new NotSupportedException("DBSql.GetGrayBoxAllocate is not in this tree.");
        }
    }
}
