/*
 * Builds query filters from search input in two forms: LINQ predicates assembled from field,
 * operator and value pairs, and SQL WHERE fragments assembled by reflecting over a DTO and a
 * column model. ScreenListWhere turns each pair into a one-field lambda and folds it into the
 * running predicate through ExpreLogic, which joins two lambdas by invoking both on a fresh
 * parameter. The GetDtoToSearchSqlWhere overloads walk matching property names and fall back to a
 * default model for unset values. They hand the three lot-date columns to BuildDateWhere for a
 * one-day range. CheckQty rejects any numeric _QTY property below zero, logging it through
 * InsertTxt before throwing.
 */
using SCM.WebWork.Core;
using SCM.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Reflection;
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {



        /// <summary>
        /// 界面列表查询拼接规则
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="attrSelect"></param>
        /// <param name="objList"></param>
        /// <returns></returns>

        public static Expression<Func<T, bool>> ScreenListWhere<T>(Expression<Func<T, bool>> attrSelect, List<object[]> objList, string method, bool IsAnd = true)
        {
            // Every pair is folded into attrSelect in list order, using the same operator and join
            // for all of them. An empty list, or an operator that matches no case, returns
            // attrSelect unchanged, and that may still be null.
            foreach (var item in objList)
            {
                // Each entry must be exactly {member name, value}. An entry of any other length,
                // or one with a null name at the next check, is skipped silently.
                if (item.Length != 2)
                    continue;

                if (item[0] == null)
                    continue;

                //构造参数值
                ParameterExpression parameter = Expression.Parameter(typeof(T), "m");
                // Each item gets its own parameter and lambda, and ExpreLogic joins them by
                // invocation, so the parameters never need to be shared. PropertyOrField throws
                // ArgumentException when T has no member of that name.
                Expression left = Expression.PropertyOrField(parameter, item[0].ToString());
                // The operator symbols are matched literally, so a method string that matches no
                // case adds nothing for any item.
                switch (method)
                {

                    case "==":
                        // The constant takes the runtime type of the value, and Expression.Equal
                        // adds no conversion, so the two types must match exactly. For example, an
                        // int? member compared with a boxed int throws InvalidOperationException.
                        Expression right = Expression.Constant(item[1]);          //测试的值 

                        BinaryExpression eq1 = Expression.Equal(left, right);
                        // The first condition becomes the predicate itself, and later ones are
                        // joined to it with AND or OR as IsAnd says.
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(eq1, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(eq1, parameter), IsAnd);
                        break;

                    case "<>":
                        Expression right2 = Expression.Constant(item[1]);          //测试的值 
                        BinaryExpression neq = Expression.NotEqual(left, right2);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(neq, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(neq, parameter), IsAnd);
                        break;
                    // ⊂ matches when the member contains any comma-separated part of the value.
                    // The member must be a string and the value must be non-null, because the
                    // value is read through ToString().
                    case "⊂":

                        var deletedtype2 = typeof(string);
                        MethodInfo methodInClude = deletedtype2.GetMethod("Contains", new[] { typeof(string) });

                        BinaryExpression orsin = null;
                        Expression constinfo = Expression.Constant(false);
                        // The parts fold onto a false seed, so "A,B" becomes Contains("B") |
                        // (Contains("A") | false). A value with no parts leaves only false, and
                        // then no row matches.
                        foreach (string sin in item[1].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
                        {
                            Expression rightinfo = Expression.Constant(sin);
                            orsin = Expression.Or(Expression.Call(left, methodInClude, rightinfo), constinfo);
                            constinfo = orsin;
                        }
                        attrSelect = attrSelect == null ?
                            Expression.Lambda<Func<T, bool>>(constinfo, parameter) :
                            ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(constinfo, parameter), IsAnd);
                        break;

                    // ⊄ is the inverse: the member must contain none of the parts. With a true
                    // seed, "A,B" becomes !Contains("B") && (!Contains("A") && true), and an empty
                    // value matches every row.
                    case "⊄":

                        var deletedtype3 = typeof(string);
                        MethodInfo methodInClude2 = deletedtype3.GetMethod("Contains", new[] { typeof(string) });

                        BinaryExpression andnotin = null;
                        Expression constinfo2 = Expression.Constant(true);
                        foreach (string notin in item[1].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
                        {
                            Expression rightinfo = Expression.Constant(notin);
                            andnotin = Expression.AndAlso(Expression.Not(Expression.Call(left, methodInClude2, rightinfo)), constinfo2);
                            constinfo2 = andnotin;
                        }
                        attrSelect = attrSelect == null ?
                            Expression.Lambda<Func<T, bool>>(constinfo2, parameter) :
                            ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(constinfo2, parameter), IsAnd);
                        break;

                    case ">":
                        Expression greateright = Expression.Constant(item[1]);          //测试的值 

                        BinaryExpression greateq = Expression.GreaterThan(left, greateright);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(greateq, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(greateq, parameter), IsAnd);
                        break;

                    case "<":
                        Expression lessright = Expression.Constant(item[1]);          //测试的值 

                        BinaryExpression lesseq = Expression.LessThan(left, lessright);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(lesseq, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(lesseq, parameter), IsAnd);
                        break;
                    case "≥":
                        Expression graterightandeq = Expression.Constant(item[1]);          //测试的值 

                        BinaryExpression greateqt = Expression.GreaterThanOrEqual(left, graterightandeq);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(greateqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(greateqt, parameter), IsAnd);
                        break;

                    case "≤":
                        Expression lesserightandeq = Expression.Constant(item[1]);          //测试的值 

                        BinaryExpression lesseqt = Expression.LessThanOrEqual(left, lesserightandeq);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(lesseqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(lesseqt, parameter), IsAnd);
                        break;




                    //按天同步查询
                    case "sdiff":

                        // The date operators apply only to members whose name contains _DATE. Here
                        // continue leaves the switch and skips this item in the outer loop.
                        if (!item[0].ToString().Contains("_DATE"))
                            continue;

                        DateTime start = DateTime.Now;
                        start = start.Date;

                        var sdiff = start.AddDays(Convert.ToDouble(item[1]));

                        Expression graterdate = Expression.Constant(sdiff);          //测试的值 

                        BinaryExpression greatesdiffeqt = Expression.LessThanOrEqual(left, graterdate);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(greatesdiffeqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(greatesdiffeqt, parameter), IsAnd);
                        break;


                    // ediff is the mirror bound: the member must be at or after midnight of today
                    // plus the given days. A value of 0 therefore keeps rows from today onward.
                    case "ediff":
                        if (!item[0].ToString().Contains("_DATE"))
                            continue;

                        DateTime ststart = DateTime.Now;
                        ststart = ststart.Date;

                        var ediff = ststart.AddDays(Convert.ToDouble(item[1]));

                        Expression lessdate = Expression.Constant(ediff);          //测试的值 

                        BinaryExpression lessdiffeqt = Expression.GreaterThanOrEqual(left, lessdate);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(lessdiffeqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(lessdiffeqt, parameter), IsAnd);
                        break;

                    //按天同步查询
                    case "plus":

                        // plus keeps one whole day, from midnight of today plus n days through
                        // 23:59:59 of that same day, with both ends inclusive.
                        if (!item[0].ToString().Contains("_DATE"))
                            continue;

                        DateTime hatsarttime = DateTime.Now;
                        hatsarttime = hatsarttime.Date;

                        var plusdiff = hatsarttime.AddDays(Convert.ToDouble(item[1]));

                        Expression greaterrdate = Expression.Constant(plusdiff);          //测试的值 

                        BinaryExpression greatesdiftpluseqt = Expression.GreaterThanOrEqual(left, greaterrdate);

                        // The upper end starts from the current time, but formatting as yyyy-MM-dd
                        // drops the time before 23:59:59 is appended, so it lands on the same day
                        // as the lower bound. For example, n = 2 gives midnight two days ahead
                        // through 23:59:59 of that day.
                        DateTime pls = DateTime.Now;
                        pls = pls.AddDays(Convert.ToDouble(item[1]));
                        Expression lesserdate = Expression.Constant(DateTime.Parse(pls.ToString("yyyy-MM-dd") + " 23:59:59"));          //测试的值 

                        BinaryExpression lessdifTplveqt = Expression.LessThanOrEqual(left, lesserdate);
                        greatesdiftpluseqt = Expression.AndAlso(greatesdiftpluseqt, lessdifTplveqt);


                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(greatesdiftpluseqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(greatesdiftpluseqt, parameter), IsAnd);
                        break;

                    //按天同步查询
                    case "reduce":

                        // reduce builds the same one-day range as plus. A negative value picks a
                        // past day, so -1 covers all of yesterday.
                        if (!item[0].ToString().Contains("_DATE"))
                            continue;

                        DateTime rehatsarttimeta = DateTime.Now;
                        rehatsarttimeta = rehatsarttimeta.Date;

                        var plusdiffae = rehatsarttimeta.AddDays(Convert.ToDouble(item[1]));

                        Expression graterraderate = Expression.Constant(plusdiffae);          //测试的值 

                        BinaryExpression greatesdiftplueraseqt = Expression.GreaterThanOrEqual(left, graterraderate);

                        DateTime reregets = DateTime.Now;
                        reregets = reregets.AddDays(Convert.ToDouble(item[1]));
                        Expression lesseradedate = Expression.Constant(DateTime.Parse(reregets.ToString("yyyy-MM-dd") + " 23:59:59"));          //测试的值 

                        BinaryExpression lessdiftepplveqt = Expression.LessThanOrEqual(left, lesseradedate);
                        greatesdiftplueraseqt = Expression.AndAlso(greatesdiftplueraseqt, lessdiftepplveqt);

                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(greatesdiftplueraseqt, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(greatesdiftplueraseqt, parameter), IsAnd);
                        break;


                    // sw and ew call string.StartsWith or string.EndsWith on the member with the
                    // value as given, so both the member and the value must be strings.
                    case "sw":
                        Expression faham = Expression.Constant(item[1]);

                        MethodInfo methodstartsWith = typeof(string).GetMethod("StartsWith", new[] { typeof(string) });
                        var bodys = Expression.Call(left, methodstartsWith, faham);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(bodys, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(bodys, parameter), IsAnd);
                        break;

                    case "ew":
                        MethodInfo methodendWith = typeof(string).GetMethod("EndsWith", new[] { typeof(string) });
                        Expression basddad = Expression.Constant(item[1]);

                        var bodyssd = Expression.Call(left, methodendWith, basddad);
                        attrSelect = attrSelect == null ? Expression.Lambda<Func<T, bool>>(bodyssd, parameter) : ExpreLogic(attrSelect, Expression.Lambda<Func<T, bool>>(bodyssd, parameter), IsAnd);
                        break;
                }
            }
            return attrSelect;
        }

        //可表示And or等的连接
        public static Expression<Func<T, bool>> ExpreLogic<T>(Expression<Func<T, bool>> a, Expression<Func<T, bool>> b, bool IsAnd = true
        )
        {
            // A null left side returns b unchanged, which lets a caller start a chain from null.
            if (a == null)
            {
                return b;
            }


            // Both lambdas are invoked on the fresh parameter p, so each may keep its own
            // parameter object. Chaining N conditions this way nests N-1 levels of invocation.
            ParameterExpression p = Expression.Parameter(typeof(T), "p");

            BinaryExpression body = Expression.AndAlso
                (Expression.Invoke(a, p), Expression.Invoke(b, p));

            // With IsAnd false, the body is rebuilt with OrElse instead of AndAlso. Both of these
            // joins short-circuit.
            if (!IsAnd)
            {
                body = Expression.OrElse(Expression.Invoke(a, p), Expression.Invoke(b, p));
            }
            return Expression.Lambda<Func<T, bool>>(body, p);
        }

        /// <summary>
        /// 检查数据在数量泛型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        public static void CheckQty<T>(T model) where T : new()
        {

            // Picks the properties whose name contains _QTY and whose type Utility.IsString
            // rejects, reading them through ReflectionTool's cache for T.
            var PropertyInfoQTY = ReflectionTool.GetPropertyInfosFromCache(typeof(T)).Where(w => w.Name.Contains("_QTY") && !Utility.IsString(w.PropertyType)).ToList(); //使用缓存

            if (PropertyInfoQTY != null && PropertyInfoQTY.Count > 0)
            {
                foreach (var pqty in PropertyInfoQTY)
                {
                    var val = pqty.GetValue(model, null);
                    // The first negative value stops the check: it is logged with type, property
                    // and value, and then a BusinessException with the Common_000020 resource text
                    // is thrown. Null values pass. A value that Convert.ToDecimal cannot convert
                    // throws from Convert instead.
                    if (val != null && Convert.ToDecimal(val) < 0)
                    {
                        InsertTxt($"{typeof(T).Name},{pqty.Name}:{val}");

                        throw new BusinessException(C.R("Common_000020"));
                    }
                }
            }
        }

        /// <summary>
        /// 检查数据在数量泛型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        public static void CheckQty<T>(List<T> list) where T : new()
        {

            // Each element is inspected by its runtime type through GetProperties rather than the
            // cache, so extra _QTY properties on a derived element are checked too. An empty list
            // does nothing.
            foreach (var obj in list)
            {
                //反射查找数量
                var PropertyInfoQTY = obj.GetType().GetProperties().Where(w => w.Name.Contains("_QTY") && !Utility.IsString(w.PropertyType)).ToList();

                if (PropertyInfoQTY != null && PropertyInfoQTY.Count > 0)
                {
                    foreach (var pqty in PropertyInfoQTY)
                    {
                        var val = pqty.GetValue(obj, null);
                        if (val != null && Convert.ToDecimal(val) < 0)
                        {
                            // The log entry is prefixed with List to tell it apart from the
                            // single-object check.
                            InsertTxt($"List,{typeof(T).Name},{pqty.Name}:{val}");

                            throw new BusinessException(C.R("Common_000020"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The same where clause with no default model (every set field counts); isTrue is isStrLike, columns (when
        /// given) are the only fields searched. The clause is written for MySQL whatever SqlType says.
        /// </summary>
        public static string GetDtoToSearchSqlWhere<T, CheckT>(T model, string prefixstr = "", bool isTrue = true, string SqlType = "MYSQL", List<string> notSearchFeilds = null, params string[] columns)
        {
            // columns works as a whitelist: every CheckT property not named in columns joins the
            // skip list. For example, with CheckT properties A, B and C and columns {"B"}, A and C
            // are skipped.
            if (columns != null && columns.Length > 0)
            {
                notSearchFeilds = (notSearchFeilds ?? new List<string>()).Concat(typeof(CheckT).GetProperties().Select(p => p.Name).Where(n => !columns.Contains(n))).ToList();
            }
            // For a reference type T, passing default(T) as the default model leaves nothing to
            // fall back on, so unset values are simply dropped.
            return GetDtoToSearchSqlWhere<T, CheckT>(model, default(T), prefixstr, isTrue, notSearchFeilds);
        }

        /// <summary>
        /// 动态Dto转化为sql where语句
        /// </summary>
        /// <param name="prefixstr">表的简写，如FROM WH_LOCATION L，L就是表的简写</param>
        /// <returns></returns>
        public static string GetDtoToSearchSqlWhere<T, CheckT>(T model, T defaultModel, string prefixstr = "", bool isStrLike = true, List<string> notSearchFeilds = null)
        {
            string where = string.Empty;
            if (model != null)
            {
                var searchWhereModel = typeof(CheckT).GetProperties();
                //属性信息
                PropertyInfo[] propertyInfos = typeof(T).GetProperties();

                foreach (var swm in searchWhereModel)
                {
                    //功能是：如果_QTY 或者是WH_ID或者为空则不需要进行条件判断
                    if (swm.Name.Contains("_QTY") || swm.Name.Equals("WH_ID"))
                        continue;

                    var checkProertyNull = propertyInfos.FirstOrDefault(f => f.Name == swm.Name);
                    if (checkProertyNull == null)
                        continue;

                    //因为有些字段名称在查询时是不需要的，需要添加忽略条件
                    if (notSearchFeilds != null && notSearchFeilds.Contains(swm.Name))
                        continue;

                    //进行判断日期是否是需要求查询的字段
                    if (swm.Name.Contains("_DATE") && new string[] { "RECEIPT_DATE", "PRODUCE_DATE", "EXPIRE_DATE" }.Contains(swm.Name))
                    {
                        // Only RECEIPT_DATE, PRODUCE_DATE and EXPIRE_DATE become day ranges. Other
                        // date-named fields go to the general branch, where a DateTime type adds
                        // no clause.
                        object val = checkProertyNull.GetValue(model, null);

                        string wheredate = BuildDateWhere<T>(model, val, prefixstr, checkProertyNull);
                        // An unset model date falls back to the same property on defaultModel, so
                        // a default lot date applies only when the model's own value gave no
                        // condition.
                        if (defaultModel != null && string.IsNullOrEmpty(wheredate))
                        {
                            val = checkProertyNull.GetValue(defaultModel, null);
                            wheredate = BuildDateWhere<T>(model, val, prefixstr, checkProertyNull);
                        }
                        if (!string.IsNullOrEmpty(wheredate))
                            where += wheredate;
                    }
                    else
                    {
                        var propValue = checkProertyNull.GetValue(model, null);

                        // A value that is null or flagged by CheckIsNull falls back to
                        // defaultModel, and the field is skipped if that value is unset too. For
                        // example, a null LOT on the model with "L1" on the default model gives a
                        // LOT filter on L1.
                        if (propValue == null || CheckIsNull(propValue.ToString()))
                        {
                            if (defaultModel != null)
                            {
                                propValue = checkProertyNull.GetValue(defaultModel, null);
                                if (propValue == null || CheckIsNull(propValue.ToString()))
                                    continue;
                            }
                            else
                                continue;
                        }

                        // A LINE_ID whose value parses to 0 adds no filter. The -1 start value is
                        // overwritten by TryParse.
                        decimal haslineid = -1;
                        if (swm.Name.Contains("LINE_ID") && decimal.TryParse(propValue.ToString(), out haslineid) && haslineid == 0)
                            continue;

                        //属性类型定义
                        if (swm.PropertyType == typeof(string))//字符串类型
                        {
                            // Strings match as a substring with LIKE '%v%', or exactly when
                            // isStrLike is false, with single quotes doubled, so O'Neil becomes
                            // O''Neil inside the literal. Only int and decimal types, nullable or
                            // not, get a numeric clause, and all other types add nothing.
                            if (isStrLike)
                                where += string.Format(" AND {0}{1} LIKE '%{2}%'  ", string.IsNullOrEmpty(prefixstr) ? "" : prefixstr + ".", swm.Name, propValue.ToString().Replace("'", "''"));
                            else
                                where += string.Format(" AND {0}{1} = '{2}'  ", string.IsNullOrEmpty(prefixstr) ? "" : prefixstr + ".", swm.Name, propValue.ToString().Replace("'", "''"));
                        }
                        else if (swm.PropertyType == typeof(int?) || swm.PropertyType == typeof(int) ||
                            swm.PropertyType == typeof(decimal?) || swm.PropertyType == typeof(decimal))//数值类型
                        {
                            where += string.Format(" AND {0}{1} = {2}  ", string.IsNullOrEmpty(prefixstr) ? "" : prefixstr + ".", swm.Name, propValue);
                        }
                    }
                }
            }
            // Each clause starts with " AND ", so the result is meant to follow an existing
            // condition. When no field yields a condition, the result is an empty string.
            return where;
        }

        /// <summary>
        /// 动态Dto转化为sql where语句
        /// </summary>
        /// <returns></returns>
        public static string GetDtoToSearchSqlWhere<T, TModel>(T model, T defaultModel, bool isForceValid = true, params string[] propNames)
        {
            string where = string.Empty;
            if (model != null)
            {
                var dtoType = typeof(T);
                var searchWhereModelType = typeof(TModel);
                string prefixstr = string.Empty;
                // Passing Type as TModel turns off both the column prefix and the check that
                // TModel declares each property. Otherwise, TModel's upper-cased class name
                // prefixes every column.
                if (searchWhereModelType != typeof(Type))
                    prefixstr = searchWhereModelType.Name.ToUpper();//使用TModel类的类名作为前缀

                // Only the named properties are used, in the order given. A name listed twice adds
                // its clause twice, and a name T lacks is ignored.
                foreach (var propName in propNames)
                {
                    //属性信息
                    PropertyInfo checkProertyNull = ReflectionTool.GetPropertyInfoFromCache(dtoType, propName);//使用缓存
                    //如果在DTO中不存在该属性，则忽略
                    if (checkProertyNull == null)
                        continue;
                    else if (searchWhereModelType != typeof(Type) && ReflectionTool.GetPropertyInfoFromCache(searchWhereModelType, propName) == null)
                    {
                        // The TModel check runs before the _QTY and WH_ID skip, so naming such a
                        // property that TModel lacks still throws.
                        throw new BusinessException(string.Format(C.R("Common_000021"), prefixstr, propName));
                    }

                    //功能是：如果_QTY 或者是WH_ID或者为空则不需要进行条件判断
                    if (checkProertyNull.Name.Contains("_QTY") || checkProertyNull.Name.Equals("WH_ID"))
                        continue;

                    //进行判断日期是否是需要求查询的字段
                    if (checkProertyNull.Name.Contains("_DATE") && new string[] { "RECEIPT_DATE", "PRODUCE_DATE", "EXPIRE_DATE" }.Contains(checkProertyNull.Name))
                    {
                        object val = checkProertyNull.GetValue(model, null);

                        string wheredate = BuildDateWhere<T>(model, val, prefixstr, checkProertyNull);
                        if (defaultModel != null && string.IsNullOrEmpty(wheredate))
                        {
                            val = checkProertyNull.GetValue(defaultModel, null);
                            wheredate = BuildDateWhere<T>(model, val, prefixstr, checkProertyNull);
                        }
                        if (!string.IsNullOrEmpty(wheredate))
                            where += wheredate;
                    }
                    else
                    {
                        var propValue = checkProertyNull.GetValue(model, null);

                        // With isForceValid false, only a null model value falls back to
                        // defaultModel. A value that CheckIsNull would flag is compared as it
                        // stands.
                        if (propValue == null || (isForceValid && CheckIsNull(propValue.ToString())))
                        {
                            if (defaultModel != null)
                            {
                                propValue = checkProertyNull.GetValue(defaultModel, null);
                                if (propValue == null || CheckIsNull(propValue.ToString()))
                                    continue;
                            }
                            else
                                continue;
                        }

                        decimal haslineid = -1;
                        // As in the other overload, a LINE_ID that parses to 0 adds no filter.
                        // Strings here are always compared for equality, never with LIKE.
                        if (checkProertyNull.Name.Contains("LINE_ID") && decimal.TryParse(propValue.ToString(), out haslineid) && haslineid == 0)
                            continue;

                        //属性类型定义
                        if (checkProertyNull.PropertyType == typeof(string))//字符串类型
                        {
                            where += string.Format(" AND {0}{1} = '{2}'  ", string.IsNullOrEmpty(prefixstr) ? "" : prefixstr + ".", checkProertyNull.Name, propValue.ToString().Replace("'", "''"));
                        }
                        else if (checkProertyNull.PropertyType == typeof(int?) || checkProertyNull.PropertyType == typeof(int) ||
                            checkProertyNull.PropertyType == typeof(decimal?) || checkProertyNull.PropertyType == typeof(decimal))//数值类型
                        {
                            where += string.Format(" AND {0}{1} = {2}  ", string.IsNullOrEmpty(prefixstr) ? "" : prefixstr + ".", checkProertyNull.Name, propValue);
                        }
                    }
                }

                // Clauses are built with a leading " AND ", and trimming then dropping three
                // characters removes the first one. For example, " AND L.SKU = 'A'  " becomes "
                // L.SKU = 'A'  ", ready to follow WHERE. Unlike the other overload, this result
                // has no leading AND.
                if (where.Length > 0)
                    where = where.TrimStart().Substring(3);
            }
            return where;
        }

        /// <summary>
        /// The condition for a lot date: the column falls on the day of the value. A null or unset
        /// (DateTime.MinValue) value gives no condition, so the caller tries the default model.
        /// The condition is written by the search's own SQL writer, as the queries around it do.
        /// </summary>
        private static string BuildDateWhere<T>(T model, object val, string prefixstr, PropertyInfo property)
        {
            // A DateTime? property boxes to either a DateTime or null, so this one test covers
            // nullable and plain dates alike.
            if (!(val is DateTime date) || date == DateTime.MinValue)
                return string.Empty;
            var search = new SearchParameters();
            // The range is half-open over the value's calendar day. A value at 14:30 on day D
            // gives D 00:00 ≤ column < D+1 00:00, so any time on that day matches.
            search.QueryModel.Items.Add(new ConditionItem(property.Name, QueryMethod.GreaterThanOrEqual, date.Date) { Prefix = prefixstr });
            search.QueryModel.Items.Add(new ConditionItem(property.Name, QueryMethod.LessThan, date.Date.AddDays(1)) { Prefix = prefixstr });
            // The fragment is wrapped as " AND … " to match the clauses the callers concatenate it
            // with.
            return " AND " + search.GetSqlWhere() + "  ";
        }
    }

}
