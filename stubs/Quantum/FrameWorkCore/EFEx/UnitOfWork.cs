// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Text;
    using global::Microsoft.EntityFrameworkCore;
    using global::Quantum.Framework;

    /// <summary>
    /// The unit of work of a scope over the context that the scope's IDbContextFactory gives
    /// (the same one the repositories use). Commit saves every tracked change and ends the
    /// transaction: an open one (begun through a repository or by a SQL command batch) is
    /// committed; otherwise Commit(true) saves inside a transaction of its own. When saving
    /// fails the transaction is rolled back and the error goes to the caller.
    /// </summary>
    public class UnitOfWork<TContext> : IUnitOfWork where TContext : DbContext
    {
        DbContext IUnitOfWork.DbContext => DataContext;

        private readonly IDbContextFactory factory;
        private TContext context;
        private readonly List<(IWorkContext unity, List<object> entities)> notifications = new List<(IWorkContext, List<object>)>();

        /// <summary>Raised with the unit of work before each Commit saves (for process-wide listeners).</summary>
        public static event Action<object> BeforeCommit;

        /// <summary>Raised with the unit of work after a Commit has saved and ended its transaction.</summary>
        public static event Action<object> Complate;

        /// <summary>
        /// Raised by the next Commit, before it saves (so that the listeners still see the entities' original
        /// values and what they write is saved with them), for each set of entities handed to Notify:
        /// (unit of work, work context, entities).
        /// </summary>
        public static event Action<object, IWorkContext, IReadOnlyList<object>> Notified;

        /// <summary>A unit of work over the context of the current work context's scope.</summary>
        public UnitOfWork()
        {
        }

        /// <summary>A unit of work over the given context.</summary>
        public UnitOfWork(TContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public UnitOfWork(IDbContextFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// A unit of work that also carries the subsystem settings of its owner (the order-change
        /// observers); the BeforeCommit/Complate listeners, which receive the unit of work, read
        /// them from SubSystem.
        /// </summary>
        public UnitOfWork(IDbContextFactory factory, object subSystem) : this(factory)
        {
            SubSystem = subSystem;
        }

        /// <summary>The subsystem settings given to the constructor (null when none).</summary>
        public object SubSystem { get; }

        /// <summary>The context of the unit of work.</summary>
        public TContext DataContext
        {
            get
            {
                if (context == null)
                {
                    var ctx = (factory ?? AmbientDbContextFactory.Current())?.GetDBContext();
                    if (ctx != null && !(ctx is TContext))
                    {
                        throw new InvalidOperationException($"The DbContext factory gives a {ctx.GetType().Name}, not a {typeof(TContext).Name}.");
                    }
                    context = (TContext)ctx;
                }
                if (context == null)
                {
                    throw new InvalidOperationException("The unit of work has no DbContext: its IDbContextFactory gave none.");
                }
                return context;
            }
        }

        public TContext GetDBContext()
        {
            return DataContext;
        }

        /// <summary>Same as DataContext.</summary>
        public TContext WmsDbContext => DataContext;

        /// <summary>Same as Commit(isUseTransaction).</summary>
        public void Save(bool isUseTransaction)
        {
            Commit(isUseTransaction);
        }

        /// <summary>Saves the tracked changes inside a transaction and ends it.</summary>
        public virtual void Commit()
        {
            Commit(true);
        }

        /// <summary>
        /// Commit(isUseTransaction) as called with the flags by name: this unit of work always
        /// commits when asked (<paramref name="forceCommit"/> is then already met) and numbers no
        /// sequences of its own at commit (nothing for <paramref name="skipSequence"/> to skip).
        /// </summary>
        public void Commit(bool isUseTransaction = true, bool forceCommit = false, bool skipSequence = false)
        {
            Commit(isUseTransaction);
        }

        /// <summary>
        /// Saves the tracked changes. With isUseTransaction and no open transaction, the save runs in
        /// a transaction of its own; without, SaveChanges runs alone (EF Core still writes one
        /// SaveChanges atomically). A transaction the caller opened (DataContext.Database.BeginTransaction)
        /// is left to the caller, which commits or rolls it back after this save.
        /// </summary>
        public void Commit(bool isUseTransaction)
        {
            BeforeCommit?.Invoke(this);
            var pending = notifications.ToArray();
            notifications.Clear();
            foreach (var (unity, entities) in pending)
            {
                Notified?.Invoke(this, unity, entities);
            }
            var db = DataContext.Database;
            var tx = db.CurrentTransaction == null && isUseTransaction ? db.BeginTransaction() : null;
            try
            {
                DataContext.SaveChanges();
                tx?.Commit();
            }
            catch
            {
                try
                {
                    tx?.Rollback();
                }
                catch (InvalidOperationException)
                {
                    // The connection was already lost; the server rolls the transaction back.
                }
                throw;
            }
            finally
            {
                tx?.Dispose();
            }
            Complate?.Invoke(this);
        }

        /// <summary>
        /// Hands changed entities to the change listeners (event Notified) when the next Commit
        /// saves them.
        /// </summary>
        public void Notify(IWorkContext unity, IEnumerable<object> entities)
        {
            if (entities == null) return;
            var list = entities.Where(e => e != null).ToList();
            if (list.Count > 0)
            {
                notifications.Add((unity, list));
            }
        }

        /// <summary>
        /// Adds (isIncrease) or subtracts the quantities to the columns of the rows of the table
        /// matching every where column, at once: UPDATE t SET c = IFNULL(c,0) + v ... WHERE k = v ...
        /// Returns the rows affected.
        /// </summary>
        public int ExecuteUpdateQtySqlCommand(string tableName, Dictionary<string, decimal> quantities, Dictionary<string, string> wheres, bool isIncrease)
        {
            if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentException("No table given.", nameof(tableName));
            if (quantities == null || quantities.Count == 0) return 0;
            if (wheres == null || wheres.Count == 0) throw new ArgumentException("An update of quantities needs at least one where column.", nameof(wheres));
            var values = new List<object>();
            var sql = new StringBuilder();
            sql.Append("UPDATE `").Append(Name(tableName)).Append("` SET ");
            sql.Append(string.Join(", ", quantities.Select(q =>
            {
                values.Add(q.Value);
                var col = "`" + Name(q.Key) + "`";
                return $"{col} = IFNULL({col}, 0) {(isIncrease ? "+" : "-")} {{{values.Count - 1}}}";
            })));
            sql.Append(" WHERE ");
            sql.Append(string.Join(" AND ", wheres.Select(w =>
            {
                var col = "`" + Name(w.Key) + "`";
                if (w.Value == null) return col + " IS NULL";
                values.Add(w.Value);
                return $"{col} = {{{values.Count - 1}}}";
            })));
            return RepositoryCore.Execute(DataContext, sql.ToString(), values.ToArray());
        }

        private static string Name(string name)
        {
            var sb = new StringBuilder();
            foreach (var ch in name)
            {
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '$') sb.Append(ch);
            }
            if (sb.Length == 0) throw new ArgumentException($"'{name}' is not a table or column name.");
            return sb.ToString();
        }

        /// <summary>A repository over the context of this unit of work.</summary>
        public CrudRepositoryBase GetRepository()
        {
            return new CrudRepositoryBase(DataContext);
        }

        /// <summary>Writes the tracked changes now, inside the open transaction if there is one.</summary>
        public int SaveChanges()
        {
            return DataContext.SaveChanges();
        }

        /// <summary>Runs SQL now (EF style {0} places), inside the open transaction if there is one.</summary>
        public int ExecuteSqlCommand(string sql, params object[] parameters)
        {
            return RepositoryCore.Execute(DataContext, sql, parameters);
        }

        /// <summary>A repository of T over the context of this unit of work.</summary>
        public CrudRepository<T> Repository<T>() where T : class
        {
            return new CrudRepository<T>(DataContext);
        }
    }
}
