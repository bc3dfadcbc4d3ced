/*
 * Wraps the framework CRUD repository so that every insert, batch insert and update is followed by
 * an order-change notification, and adds a stateful builder for raw SQL queries. Callers chain
 * SetOrderBy, AddParams and AddSqlParams, which store condition text with positional {n}
 * placeholders and their values in instance fields. SqlQueryByParams then gathers the values in
 * placeholder order and passes them to SqlFormat. SqlFormat turns each placeholder into a
 * provider-specific named parameter (@pN, or :pN on Oracle), expands lists into comma-separated
 * names, and then the query runs. The fields persist across calls until Reset, which
 * SqlQueryByParams runs whether the query succeeds or throws. GetParamsSql lets callers splice the
 * collected conditions into their own SQL text.
 */
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Subscriber.OrderChange;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.EFEx
{
    public class WMSCrudRepository : CrudRepositoryBase
    {
        /// <summary>
        /// Receives every entity written through Insert, BatchInsert and Update; it is only called
        /// through Notify.
        /// </summary>
        private OrderChangeSubscriber changeSubscriber = new OrderChangeSubscriber();
        private string orderBySql;
        /// <summary>
        /// Conditions collected for the next query. Item1 is SQL text with {n} placeholders; Item2
        /// is the value bound to it, or null for the combined condition built from
        /// SearchParameters, whose values are kept in SpecSeatchParams instead.
        /// </summary>
        private List<Tuple<string, object>> searchParams;
        /// <summary>
        /// Values for the placeholders of the most recent SearchParameters condition, in
        /// placeholder order; each AddParams(SearchParameters) call assigns a new list, replacing
        /// any earlier one.
        /// </summary>
        private List<object> SpecSeatchParams;

        public override void Insert<T>(T entity)
        {
            // The base write runs first, so the subscriber hears of an entity only after the write
            // returns; if the write throws, Notify is never reached.
            base.Insert(entity);
            Notify(entity, OrderChangeTopic.ADD);
        }

        /// <summary>
        /// 批量插入
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entites"></param>
        public void BatchInsert<T>(T[] entites)
            where T : class, new()
        {
            base.BatchInsert(entites);
            // One ADD notification per element, in array order, and only after the whole batch has
            // been written by the base call.
            foreach (var entity in entites)
            {
                Notify(entity, OrderChangeTopic.ADD);
            }
        }

        public override void Update<T>(T entity)
        {
            base.Update(entity);
            // Same order as Insert: write first, then an UPDATE notification.
            Notify(entity, OrderChangeTopic.UPDATE);
        }

        /// <summary>Runs the statement on the repository's database; returns the rows affected.</summary>
        public int SqlExecute(string sql)
        {
            // Runs the text as given; it neither uses nor clears the conditions collected by the
            // builder methods.
            return ExecuteSqlCommand(sql);
        }

        private void Notify(object obj, OrderChangeTopic topic)
        {
            // Subscriber failures are logged and swallowed, so an error in notification never
            // reaches the caller after the database write has already happened.
            try
            {
                changeSubscriber.Notify(obj, topic);
            }
            catch (Exception ex)
            {
                LogEx.LogError("CrudRepositoryWrap Notify报错", ex);
            }
        }

        /// <summary>
        /// 根据传入条件构建排序条件
        /// </summary>
        /// <param name="orderBySql">eg：PublicName DESC</param>
        /// <returns></returns>
        public WMSCrudRepository SetOrderBy(string orderBySql)
        {
            // Only stored here; it is applied later by SqlFormat. Returns the same instance so
            // calls can be chained.
            this.orderBySql = orderBySql;
            return this;
        }

        /// <summary>
        /// 重置查询条件，主要用于在一个连接中处理多个sql
        /// </summary>
        public void Reset()
        {
            // Clears all three pieces of builder state; without this, conditions and values from
            // an earlier query on the same instance would flow into the next one.
            orderBySql = null;
            searchParams = null;
            SpecSeatchParams = null;
        }

        /// <summary>
        /// 增加过滤条件凭条接口
        /// </summary>
        /// <param name="field">sql语句中的字段名</param>
        /// <param name="val">字段值</param>
        public WMSCrudRepository AddParams(string field, object val)
        {
            if (searchParams == null)
            {
                searchParams = new List<Tuple<string, object>>();
            }
            // The placeholder index is the current list length, counting entries of every kind.
            // Example: with two entries already present, AddParams("SKU", x) stores "SKU = {2}"
            // with value x.
            searchParams.Add(new Tuple<string, object>(string.Format("{0} = {{{1}}}", field, searchParams.Count), val));
            return this;
        }

        public WMSCrudRepository AddSqlParams(string fieldStr, object val)
        {
            if (searchParams == null)
            {
                searchParams = new List<Tuple<string, object>>();
            }
            // fieldStr is itself a format string whose {0} receives the placeholder, so the caller
            // chooses the operator. Example: with one entry present, "QTY >= {0}" becomes "QTY >=
            // {1}".
            searchParams.Add(new Tuple<string, object>(string.Format(fieldStr, string.Format("{{{0}}}", searchParams.Count)), val));
            return this;
        }

        /// <summary>
        /// 增加筛选条件
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public WMSCrudRepository AddParams(SearchParameters search)
        {
            // A null search, or a query model with no items, leaves all state untouched.
            if (search == null)
                return this;
            if (search.QueryModel?.Items?.Any() == true)
            {
                if (searchParams == null)
                {
                    searchParams = new List<Tuple<string, object>>();
                }
                var builder = new StringBuilder();
                var OrGrp = new Dictionary<string, string>();
                var Specparms = new List<object>();
                // Placeholders for this batch start after the values already held in searchParams,
                // that is, the entries whose Item2 is not null, because GetParams places those
                // values ahead of Specparms.
                var paramindex = searchParams.Count(w => w.Item2 != null);
                foreach (var item in search.QueryModel.Items)
                {
                    var needaddor = false;
                    // Items sharing an OrGroup are ORed together inside one parenthesized group;
                    // items without one are ANDed directly. The group is registered with empty
                    // text on first sight because AddOrGrp only fills keys that already exist.
                    if (!string.IsNullOrEmpty(item.OrGroup))
                    {
                        if (!OrGrp.ContainsKey(item.OrGroup))
                        {
                            OrGrp.Add(item.OrGroup, "");
                        }
                        needaddor = true;
                    }
                    // Each method compares as its name says (the framework's own folding of the names): a list given
                    // to an equal- or contains-like method is an IN, an equal with no value IS NULL.
                    var kind = QueryableSearcher.Classify(item.Method);
                    // Strings are excluded because they are enumerable but must be bound as a
                    // single value.
                    var isList = item.Value is System.Collections.IEnumerable && !(item.Value is string);
                    if (isList && (kind == CompareKind.Equal || kind == CompareKind.Contains))
                        kind = CompareKind.In;
                    else if (isList && (kind == CompareKind.NotEqual || kind == CompareKind.NotContains))
                        kind = CompareKind.NotIn;
                    else if (item.Value == null && kind == CompareKind.Equal)
                        kind = CompareKind.IsNull;
                    else if (item.Value == null && kind == CompareKind.NotEqual)
                        kind = CompareKind.IsNotNull;
                    // IS NULL and IS NOT NULL carry no value, so no placeholder is used,
                    // paramindex does not move and nothing is added to Specparms.
                    if (kind == CompareKind.IsNull || kind == CompareKind.IsNotNull)
                    {
                        var column = !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter();
                        var condition = $"{column} IS {(kind == CompareKind.IsNotNull ? "NOT " : "")}NULL ";
                        if (needaddor)
                            AddOrGrp(OrGrp, item.OrGroup, condition);
                        else
                            builder.Append("AND " + condition);
                        continue;
                    }
                    // Maps the classified kind back to a QueryMethod. Any other kind keeps the
                    // item's own method, and a method with no case in the switch below adds
                    // neither a condition nor a value.
                    var method = kind switch
                    {
                        CompareKind.Equal => QueryMethod.Equal,
                        CompareKind.NotEqual => QueryMethod.NotEqual,
                        CompareKind.GreaterThan => QueryMethod.GreaterThan,
                        CompareKind.GreaterThanOrEqual => QueryMethod.GreaterThanOrEqual,
                        CompareKind.LessThan => QueryMethod.LessThan,
                        CompareKind.LessThanOrEqual => QueryMethod.LessThanOrEqual,
                        CompareKind.Contains => QueryMethod.Contains,
                        CompareKind.NotContains => QueryMethod.NotContains,
                        CompareKind.StartsWith => QueryMethod.StartWith,
                        CompareKind.EndsWith => QueryMethod.EndWith,
                        CompareKind.In => QueryMethod.In,
                        CompareKind.NotIn => QueryMethod.NotIn,
                        _ => item.Method,
                    };
                    // Every case follows one pattern. The column is Prefix.Field when a prefix is
                    // given, else Field, both passed through ReplaceSpecialCharacter. The case
                    // emits the column, an operator and {paramindex}, advances paramindex, and
                    // appends exactly one value to Specparms, which keeps placeholders and values
                    // in step.
                    switch (method)
                    {
                        case QueryMethod.Contains:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} LIKE {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} LIKE {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            // The value is turned into text and wrapped in % on both sides;
                            // EndWith puts % only in front and StartWith only after. Example:
                            // value ab gives %ab%, %ab and ab% respectively.
                            Specparms.Add($"%{item.Value}%");
                            break;
                        case QueryMethod.EndWith:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} LIKE {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} LIKE {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add($"%{item.Value}");
                            break;
                        case QueryMethod.StartWith:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} LIKE {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} LIKE {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add($"{item.Value}%");
                            break;
                        case QueryMethod.Equal:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} = {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} = {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);

                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.GreaterThan:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} > {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} > {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.GreaterThanOrEqual:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} >= {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} >= {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);

                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.LessThan:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} < {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} < {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);

                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.LessThanOrEqual:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} <= {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} <= {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);

                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.NotEqual:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} <> {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} <> {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);

                            }
                            Specparms.Add(item.Value);
                            break;
                        case QueryMethod.NotContains:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} NOT LIKE {{{paramindex++}}} ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} NOT LIKE {{{1}}} ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add($"%{item.Value}%");
                            break;
                        // The whole list is one value and one placeholder here; SqlFormat later
                        // expands it into one named parameter per element inside the parentheses.
                        case QueryMethod.In:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} IN ({{{paramindex++}}}) ");

                            }
                            else
                            {
                                builder.AppendFormat("AND {0} IN ({{{1}}}) ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add(item.Value);
                            break;

                        case QueryMethod.NotIn:
                            if (needaddor)
                            {
                                AddOrGrp(OrGrp, item.OrGroup, $"{(!string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter())} NOT IN ({{{paramindex++}}}) ");
                            }
                            else
                            {
                                builder.AppendFormat("AND {0} NOT IN ({{{1}}}) ", !string.IsNullOrWhiteSpace(item.Prefix) ? $"{item.Prefix.ReplaceSpecialCharacter()}.{item.Field.ReplaceSpecialCharacter()}" : item.Field.ReplaceSpecialCharacter(), paramindex++);
                            }
                            Specparms.Add(item.Value);
                            break;
                    }
                }
                var sqlParams = string.Empty;

                if (builder.Length > 0)
                {
                    if (OrGrp.Count > 0)
                    {
                        // Each group becomes " (a OR b) " and the groups are joined with AND, so
                        // groups are ANDed with each other and with the plain conditions.
                        var orSql = string.Join("AND", OrGrp.Select(s => $" ({s.Value}) ").ToArray());
                        sqlParams += $"{builder.ToString()} AND {orSql}";
                    }
                    else
                    {
                        sqlParams += builder.ToString();
                    }
                    // Drops the leading AND carried by the first plain condition. Trace from index
                    // 0: A Equal 1 with no group, then B Contains x and C Equal 2 in group g. This
                    // gives "AND A = {0} " and group text "B LIKE {1}  OR C = {2} ". The combined
                    // text loses its first three characters, and Specparms is [1, %x%, 2].
                    if (sqlParams.Length > 3)
                        sqlParams = sqlParams.Substring(3);
                }
                else if (OrGrp.Count > 0)
                {
                    // With only OR groups there is no leading AND, so nothing is trimmed.
                    var orSql = string.Join("AND", OrGrp.Select(s => $" ({s.Value}) ").ToArray());
                    sqlParams += orSql;
                }
                // Stored with a null value so GetParams never treats the condition text as a
                // value; if no item produced a condition, the stored text is empty.
                searchParams.Add(new Tuple<string, object>(sqlParams, null));
                SpecSeatchParams = Specparms;
            }
            return this;
        }

        /// <summary>
        /// Appends value to the group's text, joining with OR after the first entry; a key not
        /// already in the dictionary is ignored.
        /// </summary>
        private static void AddOrGrp(Dictionary<string, string> grpdic, string key, string value)
        {
            if (grpdic.ContainsKey(key))
            {
                if (string.IsNullOrEmpty(grpdic[key]))
                {
                    grpdic[key] = value;
                }
                else
                {
                    grpdic[key] += $" OR {value}";
                }
            }
        }

        public string GetParamsSql(bool addAnd = true, string joinSeparator = " AND ")
        {
            if (searchParams == null || searchParams.Count == 0)
            {
                return string.Empty;
            }
            // Joins every stored condition text in insertion order. Example: with "SKU = {0}" and
            // "QTY >= {1}", the default call returns " AND SKU = {0} AND QTY >= {1}". With addAnd
            // false the keyword is empty but both surrounding spaces remain. Placeholders stay as
            // {n}, so the result has to go into SQL that later passes through SqlFormat.
            return string.Format(" {0} {1}", addAnd ? "AND" : string.Empty, string.Join(joinSeparator, searchParams.Select(s => s.Item1).ToArray()));
        }

        /// <summary>
        /// Turns the name/value pairs built by SqlFormat into provider parameters, keeping the @ or
        /// : prefix in each name. Null input, or a provider that is neither MySQL nor Oracle, gives
        /// an empty list.
        /// </summary>
        public List<DbParameter> GetDbParameters(ExpandoObject eObj)
        {
            var parameters = new List<DbParameter>();
            if (eObj == null)
            {
                return new List<DbParameter>();
            }
            foreach (var item in eObj)
            {
                if (Context.Database.IsMySql())
                {
                    parameters.Add(new MySqlParameter(item.Key, item.Value));
                }
                else if (Context.Database.IsOracle())
                {
                    parameters.Add(new OracleParameter(item.Key, item.Value));
                }
            }
            return parameters;
        }

        private object[] GetParams()
        {
            // Order matters. Values from searchParams come first, in insertion order and skipping
            // null entries, and then SpecSeatchParams. That is the order the {n} indexes were
            // handed out in.
            var lstParams = new List<object>();
            if (searchParams != null && searchParams.Count > 0)
            {
                lstParams.AddRange(searchParams.Where(w => w.Item2 != null)
                 .Select(s => s.Item2));
            }
            if (SpecSeatchParams != null && SpecSeatchParams.Count > 0)
            {
                lstParams.AddRange(SpecSeatchParams);
            }
            return lstParams.ToArray();
        }

        /// <summary>
        /// Values passed here come before the collected ones in the combined array, and each {n} in
        /// the SQL refers to a position in that combined array.
        /// </summary>
        public List<T> SqlQueryByParams<T>(string sql, params object[] parameters)
            where T : class, new()
        {
            try
            {
                if (parameters == null)
                {
                    parameters = new object[0];
                }
                var paramsQuery = GetParams();
                if (paramsQuery != null && paramsQuery.Length > 0)
                {
                    parameters = parameters.Concat(paramsQuery).ToArray();
                }
                var (formatsql, formatParams) = SqlFormat(sql, parameters);
                // Blocks on the async query through .Result, so a failure arrives as an
                // AggregateException wrapping the query's error; it is logged and rethrown.
                return SqlQueryAsync<T>(formatsql, formatParams).Result;
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so builder state never carries over to the next
                // query on this instance.
                Reset();
            }
        }

        public (string, dynamic) SqlFormat(string sql, params object[] objs)
        {
            // With no values, the SQL is returned untouched and the parameter object is null: the
            // @ORDERBY@ marker is not replaced and string.Format is not applied.
            if (objs == null || objs.Length == 0)
            {
                return (sql, null);
            }
            // Oracle named parameters use a colon prefix; every other provider gets @.
            var DbMark = Context.Database.IsOracle() ? ":" : "@";
            dynamic o = new ExpandoObject();
            var names = new List<string>();
            // Counts generated parameter names, not input positions, so names run ahead of the
            // placeholder numbers once a list has been expanded.
            var paramindex = 0;

            foreach (var obj in objs)
            {
                // A list becomes one name per element, joined by commas into a single placeholder
                // replacement. Example: values [5, [a, b], x] give names "@p0", "@p1,@p2" and
                // "@p3". An empty list contributes an empty string.
                if (obj is IList)
                {
                    var p = (obj as IList).ToArrayDynamic().ToList().Select(s => new eo<string, object>(string.Format("{0}p{1}", DbMark, paramindex++), s)).ToList();
                    names.Add(string.Join(",", p.Select(s => s.name).ToArray()));
                    p.ForEach(f =>
                    {
                        AddDynamicField(o, f.name, f.val);
                    });
                }
                else
                {
                    var p = new eo<string, object>(string.Format("{0}p{1}", DbMark, paramindex++), obj);
                    names.Add(p.name);
                    AddDynamicField(o, p.name, p.val);
                }
            }

            // Applied before string.Format, so the ORDER BY text is itself read as part of the
            // format string.
            if (!string.IsNullOrWhiteSpace(orderBySql))
            {
                sql = sql.Replace("@ORDERBY@", string.Format(" ORDER BY {0}", orderBySql));
            }
            // string.Format replaces {n} with the nth entry of names, so every placeholder index
            // must be below the number of values, and literal braces in the SQL must be doubled.
            // Example: "A = {0} AND B IN ({1})" with [5, [a, b]] becomes "A = @p0 AND B IN
            // (@p1,@p2)".
            return (string.Format(sql, names.ToArray()), o);
        }

        private dynamic AddDynamicField(dynamic d, string key, object value)
        {
            // ExpandoObject implements ICollection of string/object pairs, which lets members be
            // added by name at run time.
            var dic = d as ICollection<KeyValuePair<string, object>>;
            // A member with the same name is removed and added again rather than duplicated. The
            // names built in SqlFormat are always distinct, so there only the add branch runs.
            if (!dic.ToDictionary(k => k.Key, v => v.Value).ContainsKey(key))
            {
                dic.Add(new KeyValuePair<string, object>(key, value));
            }
            else
            {
                dic.Remove(dic.First(f => f.Key == key));
                dic.Add(new KeyValuePair<string, object>(key, value));
            }
            return d;
        }
    }
}
