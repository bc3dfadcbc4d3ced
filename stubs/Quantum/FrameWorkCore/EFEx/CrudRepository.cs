// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Linq.Expressions;
    using global::System.Threading.Tasks;
    using global::Microsoft.EntityFrameworkCore;
    using global::Quantum.FrameWorkCore.EFEx.DynamicSearch;

    /// <summary>
    /// Repository of one entity type. Like <see cref="CrudRepositoryBase"/>, its changes are
    /// tracked by the shared context and saved by UnitOfWork.Commit.
    /// </summary>
    public class CrudRepository<T> where T : class
    {
        /// <summary>The context of the repository (read by name through reflection in src/).</summary>
        protected DbContext Context;

        private readonly IDbContextFactory factory;

        /// <summary>A repository over the context of the current work context's scope.</summary>
        public CrudRepository()
        {
            Context = AmbientDbContextFactory.Current()?.GetDBContext();
        }

        public CrudRepository(IDbContextFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            Context = factory.GetDBContext();
        }

        /// <summary>A repository over the database context of the work context's scope.</summary>
        public CrudRepository(global::Quantum.Framework.IWmsWorkContext unity)
        {
            Context = global::Quantum.Framework.WorkContextDbContextExtensions.GetDbContext(unity ?? throw new ArgumentNullException(nameof(unity)));
        }

        internal CrudRepository(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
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

        public T GetByID(params object[] keyValue)
        {
            return RepositoryCore.Find<T>(Ctx, keyValue);
        }

        public List<T> GetByIDs(Expression<Func<T, string>> propertyExp, IEnumerable<string> ids, bool isNoTracking = false)
        {
            return RepositoryCore.GetByIDs(Ctx, propertyExp, ids, isNoTracking);
        }

        /// <summary>The entities of another type whose key property is one of ids.</summary>
        public List<TEntity> GetByIDs<TEntity>(Expression<Func<TEntity, string>> propertyExp, IEnumerable<string> ids, bool isNoTracking = false) where TEntity : class
        {
            return RepositoryCore.GetByIDs(Ctx, propertyExp, ids, isNoTracking);
        }

        /// <summary>The entities whose key property (of any type) is one of ids.</summary>
        public List<TEntity> GetByIDs<TEntity, TKey>(Expression<Func<TEntity, TKey>> propertyExp, IEnumerable<TKey> ids, bool isNoTracking = false) where TEntity : class
        {
            return RepositoryCore.GetByIDs(Ctx, propertyExp, ids, isNoTracking);
        }

        /// <summary>Rows of the SQL (EF style {0} places) mapped to T by column name.</summary>
        public List<T> SqlQuery(string sql, params object[] parameters)
        {
            return RepositoryCore.Query<T>(Ctx, sql, parameters);
        }

        /// <summary>The entities matching exp; asNoTracking, when given, stands for isNoTracking.</summary>
        public List<T> GetByQuery(Expression<Func<T, bool>> exp, bool isContainEntityTypeKey = true, bool isNoTracking = false, bool? asNoTracking = null)
        {
            if (asNoTracking.HasValue) isNoTracking = asNoTracking.Value;
            var q = RepositoryCore.Filtered(Ctx, exp, isNoTracking);
            if (isContainEntityTypeKey) q = RepositoryCore.OrderByKey(Ctx, q);
            return q.ToList();
        }

        /// <summary>The entities of another (or the same) type matching exp; see GetByQuery(exp).</summary>
        public List<TEntity> GetByQuery<TEntity>(Expression<Func<TEntity, bool>> exp, bool isContainEntityTypeKey = true, bool isNoTracking = false, bool? asNoTracking = null) where TEntity : class
        {
            if (asNoTracking.HasValue) isNoTracking = asNoTracking.Value;
            var q = RepositoryCore.Filtered(Ctx, exp, isNoTracking);
            if (isContainEntityTypeKey) q = RepositoryCore.OrderByKey(Ctx, q);
            return q.ToList();
        }

        public Task<List<T>> GetByQueryAsync(Expression<Func<T, bool>> exp, bool isContainEntityTypeKey = true, bool isNoTracking = false)
        {
            var q = RepositoryCore.Filtered(Ctx, exp, isNoTracking);
            if (isContainEntityTypeKey) q = RepositoryCore.OrderByKey(Ctx, q);
            return q.ToListAsync();
        }

        public IQueryable<T> GetQueryableByQuery()
        {
            return RepositoryCore.Query<T>(Ctx, false);
        }

        public IQueryable<TEntity> GetQueryableByQuery<TEntity>() where TEntity : class
        {
            return RepositoryCore.Query<TEntity>(Ctx, false);
        }

        public IQueryable<T> GetQueryableByQuery(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking);
        }

        public IQueryable<T> GetQueryableByQuery(Expression<Func<T, bool>> predicate)
        {
            return RepositoryCore.Filtered(Ctx, predicate, false);
        }

        public T Get(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking).FirstOrDefault();
        }

        public Task<T> GetAsync(Expression<Func<T, bool>> exp, bool isNoTracking = false)
        {
            return RepositoryCore.Filtered(Ctx, exp, isNoTracking).FirstOrDefaultAsync();
        }

        /// <summary>The page of the search (see CrudRepositoryBase.GetByPage).</summary>
        public IQueryable<T> GetByPage(SearchParameters searchParameters, string sqlWhere = "", bool isNoTracking = false)
        {
            return RepositoryCore.BySearch<T>(Ctx, searchParameters, sqlWhere, isNoTracking);
        }

        public IQueryable<T> GetByPage(Expression<Func<T, bool>> exp, PageInfo pageInfo, out int count, bool isGetTotalCount = true)
        {
            return RepositoryCore.Page(RepositoryCore.Filtered(Ctx, exp, false), pageInfo, out count, isGetTotalCount);
        }

        /// <summary>Reads the entity again from the database.</summary>
        public void Reload(T entity)
        {
            if (entity == null) return;
            Ctx.Entry(entity).Reload();
        }

        public void Insert(T entity)
        {
            RepositoryCore.Add(Ctx, entity);
        }

        /// <summary>Inserts the entity without touching its user-defined fields.</summary>
        public void InsertIgnoreUdf(T entity)
        {
            RepositoryCore.Add(Ctx, entity);
        }

        public Task InsertAsync(T entity)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            return Ctx.Set<T>().AddAsync(entity).AsTask();
        }

        public void BatchInsert(IEnumerable<T> entites)
        {
            RepositoryCore.AddRange(Ctx, entites);
        }

        public void Update(T entity)
        {
            RepositoryCore.Update(Ctx, entity);
        }

        /// <summary>Updates an entity of any type through the same context.</summary>
        public void Update<TEntity>(TEntity entity) where TEntity : class
        {
            RepositoryCore.Update(Ctx, entity);
        }

        public void Delete(T entity)
        {
            RepositoryCore.Remove(Ctx, entity);
        }

        /// <summary>Deletes the entity with the key, when there is one.</summary>
        public void Delete(params object[] keyValue)
        {
            RepositoryCore.Remove(Ctx, RepositoryCore.Find<T>(Ctx, keyValue));
        }

        public void Delete(Expression<Func<T, bool>> exp)
        {
            RepositoryCore.RemoveWhere(Ctx, exp);
        }

        public void BatchDelete(Expression<Func<T, bool>> exp)
        {
            RepositoryCore.RemoveWhere(Ctx, exp);
        }

        /// <summary>Forgets unsaved additions and reads every other tracked entity again.</summary>
        public void ReloadAll()
        {
            RepositoryCore.ReloadAll(Ctx);
        }

        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return RepositoryCore.Execute(Ctx, sql, parameters);
        }
    }
}
