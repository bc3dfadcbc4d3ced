/*
 * Builds the SQL filter that picks shipping orders for a wave template and passes it to
 * WaveTemplateService, which produces the wave candidates. GetWaveSerachRes loads the template and
 * its order, SKU, customer and rotation filter rows. It then joins WHERE fragments from the
 * template's include/exclude columns, fixed status and authority rules, the filter rows and system
 * settings, and adds a HAVING fragment on line counts. Each WHERE fragment starts with " AND", so
 * any number can be appended. The text built so far is fed into later RenWaveSearchWhere calls, so
 * a column that already has an IN condition gets no second one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        #region 公共方法

        #region 获取波次模板分界

        /// <summary>
        /// 获取波次模板分界
        /// </summary>
        /// <returns></returns>
        public List<WaveRenturn> GetWaveSerachRes(Quantum.Framework.IWmsWorkContext unity, string wavetemplateid, List<string> LogList,ref string orderby, List<string> shippingOrderIds = null)
        {
            // The repositories resolved here are only read. The template and its four filter lists
            // are all looked up by the same wavetemplateid.
            var WaveTemplateRepo = unity.Resolve<CrudRepository<wave_template>>();//波次模板表仓储
            var WaveTemplateOFRepo = unity.Resolve<CrudRepository<wave_template_order_filter>>();//波次模板订单过滤条件表仓储
            var WaveTemplateSFRepo = unity.Resolve<CrudRepository<wave_template_sku_filter>>();//波次模板物料信息过滤条件表仓储
            var WaveTemplateCFRepo = unity.Resolve<CrudRepository<wave_template_customer_filter>>();//波次模板货主过滤条件表仓储
            var WaveTemplateRoRepo = unity.Resolve<CrudRepository<wave_template_rotation>>();//波次模板轮轴规则表仓储
            unity.Resolve<OutboundCommonMethod>();//出库通用方法类
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();//工作单元模式
            var cruRepo = unity.Resolve<CrudRepository<WaveRenturn>>();//波次查询返回结果类
            WaveTemplateService wts = new WaveTemplateService(unity);//波次模板通用方法类
            #region 如果有指定单号 满足如下
            // When explicit order ids are given, the template is never read. Each id becomes a
            // WaveRenturn with only SHIPPING_ORDER_ID set, in the given order. Duplicates are
            // kept, and orderby is left unchanged.
            if (shippingOrderIds != null && shippingOrderIds.Any()) 
            {
                List <WaveRenturn> reWaveret = new List<WaveRenturn>();
                foreach (string item in shippingOrderIds)
                {
                    reWaveret.Add(new WaveRenturn { SHIPPING_ORDER_ID = item });
                }
                return reWaveret;
            }
            #endregion

            try
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000251"));
                // An unknown template id gives an empty list rather than an error, and orderby
                // stays as the caller passed it.
                wave_template wave_template_model = WaveTemplateRepo.GetByID(wavetemplateid);
                if (wave_template_model == null)
                {
                    return new List<WaveRenturn>();
                }

                CommonMethod.InsertLog(LogList, C.R("Outbound_000252"));
                // Each filter list holds only the rows of this template. An empty list makes its
                // RenWaveWhere call return an empty condition.
                List<wave_template_order_filter> WTOFList = WaveTemplateOFRepo.GetByQuery(q => q.WAVE_TEMPLATE_ID == wavetemplateid).ToList();//波次模板订单过滤条件表信息集合
                CommonMethod.InsertLog(LogList, C.R("Outbound_000253"), false, WTOFList.Count.ToString());
                List<wave_template_sku_filter> WTSFList = WaveTemplateSFRepo.GetByQuery(q => q.WAVE_TEMPLATE_ID == wavetemplateid).ToList();//波次模板物料信息过滤条件表信息集合
                CommonMethod.InsertLog(LogList, C.R("Outbound_000254"), false, WTSFList.Count.ToString());
                List<wave_template_customer_filter> WTCFList = WaveTemplateCFRepo.GetByQuery(q => q.WAVE_TEMPLATE_ID == wavetemplateid).ToList();//波次模板货主过滤条件表信息集合
                CommonMethod.InsertLog(LogList, C.R("Outbound_000255"), false, WTCFList.Count.ToString());
                List<wave_template_rotation> WTRoList = WaveTemplateRoRepo.GetByQuery(q => q.WAVE_TEMPLATE_ID == wavetemplateid).ToList();//波次模板轮轴规则表表信息集合
                CommonMethod.InsertLog(LogList, C.R("Outbound_000256"), false, WTRoList.Count.ToString());

                // The service must be initialised with the template and given the rotation rows
                // before GenerateWaveReturn is called below, because it builds its query and
                // ordering from them.
                wts.Init(wave_template_model);//通用波次模板信息初始类
                wts.SetTemplateData(WTRoList);//设置轮轴规则
                // The first call gets no earlier text. Every later call receives the accumulated
                // sql, so a column name already used as ".NAME IN" or ".NAME NOT IN" on any
                // earlier table is skipped. For example, once SHIPPING_ORDER.X IN (...) is
                // present, a matching X on SKU adds nothing. The call order therefore decides
                // which table wins.
                string sql = RenWaveSearchWhere<shipping_order>(wave_template_model);
                // Passing true here only changes exclude conditions. They become "(col IS NULL OR
                // col NOT IN ...)", so rows with no trade partner, transport or sku_rule value are
                // not dropped by an exclusion.
                sql += RenWaveSearchWhere<shipping_trade_partner>(wave_template_model, true, sql);
                sql += RenWaveSearchWhere<shipping_transport>(wave_template_model, true, sql);
                sql += RenWaveSearchWhere<shipping_order_detail>(wave_template_model, false, sql);
                sql += RenWaveSearchWhere<sku>(wave_template_model, false, sql);
                sql += RenWaveSearchWhere<sku_rule>(wave_template_model, true, sql);
                // Adds the allocation-state, status, quantity, constraint, authority and
                // child-order conditions. It can throw when the user has no owner or customer
                // authority.
                sql += RenWaveSpecWhere(wave_template_model, unity);
                // Order filter rows apply only when their WAVE_FILTER_TABLE is one of these five
                // tables. Rows naming any other table are ignored by this call.
                sql += RenWaveWhere<wave_template_order_filter>(WTOFList, unitOfWork.DataContext.Database, new List<Type>() { typeof(shipping_order), typeof(shipping_trade_partner), typeof(shipping_udf), typeof(shipping_process), typeof(shipping_transport) });
                // True only when DETAIL_CONSTRAINT_MATCH_SC is exactly "20". In that case each SKU
                // filter row is built on its own and also accepts a NULL column.
                var isnull = !string.IsNullOrWhiteSpace(wave_template_model.DETAIL_CONSTRAINT_MATCH_SC) && wave_template_model.DETAIL_CONSTRAINT_MATCH_SC == "20";//特殊处理 物料的约束规则添加了and还是or
                sql += RenWaveWhere<wave_template_sku_filter>(WTSFList, unitOfWork.DataContext.Database, new List<Type>() { typeof(shipping_order_detail), typeof(shipping_detail_lot), typeof(shipping_detail_udf) }, isnull);
                // Customer filter rows are matched only against the customer table.
                sql += RenWaveWhere<wave_template_customer_filter>(WTCFList, unitOfWork.DataContext.Database, new List<Type>() { typeof(customer) });//控制订单分类
                //过滤分配订单
                if (wave_template_model.WAVE_STOCKUP_MODE == "ORDER" || wave_template_model.WAVE_STOCKUP_MODE == "STORE")
                {
                    //追加备货环节过滤
                    sql += " AND SHIPPING_PROCESS.IS_ORDER_STOCKUP='Y'";
                }
                //都过滤 作废订单
                sql += " AND (SHIPPING_ORDER.IS_CANCEL = 'N' OR SHIPPING_ORDER.IS_CANCEL IS NULL) ";
                // Adds nothing when the setting read in AddOrderSearchWhere is empty.
                sql += AddOrderSearchWhere(wave_template_model);
                sql += ZALMEZOAddOrderSearchWhere();
                CommonMethod.InsertLog(LogList, C.R("Outbound_000257"), false, sql);

                // The HAVING text is kept apart from sql because it has to follow the grouping
                // inside the service's query, not sit among the WHERE conditions.
                string sqlhaving = RenWaveHavingWhere(wave_template_model);
                CommonMethod.InsertLog(LogList, C.R("查询波次模板组织查询特殊Having,信息内容,{0}"), false, sqlhaving);

                // The service runs the final query from the WHERE text and the HAVING text.
                // wts.Sql, logged below, is the statement it ran.
                List<WaveRenturn> waveDataList = wts.GenerateWaveReturn(sql, sqlhaving);
                // The order-by text only exists after GenerateWaveReturn has run. It is handed
                // back through the ref parameter, so the caller can sort with the same rotation
                // ordering.
                orderby = wts.GetOrderBy();
                CommonMethod.InsertLog(LogList, string.Format(C.R("Outbound_000258"), wts.Sql));
                CommonMethod.InsertLog(LogList, C.R("Outbound_000259"), false, waveDataList.Count.ToString());

                return waveDataList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 追加下单查询条件
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <returns></returns>
        private string AddOrderSearchWhere(wave_template waveTemplate)
        {
            // An empty string is returned when the setting is unset, so the caller's sql is left
            // as it is.
            string sql = string.Empty;
            //波次模板分配中 不允许分配此条码的订单(SO_UDF32)
            //10006   不允许分配此条码的订单(SO_UDF32) 案例： SO_UDF32字段值是Ｙ的订单不分配(云仓报转单位)。
            string configVlaue = CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10006");
            // The setting value is a comma list of wave types. It is compared against the
            // template's WAVE_TYPE in IsNonstandardExec.
            if (string.IsNullOrEmpty(configVlaue))
            {
                return sql;
            }

            //预定义需要分配的波次模板
            if (IsNonstandardExec(configVlaue, waveTemplate))
            {
                // Templates whose WAVE_TYPE is listed pick only orders whose SO_UDF32 is 'Y'.
                sql = " AND (SHIPPING_UDF.SO_UDF32 = 'Y') ";
            }
            else
            {
                // All other templates pick orders whose SO_UDF32 is NULL, 'N' or empty. IFNULL
                // maps NULL to 'N', so the two branches never select the same order.
                sql = " AND ( IFNULL(SHIPPING_UDF.SO_UDF32,'N') IN('N','') ) ";
            }

            return sql;
        }

        /// <summary>
        /// 追加下单
        /// </summary>
        /// <param name="waveTemplate"></param>
        /// <returns></returns>
        bool IsNonstandardExec(wave_template waveTemplate)
        {
            // Reads the same setting as AddOrderSearchWhere, so both give the same answer for a
            // template.
            string configVlaue = CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10006");
            return IsNonstandardExec(configVlaue, waveTemplate);
        }


        bool IsNonstandardExec(string waveTemplateTypes, wave_template waveTemplate)
        {
            // An empty or null list means no wave type is treated as listed.
            if (string.IsNullOrEmpty(waveTemplateTypes))
                return false;
            // Matching is exact, with no trimming and case-sensitive. With "A, B", the parts are
            // "A" and " B", so a WAVE_TYPE of "B" is not matched.
            return waveTemplateTypes.Split(',').Contains(waveTemplate.WAVE_TYPE);
        }

        /// <summary>
        /// 追加订单自定义字段2不为空的查询条件
        /// </summary>
        /// <returns></returns>
        private string ZALMEZOAddOrderSearchWhere()
        {
            string sql = string.Empty;
            // Only whether the setting is empty matters here. Its value is never read.
            if (string.IsNullOrEmpty(CacheSysSetting.GetSettingValue(_unity, "SYS-zalmezo-10001")))
            {
                return sql;
            }
            // The condition needs SO_UDF2 to be present and non-empty. NULL fails the first test
            // and '' fails the second.
            sql = " AND SHIPPING_UDF.SO_UDF2 IS NOT NULL AND SHIPPING_UDF.SO_UDF2 <>'' ";
            return sql;
        }

        /// <summary>
        /// 转义并拼接SQL IN 条件值
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        private static string JoinSqlValues(IEnumerable<string> values)
        {
            // Each value has backslashes doubled, then single quotes doubled, and the values are
            // joined by "','". Callers add the outer quotes. For example, ["A", "O'B"] gives
            // A','O''B, so IN ('{0}') becomes IN ('A','O''B'). A null value becomes empty. An
            // empty list yields IN (''), which matches only empty strings.
            return string.Join("','", values.Select(v => (v ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")));
        }

        /// <summary>
        /// 1001元数据取以及对应的表里的所有数据
        /// </summary>
        /// <param name="WaveModel"></param>
        /// <returns></returns>
        private string RenWaveSearchWhere<T>(wave_template WaveModel, bool Isnull = false, string upserchwhere = "")
        {
            // No template, or one without an id, adds no condition.
            if (WaveModel == null || string.IsNullOrEmpty(WaveModel.WAVE_TEMPLATE_ID))
            {
                return "";
            }
            // Every public property of wave_template is a candidate filter, except those in the
            // exclusion list. Those hold quantity limits, wave settings and audit data, which are
            // handled elsewhere or not used for filtering.
            var pinfo = typeof(wave_template).GetProperties().ToList();

            List<string> ExcludeInfo = new List<string>{
                "WH_ID","WAVE_TEMPLATE_ID","WAVE_TYPE","WAVE_OPERATION_MODE","WAVE_EXECUTE_MODE","WAVE_PRIORITY","WAVE_RUN_MAX_QTY","IS_ACTIVE","ALLOCATED_RULE_ID","ALLOCATED_ZONE_ID","IS_ALLOCATED","IS_ALLOCATE_WAYBILL",
                "IS_REPLENISHMENT","ORDER_MIN_QTY","ORDER_MAX_QTY","ORDER_MIN_LINECOUNT","ORDER_MAX_LINECOUNT","ORDER_MIN_SKUCOUNT","ORDER_MAX_SKUCOUNT","WAVE_MIN_ORDERCOUNT",
                "WAVE_MAX_ORDERCOUNT","WAVE_MIN_LINECOUNT","WAVE_MAX_LINECOUNT","WAVE_MIN_SKUCOUNT","WAVE_MAX_SKUCOUNT","WAVE_MIN_QTY","WAVE_MAX_QTY","MERGE_RULE_ID","WAVE_FUNCTION",
                "CREATED_BY","CREATED_DATE","UPDATED_DATE","UPDATED_BY","ROTATION_RULE","CHILD_ORDER_SEARCH"};//不需要的查询条件集合 
            var pinfoList = pinfo.Where(w => !ExcludeInfo.Contains(w.Name)).ToList();
            string sql = string.Empty;
            // T's columns are matched by name containment. The upper-cased type name, such as
            // SHIPPING_ORDER for shipping_order, is used as the table name in the SQL.
            List<PropertyInfo> ReturnList = typeof(T).GetProperties().ToList();
            var attr = typeof(T).Name.ToUpper();
            //需要特殊处理的字段
            List<string> unDispose = new List<string> 
            {
                //承运商(这个字段的数据库类型是本身就存的就是Id,不需要再次转化)
                "TRAILER_OWNER",
                //客户状态(这个字段的数据库类型是本身就存的就是Sc,不需要再次转化)
                "CUSTOMER_STATUS_SC"
            };

            // Property names are checked for "_INCLUDES" first, then "_EXCLUDES". Every other
            // non-null property that survives the exclusion list is treated as an include list.
            foreach (PropertyInfo item in pinfoList)
            {
                //包含，是
                if (item.Name.Contains("_INCLUDES"))
                {
                    object value = item.GetValue(WaveModel, null);
                    if (value != null)
                    {
                        //只有memo有两个字段
                        var ReturnInfo = ReturnList.Where(f => f.Name.Contains(item.Name.Replace("_INCLUDES", ""))).ToList();

                        // When the stem matches several of T's columns, the first one containing
                        // "_ID" is chosen. If none contains "_ID", model is null and the property
                        // adds nothing. Example: stem ABC against columns ABC and ABC_ID selects
                        // ABC_ID.
                        PropertyInfo model = ReturnInfo.FirstOrDefault();
                        if (ReturnInfo.Count > 1)
                        {
                            model = ReturnInfo.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // Columns in unDispose are never filtered here. An IN already present for
                        // the same column name, from this or an earlier table, suppresses this
                        // one.
                        if (model != null && !unDispose.Contains(model.Name) && !upserchwhere.Contains(string.Format(".{0} IN", model.Name)))
                        {
                            //向前兼容处理
                            string[] include_array = value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            // The value is split on commas and empty parts are dropped. For
                            // example, "A,,B" on column X of SKU gives " AND SKU.X IN ('A','B')".
                            // A value of "" still produces IN ('').
                            sql += string.Format(" AND {0}.{1} IN ('{2}')", attr, model.Name, JoinSqlValues(include_array));
                        }

                    }
                }
                else if (item.Name.Contains("_EXCLUDES"))
                {
                    //不包含、不是

                    object value = item.GetValue(WaveModel, null);
                    if (value != null)
                    {
                        // The same column matching as the include branch applies, using the stem
                        // left after "_EXCLUDES" is removed.
                        var ReturnInfo = ReturnList.Where(f => f.Name.Contains(item.Name.Replace("_EXCLUDES", ""))).ToList();

                        PropertyInfo model = ReturnInfo.FirstOrDefault();
                        if (ReturnInfo.Count > 1)
                        {
                            model = ReturnInfo.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // Only an earlier NOT IN on the same column name blocks this one. An
                        // earlier IN on that column does not.
                        if (model != null && !unDispose.Contains(model.Name) && !upserchwhere.Contains(string.Format(".{0} NOT IN", model.Name)))
                        {
                            string[] exclude_array = value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            // Isnull decides whether rows with a NULL column survive the
                            // exclusion. Plain NOT IN drops them, because NULL NOT IN (...) is not
                            // true in SQL.
                            if (Isnull)
                            {
                                sql += string.Format(" AND ({0}.{1} IS NULL OR {2}.{3} NOT IN ('{4}'))", attr, model.Name, attr, model.Name, JoinSqlValues(exclude_array));
                            }
                            else
                            {
                                sql += string.Format(" AND {0}.{1} NOT IN ('{2}')", attr, model.Name, JoinSqlValues(exclude_array));
                            }

                        }
                    }
                }
                else
                {

                    // Any non-null value is turned into text and split on commas. A non-string
                    // property therefore becomes a one-item IN list.
                    object value = item.GetValue(WaveModel, null);
                    if (value != null)
                    {
                        //只有memo有两个字段
                        var ReturnInfo = ReturnList.Where(f => f.Name.Contains(item.Name)).ToList();

                        PropertyInfo model = ReturnInfo.FirstOrDefault();
                        if (ReturnInfo.Count > 1)
                        {
                            model = ReturnInfo.FirstOrDefault(f => f.Name.Contains("_ID"));
                        }
                        // Unlike the other two branches, the value is split before the duplicate
                        // check, but the result is the same: nothing is added when ".NAME IN" is
                        // already present.
                        if (model != null && !unDispose.Contains(model.Name))
                        {
                            string[] include_array = value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            if (!upserchwhere.Contains(string.Format(".{0} IN", model.Name)))
                            {
                                sql += string.Format(" AND {0}.{1} IN ('{2}')", attr, model.Name, JoinSqlValues(include_array));
                            }
                        }
                    }
                }
            }
            return sql;
        }

        /// <summary>
        /// 波次模板过滤条件: the template's filter rows (WAVE_FILTER_TABLE.WAVE_FILTER_FIELD OPERATOR WAVE_FILTER_VALUE, joined
        /// by WAVE_LOGIC and bracketed by WAVE_GROUP, in LINE_ID order) on the given tables, as " AND (...)"; with isnull a row
        /// also lets a NULL column through. No rows on those tables give an empty condition.
        /// </summary>
        private string RenWaveWhere<T>(List<T> filters, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade database, List<Type> tables, bool isnull = false)
        {
            // Fields are read by name through reflection, so the three filter row types only need
            // matching property names. A missing property or null value reads as null.
            string Read(T row, string name) => typeof(T).GetProperty(name)?.GetValue(row)?.ToString();
            // Table names are upper-cased on both sides, so filter rows can name tables in any
            // case.
            var tableNames = tables.Select(t => t.Name.ToUpper()).ToList();
            // A null filter list is treated as empty. A row without LINE_ID converts to 0 and
            // sorts first. Rows with equal LINE_ID keep their original order.
            var rules = (filters ?? new List<T>())
                .Where(f => tableNames.Contains((Read(f, "WAVE_FILTER_TABLE") ?? string.Empty).ToUpper()))
                .Select(f => new Quantum.FrameWorkCore.WebUI.RuleSetValue
                {
                    SortId = Convert.ToInt32(typeof(T).GetProperty("LINE_ID")?.GetValue(f)),
                    FiledValue = Read(f, "WAVE_FILTER_TABLE") + "." + Read(f, "WAVE_FILTER_FIELD"),
                    Group = Read(f, "WAVE_GROUP"),
                    Logic = Read(f, "WAVE_LOGIC"),
                    Op = Read(f, "OPERATOR"),
                    Val = Read(f, "WAVE_FILTER_VALUE")
                }).OrderBy(r => r.SortId).ToList();
            // With no matching rows, no " AND ()" is emitted.
            if (rules.Count == 0)
            {
                return string.Empty;
            }
            // In isnull mode each row becomes "(rule OR col IS NULL)" and the rows are joined with
            // AND. Otherwise the whole ordered list is turned into one condition together.
            var where = isnull
                ? string.Join(" AND ", rules.Select(r => $"({new[] { r }.BuildSqlWhereByRuleForDB()} OR {r.FiledValue} IS NULL)"))
                : rules.BuildSqlWhereByRuleForDB().ToString();
            // The result is wrapped in brackets, so any OR inside a row cannot leak into the
            // surrounding AND chain.
            return $" AND ({where}) ";
        }

        /// <summary>
        /// 特殊查询条件
        /// </summary>
        /// <param name="waveModel"></param>
        /// <returns></returns>
        private string RenWaveSpecWhere(wave_template waveModel, Quantum.Framework.IWmsWorkContext unity)
        {
            var loginUser = UserContext.GetLoginUser();

            // No template, or one without an id, adds no condition, including the authority checks
            // below.
            if (waveModel == null || string.IsNullOrEmpty(waveModel.WAVE_TEMPLATE_ID))
            {
                return "";
            }
            string sql = string.Empty;
            //是否完成分配
            if (!string.IsNullOrEmpty(waveModel.IS_WAVE_AFTER_ALLOCATE) && waveModel.IS_WAVE_AFTER_ALLOCATE.Equals("Y"))
            {
                // With IS_WAVE_AFTER_ALLOCATE = "Y", only orders flagged for waving after
                // allocation and in status '10' qualify.
                sql += " AND SHIPPING_PROCESS.IS_ORDER_WAVE_AFTER_ALLOCATE = 'Y' AND SHIPPING_ORDER.ORDER_STATUS_SC = '10' ";
            }
            else
            {
                // Otherwise orders must be flagged for waving, not flagged for after-allocation,
                // and have status '10', '15' or '20'.
                sql += " AND SHIPPING_PROCESS.IS_ORDER_WAVE = 'Y' AND SHIPPING_PROCESS.IS_ORDER_WAVE_AFTER_ALLOCATE <> 'Y' AND SHIPPING_ORDER.ORDER_STATUS_SC IN ('10','15','20') ";
            }

            // A limit that is zero or less adds no bound. The raw template value is written into
            // the SQL, so a minimum of 3 gives TOTAL_ORDER_QTY >= 3.
            if (CommonMethod.GetDecValue(waveModel.ORDER_MIN_QTY) > 0)
            {
                //订单包裹总数量最小
                sql += string.Format(" AND SHIPPING_ORDER.TOTAL_ORDER_QTY >= {0} ", waveModel.ORDER_MIN_QTY);
            }
            if (CommonMethod.GetDecValue(waveModel.ORDER_MAX_QTY) > 0)
            {
                //订单包裹总数量最大
                sql += string.Format(" AND SHIPPING_ORDER.TOTAL_ORDER_QTY <= {0} ", waveModel.ORDER_MAX_QTY);
            }
            // The SKU-count bounds follow the same rule: a non-positive value leaves that side
            // open.
            if (CommonMethod.GetDecValue(waveModel.ORDER_MIN_SKUCOUNT) > 0)
            {
                //订单物料种类最小
                sql += string.Format(" AND SHIPPING_ORDER.SKU_COUNT >= {0} ", waveModel.ORDER_MIN_SKUCOUNT);
            }
            if (CommonMethod.GetDecValue(waveModel.ORDER_MAX_SKUCOUNT) > 0)
            {
                //订单物料种类最大
                sql += string.Format(" AND SHIPPING_ORDER.SKU_COUNT <= {0} ", waveModel.ORDER_MAX_SKUCOUNT);
            }

            //约束规则
            if (!string.IsNullOrEmpty(waveModel.CONSTRAINT_ID))
            {
                // The constraint's stored SQL is appended exactly as stored. It must bring its own
                // leading AND or OR to fit the chain. A missing constraint or empty SQL adds only
                // spaces.
                constraints ConstraintModel = CacheMethod.GetConstraint(waveModel.CONSTRAINT_ID, unity);
                string ConstraintSQL = ConstraintModel != null && !string.IsNullOrEmpty(ConstraintModel.CONSTRAINT_SQL) ? ConstraintModel.CONSTRAINT_SQL : "";

                sql += string.Format(" {0} ", ConstraintSQL);
            }

            // Owner authority is a list of ids. A single "Y" means no owner limit, an empty list
            // stops wave selection with a BusinessException, and anything else limits
            // SHIPPING_ORDER.OWNER_ID to that list.
            string[] ownerList = CommonMethod.GetUserAuthorityToArray(unity, "OWNER");
            //特殊处理：货主授权为管理员角色或者*时，不加权限SQL条件
            if (!(ownerList.Length == 1 && ownerList.FirstOrDefault() == "Y"))
            {
                //为空直接报错
                if (ownerList.Length == 0)
                {
                    throw new BusinessException(C.R("Outbound_000260"));
                }
                sql += string.Format(" AND SHIPPING_ORDER.OWNER_ID IN ('{0}') ", JoinSqlValues(ownerList));
            }

            // Customer authority follows the same rule as owners. Orders with no trade-partner
            // customer are kept, so the customer limit cannot drop them.
            var customerList = CommonMethod.GetUserAuthorityToArray(unity, "CUSTOMER");
            if (!(customerList.Length == 1 && customerList.FirstOrDefault() == "Y"))
            {
                //为空直接报错
                if (customerList.Length == 0)
                {
                    throw new BusinessException(C.R("Outbound_000261"));
                }
                sql += string.Format(" AND (SHIPPING_TRADE_PARTNER.CUSTOMER_ID IS NULL OR SHIPPING_TRADE_PARTNER.CUSTOMER_ID IN ('{0}')) ", JoinSqlValues(customerList));
            }
            //特殊版本:61311 子订单查询
            if (!string.IsNullOrEmpty(waveModel.CHILD_ORDER_SEARCH))
            {
                // The template value is compared with the enum member's name. Any value other than
                // the two names adds nothing.
                if (ChildOrderSearch.ChildOrder.ToString() == waveModel.CHILD_ORDER_SEARCH)
                {//查询条件为订单
                    //根据wms订单单号匹配ERP原始订单再匹配WMS订单
                    sql += $@"  AND SHIPPING_ORDER.SO_ID IN ( SELECT DISTINCT SO.SO_ID 
                                    FROM  HANDOVER_ORDER_DETAIL HOD 
                                    INNER JOIN SHIPPING_ORDER SO ON HOD.{nameof(handover_order_detail.SHIPPING_ORDER_ID)} = SO.SHIPPING_ORDER_ID  AND SO.SO_ID IS NOT NULL  AND SO.SO_ID != '' AND SO.ORDER_STATUS_SC = '50'
                                    INNER JOIN SHIPPING_PROCESS SP ON SO.SHIPPING_ORDER_ID = SP.ORDER_ID AND SP.IS_ORDER_WAVE = 'Y' ) ";
                }
                else if (ChildOrderSearch.ChildPackage.ToString() == waveModel.CHILD_ORDER_SEARCH)
                {//查询条件为包裹
                    //根据包裹号匹配ERP原始订单再匹配WMS订单
                    sql += $@"  AND SHIPPING_ORDER.SO_ID IN ( SELECT DISTINCT SO.SO_ID
                                  FROM WAVE_DETAIL WD
                                  INNER JOIN SHIPPING_ORDER SO ON WD.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID AND SO.SO_ID IS NOT NULL  AND SO.SO_ID != ''
                                  INNER JOIN SHIPPING_PROCESS SP ON SO.SHIPPING_ORDER_ID = SP.ORDER_ID AND SP.IS_ORDER_WAVE = 'Y' ) ";

                }
            }
            // The result is a chain of " AND" conditions, plus the raw constraint text when a
            // constraint is set.
            return sql;
        }

        /// <summary>
        /// 波次模板中sku数量总和、订单行扩展条件
        /// </summary>
        /// <param name="waveModel"></param>
        /// <returns></returns>
        private string RenWaveHavingWhere(wave_template waveModel)
        {
            // No template, or one without an id, gives no HAVING clause at all.
            if (waveModel == null || string.IsNullOrEmpty(waveModel.WAVE_TEMPLATE_ID))
            {
                return "";
            }
            // "HAVING 1 = 1" is always true, so each bound can be appended with AND. With no
            // line-count bounds the clause is kept but filters nothing.
            string sql = " HAVING 1 = 1 ";

            // The bounds count SHIPPING_ORDER_DETAIL lines within each group of the wave query.
            // For example, a minimum of 2 and a maximum of 5 give "HAVING 1 = 1 AND COUNT(...) >=
            // 2 AND COUNT(...) <= 5". A non-positive bound is skipped.
            if (CommonMethod.GetDecValue(waveModel.ORDER_MIN_LINECOUNT) > 0)
            {
                sql += string.Format(" AND COUNT(SHIPPING_ORDER_DETAIL.LINE_ID) >= {0} ", waveModel.ORDER_MIN_LINECOUNT);
            }
            if (CommonMethod.GetDecValue(waveModel.ORDER_MAX_LINECOUNT) > 0)
            {
                sql += string.Format(" AND COUNT(SHIPPING_ORDER_DETAIL.LINE_ID) <= {0} ", waveModel.ORDER_MAX_LINECOUNT);
            }

            return sql;
        }

        #endregion 获取波次模板分界
        #endregion
    }
}
