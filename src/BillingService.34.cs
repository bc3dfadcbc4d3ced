/*
 * Builds the quantity groups that billing charges are priced from, for one price method.
 * CalDicValueByPriceMethod composes an aggregate SQL query over the value table that
 * BillingTableConstraintService resolves, runs it through CommonMethod.GetDataDt and maps each row
 * into a PriceMethodGroup. It joins the SKU tables when the value table's model has SKU_ID, and
 * merges rows by key when a time period field is set. CalGroupValueByPriceMethodByentityDb uses
 * the in-memory document in BillingChargeParameters instead, passing the matching DTO list to
 * BillingPriceMethodGroup<T>.CalcGroup. GetSumValue totals a named property across a list by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WebApi.ApiAttribute;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using System.Reflection;
using SCM.WMS7.Service.Common.Processor.Billing;
using SCM.WMS7.DTO.Enum;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using Dapper;
using MySqlConnector;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 业务总服务类
    /// </summary>
    public partial class BillingService : BaseService, Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 计算总个计价方法的字典
        /// </summary>
        private List<PriceMethodGroup> CalDicValueByPriceMethod(DbContext context, BillingPriceMethodDTO priceMethodModel, PriceMethodPara para, List<string> busList, string dataFilter, BillingTableConstraintService billingTableConstraintService)
        {

            // PrimaryTable holds a column name, not a table, and stays empty for any TypeSC other
            // than the five below; only the storage queries place it, as {6}, in the WHERE clause.
            string PrimaryTable = string.Empty; //主键为
            string PrimaryValue = para.ObjectId;//主键值
            // Maps the bill object type to the value-table column compared with para.ObjectId; for
            // example Customer gives CUSTOMER_ID, so the storage filter becomes
            // CUSTOMER_ID='<ObjectId>'.
            if (para.TypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Owner)
            {
                PrimaryTable = "OWNER_ID";
            }
            else if (para.TypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Customer)
            {
                PrimaryTable = "CUSTOMER_ID";
            }
            else if (para.TypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Vendor)
            {
                PrimaryTable = "VENDOR_ID";
            }
            else if (para.TypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Carrier)
            {
                PrimaryTable = "CARRIER_ID";
            }
            else if (para.TypeSC == BillObjectType.Entity)
            {
                PrimaryTable = "BILLING_ENTITY_ID";
            }
            //开始赋值组
            List<PriceMethodGroup> groupList = new List<PriceMethodGroup>();
            //拼接动态SQL
            string groupSql = string.Empty;
            string groupField = null;
            string specField = null;

            // RATE_CONSTRAINT_FIELD is a comma list whose first entry becomes the leading result
            // column, with the rest added as extra columns; "SKU_ID,SKU_CLASS" gives
            // skuConstraintField SKU_ID. An empty or null setting yields an empty array, so
            // FirstOrDefault returns null and isGetSku ends up false.
            string[] constraintFieldArray = string.IsNullOrEmpty(priceMethodModel.RATE_CONSTRAINT_FIELD) ? new string[] { } : priceMethodModel.RATE_CONSTRAINT_FIELD.Split(',');
            string skuConstraintField = constraintFieldArray.FirstOrDefault();

            // SetValueTable has to run before GetTableByBillingPriceMethod, which resolves the
            // table to query from the value table set here.
            billingTableConstraintService.SetValueTable(priceMethodModel.VALUE_TABLE);

            //获取对应监管表
            string valueTable = billingTableConstraintService.GetTableByBillingPriceMethod();
            // The model type is looked up by the lower-cased table name in the SCM.WMS7.Model
            // assembly, ignoring case; its properties decide the joins and owner column below.
            Type valueTableType = System.Type.GetType("SCM.WMS7.Model.Models." + valueTable.ToLower() + ",SCM.WMS7.Model", false, true);
            // A non-null skuPropInfo means the value table carries SKU_ID; it selects the
            // SKU-joined query in the non-storage branch and is passed on to every field-to-table
            // lookup.
            PropertyInfo skuPropInfo = valueTableType.GetProperty("SKU_ID");

            bool isGetSku = !string.IsNullOrEmpty(skuConstraintField);
            string sqlConstraintField = string.Empty;

            if (isGetSku)
            {
                // GROUP_FILED names an optional grouping column; groupField receives the table
                // among the value table and the four SKU tables that owns it.
                if (!string.IsNullOrEmpty(priceMethodModel.GROUP_FILED))
                {
                    groupField = billingTableConstraintService.GetFieldTableByClass(priceMethodModel, priceMethodModel.GROUP_FILED, skuPropInfo, valueTableType, typeof(SCM.WMS7.Model.Models.sku), typeof(SCM.WMS7.Model.Models.sku_alias), typeof(sku_rule), typeof(sku_udf));

                }
                // specField is the table that qualifies the leading constraint column, e.g. sku in
                // SELECT sku.SKU_ID.
                specField = billingTableConstraintService.GetFieldTableByClass(priceMethodModel, skuConstraintField, skuPropInfo, valueTableType, typeof(SCM.WMS7.Model.Models.sku), typeof(SCM.WMS7.Model.Models.sku_alias), typeof(sku_rule), typeof(sku_udf));

                // Starts at 1 because entry 0 is already the leading column. Each further field is
                // appended as ",table.field", and the same string is placed at the end of both
                // SELECT and GROUP BY, so those extra columns land at index 4 and beyond in the
                // result.
                for (int i = 1; i < constraintFieldArray.Length; i++)
                {
                    string modelName = billingTableConstraintService.GetFieldTableByClass(priceMethodModel, constraintFieldArray[i], skuPropInfo, valueTableType, typeof(SCM.WMS7.Model.Models.sku), typeof(SCM.WMS7.Model.Models.sku_alias), typeof(sku_rule), typeof(sku_udf));

                    sqlConstraintField += "," + modelName + "." + constraintFieldArray[i];
                }
            }
            string timeField = string.Empty;
            string timeField2 = string.Empty;

            string skuOwnerId = null;
            // Chooses which value-table column is matched with SKU.OWNER_ID in the SKU join:
            // SKU_OWNER_ID when the model has that property, otherwise OWNER_ID.
            if (valueTableType.GetProperty("SKU_OWNER_ID") != null)
            {
                skuOwnerId = "SKU_OWNER_ID";
            }
            else
            {
                skuOwnerId = "OWNER_ID";
            }
            //分组节点
            if (string.IsNullOrEmpty(groupField))
            {
                timeField = "null";
                timeField2 = string.Empty;
            }
            else
            {
                timeField = string.Format("{0}.{1}", groupField, priceMethodModel.GROUP_FILED);
                timeField2 = string.Format(",{0}", timeField);
            }

            //时间节点
            if (string.IsNullOrEmpty(priceMethodModel.TIME_PERIOD_FIELD))
            {
                // Appending ",null" keeps the column layout fixed at constraint 0, group 1, time
                // 2, QTY 3, which the row mapping below reads by position.
                timeField += ",null";
            }
            else
            {
                // For the current time period the time column stays null and every row is stamped
                // with the current time later. Without a SKU constraint the leading column falls
                // back to <valueTable>.OWNER_ID so the query still has a grouping column.
                if (priceMethodModel.IS_CURRENT_TIME_PERIOD)
                {
                    if (!isGetSku)
                    {
                        specField = valueTable;
                        skuConstraintField = "OWNER_ID";
                    }
                    timeField += ",null";
                }
                else
                {
                    // Without a SKU constraint the time period field itself becomes the leading
                    // column and grouping key, while column 2 is null; the row mapping swaps
                    // indexes to read it.
                    if (!isGetSku)
                    {
                        specField = billingTableConstraintService.GetFieldTableByClass(priceMethodModel, priceMethodModel.TIME_PERIOD_FIELD, null);
                        skuConstraintField = priceMethodModel.TIME_PERIOD_FIELD;
                        timeField += ",null";

                    }
                    else
                    {
                        // With a SKU constraint the time period field is added as column 2 and to
                        // GROUP BY, e.g. ",receipt.RECEIPT_DATE", alongside the constraint column.
                        string timeTable = billingTableConstraintService.GetFieldTableByClass(priceMethodModel, priceMethodModel.TIME_PERIOD_FIELD, null);
                        string timeFieldTemp2 = string.Format(",{0}.{1}", timeTable, priceMethodModel.TIME_PERIOD_FIELD);
                        timeField += timeFieldTemp2;
                        timeField2 += timeFieldTemp2;
                    }
                }
            }

            string distinctString = string.Empty;
            // COUNT mode places DISTINCT inside the aggregate, giving COUNT(DISTINCT
            // (table.VALUE_FIELD)) so repeated values count once per group.
            if (priceMethodModel.STATISTICAL_MODE_SC == "COUNT")
            {
                distinctString = "DISTINCT";
            }

            //储存收费  分天统计数
            if (priceMethodModel.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage)
            {
                // Storage billing needs a storage mode; without one a BusinessException is thrown
                // whose message is formatted with TypeSC and ObjectId.
                if (string.IsNullOrEmpty(para.StorageMode))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BillingService_000159"), para.TypeSC, para.ObjectId));
                }
                // Daily inventory mode aggregates the value only for groups whose INV_DAYS exceed
                // the free days, else 0. Free days come from para.FreeStorageDays when positive,
                // otherwise from each row's FREE_STORAGE_DAYS, which must then also be grouped
                // ({15}). Rows must have IS_BILLING='N' and match both the primary name/value and
                // the object column.
                if (para.StorageMode == StorageGenMode.DailyInv)
                {
                    // In SUM mode with BILLING_PACK_LEVEL set, each value is divided by that
                    // level's PACK_QTY (1 when not positive) through an inner join to PACK_DETAIL;
                    // 48 units with PACK_QTY 12 count as 4. Values pass through
                    // ReplaceSpecialCharacter or ReplaceSQLInject before being placed in the text.
                    groupSql = string.Format(@"SELECT {8}.{0},{9},CASE WHEN INV_DAYS-{14}>0 THEN {1}({12} ({3}.{2}{17})) ELSE 0 END QTY {19} FROM {3} 
                                         LEFT JOIN SKU ON {3}.SKU_ID=SKU.SKU_ID AND {3}.{11}=SKU.OWNER_ID 
                                         LEFT JOIN SKU_ALIAS ON SKU.OWNER_ID=SKU_ALIAS.OWNER_ID AND SKU.SKU_ID=SKU_ALIAS.SKU_ID
                                         LEFT JOIN SKU_RULE ON SKU.OWNER_ID=SKU_RULE.OWNER_ID AND SKU.SKU_ID=SKU_RULE.SKU_ID
                                         LEFT JOIN SKU_UDF ON SKU.OWNER_ID=SKU_UDF.OWNER_ID AND SKU.SKU_ID=SKU_UDF.SKU_ID
                                         {18}
                                         WHERE {3}.IS_BILLING='N' AND {3}.{4}='{5}' AND {3}.{6}='{7}' {13} {16} GROUP BY INV_DAYS,{15} {8}.{0}{10} {19}",
                                      skuConstraintField, priceMethodModel.STATISTICAL_MODE_SC, priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(), valueTable.ReplaceSpecialCharacter(), para.PrimaryName.ReplaceSpecialCharacter(), para.PrimaryValue.ReplaceSQLInject(), PrimaryTable.ReplaceSpecialCharacter(), PrimaryValue.ReplaceSQLInject(), specField, timeField, timeField2, skuOwnerId, distinctString,
                                      string.IsNullOrEmpty(para.SpecField) ? "" : String.Format(" AND {0}.{1} = '{2}' ", valueTable.ReplaceSpecialCharacter(), para.SpecField.ReplaceSpecialCharacter(), para.SpecFieldValue.ReplaceSQLInject()),
                                      para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : string.Format("{0}.FREE_STORAGE_DAYS", valueTable.ReplaceSpecialCharacter()),
                                      para.FreeStorageDays > 0 ? "" : string.Format("{0}.FREE_STORAGE_DAYS,", valueTable.ReplaceSpecialCharacter()), //无免仓时间时才加入分组
                                      string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                                      priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? "/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END)" : string.Empty,
                                      priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? string.Format("JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={0}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{1}'", valueTable.ReplaceSpecialCharacter(), priceMethodModel.BILLING_PACK_LEVEL.ReplaceSQLInject()) : string.Empty,
                                      sqlConstraintField
                                );

                }
                else if (para.StorageMode == StorageGenMode.Outbound)
                {
                    // Outbound mode multiplies each value by the chargeable days, INV_DAYS minus
                    // free days, before aggregating. With SUM, a value of 10, INV_DAYS 12 and 5
                    // free days yields 70; INV_DAYS 4 yields 0. Grouping by INV_DAYS gives one row
                    // per distinct day count.
                    groupSql = string.Format(@"SELECT {8}.{0},{9},CASE WHEN INV_DAYS-{14}>0 THEN {1}({12} ({3}.{2}{17})*(INV_DAYS-{14})) ELSE 0 END QTY {19} FROM {3} 
                                         LEFT JOIN SKU ON {3}.SKU_ID=SKU.SKU_ID AND {3}.{11}=SKU.OWNER_ID 
                                         LEFT JOIN SKU_ALIAS ON SKU.OWNER_ID=SKU_ALIAS.OWNER_ID AND SKU.SKU_ID=SKU_ALIAS.SKU_ID
                                         LEFT JOIN SKU_RULE ON SKU.OWNER_ID=SKU_RULE.OWNER_ID AND SKU.SKU_ID=SKU_RULE.SKU_ID
                                         LEFT JOIN SKU_UDF ON SKU.OWNER_ID=SKU_UDF.OWNER_ID AND SKU.SKU_ID=SKU_UDF.SKU_ID
                                         {18}
                                         WHERE {3}.IS_BILLING='N' AND {3}.{4}='{5}' AND {3}.{6}='{7}' {13} {16} GROUP BY INV_DAYS,{15} {8}.{0}{10} {19}",
                                      skuConstraintField, priceMethodModel.STATISTICAL_MODE_SC, priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(), valueTable.ReplaceSpecialCharacter(), para.PrimaryName.ReplaceSpecialCharacter(), para.PrimaryValue.ReplaceSQLInject(), PrimaryTable.ReplaceSpecialCharacter(), PrimaryValue.ReplaceSQLInject(), specField, timeField, timeField2, skuOwnerId, distinctString,
                                      string.IsNullOrEmpty(para.SpecField) ? "" : String.Format(" AND {0}.{1} = '{2}' ", valueTable.ReplaceSpecialCharacter(), para.SpecField.ReplaceSpecialCharacter(), para.SpecFieldValue.ReplaceSQLInject()),
                                      para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : string.Format("{0}.FREE_STORAGE_DAYS", valueTable.ReplaceSpecialCharacter()),
                                      para.FreeStorageDays > 0 ? "" : string.Format("{0}.FREE_STORAGE_DAYS,", valueTable.ReplaceSpecialCharacter()), //无免仓时间时才加入分组
                                      string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                                      priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? "/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END)" : string.Empty,
                                      priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? string.Format("JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={0}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{1}'", valueTable.ReplaceSpecialCharacter(), priceMethodModel.BILLING_PACK_LEVEL.ReplaceSQLInject()) : string.Empty,
                                      sqlConstraintField
                                );
                }
            }
            else
            {
                // The optional line condition needs both LineFieldName and LineFieldValue; it is
                // qualified with para.TableName when one is given, e.g. " AND T.LINE_NO = '3'".
                string lineFieldCondition = string.Empty;
                if (!string.IsNullOrEmpty(para.LineFieldValue) && !string.IsNullOrEmpty(para.LineFieldName))
                {
                    lineFieldCondition = string.Format(" AND {0} = '{1}'", string.IsNullOrEmpty(para.TableName) ? para.LineFieldName.ReplaceSpecialCharacter() : string.Format("{0}.{1}", para.TableName.ReplaceSpecialCharacter(), para.LineFieldName.ReplaceSpecialCharacter()), para.LineFieldValue.ReplaceSQLInject());
                }
                // With SKU_ID on the value table, the four SKU joins are added and the leading
                // column is qualified by specField. The filter is only PrimaryName=PrimaryValue
                // plus the line condition and dataFilter; there is no IS_BILLING condition here.
                if (skuPropInfo != null)
                {
                    groupSql = string.Format(@"SELECT {6}.{0},{7},{1}({10} ({3}.{2}{13})) QTY {15} FROM {3} 
                                         LEFT JOIN SKU ON {3}.SKU_ID=SKU.SKU_ID AND {3}.{9}=SKU.OWNER_ID 
                                         LEFT JOIN SKU_ALIAS ON SKU.OWNER_ID=SKU_ALIAS.OWNER_ID AND SKU.SKU_ID=SKU_ALIAS.SKU_ID
                                         LEFT JOIN SKU_RULE ON SKU.OWNER_ID=SKU_RULE.OWNER_ID AND SKU.SKU_ID=SKU_RULE.SKU_ID
                                         LEFT JOIN SKU_UDF ON SKU.OWNER_ID=SKU_UDF.OWNER_ID AND SKU.SKU_ID=SKU_UDF.SKU_ID
                                         {14}
                                         WHERE {4}='{5}' {11} {12} GROUP BY {6}.{0}{8} {15}",
                                       skuConstraintField, priceMethodModel.STATISTICAL_MODE_SC, priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(), valueTable.ReplaceSpecialCharacter(), para.PrimaryName.ReplaceSpecialCharacter(), para.PrimaryValue.ReplaceSQLInject(), specField, timeField, timeField2, skuOwnerId, distinctString, string.IsNullOrEmpty(lineFieldCondition) ? string.Empty : lineFieldCondition, string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                                       priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? "/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END)" : string.Empty,
                                       priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? string.Format("JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={0}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{1}'", valueTable.ReplaceSpecialCharacter(), priceMethodModel.BILLING_PACK_LEVEL.ReplaceSQLInject()) : string.Empty,
                                       sqlConstraintField);
                }
                else
                {
                    // Without SKU_ID there are no SKU joins and the leading column is left
                    // unqualified, so it is resolved against the value table and the optional
                    // PACK_DETAIL join.
                    groupSql = string.Format(@"SELECT {0},{6},{1}({8} ({3}.{2}{11})) QTY {13} FROM {3} {12}
                            WHERE {4}='{5}' {9} {10} GROUP BY {0}{7} {13}",
                            skuConstraintField, priceMethodModel.STATISTICAL_MODE_SC, priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(), valueTable.ReplaceSpecialCharacter(), para.PrimaryName.ReplaceSpecialCharacter(), para.PrimaryValue.ReplaceSQLInject(), timeField, timeField2, distinctString, string.IsNullOrEmpty(lineFieldCondition) ? string.Empty : lineFieldCondition, string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                            priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? "/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END)" : string.Empty,
                            priceMethodModel.STATISTICAL_MODE_SC == "SUM" && !string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) ? string.Format("JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={0}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{1}'", valueTable.ReplaceSpecialCharacter(), priceMethodModel.BILLING_PACK_LEVEL.ReplaceSQLInject()) : string.Empty,
                            sqlConstraintField);
                }
            }

            // The final SQL text is added to busList, which the caller owns, and written to the
            // log with the same prefix.
            busList.Add(string.Format("执行SQL：{0}", groupSql));
            LogEx.LogInfo(string.Format("执行SQL：{0}", groupSql));

            DataTable dt = CommonMethod.GetDataDt(context, groupSql, true);
            if (dt.Rows.Count > 0)
            {
                int constrainSkuIndex = 0;
                int timeFrameIndex = 0;
                // Column order depends on the earlier branches: with a SKU constraint the
                // constraint is column 0 and the time is column 2. Without one, the time period
                // field was put first, so the constraint is read from column 2 and the time from
                // column 0.
                if (isGetSku)
                {
                    constrainSkuIndex = 0;
                    timeFrameIndex = 2;
                }
                else
                {
                    constrainSkuIndex = 2;
                    timeFrameIndex = 0;
                }
                foreach (DataRow dr in dt.Rows)
                {
                    // Database nulls come back as DBNull, whose ToString is empty, so null columns
                    // give an empty Constraint or Group. TimeFrame is the current time for
                    // current-period methods, otherwise the row's value or an empty string. A
                    // DBNull quantity counts as 0.
                    PriceMethodGroup group = new PriceMethodGroup()
                    {
                        Constraint = dr[constrainSkuIndex] != null ? dr[constrainSkuIndex].ToString() : null,
                        Group = dr[1] != null ? dr[1].ToString() : "",
                        TimeFrame = priceMethodModel.IS_CURRENT_TIME_PERIOD ? DateTime.Now.ToMinute() : dr[timeFrameIndex] != null && dr[timeFrameIndex] != DBNull.Value ? Convert.ToDateTime(dr[timeFrameIndex]).ToMinute() : "",
                        Qty = dr[3] != null && dr[3] != DBNull.Value ? Decimal.Parse(dr[3].ToString()) : 0

                    };
                    groupList.Add(group);
                    // Extra constraint columns map by position, i-2, so column 4 fills
                    // Constraint2, column 5 Constraint3 and so on. The loop stops at the first
                    // index with no matching ConstraintN property, and later columns are ignored.
                    if (dt.Columns.Count > 4)
                    {
                        for (int i = 4; i < dt.Columns.Count; i++)
                        {
                            if (dr[i] != null)
                            {
                                PropertyInfo p = typeof(PriceMethodGroup).GetProperty(string.Format("Constraint{0}", i - 2));
                                if (p == null)
                                {
                                    break;
                                }
                                p.SetValue(group, Convert.ToString(dr[i]));
                            }
                        }
                    }
                }

                // With a time period field, rows sharing group, constraints and time frame are
                // merged by summing Qty. Two rows for constraint S1 with quantities 3 and 4, for
                // example from different INV_DAYS, become one row of 7. Without that field, rows
                // are returned as queried.
                if (!string.IsNullOrEmpty(priceMethodModel.TIME_PERIOD_FIELD))
                {
                    var newQty = groupList.GroupBy(n => new { n.Group, n.Constraint, n.Constraint2, n.Constraint3, n.Constraint4, n.Constraint5, n.TimeFrame });
                    List<PriceMethodGroup> newGroupList = new List<PriceMethodGroup>();
                    foreach (var n in newQty)
                    {
                        newGroupList.Add(new PriceMethodGroup()
                        {
                            Constraint = n.Key.Constraint,
                            Constraint2 = n.Key.Constraint2,
                            Constraint3 = n.Key.Constraint3,
                            Constraint4 = n.Key.Constraint4,
                            Constraint5 = n.Key.Constraint5,
                            Group = n.Key.Group,
                            TimeFrame = n.Key.TimeFrame,
                            Qty = n.Sum(m => m.Qty)
                        });
                    }
                    groupList = newGroupList;
                }
            }

            // An empty list is returned when the query yields no rows.
            return groupList;
        }

        /// <summary>
        /// 获取指定表字段所在的表
        /// </summary>
        private string GetFieldTableByClass(BillingPriceMethodDTO priceMethodModel, string fieldName, PropertyInfo skuPropInfo, params Type[] classTypes)
        {
            // With SKU_ID on the value table, the owning table is resolved by GetModelName across
            // the given candidate types; otherwise every field is taken to be on the method's
            // VALUE_TABLE.
            string result = string.Empty;
            if (skuPropInfo != null)
            {
                result = GetModelName(fieldName, classTypes.ToList());
            }
            else
            {
                result = priceMethodModel.VALUE_TABLE;
            }
            return result;
        }

        #region 计价项变更

        /// <summary>
        /// 计算总个计价方法的字典 通过代码方式生成
        /// </summary>
        private List<PriceMethodGroup> CalGroupValueByPriceMethodByentityDb(DbContext context, BillingPriceMethodDTO priceMethodModel, PriceMethodPara para, BillingChargeParameters bcParam, CrudRepositoryBase crud, BillingTableConstraintService billingTableConstraintService)
        {

            // Stays empty and is returned when no VALUE_TABLE is set or the table has no case
            // below.
            List<PriceMethodGroup> groupList = new List<PriceMethodGroup>();

            if (!string.IsNullOrEmpty(priceMethodModel.VALUE_TABLE))
            {
                billingTableConstraintService.SetValueTable(priceMethodModel.VALUE_TABLE);

                //获取对应监管表
                string valueTable = billingTableConstraintService.GetTableByBillingPriceMethod();
                string valueTablePrimary = string.Empty;
                // When the constraint service maps VALUE_TABLE to another table, that table drives
                // the choice; otherwise the trimmed VALUE_TABLE does. Both are upper-cased because
                // the case labels are upper-case.
                if (valueTable != priceMethodModel.VALUE_TABLE)
                {
                    valueTablePrimary = valueTable.ToUpper();
                }
                else
                {
                    valueTablePrimary = priceMethodModel.VALUE_TABLE.Trim().ToUpper();
                }

                switch (valueTablePrimary)
                {
                    #region 入库单
                    // Header-level tables, including their UDF, transport and list views, price
                    // the document itself, wrapped in a one-element list; objBillingEntityDB is
                    // expected to be a ReceiptEditDTO here.
                    case "RECEIPT":
                    case "RECEIPT_UDF":
                    case "RECEIPT_TRANSPORT":
                    case "V_RECEIPT_LIST":
                        ReceiptEditDTO orderEntity = bcParam.objBillingEntityDB as ReceiptEditDTO;
                        BillingPriceMethodGroup<ReceiptEditDTO> orderChargeItemGroup = new BillingPriceMethodGroup<ReceiptEditDTO>(new List<ReceiptEditDTO>() { orderEntity }, priceMethodModel, crud);
                        return orderChargeItemGroup.CalcGroup();

                    // Detail tables price each row of the document's child list instead of the
                    // header.
                    case "RECEIPT_DETAIL":
                    case "V_RECEIPT_DETAIL_LIST":
                        BillingPriceMethodGroup<ReceiptDetailEditDTO> orderDetialChargeItemGroup = new BillingPriceMethodGroup<ReceiptDetailEditDTO>((bcParam.objBillingEntityDB as ReceiptEditDTO).ReceiptDetailList, priceMethodModel, crud);
                        return orderDetialChargeItemGroup.CalcGroup();

                    case "RECEIPT_DETAIL_HISTORY":
                    case "V_RECEIPT_DETAIL_HISTORY":
                        BillingPriceMethodGroup<ReceiptDetailHistoryEditDTO> orderHistoryChargeItemGroup = new BillingPriceMethodGroup<ReceiptDetailHistoryEditDTO>((bcParam.objBillingEntityDB as ReceiptEditDTO).ReceiptDetailHistoryList, priceMethodModel, crud);
                        return orderHistoryChargeItemGroup.CalcGroup();
                    #endregion

                    #region 出库单
                    // Shipping headers and their views price the single ShippingOrderEditDTO held
                    // in objBillingEntityDB.
                    case "SHIPPING_ORDER":
                    case "SHIPPING_UDF":
                    case "SHIPPING_TRANSPORT":
                    case "V_SHIPPING_LIST":
                        ShippingOrderEditDTO orderOutEntity = bcParam.objBillingEntityDB as ShippingOrderEditDTO;
                        BillingPriceMethodGroup<ShippingOrderEditDTO> orderOutChargeItemGroup = new BillingPriceMethodGroup<ShippingOrderEditDTO>(new List<ShippingOrderEditDTO>() { orderOutEntity }, priceMethodModel, crud);
                        return orderOutChargeItemGroup.CalcGroup();

                    case "SHIPPING_ORDER_DETAIL":
                    case "V_SHIPPING_DETAIL_LIST":
                        BillingPriceMethodGroup<ShippingOrderDetailEditDTO> orderOutDetailChargeItemGroup = new BillingPriceMethodGroup<ShippingOrderDetailEditDTO>((bcParam.objBillingEntityDB as ShippingOrderEditDTO).ShippingOrderDetailList, priceMethodModel, crud);
                        return orderOutDetailChargeItemGroup.CalcGroup();

                    // Pick-detail tables take the shipping document's ShippingPickDetailList, so
                    // each pick line is a separate input.
                    case "SHIPPING_PICK_DETAIL":
                    case "V_SHIPPING_PICK_LIST":
                        BillingPriceMethodGroup<ShippingPickDetailEditDTO> orderPickDetailChargeItemGroup = new BillingPriceMethodGroup<ShippingPickDetailEditDTO>((bcParam.objBillingEntityDB as ShippingOrderEditDTO).ShippingPickDetailList, priceMethodModel, crud);
                        return orderPickDetailChargeItemGroup.CalcGroup();
                    #endregion

                    #region 转移单
                    // Transfer documents follow the same header, detail and pick-detail pattern
                    // with InvOtransferEditDTO.
                    case "INV_OTRANSFER":
                        InvOtransferEditDTO otransferEntity = bcParam.objBillingEntityDB as InvOtransferEditDTO;
                        BillingPriceMethodGroup<InvOtransferEditDTO> otransferChargeItemGroup = new BillingPriceMethodGroup<InvOtransferEditDTO>(new List<InvOtransferEditDTO>() { otransferEntity }, priceMethodModel, crud);
                        return otransferChargeItemGroup.CalcGroup();

                    case "INV_OTRANSFER_DETAIL":
                        BillingPriceMethodGroup<InvOtransferDetailEditDTO> otransferDetailChargeItemGroup = new BillingPriceMethodGroup<InvOtransferDetailEditDTO>((bcParam.objBillingEntityDB as InvOtransferEditDTO).detailList, priceMethodModel, crud);
                        return otransferDetailChargeItemGroup.CalcGroup();

                    case "INV_OTRANSFER_OPICK_DETAIL":
                        BillingPriceMethodGroup<InvOtransferOpickDetailQueryDTO> otransferOpickDetailChargeItemGroup = new BillingPriceMethodGroup<InvOtransferOpickDetailQueryDTO>((bcParam.objBillingEntityDB as InvOtransferEditDTO).OtransferPickdetailList, priceMethodModel, crud);
                        return otransferOpickDetailChargeItemGroup.CalcGroup();
                    #endregion

                    #region 加工单
                    // OG_REPORT prices the report header; OG_REPORT_DETAIL prices its Details
                    // list.
                    case "OG_REPORT":
                        OgReportEditDTO ogReportEntity = bcParam.objBillingEntityDB as OgReportEditDTO;
                        BillingPriceMethodGroup<OgReportEditDTO> ogReportChargeItemGroup = new BillingPriceMethodGroup<OgReportEditDTO>(new List<OgReportEditDTO>() { ogReportEntity }, priceMethodModel, crud);
                        return ogReportChargeItemGroup.CalcGroup();

                    case "OG_REPORT_DETAIL":
                        BillingPriceMethodGroup<OgReportDetailEditDTO> ogReportDetailChargeItemGroup = new BillingPriceMethodGroup<OgReportDetailEditDTO>((bcParam.objBillingEntityDB as OgReportEditDTO).Details, priceMethodModel, crud);
                        return ogReportDetailChargeItemGroup.CalcGroup();
                    #endregion

                    // Tables with no case here produce no groups.
                    default:
                        return groupList;
                }

            }
            else
            {
                return groupList;
            }
        }

        #endregion

        #region 通用方法

        /// <summary>
        /// Sums a property by name across a list. A name not found through ReflectionTool's cache
        /// returns 0. Each value is read as a string and parsed, and null, empty or non-numeric
        /// values are skipped: "2.5", null, "x" and 3 sum to 5.5.
        /// </summary>
        private decimal GetSumValue<T>(List<T> list, string sumField)
        {
            PropertyInfo p = ReflectionTool.GetPropertyInfoFromCache(typeof(T), sumField);
            if (p == null)
            {
                return 0;
            }
            decimal resultSum = 0;
            foreach (var item in list)
            {
                string propValue = Convert.ToString(p.GetValue(item));
                decimal tem = 0;
                if (!string.IsNullOrEmpty(propValue) && Decimal.TryParse(propValue, out tem))
                {
                    resultSum += tem;
                }
            }
            return resultSum;
        }
        #endregion
    }
}
