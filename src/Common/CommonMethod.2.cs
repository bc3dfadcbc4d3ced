/*
 * Runs raw SQL and turns the results into DataTables or typed lists, builds UPDATE statements from
 * dictionaries, and copies property values between objects by reflection. GetDataDt2 reads rows
 * into a DataTable, passing every cell through GetValue. GetDataObjectList first escapes
 * backslashes in WHERE conditions. It then either lets the context materialise T directly or, for
 * statements containing CALL, goes through GetDataDt2 and FillEntityList. The two update builders
 * either append their statement to a caller's StringBuilder or execute it through ExecSql. MapData
 * copies values under rules for name prefixes, zero and MinValue values, and the N/A and NULL
 * markers.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Parameter;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.Framework.QuantumContexts;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 带参数，通过Ti9代码方式
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ExecSql"></param>
        /// <param name="istransaction"></param>
        /// <param name="paramVals"></param>
        /// <returns></returns>
        public static DataTable GetDataDt2(DbContext context, string ExecSql, bool istransaction = false, List<DbParameter> paramVals = null)
        {
            // Logs the full SQL text on every call, before the connection is touched, so a failing
            // statement still appears in the log; parameter values are not part of the logged
            // text.
            LogEx.LogInfo("GetDataDt2:" + ExecSql);
#pragma warning disable CS0618 // 类型或成员已过时
            // The query runs on the connection returned by ConnectionManager.Clone, placed on a
            // new scmwmsContext; everything below opens, uses, closes and disposes through that
            // context.
            var connTemp = Quantum.FrameWorkCore.EFEx.ConnectionManager.Clone(context.Database.GetDbConnection());
#pragma warning restore CS0618 // 类型或成员已过时
            var dc = new scmwmsContext();
            dc.Connection = connTemp;
#pragma warning disable CS0618 // 类型或成员已过时
            // conn is read back from dc, so the Open and Close calls below act on the connection
            // held by dc, which is disposed in the finally block.
            var conn = dc.Database.GetDbConnection();
#pragma warning restore CS0618 // 类型或成员已过时
            var dataTable = new DataTable();
            try
            {
                // Opened only when not already open, while the finally block closes it whenever it
                // is not already closed, whoever opened it.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using (DbCommand cmdQuery = conn.CreateCommand())
                {
                    cmdQuery.CommandText = ExecSql;
                    cmdQuery.CommandType = CommandType.Text;

                    //绑定命令参数
                    if (paramVals != null && paramVals.Any())
                    {
                        // Parameters are attached only when the list is non-null and non-empty;
                        // otherwise ExecSql is sent as plain text with nothing to bind.
                        cmdQuery.Parameters.AddRange(paramVals.ToArray());
                    }

                    using (DbDataReader dataReader = cmdQuery.ExecuteReader())
                    {
                        //获取查询的列信息
                        for (int i = 0; i < dataReader.FieldCount; i++)
                        {
                            // Builds the schema before any row is read: one column per result
                            // field, in the same order and with the same name, so column index i
                            // always matches reader field i. DataColumnCollection.Add throws on a
                            // duplicate name, so a result with two same-named columns fails here.
                            var dc1 = new DataColumn();

                            dc1.DataType = dataReader.GetFieldType(i);
                            // Any field type whose name contains DateTime is forced to
                            // System.DateTime. System.DateTimeOffset also contains that text and
                            // becomes DateTime, so GetValue's DateTime branch parses it.
                            if ((dc1.DataType.ToString()).Contains("DateTime"))
                            {
                                dc1.DataType = typeof(DateTime);
                            }
                            dc1.ColumnName = dataReader.GetName(i);
                            dataTable.Columns.Add(dc1);
                        }

                        //将查询结果读取到dt对象中
                        while (dataReader.Read())
                        {
                            DataRow dr = dataTable.NewRow();
                            for (int i = 0; i < dataTable.Columns.Count; i++)
                            {
                                // Each cell is converted through its text: the reader value
                                // becomes a string and GetValue rebuilds a typed value by column
                                // type. DBNull prints as an empty string, so a null Int32 becomes
                                // 0, a null String becomes "" and a null DateTime stays DBNull.
                                // When GetValue returns null because the type is not in its
                                // switch, such as Guid or byte[], the raw reader value is stored
                                // instead.
                                dr[i] = GetValue(dataTable.Columns[i].DataType, dataReader[i].ToString()) ?? dataReader[i];
                            }

                            dataTable.Rows.Add(dr);
                            dr = null;
                        }
                        dataReader.Close();
                    }
                }
            }
            finally
            {
                // Runs even when the command or a conversion throws: the connection is closed
                // first, then dc is disposed, and the exception still reaches the caller.
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                dc.Dispose();
            }
            // A query with no rows returns a table that has all the columns but zero rows.
            return dataTable;
        }
        /// <summary>
        /// Rebuilds a typed value from its text, choosing a branch by the type's full name. Empty
        /// or null text gives a per-type default: 0, "", decimal.Zero, 0d, 0f, false, or DBNull for
        /// DateTime. Types not listed return null, including every nullable type, whose name is
        /// System.Nullable`1[...]; callers treat null as a signal to take another path.
        /// </summary>
        private static object GetValue(Type type, string value)
        {
            object returnValue = null;
            switch (type.ToString())
            {
                case "System.Int32":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = 0;
                    }
                    else
                    {
                        // Convert.ToInt32 throws on text that is not a whole number in range, so
                        // "3.5" or "3.00" raises FormatException here rather than being truncated.
                        returnValue = Convert.ToInt32(value);
                    }
                    break;

                case "System.Int64":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = 0;
                    }
                    else
                    {
                        returnValue = Convert.ToInt64(value);
                    }
                    break;

                case "System.String":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = "";
                    }
                    else
                    {
                        // Non-empty strings are trimmed at both ends, so "  A01 " becomes "A01";
                        // this holds for every string column read through GetDataDt2.
                        returnValue = value.Trim();
                    }
                    break;

                case "System.Decimal":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = decimal.Zero;
                    }
                    else
                    {
                        // Decimal, Double and Single text is parsed with the current culture, the
                        // same culture the callers use when they turn the value into text.
                        returnValue = Convert.ToDecimal(value);
                    }
                    break;

                case "System.Double":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = 0d;
                    }
                    else
                    {
                        returnValue = Convert.ToDouble(value);
                    }
                    break;

                case "System.Single":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = 0f;
                    }
                    else
                    {
                        returnValue = Convert.ToSingle(value);
                    }
                    break;

                case "System.Boolean":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = false;
                    }
                    else
                    {
                        // Only the text False, compared after trimming and ignoring case, gives
                        // false; any other non-empty text, such as True, 1 or 0, gives true.
                        returnValue = !value.Trim().Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase);
                    }
                    break;
                case "System.DBNull":
                    // DBNull is returned for this type whatever the text is.
                    returnValue = DBNull.Value;
                    break;

                case "System.DateTime":
                    if (string.IsNullOrEmpty(value))
                    {
                        returnValue = DBNull.Value;
                    }
                    else
                    {
                        string dt;
                        DateTime dttemp;

                        dttemp = DateTime.MinValue;//如果解析结果为空，则设为DateTime的最小值。
                        // Text containing a hyphen is taken as already being in a date form and
                        // goes straight to Convert.ToDateTime, which throws if it cannot parse it.
                        if (value.Contains("-"))
                        {
                            dt = value;
                        }
                        else if (DateTime.TryParse(value, out dttemp))
                        {
                            dt = dttemp.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else//oracle DateTime内部使用一种特殊格式，故无法序列化数据库值。
                        {
                            try
                            {
                                // Last attempt reads the text as an eight-digit yyyyMMdd value;
                                // text that still fails becomes DateTime.MinValue instead of
                                // throwing.
                                dt = DateTime.ParseExact(value, "yyyyMMdd", null).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            catch (Exception)
                            {
                                dt = DateTime.MinValue.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }

                        returnValue = Convert.ToDateTime(dt);
                    }
                    break;
            }

            return returnValue;
        }
        /// <summary>
        /// 带参数 Linq方式
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <param name="ExecSql"></param>
        /// <returns></returns>
        public static List<T> GetDataObjectList<T>(DbContext context, string ExecSql) where T : class, new()
        {
            //20181106添加关键字处理
            if (ExecSql.Contains("\\"))
            {
                // Escaping runs only when the statement contains a backslash. It takes the text
                // after the last case-sensitive WHERE (the whole statement if there is none) and
                // splits it on AND into conditions. On the right of =, each backslash becomes
                // three; after LIKE, each becomes four. Example: NAME = 'A\B' becomes NAME =
                // 'A\\\B'.
                foreach (var keyCondition in ExecSql.Split(new String[] { "WHERE" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault().Split(new String[] { "AND" }, StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    List<string> keyDiv = keyCondition.Split(new String[] { "=" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    //处理等于的情况
                    if (keyDiv.Count > 1 && keyDiv.LastOrDefault().Contains("\\"))
                    {
                        string key = keyDiv.LastOrDefault().Trim().Replace("\\", "\\\\\\");
                        // string.Replace works on the whole statement, so every occurrence of the
                        // same trimmed right-hand text is rewritten, including any outside the
                        // WHERE part.
                        ExecSql = ExecSql.Replace(keyDiv.LastOrDefault().Trim(), key);
                    }
                    //处理LIKE的情况
                    List<string> keyLikeDiv = keyCondition.Split(new String[] { "LIKE" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (keyLikeDiv.Count > 1 && keyLikeDiv.LastOrDefault().Contains("\\"))
                    {
                        string key = keyLikeDiv.LastOrDefault().Trim().Replace("\\", "\\\\\\\\");
                        ExecSql = ExecSql.Replace(keyLikeDiv.LastOrDefault().Trim(), key);
                    }
                }
            }
            // A statement containing the text CALL anywhere, matched case-sensitively, is read
            // through GetDataDt2 and FillEntityList. Every other statement is materialised by
            // context.Database.SqlQuery<T>.
            if (!ExecSql.Contains("CALL"))
            {
                return context.Database.SqlQuery<T>(ExecSql).ToList();
            }
            else
            {
                // dc is built on a clone of the caller's connection and handed to GetDataDt2,
                // which clones dc's connection again for the query it runs.
                var connTemp = Quantum.FrameWorkCore.EFEx.ConnectionManager.Clone(context.Database.GetDbConnection());
                scmwmsContext dc = new scmwmsContext();
                dc.Connection = connTemp;
                // GetDataDt2 is called without parameters; a value reaches the list only where a
                // result column name matches a property of T.
                return FillEntityList<T>(GetDataDt2(dc, ExecSql));
            }
        }

        /// <summary>
        /// Turns each DataRow into a new T by matching column names to T's public instance
        /// properties, ignoring case. A null or empty table yields an empty list, never null.
        /// Columns with no matching property, and DBNull cells, leave the property at its value
        /// from new T().
        /// </summary>
        public static List<T> FillEntityList<T>(DataTable dt) where T : new()
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return new List<T>();
            }
            var result = new List<T>();

            foreach (DataRow drow in dt.Rows)
            {
                T settle = new T();
                for (int i = 0; i < drow.Table.Columns.Count; i++)
                {
                    // The case-insensitive lookup throws AmbiguousMatchException if T has two
                    // public properties whose names differ only by case.
                    PropertyInfo p = settle.GetType().GetProperty(drow.Table.Columns[i].ColumnName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (p != null && drow[i] != DBNull.Value)
                    {
                        // The cell is converted back through its text using the property's type,
                        // not the column's type. A decimal cell holding 3.00 mapped onto an int
                        // property therefore fails inside Convert.ToInt32.
                        var value = drow[i] == null ? "" : drow[i].ToString();
                        // GetValue returns null for types outside its switch, including every
                        // nullable type, so those properties fall to the parsing below; the first
                        // call only tests for null and the second supplies the value.
                        if (GetValue(p.PropertyType, value) != null)
                        {
                            p.SetValue(settle, GetValue(p.PropertyType, value), null);
                        }
                        else if (!string.IsNullOrEmpty(value))
                        {
                            // Only decimal?, int? and DateTime? are parsed here, with the current
                            // culture; other nullable or unlisted property types, such as long? or
                            // bool?, stay unset even when the cell has a value.
                            if (p.PropertyType == typeof(decimal?))
                            {
                                p.SetValue(settle, decimal.Parse(value), null);
                            }
                            else if (p.PropertyType == typeof(int?))
                            {
                                p.SetValue(settle, int.Parse(value), null);
                            }
                            else if (p.PropertyType == typeof(DateTime?))
                            {
                                p.SetValue(settle, DateTime.Parse(value), null);
                            }
                        }
                    }
                }
                result.Add(settle);
            }
            return result;
        }

        /// <summary>
        /// 执行不需要返回结果集的Sql语句
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ExecSql"></param>
        /// <param name="paras">可以为单个DbParameter可以为多个DbParameter,当然为null也可以</param>
        /// <returns></returns>
        public static int ExecSql(DbContext context, string ExecSql, params DbParameter[] paras)
        {
            // Runs the statement through ExecuteSqlRaw with the given DbParameter objects and
            // returns the affected-row count reported by the provider; both update builders call
            // this when they are not collecting script text.
            return context.Database.ExecuteSqlRaw(ExecSql, paras);
        }

        /// <summary>
        /// 执行不需要返回结果集的Sql语句
        /// </summary>
        /// <param name="unitofWork"></param>
        /// <param name="tableName"></param>
        /// <param name="updatekeyValues">key-value对，更新的列名-列值</param>
        /// <param name="keys">key-value对，更新的条件列-条件值</param>
        /// <param name="isIncrease">是否是在原来基础上增加</param>
        /// <param name="execSql">生成脚本写入文件的StringBuilder</param>
        /// <returns></returns>
        /// <example>
        ///   ExecuteUpdateQtySqlCommand(unitofWork, "pick_detail", new Dictionary<string,decimal>{{"from_qty",1.2m}}, new Dictionary<string,string>{{ "pick_detail_key", "1"}, {"pick_line_no","23"}} , "+");
        ///     相当于下面Sql：
        ///     UPDATE pick_detail SET from_qty = from_qty + 1.2 WHERE pick_detail_key = '1' AND pick_line_no='23'
        /// </example>
        public static int ExecuteUpdateQtySqlCommand(UnitOfWork<scmwmsContext> unitofWork, string tableName, Dictionary<string, decimal> updatekeyValues, Dictionary<string, string> keys, bool isIncrease, StringBuilder execSql = null)
        {
            // Turns isIncrease into the operator string, true giving + and false giving -, and
            // forwards; this overload cannot pass updateOther or updateWhere.
            return ExecuteUpdateQtySqlCommand(unitofWork, tableName, updatekeyValues, keys, isIncrease ? "+" : "-", execSql);
        }

        /// <summary>
        /// 执行不需要返回结果集的Sql语句
        /// </summary>
        /// <param name="unitofWork"></param>
        /// <param name="tableName"></param>
        /// <param name="updatekeyValues">key-value对，更新的列名-列值</param>
        /// <param name="keys">key-value对，更新的条件列-条件值</param>
        /// <param name="operate">"+"或"-"    "+"当前值加上传入值 ，"-"当前值减去传入值</param>
        /// <param name="execSql">生成脚本写入文件的StringBuilder</param>
        /// <param name="updateOther">需要额外更新的字段，格防sql更新语句</param>
        /// <param name="updateWhere">额外更新的where的部分</param>
        /// <returns></returns>
        /// <example>
        ///   ExecuteUpdateQtySqlCommand(unitofWork, "pick_detail", new Dictionary<string,decimal>{{"from_qty",1.2m}}, new Dictionary<string,string>{{ "pick_detail_key", "1"}, {"pick_line_no","23"}} , "+");
        ///     相当于下面Sql：
        ///     UPDATE pick_detail SET from_qty = from_qty + 1.2 WHERE pick_detail_key = '1' AND pick_line_no='23'
        /// </example>
        public static int ExecuteUpdateQtySqlCommand(UnitOfWork<scmwmsContext> unitofWork, string tableName, Dictionary<string, decimal> updatekeyValues, Dictionary<string, string> keys, string operate = "+", StringBuilder execSql = null, List<string> updateOther = null, List<string> updateWhere = null)
        {
            // Each entry becomes col = col op value, so the column changes relative to its current
            // value rather than being overwritten. Example: from_qty with 1.2m and operate "-"
            // gives from_qty = from_qty - 1.2. The decimal becomes text by interpolation, which
            // uses the current culture, and operate is inserted unchanged.
            List<string> values = new List<string>();
            foreach (var item in updatekeyValues)
            {
                values.Add(string.Format("{0} = {0} {2} {1}", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject($"{item.Value}"), operate));
            }

            // updateOther entries are appended as raw SET fragments after the quantity items,
            // without passing through either StringUtil call.
            if (updateOther != null) values.AddRange(updateOther);

            List<string> wherelist = new List<string>();
            foreach (var item in keys)
            {
                // Every key value is written inside single quotes, so numeric keys are compared as
                // string literals, as in pick_line_no = '23'.
                wherelist.Add(string.Format("{0} = '{1}'", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSQLInject(item.Value)));
            }

            // updateWhere fragments are added unchanged and joined with the key conditions by AND.
            if (updateWhere != null) wherelist.AddRange(updateWhere);

            // Empty input is not checked: with no SET items the text after SET is empty, and with
            // no keys and no updateWhere the text after WHERE is empty.
            string s = string.Format("UPDATE {0} SET {1} WHERE {2}", StringUtil.ReplaceSpecialCharacter(tableName), string.Join(",", values),
                string.Join(" AND ", wherelist));

            // With a StringBuilder the statement is only appended, ending in a semicolon, and 1 is
            // returned whatever it would affect. Without one it runs at once on
            // unitofWork.DataContext and the real affected-row count is returned.
            if (execSql != null)
            {
                execSql.Append(s + ";");
                return 1;
            }
            else
            {
                return ExecSql(unitofWork.DataContext, s);
            }

        }
        
        /// <summary>
        /// Builds an UPDATE whose literal format follows each value's runtime type, then appends or
        /// executes it like ExecuteUpdateQtySqlCommand. A boxed DateTime?, decimal? or int? arrives
        /// as its underlying type, so the plain type checks are the ones that match those values.
        /// </summary>
        public static int ExecuteUpdateSqlCommand(UnitOfWork<scmwmsContext> unitofWork, string tableName, Dictionary<string, object> updatekeyValues, Dictionary<string, object> keys, StringBuilder execsql = null)
        {
            List<string> values = new List<string>();
            foreach (var item in updatekeyValues)
            {
                if (item.Value == null)
                {
                    // A null value writes SQL null into the column.
                    values.Add(string.Format(" {0} = null ", StringUtil.ReplaceSpecialCharacter(item.Key)));
                }
                else if (item.Value.GetType() == typeof(DateTime) || item.Value.GetType() == typeof(DateTime?))
                {
                    // Dates are formatted as yyyy-MM-dd HH:mm:ss. When IsOracle() reports an
                    // Oracle database the text is wrapped in to_date with the matching mask;
                    // otherwise it is sent as a quoted literal.
                    if (unitofWork.DataContext.Database.IsOracle())//Oracle数据库，转换
                    {
                        values.Add(string.Format(" {0} = to_date('{1}','yyyy-mm-dd hh24:mi:ss') ", StringUtil.ReplaceSpecialCharacter(item.Key), ((DateTime?)item.Value).Value.ToString("yyyy-MM-dd HH:mm:ss")));
                    }
                    else
                    {
                        values.Add(string.Format(" {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(item.Key), ((DateTime?)item.Value).Value.ToString("yyyy-MM-dd HH:mm:ss")));
                    }
                }
                else if (item.Value.GetType() == typeof(decimal) || item.Value.GetType() == typeof(decimal?) || item.Value.GetType() == typeof(int) || item.Value.GetType() == typeof(int?))
                {
                    // decimal and int values are written unquoted using their own ToString. Other
                    // numeric types such as long or double, and bool, fall to the quoted branch,
                    // so true is written as 'True'.
                    values.Add(string.Format(" {0} = {1} ", StringUtil.ReplaceSpecialCharacter(item.Key), item.Value));
                }
                else
                {
                    // All remaining values are written as quoted text after
                    // StringUtil.ReplaceSpecialCharacter processes the value's string form.
                    values.Add(string.Format(" {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSpecialCharacter(item.Value.ToString())));
                }
            }

            List<string> wherelist = new List<string>();
            foreach (var item in keys)
            {
                // A null key value throws NullReferenceException here, since GetType is called on
                // it, so a condition cannot compare against null.
                if (item.Value.GetType() == typeof(decimal) || item.Value.GetType() == typeof(decimal?) || item.Value.GetType() == typeof(int) || item.Value.GetType() == typeof(int?))
                {
                    wherelist.Add(string.Format(" {0} = {1} ", StringUtil.ReplaceSpecialCharacter(item.Key), item.Value));
                }
                else if (item.Value is System.Collections.Generic.IEnumerable<string>)
                {
                    wherelist.Add(string.Format(" {0} IN ('{1}') ", StringUtil.ReplaceSpecialCharacter(item.Key), GetSqlIn(item.Value as System.Collections.Generic.IEnumerable<string>)));
                }
                else
                {
                    wherelist.Add(string.Format(" {0} = '{1}' ", StringUtil.ReplaceSpecialCharacter(item.Key), StringUtil.ReplaceSpecialCharacter(item.Value.ToString())));
                }
            }

            // Conditions are joined by AND. With execsql the statement is appended with a
            // semicolon and 1 is returned, the same rule as the quantity builder.
            var s = string.Format("UPDATE {0} SET {1} WHERE {2}", StringUtil.ReplaceSpecialCharacter(tableName), string.Join(",", values),
                string.Join(" AND ", wherelist));

            if (execsql != null)
            {
                execsql.Append(s + ";");
                return 1;
            }
            else
            {
                return ExecSql(unitofWork.DataContext, s);
            }
        }

        /// <summary>
        /// T1->T2，实体转换映射方案共通方法
        /// </summary>
        /// <typeparam name="T1">源实体类源</typeparam>
        /// <typeparam name="T2">源实体类终点</typeparam>
        /// <param name="t1">源实体数据</param>
        /// <param name="t2">终点实体数据</param>
        /// <param name="convertDic">映射字典【【源实体属性名】，【终点实体属性名】】<example>new Dictionary<string, string>() {{"ASN_TYPE","INTERFACE_TYPE"}};</example></param>
        /// <param name="savetype">映射前缀</param>
        /// <param name="IsSavetypeForward">两者映射：源实体类中的属性名是否必须带有savetype前缀</param>
        /// <param name="IsforceSavetype">只有在原始订单类带有savetype前缀，才会对自身实体数据进行更改。</param>
        /// <param name="NotNullUpdate">非空数据才做更新</param>
        /// <param name="isZeroMap">仅当值为0进行映射</param>
        /// <returns>带入映射方案后的实体</returns>
        /// <summary>
        /// Maps t1 onto t2 like MapData, leaving the listed properties of t2 as they were.
        /// </summary>
        public static T2 MapData<T1, T2>(T1 t1, T2 t2, string[] ignoreFields)
            where T2 : new()
        {
            // Snapshots t2's current values for the named properties before mapping. Names are
            // matched case-sensitively by GetProperty, and unknown or read-only names are dropped;
            // a null array keeps nothing, which reduces this to a plain MapData call.
            var kept = (ignoreFields ?? new string[0]).Select(n => typeof(T2).GetProperty(n)).Where(n => n != null && n.CanWrite)
                .Select(n => new { Property = n, Value = n.GetValue(t2) }).ToList();
            // Runs the main overload with its defaults: no convertDic, no savetype, target-driven
            // walk, NotNullUpdate true and isZeroMap false.
            MapData(t1, t2);
            // Writes the snapshot back, so whatever the mapping put into those properties is
            // replaced by their earlier values.
            kept.ForEach(n => n.Property.SetValue(t2, n.Value));
            return t2;
        }

        /// <summary>
        /// Copies values from t1 into t2 property by property and returns t2. Pairs are matched by
        /// exact name first; failing that, convertDic or removal of savetype picks the other name.
        /// IsSavetypeForward chooses the driving side: true walks t1 and looks up t2, false walks
        /// t2 and looks up t1. Both walks skip the four audit fields and model-typed properties.
        /// </summary>
        public static T2 MapData<T1, T2>(T1 t1, T2 t2, Dictionary<string, string> convertDic = null, string savetype = "", bool IsSavetypeForward = false, bool IsforceSavetype = false, bool NotNullUpdate = true, bool isZeroMap = false)
            where T2 : new()
        {
            // The SYS-10242 switch is read from the current work context on every call. It matters
            // only together with isZeroMap: when both are true, a target whose current value
            // prints as 0 is left alone.
            bool isIngnoreMethodMap = CacheSysSetting.IsSettingSwitchOn(Context.GetCurrentWorkContxt<IWmsWorkContext>(), "SYS-10242", null, true);
            var t1properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T1));

            // If ReflectionTool's cache returns no properties for T1, T2's property list is used
            // for the source side as well.
            if (t1properties.Length == 0)
            {
                t1properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T2));
            }

            var t2properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T2));
            // A null t2 is replaced by a new T2, so callers must use the return value to see that
            // instance.
            if (t2 == null)
            {
                t2 = new T2();
            }

            if (IsSavetypeForward)
            {
                foreach (var t1propertie in t1properties)
                {
                    if (isIngnoreMethodMap && isZeroMap)
                    {
                        // In this walk the zero check finds the target by the source's own name,
                        // before any convertDic or prefix mapping.
                        if (t2properties.FirstOrDefault(f => f.Name == t1propertie.Name)?.GetValue(t2)?.ToString() == "0")
                        {
                            continue;
                        }
                    }
                    // Skips properties whose type's full name contains SCM.WMS7.Model; a generic
                    // type's full name lists its type arguments, so collections of such types are
                    // skipped too.
                    if (!t1propertie.PropertyType.FullName.Contains("SCM.WMS7.Model"))
                    {
                        // With IsforceSavetype only source names starting with savetype are
                        // walked; an empty savetype makes StartsWith true for every name.
                        if (!IsforceSavetype || t1propertie.Name.StartsWith(savetype))
                        {
                            if (!t1propertie.Name.Equals("CREATED_DATE") && !t1propertie.Name.Equals("CREATED_BY") && !t1propertie.Name.Equals("UPDATED_BY") && !t1propertie.Name.Equals("UPDATED_DATE"))
                            {
                                var itemName = t1propertie.Name;
                                var propertie = t2properties.FirstOrDefault(f => f.Name == itemName);
                                if (propertie == null)
                                {
                                    // These fallback rules apply only when no target has the exact
                                    // name. && binds tighter than ||: a name is skipped when
                                    // savetype is empty or FROM_ and it starts with TO_, or when
                                    // savetype is TO_ and it does not. Example: with TO_, TO_LOC
                                    // maps to LOC; with FROM_, TO_LOC is skipped and FROM_LOC maps
                                    // to LOC.
                                    if ((string.IsNullOrEmpty(savetype) || savetype.Equals("FROM_")) && t1propertie.Name.StartsWith("TO_") || savetype.Equals("TO_") && !t1propertie.Name.StartsWith("TO_"))
                                    { continue; }
                                    // convertDic is keyed by the walked property's name and gives
                                    // the other side's name, taking precedence over prefix
                                    // removal. Replace removes every occurrence of savetype in the
                                    // name, not only the leading one.
                                    if (convertDic != null && convertDic.ContainsKey(itemName))
                                    {
                                        itemName = convertDic[itemName];
                                    }
                                    else if (!string.IsNullOrEmpty(savetype))
                                    {
                                        itemName = t1propertie.Name.Replace(savetype, "");
                                    }
                                    propertie = t2properties.FirstOrDefault(f => f.Name == itemName);
                                }
                                if (propertie != null)
                                {
                                    // With IsforceSavetype the matched target must also start with
                                    // savetype, so a target found by prefix removal, such as LOC
                                    // from TO_LOC, fails this test and is not written.
                                    if (!IsforceSavetype || propertie.Name.StartsWith(savetype))
                                    {
                                        // Read-only targets are skipped here, after matching; the
                                        // target-driven walk checks the setter before matching.
                                        if (propertie.SetMethod != null)
                                        {
                                            // When NotNullUpdate is false, a target already
                                            // holding a value that CheckIsNull reports as not null
                                            // is kept. The exception is a name containing QTY
                                            // whose current value prints as 0, which may still be
                                            // overwritten; itemName here can be the converted
                                            // name.
                                            if (!NotNullUpdate && propertie.GetValue(t2) != null)
                                            {

                                                if (!CheckIsNull(propertie.GetValue(t2)?.ToString()))
                                                {
                                                    if (!itemName.Contains("QTY")) { continue; }
                                                    else if (propertie.GetValue(t2)?.ToString() != "0") { continue; }
                                                }
                                            }
                                            // Main copy condition: the source is non-null, prints
                                            // as non-empty text other than N/A or NULL, and
                                            // differs from the target by reference. != on two
                                            // object values compares references, so equal boxed
                                            // numbers still pass.
                                            if (t1propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(t1propertie.GetValue(t1)?.ToString()))
                                                {
                                                    if (t1propertie.GetValue(t1)?.ToString() != "N/A" && t1propertie.GetValue(t1)?.ToString() != "NULL" && t1propertie.GetValue(t1) != propertie.GetValue(t2))
                                                    {
                                                        //补丁：由于对象中的属性类型不确定，有bool，int，string等。所以要先进行类型转换才能做if判断
                                                        if (propertie.PropertyType == typeof(decimal?) || propertie.PropertyType == typeof(decimal))
                                                        {
                                                            // A decimal source onto a decimal target is copied
                                                            // when non-zero. A zero source writes zero only when
                                                            // the target is null or already zero: source 0 with
                                                            // target 5 keeps 5, and source 0 with target null
                                                            // writes 0. The continue skips the N/A and NULL
                                                            // steps, which this value cannot match.
                                                            if (t1propertie.PropertyType == typeof(decimal?) || t1propertie.PropertyType == typeof(decimal))
                                                            {
                                                                if (Convert.ToDecimal(t1propertie.GetValue(t1)) != decimal.Zero)
                                                                {
                                                                    propertie.SetValue(t2, Convert.ToDecimal(t1propertie.GetValue(t1)));
                                                                }
                                                                else if (propertie.GetValue(t2) == null || Convert.ToDecimal(propertie.GetValue(t2)) == decimal.Zero)
                                                                {
                                                                    propertie.SetValue(t2, decimal.Zero);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        // An int source onto an int target follows the same
                                                        // zero rule as decimal.
                                                        if (propertie.PropertyType == typeof(int?) || propertie.PropertyType == typeof(int))
                                                        {
                                                            if (t1propertie.PropertyType == typeof(int?) || t1propertie.PropertyType == typeof(int))
                                                            {
                                                                if (Convert.ToInt32(t1propertie.GetValue(t1)) != 0)
                                                                {
                                                                    propertie.SetValue(t2, Convert.ToInt32(t1propertie.GetValue(t1)));
                                                                }
                                                                else if (propertie.GetValue(t2) == null || Convert.ToInt32(propertie.GetValue(t2)) == 0)
                                                                {
                                                                    propertie.SetValue(t2, 0);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        // A DateTime source onto a DateTime target is copied
                                                        // unless it is DateTime.MinValue, which leaves the
                                                        // target unchanged.
                                                        if (propertie.PropertyType == typeof(DateTime?) || propertie.PropertyType == typeof(DateTime))
                                                        {
                                                            if (t1propertie.PropertyType == typeof(DateTime?) || t1propertie.PropertyType == typeof(DateTime))
                                                            {
                                                                var val = Convert.ToDateTime(t1propertie.GetValue(t1));
                                                                if (val != DateTime.MinValue)
                                                                {
                                                                    propertie.SetValue(t2, val);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        // Other pairs are copied only when the types are
                                                        // identical, or as ToString text when the target is
                                                        // a string. A decimal or int target fed by another
                                                        // type, such as the string 3, matches neither test
                                                        // and is not written.
                                                        if (t1propertie.PropertyType == propertie.PropertyType)
                                                        {
                                                            propertie.SetValue(t2, t1propertie.GetValue(t1));
                                                        }
                                                        else if (propertie.PropertyType == typeof(string))
                                                        {
                                                            propertie.SetValue(t2, t1propertie.GetValue(t1)?.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            // A source reading N/A is written as that text only
                                            // when the target is currently null, so it never
                                            // replaces an existing value.
                                            if (t1propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(t1propertie.GetValue(t1)?.ToString()))
                                                {
                                                    if (t1propertie.GetValue(t1)?.ToString() == "N/A" && propertie.GetValue(t2) == null)
                                                    {
                                                        propertie.SetValue(t2, t1propertie.GetValue(t1)?.ToString());
                                                    }
                                                }
                                            }
                                            // A source reading NULL sets the target to an empty
                                            // string, replacing what it held, unless the
                                            // NotNullUpdate rule above already moved on to the
                                            // next property.
                                            if (t1propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(t1propertie.GetValue(t1)?.ToString()))
                                                {
                                                    if (t1propertie.GetValue(t1)?.ToString() == "NULL")
                                                    {
                                                        propertie.SetValue(t2, "");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Target-driven walk with the same rules as above and the roles swapped:
                // t2propertie is the target and propertie is the source found in t1's list.
                foreach (var t2propertie in t2properties)
                {
                    if (isIngnoreMethodMap && isZeroMap)
                    {

                        // Here the zero check reads the walked target property itself.
                        if (t2propertie.GetValue(t2)?.ToString() == "0")
                        {
                            continue;
                        }
                    }
                    // Read-only targets are excluded before any name matching is attempted.
                    if (t2propertie.SetMethod != null)
                    {
                        if (!t2propertie.PropertyType.FullName.Contains("SCM.WMS7.Model"))
                        {
                            if (!IsforceSavetype || t2propertie.Name.StartsWith(savetype))
                            {
                                if (!t2propertie.Name.Equals("CREATED_DATE") && !t2propertie.Name.Equals("CREATED_BY") && !t2propertie.Name.Equals("UPDATED_BY") && !t2propertie.Name.Equals("UPDATED_DATE"))
                                {
                                    var itemName = t2propertie.Name;
                                    var propertie = t1properties.FirstOrDefault(f => f.Name == itemName);
                                    if (propertie == null)
                                    {
                                        // Same TO_ and FROM_ skip rules, applied to the target's
                                        // name; convertDic is keyed by the target name and yields
                                        // the source name.
                                        if ((string.IsNullOrEmpty(savetype) || savetype.Equals("FROM_")) && t2propertie.Name.StartsWith("TO_") || savetype.Equals("TO_") && !t2propertie.Name.StartsWith("TO_"))
                                        { continue; }
                                        if (convertDic != null && convertDic.ContainsKey(itemName))
                                        {
                                            itemName = convertDic[itemName];
                                        }
                                        else if (!string.IsNullOrEmpty(savetype))
                                        {
                                            itemName = t2propertie.Name.Replace(savetype, "");
                                        }
                                        propertie = t1properties.FirstOrDefault(f => f.Name == itemName);
                                    }
                                    if (propertie != null)
                                    {
                                        // With IsforceSavetype the matched source name must also
                                        // start with savetype.
                                        if (!IsforceSavetype || propertie.Name.StartsWith(savetype))
                                        {
                                            // Same NotNullUpdate rule: an existing target value is
                                            // kept unless the name contains QTY and the value
                                            // prints as 0.
                                            if (!NotNullUpdate && t2propertie.GetValue(t2) != null)
                                            {
                                                if (!CheckIsNull(t2propertie.GetValue(t2)?.ToString()))
                                                {
                                                    if (!itemName.Contains("QTY")) { continue; }
                                                    else if (t2propertie.GetValue(t2)?.ToString() != "0") { continue; }
                                                }
                                            }
                                            if (propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(propertie.GetValue(t1)?.ToString()))
                                                {
                                                    // Same copy conditions and per-type rules as the
                                                    // source-driven walk, including the reference
                                                    // comparison of the two values.
                                                    if (propertie.GetValue(t1)?.ToString() != "N/A" && propertie.GetValue(t1)?.ToString() != "NULL" && t2propertie.GetValue(t2) != propertie.GetValue(t1))
                                                    {
                                                        //补丁：由于对象中的属性类型不确定，有bool，int，string等。所以要先进行类型转换才能做if判断
                                                        if (t2propertie.PropertyType == typeof(decimal?) || t2propertie.PropertyType == typeof(decimal))
                                                        {
                                                            if (propertie.PropertyType == typeof(decimal?) || propertie.PropertyType == typeof(decimal))
                                                            {
                                                                if (Convert.ToDecimal(propertie.GetValue(t1)) != decimal.Zero)
                                                                {
                                                                    t2propertie.SetValue(t2, Convert.ToDecimal(propertie.GetValue(t1)));
                                                                }
                                                                else if (t2propertie.GetValue(t2) == null || Convert.ToDecimal(t2propertie.GetValue(t2)) == decimal.Zero)
                                                                {
                                                                    t2propertie.SetValue(t2, decimal.Zero);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        if (t2propertie.PropertyType == typeof(int?) || t2propertie.PropertyType == typeof(int))
                                                        {
                                                            if (propertie.PropertyType == typeof(int?) || propertie.PropertyType == typeof(int))
                                                            {
                                                                if (Convert.ToInt32(propertie.GetValue(t1)) != 0)
                                                                {
                                                                    t2propertie.SetValue(t2, Convert.ToInt32(propertie.GetValue(t1)));
                                                                }
                                                                else if (t2propertie.GetValue(t2) == null || Convert.ToInt32(t2propertie.GetValue(t2)) == 0)
                                                                {
                                                                    t2propertie.SetValue(t2, 0);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        if (t2propertie.PropertyType == typeof(DateTime?) || t2propertie.PropertyType == typeof(DateTime))
                                                        {
                                                            if (propertie.PropertyType == typeof(DateTime?) || propertie.PropertyType == typeof(DateTime))
                                                            {
                                                                var val = Convert.ToDateTime(propertie.GetValue(t1));
                                                                if (val != DateTime.MinValue)
                                                                {
                                                                    t2propertie.SetValue(t2, val);
                                                                }
                                                                continue;
                                                            }
                                                        }
                                                        if (t2propertie.PropertyType == propertie.PropertyType)
                                                        {
                                                            t2propertie.SetValue(t2, propertie.GetValue(t1));
                                                        }
                                                        else if (t2propertie.PropertyType == typeof(string))
                                                        {
                                                            t2propertie.SetValue(t2, propertie.GetValue(t1)?.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            // N/A from the source is written only into a target
                                            // that is currently null.
                                            if (propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(propertie.GetValue(t1)?.ToString()))
                                                {
                                                    if (propertie.GetValue(t1)?.ToString() == "N/A" && t2propertie.GetValue(t2) == null)
                                                    {
                                                        t2propertie.SetValue(t2, propertie.GetValue(t1)?.ToString());
                                                    }
                                                }
                                            }
                                            // NULL from the source clears the target to an empty
                                            // string.
                                            if (propertie.GetValue(t1) != null)
                                            {
                                                if (!string.IsNullOrEmpty(propertie.GetValue(t1)?.ToString()))
                                                {
                                                    if (propertie.GetValue(t1)?.ToString() == "NULL")
                                                    {
                                                        t2propertie.SetValue(t2, "");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Returns t2, which is the newly created instance when the caller passed null.
            return t2;
        }
    }
}
