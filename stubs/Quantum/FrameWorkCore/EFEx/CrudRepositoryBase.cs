// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Data;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Threading.Tasks;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.EntityFrameworkCore.Storage;
    using global::System.Reflection;
    using global::Quantum.Framework;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    /// <summary>
    /// Repository over every entity type of the context (the type is the method's type argument).
    /// Insert, Update and Delete are tracked by the context and saved by UnitOfWork.Commit, which
    /// shares this context through the scope's IDbContextFactory; SQL commands run at once.
    /// </summary>
    public class CrudRepositoryBase
    {
        /// <summary>The context of the repository (read by name through reflection in src/).</summary>
        protected DbContext Context;

        private readonly IDbContextFactory factory;

        /// <summary>A repository over the context of the current work context's scope.</summary>
        public CrudRepositoryBase()
        {
            Context = AmbientDbContextFactory.Current()?.GetDBContext();
        }

        public CrudRepositoryBase(IDbContextFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            Context = factory.GetDBContext();
        }

        /// <summary>A repository over the context of the unit of work.</summary>
        public CrudRepositoryBase(IUnitOfWork unitOfWork)
        {
            Context = (unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork))).DbContext;
        }

        internal CrudRepositoryBase(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        private object unitOfWorkOfContext;

        /// <summary>
        /// The unit of work over this repository's context: a UnitOfWork&lt;TContext&gt; of the context's own type
        /// (typed dynamic here, as the stand-in does not know the application's context type).
        /// </summary>
        public dynamic unitOfWork
        {
            get
            {
                if (unitOfWorkOfContext == null)
                {
                    var ctx = Ctx;
                    unitOfWorkOfContext = Activator.CreateInstance(typeof(UnitOfWork<>).MakeGenericType(ctx.GetType()), ctx);
                }
                return unitOfWorkOfContext;
            }
        }

        private DbContext Ctx
        {
            get
            {
                if (Context == null)
                {
                    Context = (factory ?? AmbientDbContextFactory.Current())?.GetDBContext();
                }
                return RepositoryCore.Require(Context);
            }
        }

        // ---------- by key ----------

        public T GetByID<T>(params object[] keyValue) where T : class
        {
            return RepositoryCore.Find<T>(Ctx, keyValue);
        }

        public Task<T> GetByIDAsync<T>(params object[] keyValue) where T : class
        {
            return RepositoryCore.FindAsync<T>(Ctx, keyValue);
        }

        public T FindByID<T>(params object[] keyValue) where T : class
        {
            return RepositoryCore.Find<T>(Ctx, keyValue);
        }

        public T GetByKey<T>(params object[] keyValue) where T : class
        {
            return RepositoryCore.Find<T>(Ctx, keyValue);
        }

        /// <summary>The entities whose key property is one of ids (queried 1000 ids at a time).</summary>
        public List<T> GetByIDs<T>(Expression<Func<T, string>> propertyExp, IEnumerable<string> ids, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.GetByIDs(Ctx, propertyExp, ids, isNoTracking);
        }

        /// <summary>The entities whose key property (of any type) is one of ids.</summary>
        public List<T> GetByIDs<T, TKey>(Expression<Func<T, TKey>> propertyExp, IEnumerable<TKey> ids, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.GetByIDs(Ctx, propertyExp, ids, isNoTracking);
        }

        public Task<List<T>> GetByIDsAsync<T>(Expression<Func<T, string>> propertyExp, IEnumerable<string> ids, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.GetByIDsAsync(Ctx, propertyExp, ids, isNoTracking);
        }

        // ---------- by condition ----------

        /// <summary>
        /// The entities matching exp. isContainEntityTypeKey orders them by the entity key, so
        /// that repeated reads come back in the same order. isTrack, when given, says whether the
        /// context tracks them (it then stands for !isNoTracking). enableNoLock reads outside an open
        /// transaction at READ UNCOMMITTED (SQL NOLOCK). withoutTracking or asNoTracking, when given, stands for isNoTracking.
        /// </summary>
        public List<T> GetByQuery<T>(Expression<Func<T, bool>> exp, bool isContainEntityTypeKey = true, bool isNoTracking = false, bool? isTrack = null, bool enableNoLock = false, bool? withoutTracking = null, bool? asNoTracking = null) where T : class
        {
            if (withoutTracking.HasValue) isNoTracking = withoutTracking.Value;
            if (asNoTracking.HasValue) isNoTracking = asNoTracking.Value;
            if (enableNoLock && Ctx.Database.CurrentTransaction == null)
                using (Ctx.Database.BeginTransaction(IsolationLevel.ReadUncommitted)) return GetByQuery(exp, isContainEntityTypeKey, isNoTracking, isTrack);
            if (isTrack.HasValue) isNoTracking = !isTrack.Value;
            var q = RepositoryCore.Filtered(Ctx, exp, isNoTracking);
            if (isContainEntityTypeKey) q = RepositoryCore.OrderByKey(Ctx, q);
            return q.ToList();
        }

        public Task<List<T>> GetByQueryAsync<T>(Expression<Func<T, bool>> exp, bool isContainEntityTypeKey = true, bool isNoTracking = false, global::System.Threading.CancellationToken cancellationToken = default) where T : class
        {
            var q = RepositoryCore.Filtered(Ctx, exp, isNoTracking);
            if (isContainEntityTypeKey) q = RepositoryCore.OrderByKey(Ctx, q);
            return q.ToListAsync(cancellationToken);
        }

        /// <summary>The entities matching exp, read without tracking.</summary>
        public List<T> GetByQueryN<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, true).ToList();
        }

        public List<T> Query<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, false).ToList();
        }

        public List<T> FindEntities<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, false).ToList();
        }

        public List<T> GetList<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, false).ToList();
        }

        public List<T> GetByWhere<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, false).ToList();
        }

        public List<T> GetAll<T>() where T : class
        {
            return RepositoryCore.Query<T>(Ctx, false).ToList();
        }

        public IQueryable<T> GetQueryableByQuery<T>() where T : class
        {
            return RepositoryCore.Query<T>(Ctx, false);
        }

        public IQueryable<T> GetQueryableByQuery<T>(Expression<Func<T, bool>> exp, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking);
        }

        public IQueryable<T> GetQueryableByQuery<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            return RepositoryCore.Filtered(Ctx, predicate, false);
        }

        public IQueryable<TResult> GetQueryableByQuery<T, TResult>(Expression<Func<T, bool>> exp, Expression<Func<T, TResult>> selector) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, true).Select(selector);
        }

        /// <summary>The rows of T that meet the query model's conditions, projected by <paramref name="selector"/>.</summary>
        public IQueryable<TResult> GetQueryableByQuery<T, TResult>(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query, Expression<Func<T, TResult>> selector, bool isNoTracking = false) where T : class
        {
            var rows = RepositoryCore.Query<T>(Ctx, isNoTracking);
            if (query != null)
                rows = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(rows, query);
            return rows.Select(selector);
        }

        public IQueryable<T> GetIQueryable<T>() where T : class
        {
            return RepositoryCore.Query<T>(Ctx, false);
        }

        /// <summary>The first entity matching exp, or null.</summary>
        public T Get<T>(Expression<Func<T, bool>> exp, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking).FirstOrDefault();
        }

        public Task<T> GetAsync<T>(Expression<Func<T, bool>> exp, bool isNoTracking = false) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking).FirstOrDefaultAsync();
        }

        public T GetEntity<T>(Expression<Func<T, bool>> exp) where T : class
        {
            return RepositoryCore.Filtered(Ctx, exp, false).FirstOrDefault();
        }

        // ---------- pages ----------

        /// <summary>
        /// The page of the search: its conditions, the extra SQL condition sqlWhere (on the table
        /// of T), the sort and the page; the number of matching rows goes into
        /// search.PageInfo.TotalCount when IsGetTotalCount.
        /// </summary>
        public IQueryable<T> GetByPage<T>(SearchParameters searchParameters, string sqlWhere = "", bool isNoTracking = false) where T : class
        {
            return RepositoryCore.BySearch<T>(Ctx, searchParameters, sqlWhere, isNoTracking);
        }

        /// <summary>As GetByPage, on a task: the query of the page (its TotalCount is counted before it completes).</summary>
        public Task<IQueryable<T>> GetByPageAsync<T>(SearchParameters searchParameters, string sqlWhere = "", bool isNoTracking = false, global::System.Threading.CancellationToken cancellationToken = default) where T : class
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(RepositoryCore.BySearch<T>(Ctx, searchParameters, sqlWhere, isNoTracking));
        }

        public IQueryable<T> GetByPage<T>(Expression<Func<T, bool>> exp, PageInfo pageInfo, out int count, bool isGetTotalCount = true) where T : class
        {
            return RepositoryCore.Page(RepositoryCore.Filtered(Ctx, exp, false), pageInfo, out count, isGetTotalCount);
        }

        public IQueryable<T> GetByPage<T>(Expression<Func<T, bool>> exp, int skipCount, int pageSize, string sort, string dir, out int count, bool isGetTotalCount = true) where T : class
        {
            var page = new PageInfo { SkipCount = skipCount, PageSize = pageSize, SortField = sort, SortDirection = dir, IsPaging = true };
            return RepositoryCore.Page(RepositoryCore.Filtered(Ctx, exp, false), page, out count, isGetTotalCount);
        }

        public IQueryable<T> GetByPage<T>(IQueryable<T> query, PageInfo pageInfo, out int count) where T : class
        {
            return RepositoryCore.Page(query ?? RepositoryCore.Query<T>(Ctx, false), pageInfo, out count, true);
        }

        // ---------- changes (saved by UnitOfWork.Commit) ----------

        public virtual void Insert<T>(T entity) where T : class
        {
            RepositoryCore.Add(Ctx, entity);
        }

        public void Create<T>(T entity) where T : class
        {
            RepositoryCore.Add(Ctx, entity);
        }

        public Task InsertAsync<T>(T entity) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            return Ctx.Set<T>().AddAsync(entity).AsTask();
        }

        public void BatchInsert<T>(IEnumerable<T> entites) where T : class
        {
            RepositoryCore.AddRange(Ctx, entites);
        }

        public Task BatchInsertAsync<T>(IEnumerable<T> entites) where T : class
        {
            return Ctx.Set<T>().AddRangeAsync((entites ?? Enumerable.Empty<T>()).Where(e => e != null));
        }

        public virtual void Update<T>(T entity) where T : class
        {
            RepositoryCore.Update(Ctx, entity);
        }

        /// <summary>
        /// Updates each entity; one that is a copy of an entity the context already tracks is
        /// written onto the tracked one (which is then read as changed).
        /// </summary>
        public void BatchUpdateWithReload<T>(IEnumerable<T> entities) where T : class
        {
            if (entities == null) return;
            foreach (var e in entities)
            {
                if (e != null) RepositoryCore.Update(Ctx, e);
            }
        }

        public Task UpdateAsync<T>(T entity) where T : class
        {
            RepositoryCore.Update(Ctx, entity);
            return Task.CompletedTask;
        }

        public void Delete<T>(T entity) where T : class
        {
            RepositoryCore.Remove(Ctx, entity);
        }

        /// <summary>Deletes the entity with the key, when there is one.</summary>
        public void Delete<T>(params object[] keyValue) where T : class
        {
            RepositoryCore.Remove(Ctx, RepositoryCore.Find<T>(Ctx, keyValue));
        }

        public void Delete<T>(Expression<Func<T, bool>> exp) where T : class
        {
            RepositoryCore.RemoveWhere(Ctx, exp);
        }

        public async Task DeleteByIdAsync<T>(params object[] keyValue) where T : class
        {
            RepositoryCore.Remove(Ctx, await RepositoryCore.FindAsync<T>(Ctx, keyValue));
        }

        /// <summary>Deletes every entity matching exp.</summary>
        public void BatchDelete<T>(Expression<Func<T, bool>> exp) where T : class
        {
            RepositoryCore.RemoveWhere(Ctx, exp);
        }

        /// <summary>Writes the tracked changes now (outside UnitOfWork.Commit).</summary>
        public int SaveChanges()
        {
            return Ctx.SaveChanges();
        }

        /// <summary>Reads the entity again from the database.</summary>
        public void Reload<T>(T entity) where T : class
        {
            if (entity == null) return;
            Ctx.Entry(entity).Reload();
        }

        /// <summary>Forgets unsaved additions and reads every other tracked entity again.</summary>
        public void ReloadAll()
        {
            RepositoryCore.ReloadAll(Ctx);
        }

        /// <summary>Inserts the entity (tracked, saved by UnitOfWork.Commit).</summary>
        public void SaveNew<T>(T entity) where T : class
        {
            RepositoryCore.Add(Ctx, entity);
        }

        /// <summary>Inserts the entities (tracked, saved by UnitOfWork.Commit).</summary>
        public void BulkSaveInfo<T>(IEnumerable<T> entities) where T : class
        {
            RepositoryCore.AddRange(Ctx, entities);
        }

        /// <summary>
        /// Copies the values of every non-key column of values onto each entity matching exp
        /// (the changes are saved by UnitOfWork.Commit).
        /// </summary>
        public void Modify<T>(Expression<Func<T, bool>> exp, T values) where T : class
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            var keys = KeyNames(typeof(T));
            foreach (var entity in RepositoryCore.Filtered(Ctx, exp, false).ToList())
            {
                if (ReferenceEquals(entity, values)) continue;
                CopyColumns(values, entity, keys, null, false);
                RepositoryCore.Update(Ctx, entity);
            }
        }

        /// <summary>
        /// Inserts entity when existing is null; otherwise copies its columns onto existing
        /// (keys and the ignored columns left alone; null values too when ignoreNull) and updates it.
        /// </summary>
        public void InsertOrUpdate<T>(T entity, T existing, List<string> ignoreProperties, bool ignoreNull) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (existing == null)
            {
                RepositoryCore.Add(Ctx, entity);
                return;
            }
            CopyColumns(entity, existing, KeyNames(typeof(T)), ignoreProperties, ignoreNull);
            RepositoryCore.Update(Ctx, existing);
        }

        /// <summary>
        /// Sets defaults on <paramref name="entity"/> from a main row of another type: each of
        /// <paramref name="fields"/> is copied from <paramref name="main"/> (same column name; a null value
        /// is skipped when <paramref name="ignoreNull"/>). Then the entity is inserted, or, when a row with its
        /// key already exists, that row takes its columns and is updated.
        /// </summary>
        public void InsertOrUpdate<T>(T entity, object main, List<string> fields, bool ignoreNull) where T : class
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (main != null && fields != null)
            {
                foreach (var name in fields)
                {
                    var from = main.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (from == null || !from.CanRead) continue;
                    var value = from.GetValue(main);
                    if (value == null && ignoreNull) continue;
                    SetIfExists(entity, from.Name, value);
                }
            }
            var keyNames = KeyNames(typeof(T));
            var keyProps = Ctx.Model.FindEntityType(typeof(T))?.FindPrimaryKey()?.Properties;
            T existing = null;
            if (keyProps != null && keyProps.Count > 0)
            {
                var keyValues = keyProps.Select(k => typeof(T).GetProperty(k.Name)?.GetValue(entity)).ToArray();
                if (keyValues.All(v => v != null))
                {
                    existing = Ctx.Set<T>().Find(keyValues);
                }
            }
            if (existing == null || ReferenceEquals(existing, entity))
            {
                if (existing == null) RepositoryCore.Add(Ctx, entity);
                return;
            }
            CopyColumns(entity, existing, keyNames, null, ignoreNull);
            RepositoryCore.Update(Ctx, existing);
        }

        /// <summary>Fills CREATED_BY/CREATED_DATE and UPDATED_BY/UPDATED_DATE of a new entity.</summary>
        public void SetCreateLog<T>(T entity, IWmsWorkContext unity) where T : class
        {
            var now = DateTime.Now;
            var user = unity?.UserId;
            SetIfExists(entity, "CREATED_BY", user);
            SetIfExists(entity, "CREATED_DATE", now);
            SetIfExists(entity, "UPDATED_BY", user);
            SetIfExists(entity, "UPDATED_DATE", now);
        }

        /// <summary>Fills UPDATED_BY/UPDATED_DATE of a changed entity.</summary>
        public void SetModifyLog<T>(T entity, IWmsWorkContext unity) where T : class
        {
            SetIfExists(entity, "UPDATED_BY", unity?.UserId);
            SetIfExists(entity, "UPDATED_DATE", DateTime.Now);
        }

        /// <summary>
        /// Runs each statement in the open transaction; a statement that changes more than
        /// maxAffectRows rows is refused (the exception lets the caller roll back). Returns the
        /// rows affected in all.
        /// </summary>
        public int ExecuteSqlCommandControlAffectRows(IEnumerable<string> sqls, int maxAffectRows)
        {
            int total = 0;
            if (sqls == null) return 0;
            foreach (var sql in sqls)
            {
                int n = RepositoryCore.Execute(Ctx, sql, null);
                if (maxAffectRows > 0 && n > maxAffectRows)
                {
                    throw new InvalidOperationException($"The statement changed {n} rows, more than the {maxAffectRows} allowed: {sql}");
                }
                total += n;
            }
            return total;
        }

        private HashSet<string> KeyNames(Type type)
        {
            var key = Ctx.Model.FindEntityType(type)?.FindPrimaryKey();
            return new HashSet<string>(key?.Properties.Select(p => p.Name) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        private static void CopyColumns(object from, object to, HashSet<string> keys, List<string> ignore, bool ignoreNull)
        {
            var skip = new HashSet<string>(ignore ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var p in from.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                if (keys.Contains(p.Name) || skip.Contains(p.Name)) continue;
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (!(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                    || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[])))
                {
                    continue;
                }
                var value = p.GetValue(from);
                if (value == null && ignoreNull) continue;
                p.SetValue(to, value);
            }
        }

        private static void SetIfExists(object entity, string name, object value)
        {
            if (entity == null) return;
            var p = entity.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || !p.CanWrite) return;
            if (QueryableSearcher.TryConvert(value, p.PropertyType, out var v))
            {
                p.SetValue(entity, v);
            }
        }

        // ---------- SQL ----------

        /// <summary>Runs SQL with EF style {0} places (or one object of @named values); returns the rows affected.</summary>
        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return RepositoryCore.Execute(Ctx, sql, parameters);
        }

        /// <summary>Runs each SQL text; returns the sum of the rows affected.</summary>
        public int ExecuteSqlCommand(IEnumerable<string> sqls)
        {
            int total = 0;
            if (sqls == null) return 0;
            foreach (var sql in sqls)
            {
                total += RepositoryCore.Execute(Ctx, sql, null);
            }
            return total;
        }

        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            return RepositoryCore.Execute(Ctx, sql, parameters);
        }

        public object ExecuteScalar(string sql, params object[] parameters)
        {
            return RepositoryCore.Scalar(Ctx, sql, parameters);
        }

        public DataTable ExecuteDataTable(string sql, params object[] parameters)
        {
            return RepositoryCore.Table(Ctx, sql, parameters);
        }

        /// <summary>Rows of the SQL mapped to T by column name (Dapper).</summary>
        public List<T> SqlQuery<T>(string sql, params object[] parameters)
        {
            return RepositoryCore.Query<T>(Ctx, sql, parameters);
        }

        public Task<List<T>> SqlQueryAsync<T>(string sql, object parameter = null)
        {
            return RepositoryCore.QueryAsync<T>(Ctx, sql, parameter);
        }

        /// <summary>Calls a stored procedure; parameter holds its @named arguments.</summary>
        public List<T> Procedure<T>(string procedureName, object parameter = null)
        {
            return RepositoryCore.Procedure<T>(Ctx, procedureName, parameter);
        }

        // ---------- transactions ----------

        public void BeginTransaction()
        {
            if (Ctx.Database.CurrentTransaction == null)
            {
                Ctx.Database.BeginTransaction();
            }
        }

        /// <summary>Saves the tracked changes and commits the open transaction.</summary>
        public void CommitTransaction()
        {
            var tx = Ctx.Database.CurrentTransaction;
            Ctx.SaveChanges();
            if (tx != null)
            {
                tx.Commit();
                tx.Dispose();
            }
        }

        public void RollbackTransaction()
        {
            var tx = Ctx.Database.CurrentTransaction;
            if (tx != null)
            {
                tx.Rollback();
                tx.Dispose();
            }
        }
    }
}
