/*
 * Fluent helpers build a SearchParameters query: conditions, paging and the API wrapper.
 * FetchAllData pages through any data source by rewriting CurrentPage on the same instance until a
 * short page comes back. GetSqlWhereWithGroup turns a QueryModel into a MySQL WHERE body;
 * ConvertMethodToSql renders each operator and EscapeSqlValue quotes each value.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common
{
    public static class SearchParametersExtension
    {
        /// <summary>
        /// A null searchParameters or QueryModel is created here, so callers must use the returned
        /// instance rather than the one they passed.
        /// </summary>
        public static SearchParameters AddQueryModel(this SearchParameters searchParameters, ConditionItem item, ConditionItemOptions option = ConditionItemOptions.Normal)
        {
            if (searchParameters == null)
            {
                searchParameters = new SearchParameters();
            }
            if (searchParameters.QueryModel == null)
            {
                searchParameters.QueryModel = new QueryModel();
            }
            bool t = true;
            switch (option)
            {
                case ConditionItemOptions.DoNotAddEmptyValue:
                    // Only a Value whose text is empty is skipped here; DoNotAddEmptyOrNullValue
                    // covers both null and empty.
                    if (item.Value.ToString() == "")
                    {
                        t = false;
                    }
                    break;
                case ConditionItemOptions.DoNotAddNullValue:
                    if (item.Value == null)
                    {
                        t = false;
                    }
                    break;
                case ConditionItemOptions.DoNotAddEmptyOrNullValue:
                    if (string.IsNullOrEmpty(item.Value?.ToString()))
                    {
                        t = false;
                    }
                    break;
                default:
                    break;
            }
            if (t == true)
            {
                searchParameters.QueryModel.Items.Add(item);
            }
            return searchParameters;
        }

        /// <summary>
        /// The callback fills a fresh item, which is then added with the Normal option, so it is
        /// never filtered out.
        /// </summary>
        public static SearchParameters AddQueryModel(this SearchParameters searchParameters, Action<ConditionItem> buildItemAction)
        {
            var item = new ConditionItem();
            buildItemAction.Invoke(item);
            return searchParameters.AddQueryModel(item);
        }

        /// <summary>
        /// A new PageInfo replaces any existing one, so an earlier CurrentPage or other paging
        /// settings are dropped.
        /// </summary>
        public static SearchParameters AddPageSize(this SearchParameters searchParameters, int pageSize = 50)
        {
            if (searchParameters == null)
            {
                searchParameters = new SearchParameters();
            }
            searchParameters.PageInfo = new PageInfo();
            searchParameters.PageInfo.PageSize = pageSize;
            return searchParameters;
        }

        public static SearchParameters AddPageInfo(this SearchParameters searchParameters, PageInfo pageInfo)
        {
            if (searchParameters == null)
            {
                searchParameters = new SearchParameters();
            }
            searchParameters.PageInfo = pageInfo;
            return searchParameters;
        }

        public static SearchParameters AddPageInfo(this SearchParameters searchParameters, Action<PageInfo> buildPageInfoAction)
        {
            // The callback edits the existing PageInfo in place, so PageInfo must already be set,
            // for example by AddPageSize.
            buildPageInfoAction.Invoke(searchParameters.PageInfo);
            return searchParameters;
        }

        public static ApiSearchParamsters ConvertToApi(this SearchParameters searchParameters)
        {
            // The wrapper holds the same SearchParameters instance, so later changes to its paging
            // are seen through the wrapper.
            return new ApiSearchParamsters()
            {
                Search = searchParameters
            };
        }

        /// <summary>
        /// 分页循环获取全部数据。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="getDataFunc"></param>
        /// <returns></returns>
        public static List<T> FetchAllData<T>(this SearchParameters searchParameters, Func<SearchParameters, IEnumerable<T>> getDataFunc)
        {
            // Paging always restarts at page 1 and stops at the first page shorter than PageSize.
            // With PageSize 50 and pages of 50, 50 and 12 rows, it makes three calls and returns
            // 112 rows. If the total is an exact multiple, one extra call returns 0 rows and ends
            // the loop. CurrentPage is left on the last page fetched.
            var resultList = new List<T>();
            searchParameters.PageInfo.CurrentPage = 1;
            while (true)
            {
                var data = getDataFunc.Invoke(searchParameters);
                resultList.AddRange(data);
                if (data.Count() < searchParameters.PageInfo.PageSize)
                    break;
                searchParameters.PageInfo.CurrentPage = searchParameters.PageInfo.CurrentPage + 1;
            }
            return resultList;
        }

        public static List<T> FetchAllDataForApi<T>(this SearchParameters searchParameters, Func<ApiSearchParamsters, IEnumerable<T>> getDataFunc)
        {
            return FetchAllData(searchParameters, (SearchParameters p) =>
            {
                // The lambda ignores p and wraps the captured searchParameters again. Since it is
                // the same object FetchAllData advances, each call sees the current page.
                return getDataFunc.Invoke(searchParameters.ConvertToApi());
            });
        }

        public static List<T> FetchAllData<T>(this ApiSearchParamsters searchParameters, Func<ApiSearchParamsters, IEnumerable<T>> getDataFunc)
        {
            return FetchAllData(searchParameters.Search, (SearchParameters p) =>
            {
                // The wrapper's Search is the instance being paged, so the same wrapper object is
                // passed on every call.
                return getDataFunc.Invoke(searchParameters);
            });
        }

        #region v to sql
        public static string GetSqlWhereWithGroup(this SearchParameters searchParameters)
        {
            return GetSqlWhereWithGroup(searchParameters.QueryModel);
        }

        /// <summary>
        /// Items without OrGroup are joined with AND. Items with OrGroup are bucketed by the text
        /// before its first comma, then split by the full OrGroup. Each split becomes an AND clause
        /// in parentheses, and the clauses of a bucket are joined with OR. Example: OrGroup
        /// "SHIPPING_ORDER_ID,O1" and "SHIPPING_ORDER_ID,O2" give ( (A AND B) OR (C AND D) ). No
        /// WHERE keyword is added, and an empty model gives an empty string.
        /// </summary>
        public static string GetSqlWhereWithGroup(this QueryModel queryModel)
        {
            var whereSql = new StringBuilder();
            var keyGroup = new Dictionary<string, List<ConditionItem>>();
            foreach (var senItem in queryModel.Items)
            {
                if (!string.IsNullOrEmpty(senItem.OrGroup))
                {
                    var or = senItem.OrGroup.Split(',')[0];
                    if (!keyGroup.ContainsKey(or))
                    {
                        keyGroup.Add(or, new List<ConditionItem>());
                    }
                    keyGroup[or].Add(senItem);
                    continue;
                }

                if (whereSql.Length > 0)
                {
                    whereSql.Append(" AND ");
                }
                // A Prefix such as "t" gives "t.FIELD = '…'"; without one, the bare field name is
                // used.
                whereSql.Append((string.IsNullOrEmpty(senItem.Prefix) ? "" : senItem.Prefix + ".") + senItem.Field + " " + ConvertMethodToSql(senItem.Method, senItem.Value));
            }

            foreach (var keys in keyGroup)
            {
                var sql = keys.Value.GroupBy(n => n.OrGroup);

                var resultList = new List<string>();
                foreach (var senItem in sql)
                {
                    resultList.Add(" (" + string.Join(" AND ", senItem.Select(senItem =>
                    {
                        return (string.IsNullOrEmpty(senItem.Prefix) ? "" : senItem.Prefix + ".") + senItem.Field + " " + ConvertMethodToSql(senItem.Method, senItem.Value);
                    })) + ") ");
                }

                if (whereSql.Length > 0)
                {
                    whereSql.Append(" AND ");
                }
                // Each OR bucket is ANDed with everything built so far, including earlier buckets.
                whereSql.Append(" (" + string.Join(" OR ", resultList) + ") ");
            }

            return whereSql.ToString();
        }
        #endregion

        /// <summary>
        /// 转mysql语句
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static string ConvertMethodToSql(QueryMethod method, object value)
        {
            // Every value is written as a quoted string literal, including numbers and dates.
            // Equal with a null value becomes "is null", and an unlisted method returns an empty
            // string.
            switch (method)
            {
                case QueryMethod.LeftLike:
                    // LeftLike matches anywhere ('%v%'), RightLike matches a prefix ('v%') and
                    // Like matches a suffix ('%v').
                    return $"like '%{EscapeSqlValue(value)}%'";
                case QueryMethod.CollectionContains:
                    // The value must be a string[]; each element is escaped and the elements are
                    // joined as 'a','b','c'.
                    return $"in ('{string.Join("','", (value as string[])?.Select(EscapeSqlValue))}')";
                case QueryMethod.NotLeftLike:
                    return $"not like '%{EscapeSqlValue(value)}%'";
                case QueryMethod.GreaterThan:
                    return $"> '{EscapeSqlValue(value)}'";
                case QueryMethod.GreaterThanOrEqual:
                    return $">= '{EscapeSqlValue(value)}'";
                case QueryMethod.Equal:
                    {
                        if (value != null)
                            return $"= '{EscapeSqlValue(value)}'";
                        else
                            return "is null";
                    }
                case QueryMethod.LessThan:
                    return $"< '{EscapeSqlValue(value)}'";
                case QueryMethod.LessThanOrEqual:
                    return $"<= '{EscapeSqlValue(value)}'";
                case QueryMethod.NotCollectionContains:
                    return $"not in  ('{string.Join("','", (value as string[])?.Select(EscapeSqlValue))}')";
                case QueryMethod.NotEqual:
                    return $"<> '{EscapeSqlValue(value)}'";
                case QueryMethod.RightLike:
                    return $"like '{EscapeSqlValue(value)}%'";
                case QueryMethod.Like:
                    return $"like '%{EscapeSqlValue(value)}'";
                default:
                    return "";
            }
        }

        /// <summary>
        /// 转义mysql字符串中的特殊字符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(object value)
        {
            // Backslashes are doubled and single quotes are doubled, so O'Brien\x becomes
            // O''Brien\\x. A null value yields null, which the interpolation writes as nothing.
            return value?.ToString()?.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
