/*
 * Turns DTO instances and existing condition lists into dynamic-search conditions, reshapes those
 * conditions, and applies sorting and paging. GetSqlWhereByModel and the two GetSearchParaByModel
 * variants read a model's non-empty properties by reflection and append ConditionItem entries to a
 * SearchParameters. GroupSearchItems and RestructureSearchParameters then merge all conditions on
 * one field into a single date range or array match, and GetSearchSqlWhere and SetSearchTable put
 * a table name in front of field names before SQL text is built. SplitSortField feeds both the
 * in-memory OrderByType and the IQueryable OrderBy, which FetchAllData uses to read every matching
 * row page by page. ThreadExecLimit cuts a parameter list into batches.
 */
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using Quantum.Infrastructure.Utility;
using SCM.Contract.WMS7.Constants;
using SCM.Contract.WMS7.Enums;
using SCM.WMS7.Model.Entities.Common;
using SCM.WMS7.Model.Entities.Master;
using SCM.WMS7.Model.Entities.Receiving;
using SCM.WMS7.Service.Master.DTO.Customer;
using SCM.WMS7.Service.Master.DTO.Receiving;
using SCM.WMS7.Service.Master.DTO.Stock;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 主要定义公共的處理或方法
    /// </summary>
    public partial class CommonMethod
    {
        /// <summary>
        /// 根据T类 内属性只读取含有值的属性
        /// </summary>
        /// <typeparam name="T">类名预转换为查询条件</typeparam>
        /// <typeparam name="CheckT">参照类名,需要参照该类与T逐一匹配,若相同属性值不含"_QTY"则为查询条件,否则过滤</typeparam>
        /// <param name="serachpara">查询条件类</param>
        /// <param name="model">类实例</param>
        /// <param name="orgroup">默认不需判断orgroup,需要则传入如几:ProductionLineQueryDTO需要orgroup则传入"ProductionLineCode"</param>
        /// <param name="isStrLike">是够模糊查询</param>
        /// <param name="notSearchTO">是否不查询TO相关字段</param>
        /// <param name="isForceMatching">是否强制查询最后节点匹配转字符串为N/A比如说Lpn、CaseId。默认ForceMatching=False时则gundam没有传时便不做where条件。通常应用于Rcv_Line，RCV_Partial上游单据的Lpn查询下游rcv表。一般来讲下游数据没有填Lpn这个栏位就没有加到查询条件里面，及gundam里没有传这个栏们自然不会做条件查询，但是某些情况下前端已经传了，但是结果什么都不返回。因为上游单据已经查询到了Lpn为空的数据而下游rcv不作判断便无法查出</param>
        public static void GetSqlWhereByModel<T, CheckT>(SearchParameters serachpara, T model, string orgroup = "",
            bool isStrLike = true, bool notSearchTO = false, bool isForceMatching = false, bool isStrSplitMatching = true, List<string> notSearchFeilds = null, bool isForceMatchingNull=false)
            where T : new()
            where CheckT : new()
        {
            // The replacement instance exists only inside this call, so a caller sees the added
            // conditions only when it passes its own SearchParameters.
            if (serachpara == null)
                serachpara = new SearchParameters();

            // The original orgroup text is kept because orgroup itself is overwritten for each
            // property below when a comma list is given. Each property is then tested against this
            // saved list, not against the previous property's result.
            var orgrouporg = orgroup;

            if (model != null)            
            {
                // CheckT supplies the field names that conditions are written against, and T
                // supplies the values. A property of T yields a condition only when a matching
                // property is found on CheckT.
                System.Reflection.PropertyInfo[] tPros = typeof(CheckT).GetProperties();
                System.Reflection.PropertyInfo[] pros = typeof(T).GetProperties();

                foreach (System.Reflection.PropertyInfo itemPro in pros)
                {
                    var tpro = itemPro;
                    // 需要排除列表和_QTY的属性
                    if (tpro.CanRead && !tpro.PropertyType.Name.Contains("List") && !tpro.Name.Contains("_QTY") && !tpro.Name.Equals("WH_ID"))//不需要参与query的属性,前期为了方便把qty的属性设置为“*_qty”
                    {
                        // notSearchFeilds lets the caller exclude properties by exact name; a null
                        // list excludes none.
                        if (notSearchFeilds == null || !notSearchFeilds.Contains(tpro.Name))
                        {
                            // With notSearchTO set, every property whose name starts with TO_ is
                            // skipped; without it, all properties pass this test.
                            if (!notSearchTO || !tpro.Name.StartsWith("TO_"))
                            {
                                // The CheckT field is found in three tries: the exact name, then
                                // the name with FROM_ removed (FROM_LOC matches LOC), then a
                                // BEGIN_ or END_ prefix (BEGIN_CREATED_DATE matches CREATED_DATE).
                                // The condition always uses the CheckT name, so a BEGIN_/END_ pair
                                // ends up on one field.
                                var filed = tPros.FirstOrDefault(f => f.Name == tpro.Name);
                                if (filed == null)
                                {
                                    filed = tPros.FirstOrDefault(f => f.Name == tpro.Name.Replace("FROM_", ""));
                                }
                                if (filed == null)
                                {
                                    filed = tPros.FirstOrDefault(f => "BEGIN_" + f.Name == tpro.Name || "END_" + f.Name == tpro.Name);
                                }
                                if (filed != null)
                                {
                                    // The value comes from the T instance; filed is used only for
                                    // its name and its type.
                                    var value = tpro.GetValue(model, null);

                                    // With isForceMatchingNull, a null value adds an EqualTo
                                    // condition carrying null instead of leaving the property out.
                                    if (value == null & isForceMatchingNull)
                                    {
                                        serachpara.QueryModel.Items.Add(new ConditionItem(filed.Name, QueryMethod.EqualTo, value));

                                    }

                                    if (value != null)
                                    {
                                        // A value goes on when CheckIsNull reports its text as not
                                        // null. With isForceMatching it also goes on when an
                                        // LPN_ID or CASE_ID property holds exactly N/A, so that
                                        // marker is searched as a literal value.
                                        if (Common.CommonMethod.CheckIsNull(value.ToString()) == false || (isForceMatching && (tpro.Name.EndsWith("LPN_ID") || tpro.Name.EndsWith("CASE_ID")) && "N/A" == value.ToString()))
                                        {

                                            // Any LINE_ID property whose value parses to 0 is
                                            // treated as unset and adds no condition. For example,
                                            // a LINE_ID of 0 is skipped, while 12 goes on to the
                                            // checks below.
                                            decimal lineId = -1;
                                            //将查询值为0的情况过滤掉Line_ID=0
                                            if (tpro.Name.Contains("LINE_ID") && decimal.TryParse(value.ToString(), out lineId) && lineId == 0)
                                                continue;

                                            // When orgroup lists fields separated by commas, only
                                            // the listed fields get an OrGroup, named by the list
                                            // with its commas removed. For example, "A,B" gives A
                                            // and B the group "AB" and every other field an empty
                                            // group. Without a comma, the orgroup text applies
                                            // unchanged to every field.
                                            if (!string.IsNullOrEmpty(orgrouporg) && orgrouporg.Contains(","))
                                            {
                                                var flds = orgrouporg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                                var isOrGroup = flds.Contains(tpro.Name);
                                                orgroup = isOrGroup ? orgrouporg.Replace(",", "") : string.Empty;
                                            }
                                            if (tpro.Name.EndsWith("_DATE"))//_DATE 结尾的是时间范围格式
                                            {
                                                Convert.ToDateTime(value);
                                                Convert.ToDateTime(value);
                                                // _DATE properties become range conditions. A value
                                                // equal to DateTime.MinValue counts as unset and
                                                // adds nothing.
                                                if (Convert.ToDateTime(value) != DateTime.MinValue)
                                                {
                                                    // BEGIN_ gives the lower bound and END_ the upper
                                                    // bound, both inclusive, on the same CheckT field.
                                                    if (tpro.Name.StartsWith("BEGIN_"))
                                                    {
                                                        serachpara.QueryModel.Items.Add(new ConditionItem()
                                                        {
                                                            Field = filed.Name,
                                                            Method = QueryMethod.GreaterThanOrEqualTo,
                                                            Value = value,
                                                            OrGroup = orgroup
                                                        });
                                                    }
                                                    else if (tpro.Name.StartsWith("END_"))
                                                    {
                                                        serachpara.QueryModel.Items.Add(new ConditionItem()
                                                        {
                                                            Field = filed.Name,
                                                            Method = QueryMethod.LessThanOrEqualTo,
                                                            Value = value,
                                                            OrGroup = orgroup
                                                        });
                                                    }
                                                    else
                                                    {
                                                        //如果是这样的情况参考 PACKING_DATE
                                                        serachpara.QueryModel.Items.Add(new ConditionItem()
                                                        {
                                                            Field = filed.Name,
                                                            Method = QueryMethod.GreaterThanOrEqualTo,
                                                            Value = DateTime.Parse(value.ToString()).ToString("yyyy/MM/dd") + " 00:00:00",
                                                            OrGroup = orgroup
                                                        });
                                                        // Together with the condition above, a plain date
                                                        // matches its whole day. A value on day D yields D
                                                        // 00:00:00 <= field < (D+1) 00:00:00, with both
                                                        // bounds passed as yyyy/MM/dd HH:mm:ss text.
                                                        serachpara.QueryModel.Items.Add(new ConditionItem()
                                                        {
                                                            Field = filed.Name,
                                                            Method = QueryMethod.LessThan,
                                                            Value = DateTime.Parse(value.ToString()).AddDays(1).ToString("yyyy/MM/dd") + " 00:00:00",
                                                            OrGroup = orgroup
                                                        });
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                decimal num = -1;
                                                var values = value.ToString().Split(',');
                                                // A single numeric value on an int or decimal field
                                                // is settled here and never reaches the Like or
                                                // array branches. Only STATUS or LINE_ID fields
                                                // above 0 get an EqualTo; every other numeric field
                                                // adds nothing. For example, STATUS 3 gives STATUS =
                                                // 3, while STATUS 0 or a numeric PRIORITY 5 gives no
                                                // condition. Values of -1 or less fail num > -1 and
                                                // fall through to the text handling below.
                                                if (values.Count() == 1 && (filed.PropertyType == typeof(int?) || filed.PropertyType == typeof(int) || filed.PropertyType == typeof(decimal?) || filed.PropertyType == typeof(decimal)) && decimal.TryParse(value.ToString(), out num) && num > -1)
                                                {
                                                    if ((tpro.Name.Contains("STATUS") || tpro.Name.Contains("LINE_ID")) && num > 0)
                                                    {
                                                        serachpara.QueryModel.Items.Add(new ConditionItem() { Field = filed.Name, Method = QueryMethod.EqualTo, Value = value, OrGroup = orgroup });
                                                    }
                                                    continue;
                                                }
                                                // The text is split on commas with empty pieces
                                                // dropped. One piece, or isStrSplitMatching turned
                                                // off, gives a single Like or EqualTo on the whole
                                                // original value, commas included; so "A," is
                                                // searched as "A,". Several pieces give ArrayEqualTo
                                                // over the pieces, so "A,,B" becomes ["A","B"].
                                                var strs = value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                                if (strs.Count == 1 || !isStrSplitMatching)
                                                {
                                                    if (isStrLike)
                                                    {
                                                        serachpara.QueryModel.Items.Add(new ConditionItem() { Field = filed.Name, Method = QueryMethod.Like, Value = value, OrGroup = orgroup });
                                                    }
                                                    else
                                                    {
                                                        serachpara.QueryModel.Items.Add(new ConditionItem() { Field = filed.Name, Method = QueryMethod.EqualTo, Value = value, OrGroup = orgroup });
                                                    }
                                                    continue;
                                                }
                                                serachpara.QueryModel.Items.Add(new ConditionItem() { Field = filed.Name, Method = QueryMethod.ArrayEqualTo, Value = strs.ToArray(), OrGroup = orgroup });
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


        /// <summary>
        /// Builds a new QueryModel holding only the merged items and puts it on search. The merged
        /// conditions carry no OrGroup.
        /// </summary>
        public static void GroupSearchItems(SearchParameters search)
        {
            var queryModel = new QueryModel();

            // All conditions on a field are merged into one: date fields become a single range
            // from the smallest >= value to the largest end value, and other fields become one array
            // match of all values. A bound is left out if a date field has no condition for it.
            var dates = search.QueryModel.Items.GroupBy(g => g.Field);
            foreach (var g in dates)
            {
                // A field counts as a date when its name contains _DATE anywhere.
                if (g.Key.Contains("_DATE"))
                {
                    if (g.Any(w => w.Method == QueryMethod.GreaterThanOrEqualTo))
                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.GreaterThanOrEqualTo,
                        Value = g.Where(w => w.Method == QueryMethod.GreaterThanOrEqualTo).Min(w => Convert.ToDateTime(w.Value)).ToString("yyyy/MM/dd"),
                    });
                    // The upper bound is always written as LessThan. A LessThan value is kept as
                    // it is, a LessThanOrEqualTo value is moved to the start of the next day, and
                    // the latest of these wins. For example, <= day D 15:30 becomes < D+1. The
                    // result is formatted as a date only.
                    if (g.Any(w => w.Method == QueryMethod.LessThan || w.Method == QueryMethod.LessThanOrEqualTo))
                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.LessThan,
                        Value = g.Where(w => w.Method == QueryMethod.LessThan || w.Method == QueryMethod.LessThanOrEqualTo).Max(w => w.Method == QueryMethod.LessThan ? Convert.ToDateTime(w.Value) : Convert.ToDateTime(w.Value).Date.AddDays(1)).ToString("yyyy/MM/dd"),
                    });
                }
                else
                {
                    // A value typed as object[] is flattened, and so is a string[] through array
                    // covariance; any other value is wrapped in a one-item array. So EqualTo X
                    // plus ArrayEqualTo [Y,Z] becomes ArrayEqualTo [X,Y,Z], whatever the original
                    // methods were, Like included.
                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.ArrayEqualTo,
                        Value = g.SelectMany(s => s.Value as object[] ?? new[] { s.Value }).ToArray()
                    });
                }
            }

            search.QueryModel = queryModel;
        }

        /// <summary>
        /// Does the same merge as GroupSearchItems, but in place on the existing QueryModel, and
        /// returns the same instance. Non-date fields collect their values more widely: see the
        /// casts below, and note that every non-array condition contributes its value's text.
        /// </summary>
        public static SearchParameters RestructureSearchParameters(SearchParameters serachpara)
        {
            // Null or empty Items returns the argument unchanged.
            if (serachpara.QueryModel.Items == null || !serachpara.QueryModel.Items.Any())
                return serachpara;

            // The items are copied before Clear, so the grouping reads the old conditions while
            // the same list is refilled with the merged ones.
            var items = new List<ConditionItem>(serachpara.QueryModel.Items);
            serachpara.QueryModel.Items.Clear();
            var dates = items.GroupBy(g => g.Field);
            foreach (var g in dates)
            {
                if (g.Key.Contains("_DATE"))
                {
                    if (g.Any(w => w.Method == QueryMethod.GreaterThanOrEqualTo))
                    serachpara.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.GreaterThanOrEqualTo,
                        Value = g.Where(w => w.Method == QueryMethod.GreaterThanOrEqualTo).Min(w => Convert.ToDateTime(w.Value)).ToString("yyyy/MM/dd"),
                    });
                    if (g.Any(w => w.Method == QueryMethod.LessThan || w.Method == QueryMethod.LessThanOrEqualTo))
                    serachpara.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.LessThan,
                        Value = g.Where(w => w.Method == QueryMethod.LessThan || w.Method == QueryMethod.LessThanOrEqualTo).Max(w => w.Method == QueryMethod.LessThan ? Convert.ToDateTime(w.Value) : Convert.ToDateTime(w.Value).Date.AddDays(1)).ToString("yyyy/MM/dd"),
                    });
                }
                else
                {
                    var list = new List<object>();
                    foreach (var item in g)
                    {
                        if(item.Method == QueryMethod.ArrayEqualTo)
                        {
                            // The casts are tried in turn: string[], List<string>, then lists of
                            // decimal, decimal? or int. An ArrayEqualTo value of any other type
                            // adds nothing to the merged array.
                            IEnumerable<object> stringArr = item.Value as string[];
                            if (stringArr == null)
                                stringArr = item.Value as List<string>;
                            if (stringArr == null)
                                stringArr = (item.Value as List<decimal>)?.ToList<object>(",");
                            if (stringArr == null)
                                stringArr = (item.Value as List<decimal?>)?.ToList<object>(",");
                            if (stringArr == null)
                                stringArr = (item.Value as List<int>)?.ToList<object>(",");
                            if (stringArr != null)
                                list.AddRange(stringArr);
                        }
                        else
                        {
                            // Scalar values are stored as text, so a numeric EqualTo 5 becomes the
                            // string "5" inside the array.
                            list.Add(item.Value.ToString());
                        }
                        
                    }
                    serachpara.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = g.Key,
                        Method = QueryMethod.ArrayEqualTo,
                        Value = list.ToArray()
                    });
                }
            }
            return serachpara;
        }

        /// <summary>
        /// 根据实体类型转换为实体类型名以.的方式添加到每个查询条件的字段前面，已解决联表查询当查询条件与多表存在相通的字段名时带上类型名
        /// </summary>
        /// <param name="types">需要检查的类型集合</param>
        /// <param name="seachParameters">查询条件</param>
        /// <returns></returns>
        public static string GetSearchSqlWhere(List<Type> types, SearchParameters seachParameters)
        {
            // Each field gets the upper-cased name of the first type in types that has a property
            // with that exact name; the order of types decides ties. With types A and B both
            // having STATUS, the field becomes A.STATUS. Fields that no type has stay bare.
            if (seachParameters.QueryModel.Items != null && seachParameters.QueryModel.Items.Count > 0)
            {
                var propers = types.Select(s => new { TYPE_NAME = s.Name.ToUpper(), PROPS = s.GetProperties() }).ToList();
                foreach (var item in seachParameters.QueryModel.Items)
                {
                    var t = propers.FirstOrDefault(f => f.PROPS.FirstOrDefault(p => p.Name == item.Field) != null);
                    if (t != null)
                    {
                        // The items are changed in place. A second call finds no property named
                        // A.STATUS and so leaves it as it is.
                        item.Field = string.Format("{0}.{1}", t.TYPE_NAME, item.Field);
                    }
                }
            }
            // GetSqlWhere runs even when there are no items.
            return seachParameters.GetSqlWhere();
        }

        /// <summary>
        /// 设置查询条件中的字段有指定的表名
        /// </summary>
        /// <typeparam name="T">表模型类型</typeparam>
        /// <param name="search">查询条件</param>
        /// <param name="tableName">表名</param>
        public static void SetSearchTable<T>(SearchParameters search, string tableName)
        {
            // Uses the cached property list of T. A matched field gets tableName put in front of
            // it exactly as passed, with no case change, on the caller's own items.
            var fields = ReflectionTool.GetPropertyInfosFromCache(typeof(T)).Select(s => s.Name).ToList();
            foreach (var item in search.QueryModel.Items)
            {
                if (fields.Contains(item.Field))
                {
                    item.Field = string.Format("{0}.{1}", tableName, item.Field);
                }
            }
        }

        /// <summary>
        /// 拼接pagestr
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public static string GetPageStr(PageInfo page)
        {
            // Produces LIMIT offset,count for a one-based page: page 3 of size 50 gives " LIMIT
            // 100,50". The leading space lets the text be appended directly to a statement.
            return string.Format(" LIMIT {0},{1}", (page.CurrentPage - 1) * page.PageSize, page.PageSize);
        }

        /// <summary>
        /// The sort of a page ("A ASC,B DESC") as one PageInfo per field, each with its own
        /// direction, else the page's, else ASC.
        /// </summary>
        public static List<PageInfo> SplitSortField(PageInfo pageInfo)
        {
            var result = new List<PageInfo>();
            if (pageInfo == null || string.IsNullOrWhiteSpace(pageInfo.SortField))
            {
                return result;
            }
            foreach (var part in pageInfo.SortField.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each comma part is split on spaces: the first word is the field, the second (if
                // any) its direction, and extra words are ignored.
                var words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // For example, "A DESC, B" with a null page direction gives A DESC and B ASC.
                result.Add(new PageInfo { SortField = words[0], SortDirection = words.Length > 1 ? words[1] : (pageInfo.SortDirection ?? "ASC") });
            }
            return result;
        }

        public static List<PageInfo> SplitSortField(string sortField)
        {
            // This overload has no page direction, so fields without their own direction sort ASC.
            return SplitSortField(new PageInfo { SortField = sortField });
        }

        /// <summary>
        /// The rows sorted by the fields in turn (property names, ignoring case; DESC sorts
        /// descending). Fields the type does not have are skipped.
        /// </summary>
        public static List<T> OrderByType<T>(IEnumerable<T> list, List<PageInfo> sorts)
        {
            IOrderedEnumerable<T> ordered = null;
            foreach (var sort in sorts ?? new List<PageInfo>())
            {
                // The field is looked up case-insensitively among public instance properties. A
                // null field name matches nothing and is skipped.
                var prop = typeof(T).GetProperty(sort.SortField ?? string.Empty, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop == null)
                {
                    continue;
                }
                var desc = string.Equals(sort.SortDirection, "DESC", StringComparison.OrdinalIgnoreCase);
                // The key reads the property by reflection on every comparison and compares the
                // boxed values with the default comparer.
                Func<T, object> key = n => prop.GetValue(n);
                // The first usable field starts the ordering and later ones only break ties. If no
                // field is usable, the input order is returned as a new list.
                if (ordered == null)
                {
                    ordered = desc ? list.OrderByDescending(key) : list.OrderBy(key);
                }
                else
                {
                    ordered = desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key);
                }
            }
            return (ordered ?? list).ToList();
        }

        public static List<T> OrderByType<T>(IEnumerable<T> list, PageInfo pageInfo)
        {
            return OrderByType(list, SplitSortField(pageInfo));
        }

        /// <summary>
        /// Every row of T matching the conditions, read page by page (pageSize rows a page) in
        /// sortField order; prefix is the conditions' table prefix.
        /// </summary>
        public static List<T> FetchAllData<T>(Quantum.Framework.IWmsWorkContext unity, List<ConditionItem> conditions, string sortField, int pageSize = 1000, bool isNoTracking = false, string prefix = "") where T : class
        {
            // The conditions are copied into a new QueryModel, so the caller's list is not
            // changed.
            var query = new QueryModel();
            if (conditions != null)
            {
                query.Items.AddRange(conditions);
            }
            // The repository query is filtered by the conditions (a null prefix becomes empty) and
            // then sorted through OrderBy. Each page below is a separate query, so rows must come
            // back in the same order every time for Skip and Take to cover each row once.
            var source = OrderBy(unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetQueryableByQuery<T>(n => true, isNoTracking).Where(query, prefix ?? ""), sortField);
            // A pageSize of 0 or less reads everything in one query.
            if (pageSize <= 0)
            {
                return source.ToList();
            }
            var result = new List<T>();
            // Pages are read until one comes back short. For example, 2500 rows at 1000 a page
            // take reads of 1000, 1000 and 500; an exact multiple of the page size costs one extra
            // read that returns no rows.
            for (var page = 0; ; page++)
            {
                var rows = source.Skip(page * pageSize).Take(pageSize).ToList();
                result.AddRange(rows);
                if (rows.Count < pageSize)
                {
                    return result;
                }
            }
        }

        /// <summary>
        /// The query sorted by a field list such as "PRIORITY DESC,CREATED_DATE" (property names,
        /// ignoring case; DESC sorts descending); fields the type does not have are skipped.
        /// </summary>
        public static IQueryable<T> OrderBy<T>(IQueryable<T> source, string orderFields)
        {
            // Builds an expression-tree call to Queryable.OrderBy or ThenBy for each field, so the
            // query provider can translate the sort rather than it being done in memory.
            var first = true;
            foreach (var sort in SplitSortField(orderFields))
            {
                var prop = typeof(T).GetProperty(sort.SortField ?? string.Empty, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (prop == null)
                {
                    continue;
                }
                var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "n");
                // The lambda n => n.Prop keeps the property's own type as its result type, which
                // Queryable's generic methods need as their second type argument.
                var key = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.Property(param, prop), param);
                var desc = string.Equals(sort.SortDirection, "DESC", StringComparison.OrdinalIgnoreCase);
                // The first applied field uses OrderBy or OrderByDescending and later ones use the
                // ThenBy variants. first is cleared only after a field is applied, so a skipped
                // leading field does not use up the OrderBy.
                var method = first ? (desc ? "OrderByDescending" : "OrderBy") : (desc ? "ThenByDescending" : "ThenBy");
                source = source.Provider.CreateQuery<T>(System.Linq.Expressions.Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), prop.PropertyType }, source.Expression, System.Linq.Expressions.Expression.Quote(key)));
                first = false;
            }
            // With no usable fields, the source is returned unsorted.
            return source;
        }

        /// <summary>
        /// 按条件构造查询条件: the first page of at most queryCount rows matching every item.
        /// </summary>
        public static SearchParameters BuildSearchParameters(int? queryCount, params ConditionItem[] parameters)
        {
            var result = new SearchParameters();
            result.PageInfo.CurrentPage = 1;
            // A null queryCount means 9999 rows. The items are appended to the new list, so the
            // array itself is not kept.
            result.PageInfo.PageSize = queryCount ?? 9999;
            result.QueryModel.Items.AddRange(parameters);
            return result;
        }

        /// <summary>
        /// 按条件构造查询条件: the first page of at most pageSize rows matching every item.
        /// </summary>
        public static SearchParameters BuildSearchParameters(ConditionItem[] parameters, int pageSize)
        {
            return BuildSearchParameters((int?)pageSize, parameters);
        }

        /// <summary>
        /// 按已有查询条件构造: the same paging and a new list holding the source's items, so items
        /// added to the result leave the source as it is.
        /// </summary>
        public static SearchParameters BuildSearchParameters(SearchParameters source)
        {
            // The page size is copied here. CurrentPage and IsPaging are then taken from source,
            // because the core overload fixes the page at 1.
            var result = BuildSearchParameters(source.PageInfo.PageSize, source.QueryModel.Items.ToArray());
            result.PageInfo.CurrentPage = source.PageInfo.CurrentPage;
            result.PageInfo.IsPaging = source.PageInfo.IsPaging;
            return result;
        }

        /// <summary>
        /// 按条件构造查询条件: at most 9999 rows.
        /// </summary>
        public static SearchParameters BuildSearchParameters(params ConditionItem[] parameters)
        {
            return BuildSearchParameters(9999, parameters);
        }

        /// <summary>
        /// 按条件构造查询条件; isPaging false reads every matching row.
        /// </summary>
        public static SearchParameters BuildSearchParameters(bool isPaging, params ConditionItem[] parameters)
        {
            var result = BuildSearchParameters(parameters);
            // Only IsPaging changes; the page size stays 9999 and the page stays 1.
            result.PageInfo.IsPaging = isPaging;
            return result;
        }

        /// <summary>
        /// 按实体类构造查询条件
        /// </summary>
        /// <typeparam name="T">实体类</typeparam>
        /// <param name="model">实体类的实例</param>
        /// <returns>查询条件</returns>
        public static SearchParameters GetSearchParaByModel<T>(T model) where T : new()
        {
            // A null model gives empty parameters with default paging; otherwise the page size is
            // 9999.
            var result = new SearchParameters();
            if (model == null)
                return result;
            result.PageInfo.PageSize = 9999;
            foreach (var pro in typeof(T).GetProperties())
            {
                //不需要参与query的属性,前期为了方便把qty的属性设置为“*_qty”
                //不检查以Guid结的属性，加"Guid"名称的属性在LINQEx中无法解析
                //在Gundam里左右都填充一个N/A
                if (pro.Name.Contains("QTY") || pro.Name.Contains("GUID"))
                    continue;

                var value = pro.GetValue(model, null);
                if (value == null)
                    continue;

                //因为现在Gundam左右都补“N/A”临时过滤掉，如果其中有一个N/A是需要过滤的
                if (value.GetType() == typeof(decimal) || value.GetType() == typeof(decimal?))
                {
                    // A boxed decimal? is a plain decimal at run time, so this test matches every
                    // decimal value. A decimal is kept only when it is nonzero and its property
                    // name contains LINE_ID: LINE_ID 5 stays, while LINE_ID 0 and any other
                    // decimal, such as PRICE 9.5, are dropped.
                    if (decimal.Parse(value.ToString()) == 0 || !pro.Name.Contains("LINE_ID"))
                        continue;
                }

                // N/A text never becomes a condition here.
                if (value.ToString().Equals("N/A"))
                    continue;

                if (value.GetType() == typeof(decimal) || value.GetType() == typeof(decimal?))
                {
                    if (pro.Name.Contains("PRODUCE_DATE"))
                        result.QueryModel.Items.Add(new ConditionItem() { Field = pro.Name, Method = QueryMethod.GreaterThanOrEqualTo, Value = Convert.ToDateTime(value.ToString()) });

                    if (pro.Name.Contains("EXPIRE_DATE"))
                        result.QueryModel.Items.Add(new ConditionItem() { Field = pro.Name, Method = QueryMethod.LessThanOrEqualTo, Value = Convert.ToDateTime(value.ToString()) });
                }


                // Every value that gets this far becomes an EqualTo on its own property name,
                // compared as text.
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    result.QueryModel.Items.Add(new ConditionItem() { Field = pro.Name, Method = QueryMethod.EqualTo, Value = value.ToString() });
            }
            return result;
        }

        /// <summary>
        /// 按实体类构造查询条件
        /// </summary>
        /// <typeparam name="T">实体类</typeparam>
        /// <param name="model">实体类的实例</param>
        /// <returns>查询条件</returns>
        public static SearchParameters GetInvHoldSearchParaByModel<T>(T model) where T : new()
        {
            // Applies the same filters as GetSearchParaByModel, also skipping HOLD_UDF and
            // HOLD_REMARK properties. Values keep their own type, and property names are mapped to
            // fields as below.
            var result = new SearchParameters();
            if (model == null)
                return result;
            result.PageInfo.PageSize = 9999;
            foreach (var pro in typeof(T).GetProperties())
            {
                //不需要参与query的属性,前期为了方便把qty的属性设置为“*_qty”
                //不检查以Guid结的属性，加"Guid"名称的属性在LINQEx中无法解析
                //在Gundam里左右都填充一个N/A
                if (pro.Name.Contains("QTY") || pro.Name.Contains("GUID") || pro.Name.Contains("HOLD_UDF") || pro.Name.Contains("HOLD_REMARK"))
                    continue;
                var value = pro.GetValue(model, null);
                if (value == null)
                    continue;
                //因为现在Gundam左右都补“N/A”临时过滤掉，如果其中有一个N/A是需要过滤的
                if (value.GetType() == typeof(decimal) || value.GetType() == typeof(decimal?))
                {
                    if (decimal.Parse(value.ToString()) == 0 || !pro.Name.Contains("LINE_ID"))
                        continue;
                }
                if (value.ToString().Equals("N/A"))
                    continue;

                string proName = pro.Name;

                // BEGIN_X and END_X give inclusive bounds on X. Replace removes the prefix
                // wherever it appears in the name.
                if (proName.StartsWith("BEGIN_"))
                {
                    result.QueryModel.Items.Add(new ConditionItem() { Field = proName.Replace("BEGIN_", ""), Method = QueryMethod.GreaterThanOrEqualTo, Value = value });
                }
                else if (proName.StartsWith("END_"))
                {
                    result.QueryModel.Items.Add(new ConditionItem() { Field = proName.Replace("END_", ""), Method = QueryMethod.LessThanOrEqualTo, Value = value });
                }
                else if (proName.Equals("HOLD_TYPE") || proName.Equals("HOLD_REASON_SC") || proName.Equals("HOLD_REASON_DESCR"))
                {
                    // HOLD_REASON_SC and HOLD_REASON_DESCR add nothing. HOLD_TYPE becomes a
                    // quantity test instead of a text match: the UnHold enum name requires
                    // HOLD_QTY > 0, and any other value requires AVAILABLE_QTY > 0.
                    if (proName.Equals("HOLD_TYPE"))
                    {
                        if (value.Equals(nameof(TiplateStatusEnum.UnHold)))
                        {
                            result.QueryModel.Items.Add(new ConditionItem() { Field = nameof(InvHoldQueryDTO.HOLD_QTY), Method = QueryMethod.GreaterThan, Value = 0 });
                        }
                        else
                        {
                            result.QueryModel.Items.Add(new ConditionItem() { Field = nameof(InvHoldQueryDTO.AVAILABLE_QTY), Method = QueryMethod.GreaterThan, Value = 0 });
                        }
                    }
                }
                else
                {
                    // All remaining properties become an EqualTo with the value as it is.
                    result.QueryModel.Items.Add(new ConditionItem() { Field = proName, Method = QueryMethod.EqualTo, Value = value });
                }
            }
            return result;
        }


        #region 查询条件转化

        /// <summary>
        /// 把总查询条件查询包含的查询条件查询
        /// </summary>
        /// <param name="serachpara"></param>
        /// <returns></returns>
        public static SearchParameters GetSearchParaByType<T>(SearchParameters serachpara)
        {
            // The result shares the PageInfo object and the ConditionItem objects with the source,
            // so a change to either one shows in both.
            SearchParameters result = new SearchParameters();
            result.PageInfo = serachpara.PageInfo;
            var listproperty = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            // Items whose field is a property of T are copied while walking from the last item, so
            // they come out in reverse order.
            for (int i = serachpara.QueryModel.Items.Count - 1; i > -1; i--)
            {
                if (listproperty.FirstOrDefault(f => f.Name == serachpara.QueryModel.Items[i].Field) != null)
                {
                    result.QueryModel.Items.Add(serachpara.QueryModel.Items[i]);
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 线程是否已开启
        /// </summary>
        /// <returns>返回是否已开启</returns>
        public static bool IsEnableThread()
        {
            // Threading counts as on only when the configured warehouse thread count is above 1.
            return CacheMethod.GetWhThreadCount() > 1;
        }

        /// <summary>
        /// 执行线程池(推荐线程执行数与线程池设定最大为CPU数量或超过一下)
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="threadparams">执行参数;切片组装参数时可用List</param>
        /// <param name="IsList">是否为侧成片数据</param>
        /// <param name="threadCount">线程池设定最大数量,0则为看界面是否已置"WH_POOL_OR_THREAD_COUNT"默认为1,为1时为非线程</param>
        /// <returns>返回被切片的执行参数</returns>
        public static List<object> ThreadExecLimit<T>(List<object> threadparams, bool IsList = true, int threadCount = 0) where T : class
        {
            int totalCount = 1;
            // A positive threadCount overrides the configured count.
            int threadNum = threadCount > 0 ? threadCount : CacheMethod.GetWhThreadCount(); ;
            if (threadparams.Count > threadNum)
            {
                // Integer division puts any remainder into an extra, smaller batch. For example,
                // 10 items over 3 threads give totalCount 3 and batches of 3, 3, 3 and 1, which is
                // four batches. When there are no more items than threads, totalCount stays 1 and
                // each item is its own batch.
                totalCount = threadparams.Count / threadNum;
            }
            List<object> result = new List<object>();
            List<T> tempresult = new List<T>();
            int num = 0;
            for (int i = 0; i < threadparams.Count; i++)
            {
                if (num < totalCount)
                {
                    num++;
                    if (IsList)
                    {
                        // With IsList, each parameter is a List<T> whose items are merged into the
                        // batch, so totalCount counts lists, not items. Otherwise each parameter
                        // is cast to T and added on its own.
                        List<T> temp = threadparams[i] as List<T>;
                        tempresult.AddRange(temp);
                    }
                    else
                    {
                        T tempT = threadparams[i] as T;
                        tempresult.Add(tempT);
                    }
                }
                else
                {
                    // A full batch is stored and a new one is started with the current item, so
                    // num restarts at 1.
                    result.Add(tempresult);
                    if (IsList)
                    {
                        tempresult = new List<T>();
                        num = 1;
                        List<T> temp = threadparams[i] as List<T>;
                        tempresult.AddRange(temp);
                    }
                    else
                    {
                        tempresult = new List<T>();
                        num = 1;
                        T tempT = threadparams[i] as T;
                        tempresult.Add(tempT);
                    }
                }
            }
            // The last, partial batch is added only when it has items, so an empty input gives an
            // empty result. Each result element is a List<T> stored as object.
            if (tempresult.Count > 0)
            {
                result.Add(tempresult);
            }
            return result;
        }
    }
}
