/*
 * Adds helpers to CrudRepositoryBase that reach its private EF Core DbContext through reflection
 * and then run raw SQL, provider checks, key lookups and LINQ over that context. Every helper goes
 * through GetContent, so all of them share the repository's own context and change tracker. The
 * batched helpers split a long id list with BatchProcess and call exp once per chunk to build a
 * predicate for that chunk alone. They merge the per-chunk results into a list, a distinct list,
 * an early true, or a running sum. Search chooses between the repository's paging path and an
 * unpaged filter.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility.ExpressionUtil;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Reflection;
using Dapper;
using System.Dynamic;

namespace SCM.WMS7.Service
{
    public static class CrudRepositoryBaseExtension
    {
        /// <summary>
        /// 重新加载
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="t"></param>
        public static void Reload<T>(this CrudRepositoryBase cr, T t) where T : class, new()
        {
            // Entry(t).Reload() overwrites t's properties with the current database row and
            // discards any unsaved edits on t. t must be an entity type in this context's model.
            var context = GetContent(cr);
            context.Entry<T>(t).Reload();
        }
        /// <summary>
        /// 查询第一行结果集
        /// </summary>
        /// <param name="cr"></param>
        public static T First<T>(this CrudRepositoryBase cr) where T : class, new()
        {
            var context = GetContent(cr);
            // No ordering is applied, so the database decides which row comes back. An empty table
            // yields null.
            return context.Set<T>().FirstOrDefault();
        }

        static DbContext GetContent(CrudRepositoryBase cr)
        {
            // Reads the non-public instance field named Context declared on CrudRepositoryBase. If
            // no such field exists, GetField returns null and GetValue throws. If the field holds
            // something other than a DbContext, the as cast gives null and callers fail on first
            // use.
            return typeof(CrudRepositoryBase).GetField("Context", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cr) as DbContext;
        }
        /// <summary>
        /// 执行查询 返回值为值类型结果集
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static List<T> SqlQueryOneColumn<T>(this CrudRepositoryBase cr, string sql, params object[] parameters) where T:struct
        {
            // Runs sql with parameters on the repository's own context and materialises every row
            // into a list at once. T is limited to value types, matching the one-column result
            // this helper expects.
            return GetContent(cr).Database.SqlQuery<T>(sql, parameters).ToList();
        }
        
        /// <summary>
        /// 原生sql查询，返回值类型string
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static List<string> SqlQuery(this CrudRepositoryBase cr, string sql, params object[] parameters)
        {
            // Same as SqlQueryOneColumn but fixed to string, which the struct-constrained
            // overloads cannot accept.
            return GetContent(cr).Database.SqlQuery<string>(sql, parameters).ToList();
        }
        /// <summary>
        /// 原生SQL查询，返回值可用类型使用结果集
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static List<T> SqlQuery<T>(this CrudRepositoryBase cr, string sql, params object[] parameters) where T:struct
        {
            // Behaves the same as SqlQueryOneColumn; SqlCount calls this overload.
            return GetContent(cr).Database.SqlQuery<T>(sql, parameters).ToList();
        }
        /// <summary>
        /// 原生sql 查询数量
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static int SqlCount(this CrudRepositoryBase cr, string sql, params object[] parameters)
        {
            // Expects sql to return one numeric value such as a COUNT. A result of [42] returns
            // 42, and no rows returns 0 instead of letting First throw.
            var result = SqlQuery<int>(cr, sql, parameters);
            if (result == null || result.Count == 0) return 0;
            return Convert.ToInt32(result.First());
        }
        /// <summary>
        /// 是否为Mysql数据库
        /// </summary>
        /// <param name="cr"></param>
        /// <returns></returns>
        public static bool IsMySql(this CrudRepositoryBase cr)
        {
            // Asks the provider configured on this context. A context has a single provider, so at
            // most one of the three provider checks is true.
            return GetContent(cr).Database.IsMySql();
        }
        /// <summary>
        /// 是否为SQLServer数据库
        /// </summary>
        /// <param name="cr"></param>
        /// <returns></returns>
        public static bool IsSqlServer(this CrudRepositoryBase cr)
        {
            return GetContent(cr).Database.IsSqlServer();
        }
        /// <summary>
        /// 是否为Oracle数据库
        /// </summary>
        /// <param name="cr"></param>
        /// <returns></returns>
        public static bool IsOracle(this CrudRepositoryBase cr)
        {
            return GetContent(cr).Database.IsOracle();
        }

        /// <summary>
        /// 获取实体主键
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<string> GetFindPrimaryKey(this CrudRepositoryBase cr, Type type)
        {
            // Names come back in key order, so a composite key yields several entries.
            // FindEntityType returns null for a type not mapped in this context, and the chained
            // call then throws.
            return GetContent(cr).Model.FindEntityType(type).FindPrimaryKey().Properties.Select(s => s.Name).ToList();
        }

        /// <summary>
        /// 根据条件查询结果，采用分页的形式进行查询，最后返回合并后的结果集
        /// </summary>
        /// <typeparam name="T">泛型参数，必须为实体</typeparam>
        /// <param name="cr"></param>
        /// <param name="exp">表达式，此表达式的参数为一个ids集合，对应sql中的列表查询。
        /// <example cref="exp">
        /// 该表达式中使用del.DELIVER_CODE_H.Contains(n)对集合进行判断， 例如传入(ids)=>del.DELIVER_CODE_H.Contains(n)
        /// <see cref="List{T}.Contains(T)"/>对指定元素是否存在
        ///  </example>
        /// <param name="ids">数据集合</param>
        /// <param name="pageSize">每页查询数量，默认1000</param>
        /// <param name="isNoTracking">是否为NoTracking模式查询，使其不不写入上下文</param>
        /// <returns></returns>
        public static List<T> GetByQuery<T>(this CrudRepositoryBase cr, Func<List<string>, Expression<Func<T, bool>>> exp, IEnumerable<string> ids, int pageSize = 1000, bool isNoTracking = false) where T : class, new()
        {
            List<T> lst = new List<T>();
            // Chunks ids so each generated query carries a bounded list. If BatchProcess slices in
            // order by pageSize, 2,500 ids with the default 1000 give three queries of 1000, 1000
            // and 500 ids.
            var bitPro = new BatchProcess<string>(ids, pageSize);
            while (!bitPro.IsProcessEnd)
            {
                var dataPro = bitPro.GetProcessData();
                // exp is called again for every chunk, so the predicate it returns must use only
                // that chunk's list. Results are appended in chunk order, and a row matched by
                // more than one chunk appears more than once.
                lst.AddRange(cr.GetByQuery<T>(exp(dataPro), true, isNoTracking));
            }
            return lst;
        }
        /// <summary>
        /// 根据条件查询结果，采用分页的形式进行查询，最后返回合并后的结果集
        /// </summary>
        /// <typeparam name="T">泛型参数，必须为实体</typeparam>
        /// <param name="cr"></param>
        /// <param name="exp">表达式，此表达式的参数为一个ids集合，对应sql中的列表查询。
        /// <example cref="exp">
        /// 该表达式中使用del.DELIVER_CODE_H.Contains(n)对集合进行判断， 例如传入(ids)=>del.DELIVER_CODE_H.Contains(n)
        /// <see cref="List{T}.Contains(T)"/>对指定元素是否存在
        ///  </example>
        /// <param name="ids">数据集合</param>
        /// <param name="pageSize">每页查询数量，默认1000</param>
        /// <param name="isNoTracking">是否为NoTracking模式查询，使其不不写入上下文</param>
        /// <returns></returns>
        public static List<string> GetDistinctByQuery<T>(this CrudRepositoryBase cr, Func<List<string>, Expression<Func<T, bool>>> exp, Expression<Func<T, string>> distinctExp, IEnumerable<string> ids, int pageSize = 1000, bool isNoTracking = false) where T : class, new()
        {
            List<string> lst = new List<string>();
            var bitPro = new BatchProcess<string>(ids, pageSize);
            while (!bitPro.IsProcessEnd)
            {
                var dataPro = bitPro.GetProcessData();
                // Projection and Distinct run in the database for each chunk, but the same value
                // can still come back from several chunks.
                lst.AddRange(cr.GetQueryableByQuery<T>(exp(dataPro),false).Select(distinctExp).Distinct().ToList());
            }
            // The final Distinct removes values repeated across chunks, keeping each value at its
            // first appearance.
            return lst.Distinct().ToList();
        }
        /// <summary>
        /// 根据条件查询结果，采用分页的形式进行查询，是否存在任意数据
        /// </summary>
        /// <typeparam name="T">泛型参数，必须为实体</typeparam>
        /// <param name="cr"></param>
        /// <param name="exp">表达式，此表达式的参数为一个ids集合，对应sql中的列表查询。
        /// <example cref="exp">
        /// 该表达式中使用del.DELIVER_CODE_H.Contains(n)对集合进行判断， 例如传入(ids)=>del.DELIVER_CODE_H.Contains(n)
        /// <see cref="List{T}.Contains(T)"/>对指定元素是否存在
        ///  </example>
        /// <param name="ids">数据集合</param>
        /// <param name="pageSize">每页查询数量，默认1000</param>
        /// <param name="isNoTracking">是否为NoTracking模式查询，使其不不写入上下文</param>
        /// <returns></returns>
        public static bool Any<T>(this CrudRepositoryBase cr, Func<List<string>, Expression<Func<T, bool>>> exp, IEnumerable<string> ids, int pageSize = 1000, bool isNoTracking = false) where T : class, new()
        {
            var bitPro = new BatchProcess<string>(ids, pageSize);
            while (!bitPro.IsProcessEnd)
            {
                var dataPro = bitPro.GetProcessData();
                // Get returns one matching entity or null. The loop stops at the first chunk with
                // a match, so later chunks are never queried, and false is returned only after
                // every chunk comes back empty.
                var t = cr.Get(exp(dataPro),false);
                if (t != null) return true;
            }
            return false;
        }
        /// <summary>
        /// 根据查询条件进行查询，以当前页的数量为集合中元素数量，根据ids集合，进行多次查询，直至运算完毕
        /// </summary>
        /// <typeparam name="T">泛型参数，必须为实体</typeparam>
        /// <param name="cr"></param>
        /// <param name="exp">表达式，此表达式的参数为一个ids集合，对应sql中的列表查询。
        /// <example cref="exp">
        /// 该表达式中使用del.DELIVER_CODE_H.Contains(n)对集合进行判断， 例如传入(ids)=>del.DELIVER_CODE_H.Contains(n)
        /// <see cref="List{T}.Contains(T)"/>对指定元素是否存在
        ///  </example>
        /// <param name="sumExp">具体求和的字段，<example cref="exp">使用形式为(n)=>n.MONTH_RENT_CHARGE </example></param>
        /// <param name="ids">条件集合</param>
        /// <param name="pageSize">每页查询数量</param>
        /// <param name="isNoTracking">是否为NoTracking模式查询，使其不不写入上下文</param>
        /// <returns></returns>
        public static decimal Sum<T>(this CrudRepositoryBase cr, Func<List<string>, Expression<Func<T, bool>>> exp, Expression<Func<T, decimal?>> sumExp, IEnumerable<string> ids, int pageSize = 1000, bool isNoTracking = false) where T : class, new()
        {
            var bitPro = new BatchProcess<string>(ids, pageSize);
            decimal d = default(decimal);
            while (!bitPro.IsProcessEnd)
            {
                var dataPro = bitPro.GetProcessData();
                // Summing a nullable column gives null when a chunk has no rows or only nulls, and
                // GetValueOrDefault turns that into 0. Chunk sums of 120.5, null and 30 give
                // 150.5.
                d = d + cr.GetQueryableByQuery<T>(exp(dataPro),false).Sum(sumExp).GetValueOrDefault();
            }
            return d;
        }
        /// <summary>
        /// 根据search条件进行查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public static IQueryable<T> Search<T>(this CrudRepositoryBase cr, SearchParameters search) where T : class, new()
        {
            // Uses the repository's paging path when search is null, PageInfo is null, or IsPaging
            // is true. Only when PageInfo is present and IsPaging is anything but true is the
            // whole set filtered by QueryModel with no paging.
            if (search == null || search.PageInfo == null || search.PageInfo.IsPaging is true) return cr.GetByPage<T>(search);
            else return GetContent(cr).Set<T>().Where(search.QueryModel);
                
        }

        /// <summary>
        /// 获取实体的查询对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        /// <returns></returns>
        public static IQueryable<T> GetQueryableByQuery<T>(this CrudRepositoryBase cr) where T : class, new()
        {
            // Returns the DbSet itself with no filter, so nothing runs until the caller adds to
            // the query and enumerates it.
            return GetContent(cr).Set<T>();
        }

        /// <summary>
        /// 根据search条件进行查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public static IQueryable<T> GetQueryableByQuery<T>(this CrudRepositoryBase cr, SearchParameters search) where T : class, new()
        {
            // Unlike Search, search is not checked for null here, so a null search throws. The
            // QueryModel filter is applied without any paging.
            return GetContent(cr).Set<T>().Where(search.QueryModel);
        }


        /// <summary>
        /// 删除所有数据，清空表
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cr"></param>
        public static void DeleteAll<T>(this CrudRepositoryBase cr) where T : class, new()
        {
            // A predicate that is always true makes BatchDelete target every row of T's table.
            cr.BatchDelete<T>(n => true);
        }

    }
}
