/*
 * Builds the WHERE and ORDER BY tail of a SQL query from a dynamic search request. It matches each
 * query item's field name against the public properties of one or more entity types, and each type
 * is known in the SQL by an alias key. Plain items become comparison fragments joined with AND.
 * Items carrying an OrGroup are handed to AddOrGrp, and each group is wrapped in parentheses at
 * the end. Values pass through ReplaceSQLInject and names through ReplaceSpecialCharacter;
 * DateTime properties get an Oracle to_date conversion only when GetDatabaseType reports ORACLE.
 * The caller's extra condition and the requested sort columns are appended last, and an empty
 * string comes back when nothing applies.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public partial class CommonMethod
    {
        /// <summary>
        /// 返回查询拼接
        /// </summary>
        /// <param name="typedic"></param>
        /// <param name="searchParameters"></param>
        /// <param name="uinty"></param>
        /// <param name="otherSqlWhere">你自己想拼的其他条件</param>
        /// <returns></returns>
        private static string RenturnSearchWhere(Dictionary<string, Type> typedic, SearchParameters searchParameters, IWmsWorkContext uinty, string otherSqlWhere)
        {
            // Each non-OR fragment is appended with a trailing "AND ", so this text always ends in
            // that separator until it is trimmed or followed by the OR groups during final
            // assembly.
            string sqlWhere = string.Empty;
            //处理OR的逻辑
            Dictionary<string, string> dicor = new Dictionary<string, string>();
            // Records, per field name, the first type that matched it. A later type with the same
            // property is skipped for that field, so a field common to two entities is filtered
            // only under the alias of the first type enumerated from typedic.
            Dictionary<string, Type> nimedic = new Dictionary<string, Type>();
            // The database type affects only date handling; every other fragment is built the same
            // way for all databases.
            var dbtype = GetDatabaseType(uinty);
            // Exact, case-sensitive comparison: any other spelling leaves isOracle false, and date
            // fields are then compared as quoted strings.
            bool isOracle = dbtype== "ORACLE";
            // The key is the alias written before the dot in every fragment, such as t in t.Code.
            // The value is the type whose properties decide which query fields belong to that
            // alias.
            foreach (var typedis in typedic)
            {
                // Reflection runs once per type, and the resulting list is reused for every query
                // item in the inner loop.
                var proertyList = typedis.Value.GetProperties().ToList();
                // Every query item is tried against every type. Items whose field matches no
                // property on any type produce no condition at all.
                foreach (var paras in searchParameters.QueryModel.Items)
                {
                    // Reset for each item so that an OrGroup on one item never carries over to the
                    // next.
                    var isOr = false;
                    // Field names must equal a property name exactly, including case; Code and
                    // code are different fields here.
                    if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                    {
                        // A null or empty OrGroup sends the fragment into the AND chain instead of
                        // a group.
                        if (!string.IsNullOrEmpty(paras.OrGroup))
                        {
                            // The group entry is created before any fragment is built, so AddOrGrp
                            // always finds the key in dicor.
                            if (!dicor.ContainsKey(paras.OrGroup))
                            {
                                dicor.Add(paras.OrGroup, "");
                            }
                            isOr = true;
                        }
                        // The first type that declares the field claims it for every later item
                        // with the same field name.
                        if (!nimedic.ContainsKey(paras.Field))
                        {
                            nimedic.Add(paras.Field, typedis.Value);
                        }
                        else
                        {
                            // If an earlier type already claimed this field, the item is dropped
                            // for this type. With types A and B both having Code, only A's alias
                            // produces Code conditions.
                            if (nimedic[paras.Field]!=typedis.Value)
                            {
                                continue;
                            }
                        }
                        // Methods not handled below fall through to the default branch and add
                        // nothing.
                        switch (paras.Method)
                        {
                            //模糊查询
                            case QueryMethod.LIKE:
                                // Wildcards on both sides match the value anywhere in the column;
                                // the value AB on alias t gives t.Code LIKE '%AB%'.
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        // OR fragments are padded with spaces and carry no
                                        // trailing AND, since their grouping is assembled later
                                        // from dicor.
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} LIKE '%{2}%' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                    }
                                    else
                                    {
                                        // AND fragments end in "AND " so the next fragment can
                                        // follow directly; the final separator is removed or
                                        // reused during assembly.
                                        sqlWhere += string.Format("{0}.{1} LIKE '%{2}%' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                    }
                                }
                                //拼接上模糊查询语句
                                break;
                            //左匹配查询
                            case QueryMethod.INCLUDE_LEFT:
                                // The wildcard sits only in front, so AB becomes LIKE '%AB' and
                                // matches text ending with AB.
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} LIKE '%{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                    }
                                    else
                                    {
                                        sqlWhere += string.Format("{0}.{1} LIKE '%{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                    }
                                }
                                //拼接上模糊查询语句
                                break;
                            //等于查询
                            case QueryMethod.EQUAL:
                                // The PropertyInfo is kept, not just tested, because its type
                                // decides whether the Oracle date conversion is used.
                                PropertyInfo eqfieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (eqfieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        // Both DateTime and nullable DateTime count as dates, but
                                        // only on Oracle; elsewhere they take the quoted-string
                                        // path.
                                        if ((eqfieldnmae.PropertyType == typeof(DateTime) || eqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            // to_date converts the value text using the mask, so
                                            // the text has to be written as year-month-day
                                            // followed by 24-hour time with seconds.
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} = to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            // Only in the OR branch does a null value widen the
                                            // test. Null formats as empty text, giving t.Code = ''
                                            // OR t.Code IS NULL inside the group.
                                            if (paras.Value == null)
                                            {
                                                AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} = '{2}' OR {0}.{1} IS NULL ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                            }
                                            else
                                            {
                                                AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} = '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The AND branch has no null case, so a null value here
                                        // yields t.Code = ''.
                                        if ((eqfieldnmae.PropertyType == typeof(DateTime) || eqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} = to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            // Non-date values, numbers included, are always quoted
                                            // as text, for example t.Qty = '5'.
                                            sqlWhere += string.Format("{0}.{1} = '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                //拼接上=查询语句
                                break;
                            //大于查询
                            case QueryMethod.GREATERTHAN:
                                // This and the comparison cases below follow the same pattern as
                                // EQUAL: property lookup, Oracle date conversion for DateTime
                                // types, and a quoted value otherwise.
                                PropertyInfo grefieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (grefieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        if ((grefieldnmae.PropertyType == typeof(DateTime) || grefieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} > to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            // Outside the date path the right-hand side is always
                                            // quoted text, so the comparison is between the column
                                            // and a string literal.
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} > '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                    }
                                    else
                                    {
                                        if ((grefieldnmae.PropertyType == typeof(DateTime) || grefieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} > to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            sqlWhere += string.Format("{0}.{1} > '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                break;
                            //大于等于查询
                            case QueryMethod.GREATERTHANOREQUAL:
                                // Inclusive lower bound. Combined with LESSTHANOREQUAL on the same
                                // field in the AND chain, it forms a closed range, for example
                                // t.Qty >= '1' AND t.Qty <= '9'.
                                PropertyInfo greqfieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (greqfieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        if ((greqfieldnmae.PropertyType == typeof(DateTime) || greqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} >= to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} >= '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                    }
                                    else
                                    {
                                        if ((greqfieldnmae.PropertyType == typeof(DateTime) || greqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} >= to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            sqlWhere += string.Format("{0}.{1} >= '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                break;
                            //小于查询
                            case QueryMethod.LESSTHAN:
                                // Strict upper bound, built the same way as GREATERTHAN with the
                                // operator reversed.
                                PropertyInfo lessfieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (lessfieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        if ((lessfieldnmae.PropertyType == typeof(DateTime) || lessfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} < to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} < '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                    }
                                    else
                                    {
                                        if ((lessfieldnmae.PropertyType == typeof(DateTime) || lessfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} < to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            sqlWhere += string.Format("{0}.{1} < '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                break;
                            //小于等于查询
                            case QueryMethod.LESSTHANOREQUAL:
                                // Inclusive upper bound. Its OR and AND branches differ only in
                                // padding and the trailing AND.
                                PropertyInfo lessqfieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (lessqfieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        if ((lessqfieldnmae.PropertyType == typeof(DateTime) || lessqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} <= to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} <= '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                    }
                                    else
                                    {
                                        if ((lessqfieldnmae.PropertyType == typeof(DateTime) || lessqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} <= to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            sqlWhere += string.Format("{0}.{1} <= '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                break;
                            //不等于查询
                            case QueryMethod.NOT_EQUAL:
                                // Uses the <> operator. Unlike EQUAL's OR branch, there is no
                                // extra IS NULL test for a null value.
                                PropertyInfo neqfieldnmae = proertyList.FirstOrDefault(f => f.Name == paras.Field);
                                if (neqfieldnmae != null)
                                {
                                    if (isOr)
                                    {
                                        if ((neqfieldnmae.PropertyType == typeof(DateTime) || neqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} <> to_date('{2}','yyyy-mm-dd hh24:mi:ss') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                        else
                                        {
                                            AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} <> '{2}' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                        }
                                    }
                                    else
                                    {
                                        if ((neqfieldnmae.PropertyType == typeof(DateTime) || neqfieldnmae.PropertyType == typeof(DateTime?)) && isOracle)
                                        {
                                            sqlWhere += string.Format("{0}.{1} <> to_date('{2}','yyyy-mm-dd hh24:mi:ss') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                        else
                                        {
                                            sqlWhere += string.Format("{0}.{1} <> '{2}' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                        }
                                    }
                                }
                                //拼接上!=查询语句
                                break;
                            // The negation of LIKE: the value AB gives t.Code NOT LIKE '%AB%'.
                            case QueryMethod.NOT_INCLUDE:
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} NOT LIKE '%{2}%' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                    }
                                    else
                                    {
                                        sqlWhere += string.Format("{0}.{1} NOT LIKE '%{2}%' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                    }
                                }
                                //拼接上模糊查询语句
                                break;
                            //右匹配查询
                            case QueryMethod.INCLUDE_RIGHT:
                                // The wildcard sits after the value, so AB matches text starting
                                // with AB.
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} LIKE '{2}%' ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject()));
                                    }
                                    else
                                    {
                                        sqlWhere += string.Format("{0}.{1} LIKE '{2}%' AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), $"{paras.Value}".ReplaceSQLInject());
                                    }
                                }
                                //拼接上模糊查询语句
                                break;
                            //IN查询
                            case QueryMethod.IN:
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        // A non-string sequence is split into items, each cleaned
                                        // separately and joined with ','; the outer quotes come
                                        // from the format. ["A","B"] gives t.Code IN ('A','B'), a
                                        // plain string A gives IN ('A'), and an empty sequence
                                        // gives IN ('').
                                        var inValue = paras.Value is System.Collections.IEnumerable inValues && !(paras.Value is string)
                                            ? string.Join("','", inValues.Cast<object>().Select(v => $"{v}".ReplaceSQLInject()))
                                            : $"{paras.Value}".ReplaceSQLInject();
                                        // The finished IN list is handed to the group like any
                                        // other fragment.
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} IN ('{2}') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), inValue));
                                    }
                                    else
                                    {
                                        var inAndValue = paras.Value is System.Collections.IEnumerable inAndValues && !(paras.Value is string)
                                            ? string.Join("','", inAndValues.Cast<object>().Select(v => $"{v}".ReplaceSQLInject()))
                                            : $"{paras.Value}".ReplaceSQLInject();
                                        sqlWhere += string.Format("{0}.{1} IN ('{2}') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), inAndValue);
                                    }
                                }
                                //拼接上IN查询语句
                                break;
                            //NOT IN查询
                            case QueryMethod.NOT_IN:
                                // Mirrors IN with NOT IN, using the same quoting of each item.
                                if (proertyList.FirstOrDefault(f => f.Name == paras.Field) != null)
                                {
                                    if (isOr)
                                    {
                                        // In this OR branch only a sequence of strings is split
                                        // into items; any other value is formatted as a whole.
                                        var notInValue = paras.Value is IEnumerable<string> notInValues
                                            ? string.Join("','", notInValues.Select(v => $"{v}".ReplaceSQLInject()))
                                            : $"{paras.Value}".ReplaceSQLInject();
                                        AddOrGrp(dicor, paras.OrGroup, string.Format(" {0}.{1} NOT IN ('{2}') ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), notInValue));
                                    }
                                    else
                                    {
                                        // The AND branch splits any non-string sequence, in the
                                        // same way as IN.
                                        var notInAndValue = paras.Value is System.Collections.IEnumerable notInAndValues && !(paras.Value is string)
                                            ? string.Join("','", notInAndValues.Cast<object>().Select(v => $"{v}".ReplaceSQLInject()))
                                            : $"{paras.Value}".ReplaceSQLInject();
                                        sqlWhere += string.Format("{0}.{1} NOT IN ('{2}') AND ", typedis.Key.ReplaceSpecialCharacter(), paras.Field.ReplaceSpecialCharacter(), notInAndValue);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            //排序逻辑
            string sort = string.Empty;
            // Sorting happens only when SortField is given. It is a comma-separated list such as
            // "Code desc,Name".
            if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
            {
                // Like the filters, sort fields are matched against each type in turn, and the
                // alias of the first type that has the property is used.
                foreach (var typedis in typedic)
                {
                    var proertyList = typedis.Value.GetProperties().ToList();
                    // RemoveEmptyEntries drops blanks left by doubled or trailing commas.
                    foreach (var fieldnmane in searchParameters.PageInfo.SortField.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
                    {
                        // Each entry is split on single spaces: the first token is the field, and
                        // a second token, if present, is the direction.
                        var strarr = fieldnmane.Split(' ').ToList();
                        var fieldid = strarr.FirstOrDefault();
                        // A field whose name already appears in the sort text is not added again,
                        // so a second type with the same property adds no duplicate column.
                        if (fieldid != null && !sort.Contains(fieldid))
                        {
                            if (proertyList.FirstOrDefault(f => f.Name == fieldid) != null)
                            {
                                // A direction is read only when there are exactly two tokens.
                                // Anything other than ASC or DESC, in any case, is dropped, so
                                // both "Name" and "Name up" sort in the database's default order.
                                var direction = strarr.Count == 2 ? strarr.LastOrDefault() : "";
                                if (!string.Equals(direction, "ASC", StringComparison.OrdinalIgnoreCase) && !string.Equals(direction, "DESC", StringComparison.OrdinalIgnoreCase))
                                {
                                    direction = "";
                                }
                                // Each column ends with a comma. For "Code desc,Name" on alias t
                                // the text becomes " t.Code desc, t.Name ,", and the last comma is
                                // cut off before use.
                                sort += string.Format(" {0}.{1} {2},", typedis.Key, fieldid, direction);
                            }
                        }
                    }
                }
            }
            // Starts empty; every piece appended below begins with a space so the result can
            // follow other SQL text directly.
            var whereString = string.Empty;
            if (!string.IsNullOrEmpty(sqlWhere))
            {
                // With both kinds present, the AND chain's trailing "AND " joins it to the groups.
                // Each group becomes " (text) ", and groups are joined with AND, giving for
                // example WHERE t.A = '1' AND (g1) AND (g2).
                if (dicor.Count > 0)
                {
                    //加入组装
                    var orsql=string.Join("AND", dicor.Select(s => $" ({s.Value}) ").ToArray());
                    whereString += string.Format(" WHERE {0} {1}", sqlWhere, orsql);
                }
                else
                {
                    // With no OR groups, everything from the last AND is cut off. LastIndexOf
                    // finds the trailing separator because it is always the last text appended.
                    whereString += string.Format(" WHERE {0} ", sqlWhere.Substring(0, sqlWhere.LastIndexOf("AND")));
                }
            }
            else if(dicor.Count>0)
            {
                //加入组装
                var orsql = string.Join("AND", dicor.Select(s => $" ({s.Value}) ").ToArray());
                // With only OR groups, the clause consists of the parenthesised groups alone.
                whereString += string.Format(" WHERE {0}", orsql);
            }
            // The extra condition is appended exactly as given, with no cleaning or name
            // replacement.
            if (!string.IsNullOrWhiteSpace(otherSqlWhere))
            {
                if (string.IsNullOrEmpty(whereString))
                {
                    // WHERE 1=1 is always true, so the following " AND ..." has a valid clause to
                    // attach to when no other condition was built.
                    whereString += " WHERE 1=1";
                }
                whereString += string.Format(" AND {0}", otherSqlWhere);
            }

            // ORDER BY always comes last, after the built conditions and the extra condition.
            if (!string.IsNullOrEmpty(sort))
            {
                // Cutting at the last comma removes the separator left after the final sort
                // column.
                whereString += string.Format(" ORDER BY {0}", sort.Substring(0, sort.LastIndexOf(',')));
            }
            // Returns either an empty string or text starting with a space, such as " WHERE ...
            // ORDER BY ...".
            return whereString;
        }
    }
}
