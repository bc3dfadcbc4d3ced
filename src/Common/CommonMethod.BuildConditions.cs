/*
 * Builds query filters from the property values of a model object by reflection.
 * GetLotListByLotAttribute turns the set properties of a lot-attribute model into a dynamic filter
 * over the vinventory view, adds whole-day ranges for three date fields and returns the matching
 * LOT values. GetLotProWhere collects non-empty lot-related properties as name/value pairs, which
 * BuildConditionItemListByLotAttribute turns into Equal ConditionItems. The other Build methods
 * make Equal ConditionItems for DynamicSearch queries, and ScreenListWhere joins expression-tree
 * tests onto an existing predicate. Every method is static and they share no state.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Default;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 根据sku和lot属性获取lot（一组sku，一个批次属性集）
        /// </summary>
        public static List<string> GetLotListByLotAttribute<T>(List<string> skuids, T model, IWmsWorkContext unity)
        {
            // A null model skips the database entirely and falls through to the empty list at the
            // end.
            if (model != null)
            {
                UnitOfWork<scmwmsContext> context = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // These names are never turned into conditions: the warehouse, the lot keys
                // themselves and the audit columns.
                List<string> ExcludeInfo = new List<string>() { "WH_ID", "LOT", "KEY_LOT", "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY" };
                // Property names must match vinventory column names, because each one is handed to
                // the dynamic expression as a field name.
                List<PropertyInfo> typemodel = typeof(T).GetProperties().Where(w => !ExcludeInfo.Contains(w.Name)).ToList();
                Expression<Func<vinventory, bool>> q = null;
                var query_cc = new DefaultLambdaExpression<vinventory>();
                foreach (PropertyInfo item in typemodel)
                {
                    // Date-typed properties are left out of the equality loop; PRODUCE_DATE,
                    // EXPIRE_DATE and RECEIPT_DATE get day-range filters further down instead.
                    if ((item.PropertyType != typeof(DateTime)) && (item.PropertyType != typeof(DateTime?)))
                    {
                        var val = item.GetValue(model, null);
                        // Null or empty values add no condition, so an unset property does not
                        // narrow the search.
                        if (val != null && !string.IsNullOrEmpty(val.ToString()))
                        {
                            // The literal text "NULL" asks for rows where the column is null or
                            // empty, rather than for that text itself.
                            if (val.ToString() == "NULL")
                            {
                                query_cc.Contains(item.Name, new List<string>() { null, "" });
                            }
                            else
                            {
                                query_cc.Append(item.Name, val);
                            }
                        }
                    }
                }
                // A null or empty SKU list leaves the SKU unfiltered, so lots from every SKU can
                // match.
                if (skuids != null && skuids.Any())
                {
                    query_cc.Contains("SKU_ID", skuids);
                }
                // The dynamic conditions are applied first and the date ranges are added as
                // further Where calls on the same query, so all conditions combine with AND.
                var q2 = context.DataContext.vinventory.Where(query_cc.GetExpression());
                PropertyInfo PRODUCE_DATE = typemodel.FirstOrDefault(f => f.Name == "PRODUCE_DATE");
                if (PRODUCE_DATE != null && PRODUCE_DATE.GetValue(model, null) != null)
                {
                    DateTime PRODUCE_DATE_tmp = new DateTime();
                    // The value is read as text and parsed, so a string property holding a date
                    // works as well as a DateTime; unparsable text adds no date filter.
                    if (DateTime.TryParse(PRODUCE_DATE.GetValue(model, null)?.ToString(), out PRODUCE_DATE_tmp))
                    {
                        // Only the calendar day is kept: a value at 14:30 on some day becomes the
                        // range from 00:00:00 through 23:59:59 of that day, whatever the time in
                        // the model.
                        string date = Convert.ToDateTime(PRODUCE_DATE_tmp).ToString("yyyy/MM/dd");
                        if (date != null)
                        {
                            var date1 = Convert.ToDateTime(date + " 00:00:00");
                            var date2 = Convert.ToDateTime(date + " 23:59:59");
                            q2 = q2.Where(w => w.PRODUCE_DATE >= date1 && w.PRODUCE_DATE <= date2);
                        }
                    }
                }

                // Same whole-day match as for PRODUCE_DATE, applied to EXPIRE_DATE.
                PropertyInfo EXPIRE_DATE = typemodel.FirstOrDefault(f => f.Name == "EXPIRE_DATE");
                if (EXPIRE_DATE != null && EXPIRE_DATE.GetValue(model, null) != null)
                {
                    DateTime EXPIRE_DATE_tmp = new DateTime();
                    if (DateTime.TryParse(EXPIRE_DATE.GetValue(model, null)?.ToString(), out EXPIRE_DATE_tmp))
                    {
                        string date = Convert.ToDateTime(EXPIRE_DATE_tmp).ToString("yyyy/MM/dd");
                        if (date != null)
                        {
                            var date1 = Convert.ToDateTime(date + " 00:00:00");
                            var date2 = Convert.ToDateTime(date + " 23:59:59");
                            q2 = q2.Where(w => w.EXPIRE_DATE >= date1 && w.EXPIRE_DATE <= date2);
                        }
                    }
                }

                // Same whole-day match again, applied to RECEIPT_DATE.
                PropertyInfo RECEIPT_DATE = typemodel.FirstOrDefault(f => f.Name == "RECEIPT_DATE");
                if (RECEIPT_DATE != null && RECEIPT_DATE.GetValue(model, null) != null)
                {
                    DateTime RECEIPT_DATE_tmp = new DateTime();
                    if (DateTime.TryParse(RECEIPT_DATE.GetValue(model, null)?.ToString(), out RECEIPT_DATE_tmp))
                    {
                        string date = Convert.ToDateTime(RECEIPT_DATE_tmp).ToString("yyyy/MM/dd");
                        if (date != null)
                        {
                            var date1 = Convert.ToDateTime(date + " 00:00:00");
                            var date2 = Convert.ToDateTime(date + " 23:59:59");
                            q2 = q2.Where(w => w.RECEIPT_DATE >= date1 && w.RECEIPT_DATE <= date2);
                        }
                    }
                }

                if (q != null)
                {
                    return q2.Where(q.Compile()).Select(s => s.LOT).ToList();
                }
                else
                {
                    // Returns one LOT per matching inventory row with no Distinct, so the same lot
                    // can appear more than once.
                    return q2.Select(s => s.LOT).ToList();
                }

            }
            return new List<string>();
        }

        /// <summary>
        /// 获取存储泛型值不为空的字段集合
        /// </summary>
        public static List<object[]> GetLotProWhere<T>(T model)
        {
            if (model != null)
            {
                // Despite its name, this list picks which properties are kept: only these names
                // and the lot attributes added below are read.
                List<string> ExcludeInfo = new List<string>() { "SKU_ID", "LPN_ID", "CASE_ID", "EXTERNAL_LOT", "SKU_PROPERTY", "PRODUCE_DATE", "EXPIRE_DATE" };
                // Adds LOT_ATTR01 through LOT_ATTR15; for example i = 1 pads to "01", giving
                // "LOT_ATTR01".
                for (int i = 1; i < 16; i++)
                {
                    ExcludeInfo.Add("LOT_ATTR" + i.ToString().PadLeft(2, '0'));
                }
                // Names in the list that the type does not declare are simply not found, so any
                // model type can be passed.
                List<PropertyInfo> typemodel = typeof(T).GetProperties().Where(w => ExcludeInfo.Contains(w.Name)).ToList();
                List<object[]> lotInfo = new List<object[]>();
                foreach (PropertyInfo item in typemodel)
                {
                    var val = item.GetValue(model, null);
                    // Values that CheckIsNull rejects are dropped, so only filled-in attributes
                    // become pairs of [property name, value].
                    if (val != null && !CommonMethod.CheckIsNull(val.ToString()))
                    {
                        lotInfo.Add(new object[] { item.Name, val });
                    }
                }
                return lotInfo;
            }
            // A null model gives null here, not an empty list; callers have to check for it, as
            // BuildConditionItemListByLotAttribute does.
            return null;
        }

        /// <summary>
        /// 拼接lot对象的条件
        /// </summary>
        public static List<ConditionItem> BuildConditionItemListByLotAttribute<T>(T lotAttribute)
        {
            List<ConditionItem> result = new List<ConditionItem>();
            List<object[]> lotWhere = GetLotProWhere<T>(lotAttribute);
            // Both a null and an empty pair list give an empty result, so callers always get a
            // list back.
            if (lotWhere != null && lotWhere.Count>0)
            {
                lotWhere.ForEach(lotParam =>
                {
                    result.Add(new ConditionItem()
                    {
                        Field = lotParam[0].ToString(),
                        Method = QueryMethod.Equal,
                        Value = lotParam[1]
                    });
                });
            }
            return result;
        }

        /// <summary>
        /// 建立ConditionItem
        /// </summary>
        public static ConditionItem BuildConditionItem<T>(string field, object val)
        {
            // Looks the name up as a public property of T and fails fast with ArgumentException
            // when T lacks it, so a misspelt field never reaches the query.
            PropertyInfo p = typeof(T).GetProperty(field);
            if (p == null)
            {
                throw new ArgumentException(typeof(T).Name + "不存在" + field + "字段");
            }

            return new ConditionItem()
            {
                Field = p.Name,
                Method = QueryMethod.Equal,
                Value = val
            };
        }


        /// <summary>
        ///  拼接该类型中，字段不为空的查询条件
        /// </summary>
        public static QueryModel BuildConditionItems<T>(T obj, List<string> ignoreFields = null, bool includeEmptyString = true, params string[] fields) where T : class
        {
            if (obj == null)
                return new QueryModel();
            var ls = new List<ConditionItem>();
            PropertyInfo[] ps = typeof(T).GetProperties();
            // With explicit fields, only those properties are considered; without them, every
            // public property of T is used.
            if (fields != null && fields.Length > 0)
            {
                ps = ps.Where(w => fields.Contains(w.Name)).ToArray();
            }
            else
            {
                fields = ps.Select(n => n.Name).ToArray();
            }

            // The loop follows the order of fields, so the conditions come out in the caller's
            // order; names T does not have are skipped without error.
            foreach (var field in fields)
            {
                PropertyInfo p = ps.FirstOrDefault(n => n.Name == field);
                if (p == null)
                    continue;
                if (ignoreFields != null && ignoreFields.Contains(p.Name))
                {
                    continue;
                }
                object val = p.GetValue(obj);
                if (val == null)
                {
                    continue;
                }
                // Strings are only filtered out when includeEmptyString is false, and then by
                // CheckIsNull; BuildConditions uses string.IsNullOrEmpty here instead.
                if (!includeEmptyString && Utility.IsString(p.PropertyType) && CommonMethod.CheckIsNull(Convert.ToString(val)))
                {
                    continue;
                }
                ls.Add(new ConditionItem()
                {
                    Field = p.Name,
                    Method = QueryMethod.Equal,
                    Value = val
                });
            }
            // The conditions are wrapped in a QueryModel; BuildConditions returns the same list on
            // its own.
            QueryModel countQueryModel = new QueryModel()
            {
                Items = ls
            };
            return countQueryModel;

        }


        /// <summary>
        ///  拼接该类型中，字段不为空的查询条件
        /// </summary>
        public static List<ConditionItem> BuildConditions<T>(T obj, List<string> ignoreFields = null, bool includeEmptyString = true, params string[] fields) where T : class
        {
            if (obj == null)
                return new List<ConditionItem>();
            var ls = new List<ConditionItem>();
            PropertyInfo[] ps = typeof(T).GetProperties();
            if (fields != null && fields.Length > 0)
            {
                ps = ps.Where(w => fields.Contains(w.Name)).ToArray();
            }
            else
            {
                fields = ps.Select(n => n.Name).ToArray();
            }

            foreach (var field in fields)
            {
                PropertyInfo p = ps.FirstOrDefault(n => n.Name == field);
                if (p == null)
                    continue;
                if (ignoreFields != null && ignoreFields.Contains(p.Name))
                {
                    continue;
                }
                object val = p.GetValue(obj);
                if (val == null)
                {
                    continue;
                }
                // Unlike BuildConditionItems, an empty-string test here drops only null or "" text
                // values when includeEmptyString is false.
                if (!includeEmptyString && Utility.IsString(p.PropertyType) && string.IsNullOrEmpty(Convert.ToString(val)))
                {
                    continue;
                }
                ls.Add(new ConditionItem()
                {
                    Field = p.Name,
                    Method = QueryMethod.Equal,
                    Value = val
                });
            }

            return ls;

        }

        /// <summary>
        /// 拼接强制匹配的查询列
        /// </summary>
        /// <param name="forceMatchFields"></param>
        public static QueryModel BuildForceMatchConditionItems<T>(T obj, params string[] forceMatchFields) where T : class
        {
            if (obj == null)
                return new QueryModel();
            // Without field names there is nothing to force, so an empty QueryModel is returned.
            if (forceMatchFields == null || forceMatchFields.Length == 0)
                return new QueryModel();
            var ls = new List<ConditionItem>();
            PropertyInfo[] ps = typeof(T).GetProperties().Where(w => forceMatchFields.Contains(w.Name)).ToArray();

            // Every requested name must be a property of T; otherwise a BusinessException lists
            // the missing names joined by commas.
            if (ps.Length != forceMatchFields.Length)
            {
                throw new BusinessException($"字段[{forceMatchFields.Except(ps.Select(n=>n.Name)).Plain(",")}]不存在");
            }

            foreach (var p in ps)
            {
                object val = p.GetValue(obj);
                // Only properties whose value is null produce conditions here; non-null values add
                // nothing to the result.
                if (val == null)
                {
                    // Convert.ToString of a null object gives an empty string, so once the value
                    // is null this test passes for every property type.
                    if (!Utility.IsString(p.PropertyType) || string.IsNullOrEmpty(Convert.ToString(val)))
                    {
                        ls.Add(new ConditionItem()
                        {
                            Field = p.Name,
                            Method = QueryMethod.Equal,
                            OrGroup = $"Force{p.Name }"
                        });
                        // Both items use the same OrGroup key Force plus the property name: the
                        // first leaves Value unset and this one sets it to an empty string.
                        ls.Add(new ConditionItem()
                        {
                            Field = p.Name,
                            Method = QueryMethod.Equal,
                            Value= string.Empty,
                            OrGroup = $"Force{p.Name}"
                        });
                    }

                    continue;
                }
                               
            }

            QueryModel countQueryModel = new QueryModel()
            {
                Items = ls
            };
            return countQueryModel;
        }



        /// <summary>
        /// 根据传过来的值集合判断匹配
        /// </summary>
        public static Expression<Func<T, bool>> ScreenListWhere<T>(Expression<Func<T, bool>> attrSelect, List<object[]> objList,
            bool isEqual = true, bool IsContains = false, bool IsAnd = true)
        {
            // Each entry is expected to be a pair of [member name, value]; an empty objList
            // returns attrSelect unchanged, which may be null.
            foreach (var item in objList)
            {
                // Entries of any other length, or with a null name, are skipped without error.
                if (item.Length == 2 && item[0] != null)
                {
                    // A new parameter named m is made for each entry, and ExpreLogic is relied on
                    // to join the separate lambdas.
                    var parameter = Expression.Parameter(typeof(T), "m");
                    var left = Expression.PropertyOrField(parameter, item[0].ToString());
                    if (!IsContains)
                    {
                        BinaryExpression equal = null;
                        if (isEqual)
                        {
                            // Expression.Equal and NotEqual throw when the constant's runtime type
                            // does not match the member's type, for example an int value against a
                            // nullable int column.
                            equal = Expression.Equal(left, Expression.Constant(item[1]));
                        }
                        else
                        {
                            equal = Expression.NotEqual(left, Expression.Constant(item[1]));
                        }
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(equal, parameter) : CommonMethod.ExpreLogic<T>(attrSelect, Expression.Lambda<Func<T, bool>>(equal, parameter), IsAnd);
                    }
                    else
                    {
                        // In Contains mode a null value adds no test for that entry.
                        if (item[1] != null)
                        {
                            Expression division = Expression.Constant(false);
                            // The value must be a string array; any other type makes arr null and
                            // the loop then throws.
                            var arr = item[1] as string[];
                            foreach (var i in arr)
                            {
                                // Builds an OR chain seeded with false: the values {"A","B"} give
                                // m.P.Contains("B") | (m.P.Contains("A") | false). The member must
                                // be a string property.
                                division = Expression.Or(Expression.Call(Expression.Property(parameter, typeof(T).GetProperty(item[0].ToString())), typeof(string).GetMethod("Contains", new Type[] { typeof(string) }), Expression.Constant(i)), division);
                            }
                            // The first test becomes the predicate itself; later ones are joined
                            // by ExpreLogic using AND or OR as IsAnd says.
                            if (attrSelect == null)
                            {
                                attrSelect = Expression.Lambda<Func<T, bool>>(division, parameter);
                            }
                            else
                            {
                                attrSelect = CommonMethod.ExpreLogic<T>(attrSelect, Expression.Lambda<Func<T, bool>>(division, parameter), IsAnd);
                            }
                        }
                    }
                }

            }

            return attrSelect;

        }
    }
}
