/*
 * Turns billing rate filter rows into SQL WHERE text, loads the billing rate detail lines for a
 * set of rate ids, and computes a numeric quantity for a price method by building and running a
 * raw aggregate SQL statement. GetRateDetails narrows the loaded lines twice: first by the
 * caller's holiday type, then by the holiday type that getHolidayDate looks up for the billing
 * date. When lines match the date's holiday type, it reprices them. CalValueByPriceMethod gets its
 * table from BillingTableConstraintService and picks one of eight query templates. The choice
 * depends on business type, storage mode, header or line scope, and whether a pack level applies.
 * It logs the SQL into busList, then totals the first column of every returned row.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Common.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ResultView;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.WMS7.DTO.Content.Billing.BillingRate.ApiInput;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 获取SqlWhere查询语句
        /// </summary>
        /// <history>2018.08.21 增加NameReplace入参,
        /// 适用于费用明细与计费参数的表名不一致的情况
        /// </history>
        public string GetOrderFilterSql(List<billing_rate_filter> orderFilter, bool isRenSql = false, Dictionary<string, string> NameReplace = null)
        {
            // A null or empty filter list gives an empty string, so no condition is produced at
            // all.
            if (orderFilter == null || orderFilter.Count == 0)
            {
                return string.Empty;
            }
            // With isRenSql, each field is qualified as table.field, and NameReplace can swap the
            // table name. For example, FILTER_TABLE "A", FILTER_FIELD "X" and NameReplace
            // {"A":"B"} give "B.X". A null map or a missing key keeps "A.X".
            if (isRenSql)
            {
                return QtRuleSet.BuildSqlWhereByRuleForDB(orderFilter.Select(ruleItem => new RuleSetValue()
                {
                    FiledValue = "{0}.{1}".FormatWith(NameReplace != null && NameReplace.ContainsKey(ruleItem.FILTER_TABLE) ? NameReplace[ruleItem.FILTER_TABLE] : ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = ruleItem.LINE_ID.GetInt()
                }).ToList()).ToString();
            }
            else
            {
                // Without isRenSql, only the bare field name is passed and a different builder is
                // used. GROUP, LOGIC, OPERATOR and FILTER_VALUE map one to one, and LINE_ID
                // becomes the integer SortId.
                return QtRuleSet.BuildSqlWhereByRule(orderFilter.Select(ruleItem => new RuleSetValue()
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = ruleItem.LINE_ID.GetInt()
                }).ToList()).ToString();
            }
        }

        /// <summary>
        /// 计费率详细信息取得
        /// </summary>
        private List<billing_rate_detail> GetRateDetails(BillingChargeParameters bcParam,
               CrudRepository<billing_rate_detail> billingRateDetailCrud, PriceMethodPara para, params string[] rateIds)
        {
            // A default parameter object replaces null, so reading para.BILL_DATE below cannot
            // throw a null reference.
            if (para == null)
            {
                para = new PriceMethodPara();
            }
            // Loads every detail whose RATE_ID is in rateIds, ordered by LINE_ID; empty rateIds
            // yields an empty list. The entities are untracked, so the PRICE overwrite further
            // down changes only these in-memory objects and is not saved by the context.
            var rateDetails = billingRateDetailCrud.GetQueryableByQuery(rl => rateIds.Contains(rl.RATE_ID), false).OrderBy(rl => rl.LINE_ID).AsNoTracking().ToList();

            //有金额数量且指定节假日类型时，只保留适用该节假日类型的计费规则
            if (para != null && para.AmountQty > 0 && !string.IsNullOrWhiteSpace(para.HolidayType))
            {
                // HOLIDAY_TYPE holds a comma-separated list and each entry must match exactly. For
                // example, "A,B" is kept for HolidayType "B". Lines with a blank HOLIDAY_TYPE are
                // dropped, and the result may become empty.
                rateDetails = rateDetails.Where(w => !string.IsNullOrWhiteSpace(w.HOLIDAY_TYPE) && w.HOLIDAY_TYPE.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(para.HolidayType)).ToList();
            }

            #region 获取节假日条件
            // The date's holiday type is looked up on every call, even after the narrowing above,
            // and it is applied to the already narrowed list.
            string holidaytype = getHolidayDate(para.BILL_DATE);
            if (!string.IsNullOrEmpty(holidaytype))
            {
                // This second narrowing only replaces the result when at least one line matches;
                // otherwise the full list from above is returned unchanged.
                var rdbyholiday = rateDetails.Where(a => !string.IsNullOrWhiteSpace(a.HOLIDAY_TYPE) && a.HOLIDAY_TYPE.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(holidaytype)).ToList();
                if (rdbyholiday.Any())
                {
                    // HOLIDAY_PRICE wins only when it is positive. For example, PRICE 10 with
                    // HOLIDAY_PRICE 12 becomes 12, while HOLIDAY_PRICE 0 keeps 10. These are the
                    // same instances held in rateDetails, so those objects change too.
                    rdbyholiday.ForEach(f => f.PRICE = (f.HOLIDAY_PRICE > 0 ? f.HOLIDAY_PRICE : f.PRICE));
                    return rdbyholiday;
                }
            }
            #endregion
            return rateDetails;
        }
        /// <summary>
        /// Returns the holiday type of the given date, or an empty string when the base info
        /// service returns null or nothing for that day.
        /// </summary>
        private string getHolidayDate(string hdate)
        {
            string holidaytype = string.Empty;
            if (string.IsNullOrEmpty(hdate))
            {
                // With no date supplied, today's local date is used.
                hdate = System.DateTime.Now.ToString("yyyy-MM-dd");//默认是本天(前端未传日期)
            }
            else
            {
                // Parsing uses the current culture and throws on an unparseable string; any time
                // part is dropped by the yyyy-MM-dd format.
                hdate = DateTime.Parse(hdate).ToString("yyyy-MM-dd");
            }
            var x = BaseInfoServiceProxy.GetInstance().GetHolidayQuerydtoList(hdate);
            // When several holiday entries come back, only the first one's type is used.
            if (x != null && x.Count > 0)
            {
                holidaytype = x[0].HolidayType;
            }
            return holidaytype;
        }

        #region 取得计价方式值

        /// <summary>
        /// 取得计价方式值【billing_price_method】
        /// </summary>
        /// <param name="priceMethodModel">计价方式model</param>
        /// <param name="para">计价方式相关参数</param>
        /// <param name="dataFilter">数据过滤条件</param>
        /// <param name="busList">业务日志</param>
        /// <returns>计算的数值</returns>
        public decimal CalValueByPriceMethod(DbContext context, billing_price_method priceMethodModel, PriceMethodPara para, string dataFilter, List<string> busList, Quantum.Framework.IWmsWorkContext unity)
        {
            string sql = string.Empty;
            string distinct = string.Empty;
            if (priceMethodModel.STATISTICAL_MODE_SC == "COUNT")
            {
                distinct = "DISTINCT";
            }

            // The price method is set on the resolved service before the table is requested,
            // because GetTableByBillingPriceMethod takes no argument and reads it from that
            // instance.
            var billingTableCstService = unity.Resolve<BillingTableConstraintService>();
            billingTableCstService.SetBillingPriceMethod(priceMethodModel);
            string statisticalTable = billingTableCstService.GetTableByBillingPriceMethod();

            // Storage billing only counts rows not yet billed (IS_BILLING='N') whose stored days
            // exceed the free days, scoped to the billed object's id column.
            if (priceMethodModel.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage)
            {
                string calType = string.Empty;
                string primaryValue = para.ObjectId;
                // Maps the billed object type to the column that is compared with para.ObjectId; a
                // type not listed here leaves calType empty.
                if (para.TypeSC == BillObjectType.Owner) { calType = "OWNER_ID"; }
                else if (para.TypeSC == BillObjectType.Customer) { calType = "CUSTOMER_ID"; }
                else if (para.TypeSC == BillObjectType.Vendor) { calType = "VENDOR_ID"; }
                else if (para.TypeSC == BillObjectType.Carrier) { calType = "CARRIER_ID"; }
                else if (para.TypeSC == BillObjectType.Entity) { calType = "BILLING_ENTITY_ID"; }

                // For daily inventory, each qualifying row counts once. The free days are
                // para.FreeStorageDays when positive; otherwise each row's own FREE_STORAGE_DAYS
                // column is used. For example, with 5 free days a row with INV_DAYS 7 is included
                // and one with INV_DAYS 5 is not.
                if (para.StorageMode == StorageGenMode.DailyInv)                                        //按日生成
                {
                    // With a pack level and SUM, the value is converted into units of that pack
                    // level by dividing by PACK_QTY, with a non-positive PACK_QTY treated as 1.
                    // For example, a value of 24 with PACK_QTY 12 gives 2. Grouping by PACK_ID
                    // returns one row per pack, and the loop below adds those rows together.
                    if (!string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) && priceMethodModel.STATISTICAL_MODE_SC == "SUM")
                    {
                        sql = string.Format(@"SELECT {0}({11} ({1}/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END))) QTY ,{2}.PACK_ID  
                                                 FROM {2}
                                                 INNER JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={2}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{10}' 
                                                 WHERE INV_DAYS-{8}>0 AND {3}='{4}' AND {5}='{6}' AND IS_BILLING='N' {7} {9}
                                                 GROUP BY {2}.PACK_ID ",
                            priceMethodModel.STATISTICAL_MODE_SC,
                            priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(),
                            statisticalTable.ReplaceSpecialCharacter(),
                            para.PrimaryName.ReplaceSpecialCharacter(),
                            para.PrimaryValue.ReplaceSQLInject(),
                            calType.ReplaceSpecialCharacter(),
                            primaryValue.ReplaceSQLInject(),
                            string.IsNullOrEmpty(para.SpecField) ? "" : $" AND {statisticalTable.ReplaceSpecialCharacter()}.{para.SpecField.ReplaceSpecialCharacter()} = '{para.SpecFieldValue.ReplaceSQLInject()}' ",
                            para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : "FREE_STORAGE_DAYS",
                            string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                            priceMethodModel.BILLING_PACK_LEVEL.ReplaceSpecialCharacter(), distinct);
                    }
                    else
                    {
                        // Without a pack level there is a single aggregate row; COUNT puts
                        // DISTINCT before the value field, so repeated values are counted once.
                        sql = string.Format("SELECT {0}({1}) FROM {2} WHERE INV_DAYS-{8}>0 AND {3}='{4}' AND {5}='{6}' AND IS_BILLING='N' {7} {9}"
                            , priceMethodModel.STATISTICAL_MODE_SC
                            , priceMethodModel.STATISTICAL_MODE_SC == "COUNT" ? "DISTINCT " + priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter() : priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter()
                            , statisticalTable.ReplaceSpecialCharacter()
                            , para.PrimaryName.ReplaceSpecialCharacter()
                            , para.PrimaryValue.ReplaceSQLInject()
                            , calType.ReplaceSpecialCharacter()
                            , primaryValue.ReplaceSQLInject()
                            , string.IsNullOrEmpty(para.SpecField) ? "" : $" AND {statisticalTable.ReplaceSpecialCharacter()}.{para.SpecField.ReplaceSpecialCharacter()} = '{para.SpecFieldValue.ReplaceSQLInject()}' "
                            , para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : "FREE_STORAGE_DAYS"
                            , string.IsNullOrEmpty(dataFilter) ? "" : dataFilter);
                    }
                }
                else if (para.StorageMode == StorageGenMode.Outbound)                                    //按出库生成
                {
                    if (!string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) && priceMethodModel.STATISTICAL_MODE_SC == "SUM")
                    {
                        // Outbound mode multiplies each row's quantity by its chargeable days,
                        // INV_DAYS minus the free days. For example, quantity 10 with INV_DAYS 8
                        // and 3 free days contributes 50.
                        sql = string.Format(@"SELECT {0}({11} ({1}/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END)) *(INV_DAYS-{8})) QTY ,{2}.PACK_ID  
                                                 FROM {2} 
                                                 INNER JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={2}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{10}' 
                                                 WHERE INV_DAYS-{8}>0 AND {3}='{4}' AND {5}='{6}' AND IS_BILLING='N' {7} {9}
                                                 GROUP BY {2}.PACK_ID ",
                            priceMethodModel.STATISTICAL_MODE_SC,
                            priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(),
                            statisticalTable.ReplaceSpecialCharacter(),
                            para.PrimaryName.ReplaceSpecialCharacter(),
                            para.PrimaryValue.ReplaceSQLInject(),
                            calType.ReplaceSpecialCharacter(),
                            primaryValue.ReplaceSQLInject(),
                            string.IsNullOrEmpty(para.SpecField) ? "" : $" AND {statisticalTable.ReplaceSpecialCharacter()}.{para.SpecField.ReplaceSpecialCharacter()} = '{para.SpecFieldValue.ReplaceSQLInject()}' ",
                            para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : "FREE_STORAGE_DAYS",
                            string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                            priceMethodModel.BILLING_PACK_LEVEL.ReplaceSpecialCharacter(), distinct);
                    }
                    else
                    {
                        // The same day weighting applies without pack conversion; the WHERE clause
                        // still excludes rows with no chargeable days.
                        sql = string.Format("SELECT {0}({1} *(INV_DAYS-{8})) FROM {2} WHERE INV_DAYS-{8}>0 AND {3}='{4}' AND {5}='{6}' AND IS_BILLING='N' {7} {9}"
                            , priceMethodModel.STATISTICAL_MODE_SC
                            , priceMethodModel.STATISTICAL_MODE_SC == "COUNT" ? "DISTINCT " + priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter() : priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter()
                            , statisticalTable.ReplaceSpecialCharacter()
                            , para.PrimaryName.ReplaceSpecialCharacter()
                            , para.PrimaryValue.ReplaceSQLInject()
                            , calType.ReplaceSpecialCharacter()
                            , primaryValue.ReplaceSQLInject()
                            , string.IsNullOrEmpty(para.SpecField) ? "" : $" AND {statisticalTable.ReplaceSpecialCharacter()}.{para.SpecField.ReplaceSpecialCharacter()} = '{para.SpecFieldValue.ReplaceSQLInject()}' "
                            , para.FreeStorageDays > 0 ? para.FreeStorageDays.ToString() : "FREE_STORAGE_DAYS"
                            , string.IsNullOrEmpty(dataFilter) ? "" : dataFilter);
                    }
                }
            }
            else
            {
                // For other business types with no line value, only the header key (PrimaryName =
                // PrimaryValue) and dataFilter limit the rows. Identifiers pass through
                // ReplaceSpecialCharacter and values through ReplaceSQLInject. dataFilter is
                // inserted verbatim, so it must be empty or text that can follow the existing
                // condition, such as one starting with AND.
                if (string.IsNullOrEmpty(para.LineFieldValue))                                          //按表头取数
                {
                    if (!string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) && priceMethodModel.STATISTICAL_MODE_SC == "SUM")
                    {
                        sql = string.Format(@"SELECT {0}({7} ({1}/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END))) QTY ,{2}.PACK_ID  
                                                 FROM {2}
                                                 INNER JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={2}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{6}' 
                                                 WHERE {3}='{4}' {5} 
                                                 GROUP BY {2}.PACK_ID ",
                        priceMethodModel.STATISTICAL_MODE_SC,
                        priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(),
                        statisticalTable.ReplaceSpecialCharacter(),
                        para.PrimaryName.ReplaceSpecialCharacter(),
                        para.PrimaryValue.ReplaceSQLInject(),
                        string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                        priceMethodModel.BILLING_PACK_LEVEL.ReplaceSpecialCharacter(), distinct);
                    }
                    else
                    {
                        sql = string.Format("SELECT {0}({1}) FROM {2} WHERE {3}='{4}' {5}"
                            , priceMethodModel.STATISTICAL_MODE_SC
                            , priceMethodModel.STATISTICAL_MODE_SC == "COUNT" ? "DISTINCT " + priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter() : priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter()
                            , statisticalTable.ReplaceSpecialCharacter()
                            , para.PrimaryName.ReplaceSpecialCharacter()
                            , para.PrimaryValue.ReplaceSQLInject()
                            , string.IsNullOrEmpty(dataFilter) ? "" : dataFilter);
                    }
                }
                else                                                                                    //按明细取数
                {
                    // For line scope, the condition LineFieldName = LineFieldValue is added, so
                    // only the matching line of the document is measured.
                    if (!string.IsNullOrEmpty(priceMethodModel.BILLING_PACK_LEVEL) && priceMethodModel.STATISTICAL_MODE_SC == "SUM")
                    {
                        sql = string.Format(@"SELECT {0}({9} ({1}/(CASE WHEN PACK_DETAIL.PACK_QTY>0 THEN PACK_DETAIL.PACK_QTY ELSE 1 END))) QTY ,{2}.PACK_ID 
                                                FROM {2}
                                                INNER JOIN PACK_DETAIL ON PACK_DETAIL.PACK_ID={2}.PACK_ID AND PACK_DETAIL.PACK_LEVEL='{8}' 
                                                WHERE {3}='{4}' AND {5}='{6}' {7}
                                                GROUP BY {2}.PACK_ID ",
                            priceMethodModel.STATISTICAL_MODE_SC,
                            priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter(),
                            statisticalTable.ReplaceSpecialCharacter(),
                            para.PrimaryName.ReplaceSpecialCharacter(),
                            para.PrimaryValue.ReplaceSQLInject(),
                            para.LineFieldName.ReplaceSpecialCharacter(),
                            para.LineFieldValue.ReplaceSQLInject(),
                            string.IsNullOrEmpty(dataFilter) ? "" : dataFilter,
                            priceMethodModel.BILLING_PACK_LEVEL.ReplaceSpecialCharacter(), distinct);
                    }
                    else
                    {
                        sql = string.Format("SELECT {0}({1}) FROM {2} WHERE {3}='{4}' AND {5}='{6}' {7}"
                            , priceMethodModel.STATISTICAL_MODE_SC
                            , priceMethodModel.STATISTICAL_MODE_SC == "COUNT" ? "DISTINCT " + priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter() : priceMethodModel.VALUE_FIELD.ReplaceSpecialCharacter()
                            , statisticalTable.ReplaceSpecialCharacter()
                            , para.PrimaryName.ReplaceSpecialCharacter()
                            , para.PrimaryValue.ReplaceSQLInject()
                            , para.LineFieldName.ReplaceSpecialCharacter()
                            , para.LineFieldValue.ReplaceSQLInject()
                            , string.IsNullOrEmpty(dataFilter) ? "" : dataFilter);
                    }
                }
            }
            // The finished SQL is added to the business log before it runs, so the log shows the
            // query even if execution fails.
            busList.Add(string.Format(C.R("BillingService_000158"), sql));
            DataTable dt = CommonMethod.GetDataDt(context, sql, true);
            // Pack-level queries return one row per PACK_ID, while the other templates return a
            // single row. Every row's first column is added to the total.
            if (dt.Rows.Count > 0)
            {
                decimal ret = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    // An aggregate over no matching rows yields NULL, which shows up as an empty
                    // string and is skipped instead of parsed.
                    if (dr[0] != null && !string.IsNullOrEmpty(dr[0].ToString()))
                    {
                        // decimal.Parse uses the current culture and throws if the column text is
                        // not numeric.
                        ret += decimal.Parse(dr[0].ToString());
                    }
                }
                return ret;
            }
            // A result with no rows gives 0.
            return 0;

        }
        #endregion
    }
}
