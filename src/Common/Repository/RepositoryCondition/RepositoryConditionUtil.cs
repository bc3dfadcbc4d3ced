/*
 * Turns a RepositoryConditionConfig and a list of condition settings into SQL text, then runs it
 * through a CrudRepositoryBase. Callers first fill a shared
 * List<IDynamicRepositoryConditionSetting> with AddDynamicCondition and the
 * Add…ExpressionCondition helpers. They then pass that list and the config to Search, Sum or
 * GetSql. All three go through BuildSql, which assembles the SELECT, FROM/JOIN, WHERE, GROUP BY
 * and ORDER BY parts and pages the result for MySQL or Oracle. BuildSql returns an anonymous
 * object that callers read through dynamic, so the member names sql, fromSql, whereSql, groupbySql
 * and orderbySql must match what Search and GetSql read.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Dto.WMS7.RequestModel;

namespace SCM.WMS7.Service.Common.Repository.RepositoryCondition
{
    /// <summary>
    /// Has only static members; all state lives in the caller's condition list and config, which
    /// several methods here change in place.
    /// </summary>
    public sealed class RepositoryConditionUtil
    {
        /// <summary>
        ///     联合查询条件
        /// </summary>
        /// <param name="whereConditions"></param>
        /// <returns></returns>
        public static string UnionWhere(List<string> whereConditions)
        {
            // Starts as null so that a null or empty list falls through to the empty string
            // returned at the end.
            string sqlWhere = null;
            if (whereConditions != null && whereConditions.Count > 0)
            {
                // Null and empty entries are skipped before joining, e.g. ["a=1", "", "b=2"] gives
                // "a=1 AND b=2"; a list of only empty entries gives "".
                sqlWhere = string.Join(" AND ", whereConditions.Where(n => !string.IsNullOrEmpty(n)));
            }
            if (sqlWhere != null)
            {
                return sqlWhere;
            }
            return string.Empty;
        }

        /// <summary>
        ///     联合排序
        /// </summary>
        /// <param name="sortConditions"></param>
        /// <returns></returns>
        public static string UnionSort(List<string> sortConditions)
        {
            string sql = null;
            if (sortConditions != null && sortConditions.Count > 0)
            {
                // Same filtering as UnionWhere, but joined with commas for an ORDER BY list, e.g.
                // ["x ASC", null, "y DESC"] gives "x ASC,y DESC".
                sql = string.Join(",", sortConditions.Where(n => !string.IsNullOrEmpty(n)));
            }
            if (sql != null)
            {
                return sql;
            }
            return string.Empty;
        }

        /// <summary>
        ///     添加动态条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="alias">表别名</param>
        /// <param name="dynamicSettings"></param>
        /// <param name="settings"></param>
        public static void AddDynamicCondition<T>(List<IDynamicRepositoryConditionSetting> dynamicSettings,
            List<ConditionSetting> settings, string alias = null)
        {
            AddDynamicCondition(dynamicSettings, typeof(T).Name.ToUpper(), settings, alias);
        }

        /// <summary>
        ///     添加动态条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        /// <param name="settings"></param>
        public static void AddDynamicCondition(List<IDynamicRepositoryConditionSetting> dynamicSettings,
            List<ConditionSetting> settings)
        {
            // Settings are bucketed by their Table value, so each table gets one single-table
            // setting. No alias is passed here, so each bucket joins the first setting with that
            // table name, whatever its alias.
            foreach (var group in settings.GroupBy(n => n.Table))
            {
                AddDynamicCondition(dynamicSettings, group.Key, group.ToList());
            }
        }

        private static void AddDynamicCondition(List<IDynamicRepositoryConditionSetting> dynamicSettings,
            string tableName, List<ConditionSetting> settings, string alias = null)
        {
            // Looks for an existing single-table setting with the same table name. An empty alias
            // matches any alias; a non-empty one must match exactly.
            var setting = dynamicSettings.Where(n => n is DynamicSignleTableRepositoryConditionSetting)
                .Select(n => (DynamicSignleTableRepositoryConditionSetting)n).ToList()
                .FirstOrDefault(n => n.TableName == tableName && (string.IsNullOrEmpty(alias) || n.TableAlias == alias));
            if (setting == null)
            {
                // If no setting matches, a new one is created and registered in the caller's list,
                // so later calls for the same table add to it.
                setting = new DynamicSignleTableRepositoryConditionSetting
                {
                    TableName = tableName,
                    TableAlias = alias,
                    ConditionSettings = new List<ConditionSetting>()
                };
                dynamicSettings.Add(setting);
            }
            // Guards against a setting that was added elsewhere with a null ConditionSettings
            // list.
            if (setting.ConditionSettings == null)
            {
                setting.ConditionSettings = new List<ConditionSetting>();
            }
            // Appends without de-duplication, so adding the same condition twice emits it twice in
            // the WHERE clause.
            setting.ConditionSettings.AddRange(settings);
        }

        /// <summary>
        /// 添加动态条件：可用库存表达式
        /// </summary>
        /// <param name="dynamicSettings"></param>
        /// <param name="invTableName"></param>
        public static void AddDynamicInvAvailableQtyExpressionCondition(List<IDynamicRepositoryConditionSetting> dynamicSettings, string invTableName = "inv_lot_loc_lpn_case", bool hasAvailaleQtyField = false)
        {
            var inv = new DynamicInvAvailableQtyExpressionConditionSetting();
            // Init receives the table name before the flag is set. Each call adds a new setting,
            // so calling this twice adds the expression twice.
            inv.Init(invTableName);
            inv.HasAvailaleQtyField = hasAvailaleQtyField;
            dynamicSettings.Add(inv);
        }

        /// <summary>
        /// 添加动态条件：库存数量
        /// </summary>
        /// <param name="dynamicSettings"></param>
        /// <param name="invTableName"></param>
        public static void AddDynamicInvQtyExpressionCondition(List<IDynamicRepositoryConditionSetting> dynamicSettings, string invTableName = "inv_lot_loc_lpn_case")
        {
            // Like the available-quantity helper, every call appends a new expression setting to
            // the list.
            var inv = new DynamicInvQtyExpressionConditionSetting();
            inv.Init(invTableName);
            dynamicSettings.Add(inv);
        }

        /// <summary>
        /// 添加动态条件：整托比
        /// </summary>
        /// <param name="dynamicSettings"></param>
        /// <param name="lpnFullLoadratioSetting">大于0且小于等于100</param>
        /// <param name="invTableName"></param>
        public static void AddDynamicInvLpnFullLoadratioExpressionCondition(List<IDynamicRepositoryConditionSetting> dynamicSettings, decimal lpnFullLoadratioSetting, string invTableName = "inv_lot_loc_lpn_case", string invLotTableName = "lot_attribute", string casePackTableName = "PD3", string lpnPackTableName = "PD4")
        {
            // Only ratios in the range (0, 100] are accepted. For example, 0 or 150 returns with
            // nothing added, so no ratio filter is applied.
            if (lpnFullLoadratioSetting <= 0M || lpnFullLoadratioSetting > 100)
            {
                return;
            }
            var inv = new DynamicInvLpnFullLoadratioExpressionConditionSetting();
            // Init gets the ratio and all four table names together, and the setting is added only
            // after it is set up.
            inv.Init(lpnFullLoadratioSetting, invTableName, invLotTableName, casePackTableName, lpnPackTableName);
            dynamicSettings.Add(inv);
        }

        /// <summary>
        ///     获取条件查询生成的SQL
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="repo"></param>
        /// <param name="conditions"></param>
        /// <param name="config"></param>
        /// <param name="pageInfo"></param>
        /// <param name="sqlWhere"></param>
        /// <param name="havingWhere"></param>
        /// <returns></returns>
        public static string GetSql<T>(CrudRepositoryBase repo, List<IDynamicRepositoryConditionSetting> conditions,
            RepositoryConditionConfig config, PageInfo pageInfo = null, string sqlWhere = null, string havingWhere = null)
            where T : class, new()
        {
            // Reads the sql member of BuildSql's anonymous result. Unlike Search, this method
            // applies no guards to config. BuildSql reads pageInfo.IsPaging, so callers must
            // supply pageInfo.
            dynamic sql = BuildSql<T>(repo, conditions, config, pageInfo, sqlWhere, havingWhere);
            return sql.sql;
        }

        /// <summary>
        ///     条件查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="repo"></param>
        /// <param name="conditions"></param>
        /// <param name="config"></param>
        /// <param name="pageInfo"></param>
        /// <param name="sqlWhere"></param>
        /// <param name="havingWhere"></param>
        /// <returns></returns>
        public static List<T> Search<T>(CrudRepositoryBase repo, List<IDynamicRepositoryConditionSetting> conditions,
            RepositoryConditionConfig config, PageInfo pageInfo = null, string sqlWhere = null, string havingWhere = null)
            where T : class, new()
        {
            List<T> returnResult = new List<T>();

            // A missing config, primary table or select list returns an empty list without
            // touching the database.
            if (config == null)
            {
                return returnResult;
            }
            if (config.PrimaryTableDef == null)
            {
                return returnResult;
            }
            if (config.SelectFieldRelationTables == null || config.SelectFieldRelationTables.Count == 0)
            {
                return returnResult;
            }
            if (pageInfo == null)
            {
                // By default the query is paged and starts at page 1; PageSize keeps whatever the
                // PageInfo type sets by default.
                pageInfo = new PageInfo { CurrentPage = 1, IsPaging = true };
            }
            dynamic sqlResult = BuildSql<T>(repo, conditions, config, pageInfo, sqlWhere, havingWhere);
            var sql = sqlResult.sql;
            try
            {
                // Runs the SQL text, which is paged when IsPaging is set and unpaged otherwise.
                var result = repo.SqlQuery<T>(sql);
                if (pageInfo.IsGetTotalCount)
                {
                    // The count runs over the unpaged parts wrapped in a subquery. With GROUP BY
                    // it counts groups rather than rows; for example, 3 groups give a TotalCount
                    // of 3.
                    var countTemplate = @"SELECT COUNT(1) FROM( SELECT 1 
                        FROM {0} 
                        WHERE {1}
                        {2}
                        {3} ) AA";
                    // GROUP BY and ORDER BY keywords are added only when BuildSql produced those
                    // parts. groupbySql already carries any HAVING text.
                    string countSql = string.Format(countTemplate, sqlResult.fromSql, sqlResult.whereSql,string.IsNullOrEmpty(sqlResult.groupbySql)?string.Empty: "GROUP BY "+ sqlResult.groupbySql, string.IsNullOrEmpty(sqlResult.orderbySql) ? string.Empty : "ORDER BY " + sqlResult.orderbySql);
                    // The total is written back into the caller's PageInfo object, which is how
                    // Search reports it.
                    pageInfo.TotalCount = repo.SqlCount(countSql);
                }
                return result;
            }
            catch (Exception ex)
            {

                // The failing SQL and the exception are logged; the caller then gets only a
                // BusinessException, without the original exception attached.
                LogEx.LogInfo(String.Format("查询sql:{0}", sql));
                LogEx.LogError(ex);
                throw new BusinessException(C.R("Repository_RepositoryCondition_000001"));
            }
        }

        /// <summary>
        ///     条件统计
        /// </summary>
        /// <typeparam name="T">实体类：字段名和数据库字段名一致，类型根据实际定义</typeparam>
        /// <param name="repo">仓储类：继承CrudRepositoryBase</param>
        /// <param name="conditions"></param>
        /// <param name="config"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public static T Sum<T>(CrudRepositoryBase repo, List<IDynamicRepositoryConditionSetting> conditions,
            RepositoryConditionConfig config, PageInfo pageInfo = null) where T : class, new()
        {
            // Returned as-is when the config is incomplete, so callers always get a non-null
            // object.
            T result = new T();
            if (config == null)
            {
                return result;
            }
            if (config.PrimaryTableDef == null)
            {
                return result;
            }
            if (config.SelectFieldRelationTables == null || config.SelectFieldRelationTables.Count == 0)
            {
                return result;
            }
            if (pageInfo == null)
            {
                // Without a PageInfo the sums cover every matching row, because no paging is
                // applied.
                pageInfo = new PageInfo {  IsPaging = false, };
            }
            // No raw WHERE or HAVING text is passed, so the filter always comes from the
            // conditions list.
            dynamic sqlResult = BuildSql<T>(repo, conditions, config, pageInfo, null, null);
            // Wraps the grouped query in an outer SUM over each sum field's output column.
            var sql = Summary(sqlResult.sql, config.SumFieldRelationTables);

            try
            {
                LogEx.LogInfo(String.Format("RepositoryConditionUtil 查询sql:{0}", sql));
                // An empty result gives a fresh T instead of null.
                var sumResult = (repo.SqlQuery<T>(sql) as List<T>).FirstOrDefault();
                return sumResult == null ? new T() : sumResult;
            }
            catch (Exception ex)
            {

                LogEx.LogInfo(String.Format("查询sql:{0}", sql));
                LogEx.LogError(ex);
                throw new BusinessException(C.R("Repository_RepositoryCondition_000001"));
            }
        }

        #region Private

        private static dynamic BuildSql<T>(CrudRepositoryBase repo, List<IDynamicRepositoryConditionSetting> conditions,
            RepositoryConditionConfig config, PageInfo pageInfo, string whereSql = null, string havingWhere = null)
            where T : class, new()
        {
            //基础查询
            StringBuilder sb;
            //基本结构
            sb = new StringBuilder();
            //查询字段 F:LIST
            foreach (var selectFieldRelationTable in config.SelectFieldRelationTables)
            {
                BuildSelectField(sb, selectFieldRelationTable);
            }
            if (config.ConstantFields != null)
            {
                foreach (var constantField in config.ConstantFields)
                {
                    if (constantField.Constant == null)
                    {
                        // A null constant becomes a NULL column under the field name; argument {0}
                        // is not used in this format.
                        sb.AppendFormat("NULL {1},", constantField.Constant, constantField.Field);
                    }
                    else if (constantField.IsNumber)
                    {
                        // Numeric constants are written unquoted and other constants are quoted,
                        // e.g. Constant "A", Field "Flag" gives "'A' Flag,".
                        sb.AppendFormat("{0} {1},", constantField.Constant, constantField.Field);
                    }
                    else
                    {
                        sb.AppendFormat("'{0}' {1},", constantField.Constant, constantField.Field);
                    }
                }
            }
            // Needs at least one select or constant field. With an empty builder, Substring(0, -1)
            // would throw; Search and Sum prevent this by their guards.
            var selectField = sb.ToString().Substring(0, sb.Length - 1);

            sb.Clear();
            //查询关系
            sb.AppendFormat("{0} {1}", config.PrimaryTableDef.TableName, config.PrimaryTableDef.TableAlias);
            if (config.TableDefs != null)
            {
                foreach (var tableDef in config.TableDefs)
                {
                    // IsPartRelation picks LEFT JOIN; otherwise the join is INNER.
                    sb.AppendFormat("{2} JOIN {0} {1} ON ", tableDef.TableName, tableDef.TableAlias, tableDef.IsPartRelation ? "LEFT" : "INNER");
                    // isFirst puts AND between join relations but not before the first one.
                    bool isFirst = true;
                    foreach (var relation in tableDef.Relations)
                    {
                        if (isFirst)
                        {
                            isFirst = false;
                        }
                        else
                        {
                            sb.Append(" AND ");
                        }
                        // Join columns are qualified by the alias when there is one, otherwise by
                        // the table name.
                        var tableName = string.IsNullOrEmpty(tableDef.TableAlias) ? tableDef.TableName : tableDef.TableAlias;
                        if (!string.IsNullOrEmpty(relation.Constant))
                        {
                            // A relation with a constant compares the column to a quoted literal,
                            // e.g. " b.Type='X'".
                            sb.AppendFormat(" {0}.{1}='{2}'", tableName, relation.Field, relation.Constant);
                        }
                        else
                        {
                            // Otherwise it compares two columns; RelationTableName is used exactly
                            // as given, so it must be the alias if the other table has one.
                            sb.AppendFormat(" {0}.{1}={2}.{3}", tableName, relation.Field, relation.RelationTableName, relation.RelationField);
                        }
                    }
                    // A line break separates consecutive JOIN clauses.
                    sb.AppendLine();
                }
            }
            var conditionSql = sb.ToString();
            //查询条件
            sb.Clear();
            // Caller-supplied WHERE text replaces condition building entirely; in that case the
            // conditions list is ignored.
            if (string.IsNullOrEmpty(whereSql))
            {
                // Backslashes are doubled only for MySQL, and only when a repository is present.
                var escapeBackslash = repo != null && repo.IsMySql();
                foreach (var condition in conditions)
                {
                    if (condition is DynamicSignleTableRepositoryConditionSetting)
                    {
                        var condationSet = condition as DynamicSignleTableRepositoryConditionSetting;
                        //未指定别名使用表名
                        var tableName = string.IsNullOrEmpty(condationSet.TableAlias) ? condationSet.TableName : condationSet.TableAlias;
                        // Splits one table's settings into those with a Group (key true) and those
                        // without (key false).
                        foreach (var settings in (condationSet.ConditionSettings.GroupBy(p => !string.IsNullOrEmpty(p.Group)))
                            .ToDictionary(k => k.Key, v => v.ToList()))
                        {
                            var item = string.Empty;
                            if (settings.Key)
                            {
                                // Each distinct Group becomes one OR block in parentheses, ANDed
                                // with everything else. For example, Status==A and Status==B in
                                // group "g" give " AND ( t.Status = 'A' OR t.Status = 'B' ) ".
                                foreach (var itemt in (settings.Value.GroupBy(p => p.Group))
                                    .ToDictionary(k => k.Key, v => v.ToList()))
                                {
                                    sb.Append(" AND ( ");
                                    item = OrganizationCondition(itemt.Value, tableName, "OR", escapeBackslash);
                                    //截掉第一个OR
                                    item = item.Substring(3);
                                    sb.Append(item);
                                    sb.Append(" ) ");
                                }
                            }
                            else
                            {
                                // Ungrouped settings each come with a leading " AND ", which
                                // matches how other conditions are appended.
                                item = OrganizationCondition(settings.Value, tableName, "AND", escapeBackslash);
                                sb.Append(item);
                            }
                        }
                    }
                    else if (condition is DynamicExpressionConditionSetting)
                    {
                        var condationSet = condition as DynamicExpressionConditionSetting;
                        // Expression settings are inserted verbatim, joined with AND.
                        sb.AppendFormat(" AND {0}", condationSet.Expression);
                    }
                }
                //截掉第一个AND
                if (sb.Length > 0)
                {
                    // Every part begins with " AND", so removing four characters leaves a clause
                    // that starts with a space.
                    whereSql = sb.ToString().Substring(4);
                }
                else
                {
                    // When there are no conditions, "1 = 1" keeps the WHERE keyword in the
                    // template valid.
                    whereSql = "1 = 1";
                }
                sb.Clear();
            }
            //分组与统计
            string groupbySql = null;
            List<string> functionFields = new List<string>();
            if (config.IsGroup)
            {
                foreach (var selectFieldRelationTable in config.SelectFieldRelationTables)
                {
                    // Grouping columns are the select fields without aliases, because
                    // prohibitAlias suppresses them.
                    BuildSelectField(sb, selectFieldRelationTable, true);
                }
                groupbySql = sb.ToString().Substring(0, sb.Length - 1);

                sb.Clear();
                //统计求和
                if (config.SumFieldRelationTables?.Count > 0)
                {
                    foreach (var selectFieldRelationTable in config.SumFieldRelationTables)
                    {
                        // Each sum is written as "IFNULL(SUM(t.Qty),0) Qty" so that empty groups
                        // give 0.
                        BuildSelectField(sb, selectFieldRelationTable, false, "SUM", new ConsiderNullInfo { Func = "IFNULL", Default = "0" });
                    }
                    // Records sum field names so ORDER BY can refer to them without a table
                    // prefix.
                    functionFields.AddRange(config.SumFieldRelationTables.Select(n => n.Field));
                }
                //统计个数
                if (config.CountFieldRelationTables?.Count > 0)
                {
                    foreach (var selectFieldRelationTable in config.CountFieldRelationTables)
                    {
                        BuildSelectField(sb, selectFieldRelationTable, false, "COUNT");
                    }
                }

                // Every property of T not covered by a select, constant, sum or count name is
                // selected as NULL, so row mapping finds a column. For example, if T has A, B and
                // C, A is selected and B is summed, this emits "NULL C,".
                foreach (var type in (typeof(T).GetProperties().Select(n => n.Name).Except(config.SelectFieldRelationTables.Select(n => string.IsNullOrEmpty(n.FieldAlias) ? n.Field : n.FieldAlias)).Except((config.ConstantFields ?? new List<ConstantFieldRelationTable>()).Select(n => string.IsNullOrEmpty(n.FieldAlias) ? n.Field : n.FieldAlias)).Except((config.SumFieldRelationTables ?? new List<FieldRelationTable>()).Select(n => string.IsNullOrEmpty(n.FieldAlias) ? n.Field : n.FieldAlias)).Except((config.CountFieldRelationTables ?? new List<FieldRelationTable>()).Select(n => string.IsNullOrEmpty(n.FieldAlias) ? n.Field : n.FieldAlias))).ToList())
                {
                    sb.AppendFormat("NULL {0},", type);
                }

                if (sb.Length > 0)
                {
                    // Aggregates and NULL padding are appended after the plain select list, and
                    // only when grouping is on.
                    selectField += "," + sb.ToString().Substring(0, sb.Length - 1);
                    sb.Clear();
                }
            }
            if (!string.IsNullOrEmpty(havingWhere))
            {
                // HAVING text is carried on the GROUP BY part, so it lands after the grouping
                // columns.
                groupbySql += " Having " + havingWhere;
            }
            //排序
            string orderbySql = null;
            if (config.SortFieldRelationTables != null && config.SortFieldRelationTables.Count > 0)
            {
                foreach (var modelSort in config.SortFieldRelationTables)
                {
                    // Fields used in SUM are sorted by their output name, since the
                    // table-qualified column is not valid here, as the existing comment notes.
                    if (functionFields.Contains(modelSort.Field))
                    {
                        //如果已使用统计，排序不能使用表别名
                        sb.AppendFormat("{0} {1},", modelSort.Field, modelSort.Direction);
                    }
                    else
                    {
                        sb.AppendFormat("{0}.{1} {2},", modelSort.Table, modelSort.Field, modelSort.Direction);
                    }
                }
                // At least one sort entry exists here, so removing the trailing comma is always
                // valid.
                orderbySql = sb.ToString().Substring(0, sb.Length - 1);
            }
            var sql = $@"SELECT {selectField} 
                        FROM {conditionSql} 
                        WHERE {whereSql}
                        GROUP BY {groupbySql}
                        ORDER BY {orderbySql}";
            string extendsSql = null;
            if (pageInfo.IsPaging)
            {

                // Paging is applied before keyword removal; Pagination only appends to or wraps
                // the text, so the keywords are still there to remove.
                extendsSql = Pagination(repo, sql, pageInfo);
            }
            else
            {
                extendsSql = sql;
            }
            if (string.IsNullOrEmpty(groupbySql))
            {
                extendsSql = extendsSql.Replace("GROUP BY", string.Empty);
            }
            if (string.IsNullOrEmpty(orderbySql))
            {
                extendsSql = extendsSql.Replace("ORDER BY", string.Empty);
            }

            // Returns both the final SQL and its unpaged parts; Search rebuilds its COUNT query
            // from the parts.
            return new { sql = extendsSql, selectSql = selectField, fromSql = conditionSql, whereSql, groupbySql, orderbySql };
        }

        /// <summary>
        /// 选择字段的构造
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="select"></param>
        /// <param name="prohibitAlias">禁止别名 :分组字段的别名会报错</param>
        /// <param name="funcSymbol">函数符号</param>
        /// <param name="considerNullInfo">处理Null字段信息记录</param>
        private static void BuildSelectField(StringBuilder sb, FieldRelationTable select, bool prohibitAlias = false, string funcSymbol = null, ConsiderNullInfo considerNullInfo = null)
        {
            // hasFunction records that an aggregate was wrapped, so the output column still gets a
            // name when no alias is given.
            bool hasFunction = false;
            if (!string.IsNullOrEmpty(funcSymbol))
            {
                hasFunction = true;
                if (considerNullInfo != null)
                {
                    // The null-handling function wraps the aggregate, e.g. "IFNULL(" then "SUM("
                    // then "t.Qty" then "),0)".
                    sb.AppendFormat("{0}(", considerNullInfo.Func);
                }
                sb.AppendFormat("{0}(", funcSymbol);
            }

            sb.AppendFormat("{0}.{1}", select.Table, select.Field);

            if (!string.IsNullOrEmpty(funcSymbol))
            {
                sb.AppendFormat(")", funcSymbol);
                if (considerNullInfo != null)
                {
                    sb.AppendFormat(",{0})", considerNullInfo.Default);
                }
            }

            // Naming order: Prefix+Field first, unless prohibited; then the bare Field for
            // function results without a FieldAlias; then FieldAlias. Under prohibitAlias only a
            // function result still gets its bare Field name.
            if (!string.IsNullOrEmpty(select.Prefix) && !prohibitAlias)
            {
                sb.AppendFormat(" {0}{1}", select.Prefix, select.Field);
            }
            else if (hasFunction && string.IsNullOrEmpty(select.FieldAlias))
            {
                sb.AppendFormat(" {0}", select.Field);
            }
            else if (!string.IsNullOrEmpty(select.FieldAlias) && !prohibitAlias)
            {
                sb.AppendFormat(" {0}", select.FieldAlias);
            }
            // A trailing comma is always written; every caller removes the last one.
            sb.AppendFormat(",");
        }

        private static string OrganizationCondition(List<ConditionSetting> conditionSettingList, string table, string logicalOperator, bool escapeBackslash = false)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var setting in conditionSettingList)
            {
                // Every item, including the first, starts with the operator; callers remove the
                // first one.
                sb.Append(" " + logicalOperator + " ");
                sb.AppendFormat("  {0}.{1} ", table, setting.Field);
                // The escaped value is used in quoted literals; unquoted numeric output below uses
                // the raw Val.
                var val = EscapeSqlValue(setting.Val, escapeBackslash);

                switch (setting.Op)
                {
                    case "==":
                        sb.AppendFormat(" = '{0}'", val);
                        break;
                    case "<>":
                        sb.AppendFormat(" <> '{0}'", val);
                        break;

                    case "IN":
                        // The raw Val is split on commas and each piece is escaped before GetSqlIn
                        // places them inside the quoted IN list. Val must not be null here.
                        sb.AppendFormat(" IN ('{0}')", CommonMethod.GetSqlIn(setting.Val.Split(',').Select(n => EscapeSqlValue(n, escapeBackslash))));
                        break;

                    case "NOTIN":
                        sb.AppendFormat(" NOT IN ('{0}')", CommonMethod.GetSqlIn(setting.Val.Split(',').Select(n => EscapeSqlValue(n, escapeBackslash))));
                        break;
                    case ">":
                        // Values that Utility.IsNumber accepts are written unquoted, e.g. "10"
                        // gives "> 10"; anything else is quoted, e.g. "ABC" gives "> 'ABC'".
                        if (Utility.IsNumber(setting.Val))
                        {
                            sb.AppendFormat(" > {0}", setting.Val);
                        }
                        else
                        {
                            sb.AppendFormat(" > '{0}'", val);
                        }
                        break;
                    // The symbol ≥ maps to >=; the same numeric and quoted handling applies.
                    case "≥":
                        if (Utility.IsNumber(setting.Val))
                        {
                            sb.AppendFormat(" >= {0}", setting.Val);
                        }
                        else
                        {
                            sb.AppendFormat(" >= '{0}'", val);
                        }
                        break;
                    case "<":
                        if (Utility.IsNumber(setting.Val))
                        {
                            sb.AppendFormat(" < {0}", setting.Val);
                        }
                        else
                        {
                            sb.AppendFormat(" < '{0}'", val);
                        }
                        break;
                    // The symbol ≤ maps to <=.
                    case "≤":
                        if (Utility.IsNumber(setting.Val))
                        {
                            sb.AppendFormat(" <= {0}", setting.Val);
                        }
                        else
                        {
                            sb.AppendFormat(" <= '{0}'", val);
                        }
                        break;
                    case "⊂":
                        // ⊂ becomes a contains match with wildcards on both sides, e.g. "ab" gives
                        // LIKE '%ab%'.
                        sb.AppendFormat(" LIKE '%{0}%'", val);
                        break;
                    case "sw":
                        // sw becomes a starts-with match, e.g. "ab" gives LIKE 'ab%'.
                        sb.AppendFormat(" LIKE '{0}%'", val);
                        break;
                    default:
                        // Any other operator stops the whole query build with a BusinessException.
                        throw new BusinessException("不支持查询方式:" + setting.Op);
                }
            }
            return sb.ToString();
        }

        private static string EscapeSqlValue(string value, bool escapeBackslash)
        {
            // Null or empty values are returned unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            if (escapeBackslash)
            {
                // On MySQL a backslash is doubled, e.g. a\b becomes a\\b.
                value = value.Replace("\\", "\\\\");
            }
            // Single quotes are doubled for SQL literals, e.g. it's becomes it''s.
            return value.Replace("'", "''");
        }

        private static string Summary(string sql, List<FieldRelationTable> sumFieldRelationTables)
        {
            if (sumFieldRelationTables == null || sumFieldRelationTables.Count == 0)
            {
                return sql;
            }
            // For example, Prefix "s_" and Field "Qty" give "IFNULL(SUM(s_Qty),0) s_Qty". The name
            // must match the inner output column, which BuildSelectField writes as Prefix+Field
            // when a Prefix is set.
            return string.Format(@"SELECT {1} FROM ({0}) table_alias", sql, string.Join(",", sumFieldRelationTables.Select(n => string.Format("IFNULL(SUM({0}),0) {0}", (n.Prefix + n.Field)))));
        }

        private static string Pagination(CrudRepositoryBase repo, string sql, PageInfo pageInfo)
        {
            // MySQL gets a LIMIT suffix, Oracle gets a ROWNUM wrapper, and any other database runs
            // unpaged.
            if (repo.IsMySql())
            {
                return String.Format("{0}{1}", sql, GetPagation1(pageInfo));
            }
            if (repo.IsOracle())
            {
                return GetPagation2(sql, pageInfo);
            }
            return sql;
        }

        private static string GetPagation1(PageInfo pageInfo)
        {
            // The offset is zero-based, e.g. page 3 with size 20 gives " LIMIT 40,20".
            return String.Format(" LIMIT {0},{1}", (pageInfo.CurrentPage - 1) * pageInfo.PageSize, pageInfo.PageSize);
        }

        private static string GetPagation2(string sql, PageInfo pageInfo)
        {
            // ROWNUM is added after SELECT so the outer query can filter on a one-based range,
            // e.g. page 3 with size 20 gives rows 41 to 60.
            return String.Format(
                @"SELECT * FROM ({0}) table_alias WHERE table_alias.rowno BETWEEN {1} AND {2}", sql.Replace("SELECT", "SELECT ROWNUM AS rowno,"), (pageInfo.CurrentPage - 1) * pageInfo.PageSize + 1, pageInfo.CurrentPage * pageInfo.PageSize);
        }

        #endregion

        #region Private Inner Class

        /// <summary>
        /// Wraps an aggregate so that Func receives the aggregate and Default as its two arguments.
        /// </summary>
        private class ConsiderNullInfo
        {
            public string Func { get; set; }
            public string Default { get; set; }
        }

        #endregion

        public static void IncludeTable(RepositoryConditionConfig config, TableDef table)
        {
            if (config.TableDefs == null)
            {
                // Creates the join list on first use, so callers can start from a config without
                // joins.
                config.TableDefs = new List<TableDef>();
            }
            // A table is joined once per TableName; a second definition with the same name is
            // ignored, even if its alias differs.
            if (config.TableDefs.Any(n => n.TableName == table.TableName))
            {
                return;
            }
            config.TableDefs.Add(table);
        }
    }
}
