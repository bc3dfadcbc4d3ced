// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: the shared EF Core and Dapper work behind its repositories.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Data;
    using global::System.Data.Common;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Text;
    using global::System.Text.RegularExpressions;
    using global::System.Threading.Tasks;
    using global::Dapper;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.Storage;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    /// <summary>
    /// Queries and saves of the repositories. Adds, updates and removes are only tracked by the
    /// context and reach the database at UnitOfWork.Commit (SaveChanges); SQL commands run at
    /// once, inside the context's current transaction when there is one.
    /// </summary>
    internal static class RepositoryCore
    {
        internal const int InBatchSize = 1000;

        internal static DbContext Require(DbContext context)
        {
            if (context == null)
            {
                throw new InvalidOperationException("The repository has no DbContext: its IDbContextFactory gave none.");
            }
            return context;
        }

        internal static IQueryable<T> Query<T>(DbContext context, bool isNoTracking) where T : class
        {
            IQueryable<T> q = Require(context).Set<T>();
            return isNoTracking ? q.AsNoTracking() : q;
        }

        internal static IQueryable<T> OrderByKey<T>(DbContext context, IQueryable<T> query) where T : class
        {
            var key = context.Model.FindEntityType(typeof(T))?.FindPrimaryKey();
            if (key == null)
            {
                return query;
            }
            bool first = true;
            foreach (var p in key.Properties)
            {
                if (p.PropertyInfo == null) continue;
                var param = Expression.Parameter(typeof(T), "x");
                var lambda = Expression.Lambda(Expression.Property(param, p.PropertyInfo), param);
                var call = Expression.Call(typeof(Queryable), first ? nameof(Queryable.OrderBy) : nameof(Queryable.ThenBy),
                    new[] { typeof(T), p.PropertyInfo.PropertyType }, query.Expression, Expression.Quote(lambda));
                query = query.Provider.CreateQuery<T>(call);
                first = false;
            }
            return query;
        }

        internal static T Find<T>(DbContext context, object[] keyValues) where T : class
        {
            if (keyValues == null || keyValues.Length == 0 || keyValues.Any(k => k == null))
            {
                return null;
            }
            return Require(context).Set<T>().Find(NormalizeKeys<T>(context, keyValues));
        }

        internal static async Task<T> FindAsync<T>(DbContext context, object[] keyValues) where T : class
        {
            if (keyValues == null || keyValues.Length == 0 || keyValues.Any(k => k == null))
            {
                return null;
            }
            return await Require(context).Set<T>().FindAsync(NormalizeKeys<T>(context, keyValues));
        }

        /// <summary>Converts key values to the key property types (a string "1" for a decimal key).</summary>
        private static object[] NormalizeKeys<T>(DbContext context, object[] keyValues)
        {
            var key = context.Model.FindEntityType(typeof(T))?.FindPrimaryKey();
            if (key == null || key.Properties.Count != keyValues.Length)
            {
                return keyValues;
            }
            var result = new object[keyValues.Length];
            for (int i = 0; i < keyValues.Length; i++)
            {
                var type = key.Properties[i].ClrType;
                result[i] = QueryableSearcher.TryConvert(keyValues[i], type, out var v) ? v : keyValues[i];
            }
            return result;
        }

        internal static List<T> GetByIDs<T, TKey>(DbContext context, Expression<Func<T, TKey>> keySelector, IEnumerable<TKey> ids, bool isNoTracking) where T : class
        {
            var result = new List<T>();
            if (ids == null) return result;
            var all = ids.Where(i => i != null).Distinct().ToList();
            for (int i = 0; i < all.Count; i += InBatchSize)
            {
                var batch = all.Skip(i).Take(InBatchSize).ToList();
                result.AddRange(Query<T>(context, isNoTracking).Where(InPredicate(keySelector, batch)).ToList());
            }
            return result;
        }

        internal static async Task<List<T>> GetByIDsAsync<T, TKey>(DbContext context, Expression<Func<T, TKey>> keySelector, IEnumerable<TKey> ids, bool isNoTracking) where T : class
        {
            var result = new List<T>();
            if (ids == null) return result;
            var all = ids.Where(i => i != null).Distinct().ToList();
            for (int i = 0; i < all.Count; i += InBatchSize)
            {
                var batch = all.Skip(i).Take(InBatchSize).ToList();
                result.AddRange(await Query<T>(context, isNoTracking).Where(InPredicate(keySelector, batch)).ToListAsync());
            }
            return result;
        }

        private static Expression<Func<T, bool>> InPredicate<T, TKey>(Expression<Func<T, TKey>> keySelector, List<TKey> values)
        {
            var contains = typeof(Enumerable).GetMethods()
                .First(m => m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(TKey));
            Expression<Func<List<TKey>>> holder = () => values;
            var body = Expression.Call(contains, holder.Body, keySelector.Body);
            return Expression.Lambda<Func<T, bool>>(body, keySelector.Parameters);
        }

        internal static IQueryable<T> Filtered<T>(DbContext context, Expression<Func<T, bool>> exp, bool isNoTracking) where T : class
        {
            var q = Query<T>(context, isNoTracking);
            return exp == null ? q : q.Where(exp);
        }

        internal static void Add<T>(DbContext context, T entity) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            Require(context).Set<T>().Add(entity);
        }

        internal static void AddRange<T>(DbContext context, IEnumerable<T> entities) where T : class
        {
            if (entities == null) return;
            Require(context).Set<T>().AddRange(entities.Where(e => e != null));
        }

        /// <summary>
        /// Marks the entity changed: a tracked entity keeps its own change tracking (only the
        /// changed columns are written); a detached one is attached as modified.
        /// </summary>
        internal static void Update<T>(DbContext context, T entity) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            var entry = Require(context).Entry(entity);
            switch (entry.State)
            {
                case EntityState.Detached:
                    {
                        // A copy of a tracked entity (same key) is written onto the tracked one.
                        var tracked = TrackedCopy(context, entity);
                        if (tracked != null)
                        {
                            tracked.CurrentValues.SetValues(entity);
                            break;
                        }
                        context.Set<T>().Update(entity);
                        break;
                    }
                case EntityState.Added:
                case EntityState.Modified:
                    break;
                default:
                    entry.DetectChanges();
                    break;
            }
        }

        /// <summary>The tracked instance with the same key as a detached entity, or null.</summary>
        private static Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<T> TrackedCopy<T>(DbContext context, T entity) where T : class
        {
            var key = context.Model.FindEntityType(typeof(T))?.FindPrimaryKey();
            if (key == null || !key.Properties.All(p => p.PropertyInfo != null)) return null;
            var values = key.Properties.Select(p => p.PropertyInfo.GetValue(entity)).ToArray();
            if (values.Any(v => v == null)) return null;
            return context.Set<T>().Local.FindEntryUntyped(values);
        }

        internal static void Remove<T>(DbContext context, T entity) where T : class
        {
            if (entity == null) return;
            var entry = Require(context).Entry(entity);
            if (entry.State == EntityState.Detached)
            {
                // A copy of a tracked entity deletes the tracked one.
                var tracked = TrackedCopy(context, entity);
                if (tracked != null) entry = tracked;
            }
            if (entry.State == EntityState.Added)
            {
                // Never saved: forgetting it is the delete.
                entry.State = EntityState.Detached;
                return;
            }
            context.Set<T>().Remove(entry.Entity);
        }

        internal static int RemoveWhere<T>(DbContext context, Expression<Func<T, bool>> exp) where T : class
        {
            var list = Filtered(context, exp, false).ToList();
            foreach (var e in list) Remove(context, e);
            return list.Count;
        }

        internal static void ReloadAll(DbContext context)
        {
            foreach (var entry in Require(context).ChangeTracker.Entries().ToArray())
            {
                if (entry.State == EntityState.Added)
                {
                    entry.State = EntityState.Detached;
                }
                else if (entry.State != EntityState.Detached)
                {
                    entry.Reload();
                }
            }
        }

        // ---- paging ----

        internal static IQueryable<T> Page<T>(IQueryable<T> query, PageInfo pageInfo, out int count, bool isGetTotalCount)
        {
            count = 0;
            if (pageInfo == null)
            {
                count = isGetTotalCount ? query.Count() : 0;
                return query;
            }
            if (isGetTotalCount)
            {
                count = query.Count();
                pageInfo.TotalCount = count;
            }
            query = QueryableSearcher.ApplySort(query, pageInfo.SortField, pageInfo.SortDirection);
            if (pageInfo.IsPaging && pageInfo.PageSize > 0)
            {
                int skip = pageInfo.EffectiveSkip;
                if (skip > 0) query = query.Skip(skip);
                if (pageInfo.PageSize < int.MaxValue) query = query.Take(pageInfo.PageSize);
            }
            return query;
        }

        internal static IQueryable<T> BySearch<T>(DbContext context, SearchParameters search, string sqlWhere, bool isNoTracking) where T : class
        {
            IQueryable<T> q;
            if (!string.IsNullOrWhiteSpace(sqlWhere))
            {
                var entityType = Require(context).Model.FindEntityType(typeof(T));
                var table = entityType?.GetViewName() ?? entityType?.GetTableName() ?? typeof(T).Name;
                // The condition may come as "AND ...", "WHERE ..." or bare.
                var where = Regex.Replace(sqlWhere, @"^\s*(AND|WHERE)\b", string.Empty, RegexOptions.IgnoreCase).Trim();
                if (where.Length == 0) where = "1 = 1";
                // The condition is SQL text made by the caller; braces are doubled because
                // FromSqlRaw reads {n} as parameter places.
                var sql = $"SELECT * FROM `{table}` WHERE {where.Replace("{", "{{").Replace("}", "}}")}";
                q = context.Set<T>().FromSqlRaw(sql);
                if (isNoTracking) q = q.AsNoTracking();
            }
            else
            {
                q = Query<T>(context, isNoTracking);
            }
            if (search == null)
            {
                return q;
            }
            q = q.Where(search.QueryModel);
            var page = search.PageInfo;
            if (page == null)
            {
                return q;
            }
            return Page(q, page, out _, page.IsGetTotalCount && page.IsPaging);
        }

        // ---- SQL ----

        internal static DbConnection OpenConnection(DbContext context)
        {
            var conn = Require(context).Database.GetDbConnection();
            if (conn.State != ConnectionState.Open)
            {
                context.Database.OpenConnection();
            }
            return conn;
        }

        internal static IDbTransaction CurrentTransaction(DbContext context)
        {
            return context.Database.CurrentTransaction?.GetDbTransaction();
        }

        // A place written inside quotes ('{0}', string.Format habit) stands for the whole literal.
        private static readonly Regex Place = new Regex(@"'\{(\d+)\}'|\{(\d+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Reads the parameters of a SQL text: EF style places {0},{1}.. with positional values
        /// (a collection value becomes a list of parameters for IN), or one object whose
        /// properties (or dictionary entries) are the @names of the text, Dapper style.
        /// </summary>
        internal static (string sql, object param) Bind(string sql, object[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return (sql, null);
            }
            if (parameters.Length == 1 && IsParameterObject(parameters[0]) && !Place.IsMatch(sql))
            {
                return (sql, parameters[0]);
            }
            var dp = new DynamicParameters();
            foreach (var p in parameters.OfType<DbParameter>())
            {
                dp.Add(p.ParameterName.TrimStart('@', ':', '?'), p.Value == DBNull.Value ? null : p.Value, p.DbType, p.Direction);
            }
            var positional = parameters.Where(p => !(p is DbParameter)).ToArray();
            if (positional.Length == 0)
            {
                return (sql, dp);
            }
            string text = Place.Replace(sql, m =>
            {
                int i = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (i >= positional.Length) return m.Value;
                var v = positional[i];
                if (QueryableSearcher.IsListValue(v))
                {
                    var names = new List<string>();
                    int j = 0;
                    foreach (var item in (IEnumerable)v)
                    {
                        var n = $"p{i}_{j++}";
                        dp.Add(n, item);
                        names.Add("@" + n);
                    }
                    return names.Count == 0 ? "NULL" : string.Join(",", names);
                }
                dp.Add("p" + i, v is global::System.Enum e ? Convert.ToInt64(e, CultureInfo.InvariantCulture) : v);
                return "@p" + i;
            });
            // As EF's raw SQL, the values are also parameters @p0, @p1 ... that the text may name itself.
            for (int i = 0; i < positional.Length; i++)
            {
                if (!dp.ParameterNames.Contains("p" + i) && Regex.IsMatch(text, @"@p" + i + @"(?!\d)"))
                {
                    dp.Add("p" + i, positional[i] is global::System.Enum e ? Convert.ToInt64(e, CultureInfo.InvariantCulture) : positional[i]);
                }
            }
            return (text, dp);
        }

        private static bool IsParameterObject(object o)
        {
            if (o == null || o is string || o is DbParameter) return false;
            var t = o.GetType();
            if (t.IsPrimitive || t.IsEnum || o is decimal || o is DateTime || o is DateTimeOffset || o is Guid || o is TimeSpan) return false;
            if (o is IDictionary<string, object> || o is SqlMapper.IDynamicParameters) return true;
            if (o is IEnumerable) return false;
            return true;
        }

        internal static int Execute(DbContext context, string sql, object[] parameters)
        {
            if (string.IsNullOrWhiteSpace(sql)) return 0;
            var (text, param) = Bind(sql, parameters);
            var conn = OpenConnection(context);
            return conn.Execute(text, param, CurrentTransaction(context), context.Database.GetCommandTimeout());
        }

        internal static List<T> Query<T>(DbContext context, string sql, object[] parameters)
        {
            var (text, param) = Bind(sql, parameters);
            var conn = OpenConnection(context);
            return conn.Query<T>(text, param, CurrentTransaction(context), true, context.Database.GetCommandTimeout()).ToList();
        }

        internal static async Task<List<T>> QueryAsync<T>(DbContext context, string sql, object param)
        {
            var (text, p) = param == null ? (sql, (object)null) : Bind(sql, new[] { param });
            var conn = OpenConnection(context);
            var rows = await conn.QueryAsync<T>(text, p, CurrentTransaction(context), context.Database.GetCommandTimeout());
            return rows.ToList();
        }

        internal static object Scalar(DbContext context, string sql, object[] parameters)
        {
            var (text, param) = Bind(sql, parameters);
            var conn = OpenConnection(context);
            return conn.ExecuteScalar(text, param, CurrentTransaction(context), context.Database.GetCommandTimeout());
        }

        internal static DataTable Table(DbContext context, string sql, object[] parameters)
        {
            var (text, param) = Bind(sql, parameters);
            var conn = OpenConnection(context);
            var table = new DataTable();
            using (var reader = conn.ExecuteReader(text, param, CurrentTransaction(context), context.Database.GetCommandTimeout()))
            {
                table.Load(reader);
            }
            return table;
        }

        internal static List<T> Procedure<T>(DbContext context, string name, object param)
        {
            var conn = OpenConnection(context);
            return conn.Query<T>(name, param, CurrentTransaction(context), true, context.Database.GetCommandTimeout(), CommandType.StoredProcedure).ToList();
        }
    }
}
