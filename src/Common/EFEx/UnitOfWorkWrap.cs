/*
 * Collects a caller's writes for one database unit of work and applies them together on Commit.
 * The writes are entities queued for insert or delete, inventory hold, inventory transaction and
 * shipping operation rows, tracked updates, and raw SQL kept in three buffers that run at
 * different points. Commit moves the queues into the EF context, or in detached mode into a second
 * context cloned from it that joins the same transaction. Inside one transaction it then runs the
 * timestamp-checked statements, the before-SQL (generated batch deletes included), the context
 * save and finally the last-run SQL. Batch updates and deletes become SQL text built from
 * QueryModel conditions and member-init expressions. Inserts and updates are reported to change
 * subscribers as they are queued, and Reset or a failed commit drops all queued work.
 */
using Mysqlx.Session;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Applications.Middleware.Configs.DTOs;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Core.Autofac;
using Quantum.Framework.Core.Log;
using Quantum.Framework.Core.Threading;
using Quantum.Framework.Log.DTO;
using Quantum.Framework.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serialize;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EventModel;
using SCM.WMS7.DTO.InventoryEventData;
using SCM.WMS7.DTO.OrderChangeObserver.Core;
using SCM.WMS7.DTO.OrderChangeObserver.Setting;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DbContextFactory;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.Subscriber.CloudInstruction;
using SCM.WMS7.Service.Common.Subscriber.EntryFieldModify;
using SCM.WMS7.Service.Common.Subscriber.HoldOwner;
using SCM.WMS7.Service.Common.Subscriber.OrderChange;
using SCM.WMS7.Service.EventService;
using SCM.WMS7.Service.ExecuteSql;
using SCM.WMS7.Service.Test.ShippingTaskOperation.Common;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security;
using System.Text;

namespace SCM.WMS7.Service.Common.EFEx
{
    public partial class UnitOfWorkWrap<T> where T : scmwmsContext
    {
        //ExecuteSql 保存所有需要 执行版本控制的update语句  如 set cur_qty=cur_qty+18   where id=222
        //非insert、delete、update 的SQL语句，不提交，适用最后才执行的语句
        public StringBuilder ExecuteSql { get; private set; }

        //非insert、delete 的SQL语句，先提交   放到execute last sql 之前的操作
        private StringBuilder ExecuteVersionSql { get; set; }

        /// <summary>
        /// Hands out the same builder as ExecuteVersionSql, creating it if it is null. Text from
        /// ExecuteBeforeSqlRaw, InsertBySql, ExecuteRevertVersion, DeleteAll and the generated
        /// batch deletes all lands in this one buffer, which Commit runs after the timestamp
        /// statements and before the context save.
        /// </summary>
        public StringBuilder ExecuteBeforeSql
        {
            get
            {
                return ExecuteVersionSql ?? (ExecuteVersionSql = new StringBuilder());
            }
        }

        //ExecuteTimestampSql 保存所有需要 执行时间控制的update语句  如 where id=222 and ts='22:33:66'
        private List<string> ExecuteTimestampSql { get; set; }

        //非删除和新增，先提交
        public UnitOfWork<T> UnitOfWork { get; set; }

        /// <summary>The DbContext of UnitOfWork (queries that run with the wrap's tracking).</summary>
        public T DataContext => UnitOfWork.DataContext;

        /// <summary>
        /// The work context given at construction; it resolves the default unit of work, builds
        /// both subscribers, supplies auto-fill data and the database type used for SET clauses,
        /// and is passed on to the inventory transaction notification.
        /// </summary>
        private IWmsWorkContext unity;
        public IWmsWorkContext IocContext { get { return unity; } }

        //非删除和新增先提交 时，使用的UnitOfWork，采用的是新的DbContext
        public UnitOfWork<T> InsertAndDeleteUnitOfWork { get; private set; }
        /// <summary>
        /// Inventory hold rows queued by Insert(inv_hold); the list is created on first use, added
        /// to the commit context's inv_hold set at the flush and then cleared.
        /// </summary>
        private List<inv_hold> invHolds;
        /// <summary>
        /// Queued inventory transaction rows; at the flush they are added to the context and also
        /// passed, grouped by TRANS_TYPE, to invTransRecord's subscribers.
        /// </summary>
        private List<inv_trans> invTrans;
        /// <summary>
        /// Shipping operation rows queued by Insert(shipping_operation), added to the commit
        /// context's shipping_operation set at the flush.
        /// </summary>
        private List<shipping_operation> operations;
        /// <summary>
        /// Reports flushed inventory transactions to its subscribers; one instance serves the whole
        /// life of the wrap.
        /// </summary>
        private InvTransRecord invTransRecord;

        /// <summary>
        /// Handed to the clone unit of work that is created for detached commits.
        /// </summary>
        private readonly SubSystemService _subSystemService;

        /// <summary>
        /// False after ProhibitCommit, which makes Commit skip all writing until ResetCommit sets
        /// it back.
        /// </summary>
        private bool isCommit;
        /// <summary>
        /// The value Commit restores to the main context's AutoDetectChangesEnabled unless
        /// auto-detect is ignored; the constructor sets it to true.
        /// </summary>
        private bool autoDetect;
        /// <summary>
        /// Pending inserts keyed by the type argument the caller used, not the object's runtime
        /// type, so the same object queued once as a base type and once as its own type sits in two
        /// lists.
        /// </summary>
        private Dictionary<Type, IList> inserts;
        /// <summary>
        /// Pending deletes, keyed the same way; Insert refuses a model found here, and Delete of a
        /// model still waiting in inserts only unqueues it.
        /// </summary>
        private Dictionary<Type, IList> deletes;
        /// <summary>
        /// One merged condition per entity type for batch deletes; each BatchDelete&lt;TEntity&gt;
        /// call widens it, and the flush turns it into a single DELETE statement.
        /// </summary>
        private Dictionary<Type, QueryModel> batchDeletes;
        /// <summary>
        /// Entity types in the order their first batch delete was requested; this order decides the
        /// order of the generated DELETE statements.
        /// </summary>
        private List<Type> batchDeleteSeqs;

        /// <summary>
        /// 是否使用新的跟踪功能（手动设置Entity的状态）
        /// </summary>
        private bool isUsingNewTracking = false;

        /// <summary>
        /// 是否使用新的跟踪功能（手动设置Entity的状态）
        /// </summary>
        public bool IsUsingNewTracking { get { return isUsingNewTracking; } }

        /// <summary>
        /// 是否在Commit时自动填充特定字段
        /// </summary>
        public bool IsAutoFillData { get; set; }

        /// <summary>
        /// Installs the handler that UpdateInventory delegates to; while no handler is set,
        /// UpdateInventory queues its SQL text in the last-run SQL instead.
        /// </summary>
        public void SetUpdateInventoryProcess(IUpdateInventoryProcess updateInventoryProcess)
        {
            this.updateInventoryProcess = updateInventoryProcess;
        }

        //插入订单处理类
        private OrderChangeSubscriber changeSubscriber;
        /// <summary>
        /// Receives every Notify call before the order change subscriber, and a completion call
        /// after a transaction begun by Commit has been committed.
        /// </summary>
        private EntityModifySubscriber entityModifySubscriber;

        private IUpdateInventoryProcess updateInventoryProcess;

        /// <summary>
        /// Entities already attached to the main context by Tracking, Trackings or new-tracking
        /// Update, so a repeated call does not attach them again. It is cleared after each commit
        /// and on Reset, and it compares entries with the objects' own Equals and GetHashCode.
        /// </summary>
        private HashSet<object> trackings;

        /// <summary>
        /// The placeholders are filled by plain text replacement. The trailing ';' keeps generated
        /// statements apart when several share one buffer, which ExecSql later splits on ';' for
        /// Oracle.
        /// </summary>
        const string UpdateSqlTemplate = @"
                    UPDATE {TableName}
                    SET {SetValue}
                    WHERE {Where};";

        const string DeleteSqlTemplate = @"
                    DELETE FROM {TableName}
                    WHERE {Where};";

        /// <summary>
        /// A unit of work wrap over the current work context's unit of work.
        /// </summary>
        public UnitOfWorkWrap() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        /// <summary>
        /// Takes the unit of work registered in the work context's container.
        /// </summary>
        public UnitOfWorkWrap(IWmsWorkContext unity) : this(unity, unity.Resolve<UnitOfWork<T>>())
        {
        }

        /// <summary>
        /// Starts with empty queues and buffers, committing allowed, and both detached mode and new
        /// tracking off.
        /// </summary>
        public UnitOfWorkWrap(IWmsWorkContext unity, UnitOfWork<T> unitOfWork)
        {
            this.unity = unity;
            this.UnitOfWork = unitOfWork;
            this.ExecuteSql = new StringBuilder();
            this.ExecuteVersionSql = new StringBuilder();
            this.ExecuteTimestampSql = new List<string>();
            this.invTransRecord = new InvTransRecord();
            this._subSystemService = new SubSystemService();
            this.isCommit = true;
            this.autoDetect = true;
            this.inserts = new Dictionary<Type, IList>();
            this.deletes = new Dictionary<Type, IList>();
            this.batchDeletes = new Dictionary<Type, QueryModel>();
            this.batchDeleteSeqs = new List<Type>();
            this.trackings = new HashSet<object>();
            this.changeSubscriber = new OrderChangeSubscriber(unity);
            // The as-cast gives the subscriber null unless T is exactly scmwmsContext, because
            // generic classes are not variant.
            this.entityModifySubscriber = new EntityModifySubscriber(unity, unitOfWork as UnitOfWork<scmwmsContext>);
        }

        /// <summary>
        /// Whether Commit has anything to write: queued entities, stock rows or SQL, or changes tracked by the contexts
        /// (the web host commits a served call's work only when there is some).
        /// </summary>
        public bool HasPendingWork =>
            inserts.Values.Any(l => l.Count > 0) || deletes.Values.Any(l => l.Count > 0) || batchDeletes.Count > 0
            || (invHolds?.Count ?? 0) > 0 || (invTrans?.Count ?? 0) > 0 || (operations?.Count ?? 0) > 0
            || ExecuteSql.Length > 0 || (ExecuteVersionSql?.Length ?? 0) > 0 || ExecuteTimestampSql.Count > 0
            || UnitOfWork.DataContext.ChangeTracker.HasChanges()
            || (InsertAndDeleteUnitOfWork?.DataContext.ChangeTracker.HasChanges() ?? false);

        /// <summary>
        /// Drops all pending work: the queued entities and SQL, and the changes tracked by the
        /// contexts, so nothing of it is written later.
        /// </summary>
        public void Reset()
        {
            // Empties every queue and the batch delete conditions without applying them or running
            // any SQL.
            OnlyCommitToUnitOfWork(isExecSql: false, isOnlyClear: true);
            ExecuteSql.Clear();
            ExecuteVersionSql?.Clear();
            ExecuteTimestampSql.Clear();
            // Discards the order change histories collected by Notify, so a later Commit does not
            // save them.
            changeSubscriber.Reset();
            trackings.Clear();
            // Only Added, Modified and Deleted entries are detached; entities that were loaded and
            // left unchanged remain tracked by both contexts.
            DetachChanges(UnitOfWork);
            if (InsertAndDeleteUnitOfWork != null)
            {
                DetachChanges(InsertAndDeleteUnitOfWork);
            }
        }

        /// <summary>
        /// Forgets one context's pending changes by detaching their entries, so its next save has
        /// nothing of them to write.
        /// </summary>
        private static void DetachChanges(UnitOfWork<T> unitOfWork)
        {
            // The entries are copied with ToList first, because detaching an entry changes the
            // tracker while it is being enumerated.
            foreach (var entry in unitOfWork.DataContext.ChangeTracker.Entries().ToList())
            {
                if (entry.State == EntityState.Added || entry.State == EntityState.Modified || entry.State == EntityState.Deleted)
                {
                    entry.State = EntityState.Detached;
                }
            }
        }

        /// <summary>
        /// After a commit: the entities tracked for it are forgotten, and the separate context of
        /// a detached commit stops tracking what it saved.
        /// </summary>
        private void Detached()
        {
            // Entities attached to the main context stay attached; only the set that stops
            // repeated attaching is emptied.
            trackings.Clear();
            // The clone context drops everything it tracked, so entities saved by one detached
            // commit are not written again by the next.
            InsertAndDeleteUnitOfWork?.DataContext.ChangeTracker.Clear();
        }

        /// <summary>
        /// Queues the order change histories collected by Notify since the last commit, so they
        /// are saved with this commit.
        /// </summary>
        private void InsertChangeHistories()
        {
            // The histories go through the generic Insert, so they are queued under their own type
            // and reported as additions like any other insert.
            var histories = changeSubscriber.Histories;
            if (histories != null && histories.Count > 0)
            {
                this.Insert(histories.ToList());
            }
            changeSubscriber.Reset();
        }

        /// <summary>
        /// Flushes the queues into the context without saving it. The timestamp and before-SQL run
        /// at once, the queued rows are added, and the last-run SQL runs at the end, all on the
        /// context's current transaction if there is one. Batch deletes generated by this flush are
        /// appended to the before-SQL after it has already run, so they wait for that buffer's next
        /// execution.
        /// </summary>
        public void OnlyCommitToUnitOfWork()
        {
            this.OnlyCommitToUnitOfWork(isExecSql: true);
        }

        /// <summary>
        /// Moves all queued work into a context. With isExecSql the timestamp and before-SQL run
        /// first and the last-run SQL runs at the end. With isOnlyClear nothing is applied and the
        /// queues are only emptied, which is how Reset discards them. Commit passes isExecSql false
        /// and runs the SQL itself inside its transaction.
        /// </summary>
        private void OnlyCommitToUnitOfWork(bool isExecSql, bool isOnlyClear = false)
        {
            if (isExecSql)
            {
                ExecTimestampSql(); //先执行时间戳sql  再执行 版本控制的sql
                ExecSql(ExecuteVersionSql);
            }

            if (!isOnlyClear)
            {
                // Each merged batch delete becomes one DELETE appended to the before-SQL, in
                // first-request order.
                foreach (var seq in this.batchDeleteSeqs)
                {
                    this.BatchDelete(seq, this.batchDeletes[seq]);
                }
            }

            // The batch delete state is cleared in both modes, so a condition is turned into SQL
            // at most once.
            batchDeleteSeqs.Clear();
            batchDeletes.Clear();

            UnitOfWork<T> unitOfWork = this.UnitOfWork;

            //将对余数据没有主键的新增，和删除 操作分离到一个新的不跟踪的DBContext 中 分开操作  防止影响其余的跟踪实体
            if (this.IsDetachedCommitted)
            {
                // The clone context is built lazily from the main context by
                // WMSCloneDbContextFactory and kept for the life of the wrap; Tracking and
                // Trackings create it the same way.
                if (InsertAndDeleteUnitOfWork == null)
                {
                    var scmwmsContextClone = UnitOfWork.DataContext as scmwmsContext;
                    var dbContextFactory = new WMSCloneDbContextFactory(scmwmsContextClone);
                    InsertAndDeleteUnitOfWork = new UnitOfWork<T>(dbContextFactory, _subSystemService);
                }
                // In detached mode every queued row, insert and delete goes to the clone context,
                // leaving the main context's tracked entities out of that save.
                unitOfWork = InsertAndDeleteUnitOfWork;
            }

            if (invHolds != null && invHolds.Count > 0)
            {
                if (!isOnlyClear)
                {
                    unitOfWork.DataContext.inv_hold.AddRange(invHolds);
                }
                invHolds.Clear();
            }

            if (invTrans != null && invTrans.Count > 0)
            {
                if (!isOnlyClear)
                {
                    unitOfWork.DataContext.inv_trans.AddRange(invTrans);

                    //跟踪数据并通知订阅者
                    var transGroups = invTrans.GroupBy(n => n.TRANS_TYPE);
                    // One NotifyAll call per TRANS_TYPE: for example, rows of types A, B, A give
                    // two calls, one with two rows and one with one row. The as-cast of this wrap
                    // yields null unless T is exactly scmwmsContext.
                    foreach (var group in transGroups)
                    {
                        invTransRecord.NotifyAll(this.unity, group.ToList(), this as UnitOfWorkWrap<scmwmsContext>);
                    }
                }
                // Cleared even when only clearing, so Reset leaves nothing of them to flush.
                invTrans.Clear();
            }

            if (operations != null && operations.Count > 0)
            {
                if (!isOnlyClear)
                {
                    unitOfWork.DataContext.shipping_operation.AddRange(operations);
                }
                operations.Clear();
            }

            if (!isOnlyClear)
            {
                // The pending deletes of every type are flattened into one list, so the context
                // receives them in a single call.
                List<object> dels = deletes.SelectMany(n => n.Value.ToList<object>()).ToList();
                if (IsDetachedCommitted || IsUsingNewTracking)
                {
                    // In detached or new-tracking mode the deleted entities are attached to the
                    // target context before being removed, since that context may not be tracking
                    // them yet.
                    unitOfWork.DataContext.AttachRange(dels);
                }
                unitOfWork.DataContext.RemoveRange(dels);

                List<object> ins = inserts.SelectMany(n => n.Value.ToList<object>()).ToList();
                // Queued inserts are added after the deletes; both take effect at the next save of
                // that context.
                unitOfWork.DataContext.AddRange(ins);
            }

            // The queues are emptied whether or not their contents were applied.
            this.inserts.Clear();
            this.deletes.Clear();

            if (isExecSql)
            {
                //最后执行实际更改操作
                ExecSql();
            }
        }

        /// <summary>
        /// 跟踪实体状态
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="d"></param>
        public void Tracking<TEntity>(TEntity d) where TEntity : class
        {
            if (d == null)
            {
                return;
            }
            // An entity already recorded in trackings is skipped, so calling Tracking twice
            // attaches it once.
            if (trackings.Contains(d))
            {
                return;
            }
            // In normal mode the entity is attached to the main context as Unchanged and
            // remembered in trackings; edits made to it afterwards are found by change detection
            // at the save.
            if (!IsDetachedCommitted)
            {
                UnitOfWork.DataContext.Set<TEntity>().Attach(d);
                trackings.Add(d);
                return;
            }

            // In detached mode the entity is attached to the clone context instead, which is
            // created here if needed. It is not added to trackings, so a repeat call reaches
            // Attach again.
            if (InsertAndDeleteUnitOfWork == null)
            {
                var scmwmsContextClone = UnitOfWork.DataContext as scmwmsContext;
                var dbContextFactory = new WMSCloneDbContextFactory(scmwmsContextClone);
                InsertAndDeleteUnitOfWork = new UnitOfWork<T>(dbContextFactory, _subSystemService);
            }
            InsertAndDeleteUnitOfWork.DataContext.Set<TEntity>().Attach(d);
        }

        /// <summary>
        /// 跟踪实体状态
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="data"></param>
        public void Trackings<TEntity>(IEnumerable<TEntity> data) where TEntity : class
        {
            // Works like Tracking for many entities. Normal mode checks trackings item by item,
            // while detached mode attaches the whole set to the clone context without that check.
            if (!IsDetachedCommitted)
            {
                var ds = UnitOfWork.DataContext.Set<TEntity>();
                foreach (var item in data)
                {
                    if (!trackings.Contains(item))
                    {
                        ds.Attach(item);
                        trackings.Add(item);
                    }
                }
                return;
            }

            if (InsertAndDeleteUnitOfWork == null)
            {
                var scmwmsContextClone = UnitOfWork.DataContext as scmwmsContext;
                var dbContextFactory = new WMSCloneDbContextFactory(scmwmsContextClone);
                InsertAndDeleteUnitOfWork = new UnitOfWork<T>(dbContextFactory, _subSystemService);
            }

            InsertAndDeleteUnitOfWork.DataContext.Set<TEntity>().AttachRange(data);
        }

        /// <summary>
        /// 对订单出库相关实体进行跟踪
        /// </summary>
        /// <param name="shippingRelatedData"></param>
        public void TrackingOrder(ShippingOrderRelatedData shippingRelatedData)
        {
            // Attaches the order, its order process, its user-defined field row and all its
            // process rows. Tracking ignores null, so an order without one of the single rows
            // still passes.
            Tracking(shippingRelatedData.GetOrder());
            Tracking(shippingRelatedData.GetOrderProcess());
            Tracking(shippingRelatedData.GetUdf());
            Trackings(shippingRelatedData.GetAllProcess());
        }

        /// <summary>
        /// Attaches each item to the main context, or to the clone context in detached mode. It
        /// does not create the clone context, so in detached mode that context has to exist
        /// already.
        /// </summary>
        private void Attach(IList data)
        {
            if (!IsDetachedCommitted)
            {
                foreach (var item in data)
                {
                    this.UnitOfWork.DataContext.Attach(item);
                }
                return;
            }

            foreach (var item in data)
            {
                this.InsertAndDeleteUnitOfWork.DataContext.Attach(item);
            }
        }

        /// <summary>
        /// Runs each queued timestamp-guarded statement and requires it to change at least one row.
        /// Zero rows means the guarded row no longer matches its condition, so the statement is
        /// logged and EFConcurrencyException aborts the commit. On Oracle an entry is split on ';'
        /// and each part is checked on its own; elsewhere the entry runs as one command and its
        /// total count is checked.
        /// </summary>
        private void ExecTimestampSql()
        {
            foreach (var sql in ExecuteTimestampSql)
            {
                if (this.UnitOfWork.DataContext.Database.IsOracle())
                {
                    foreach (var sentense in sql.ToString().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!string.IsNullOrWhiteSpace(sentense))
                        {
                            if (SqlExecute(sentense) == 0)
                            {
                                LogEx.LogError("时间戳SQL执行失败:" + sql);
                                throw new EFConcurrencyException("时间戳SQL执行失败");
                            }
                        }
                    }
                }
                else
                {
                    if (SqlExecute(sql) == 0)
                    {
                        LogEx.LogError("时间戳SQL执行失败:" + sql);
                        throw new EFConcurrencyException("时间戳SQL执行失败");
                    }
                }
            }

            // Cleared only after every statement has passed; after a throw the entries stay until
            // Reset clears them.
            ExecuteTimestampSql.Clear();
        }

        /// <summary>
        /// Runs a whole SQL buffer and then empties it; affected row counts are ignored, and an
        /// empty buffer does nothing.
        /// </summary>
        private void ExecSql(StringBuilder sql)
        {
            if (sql.Length > 0)
            {
                // On Oracle the text is split on ';' and each non-blank part is sent as its own
                // command. Other databases get the whole text in one command, so the buffer must
                // hold statements that each end with ';'.
                if (this.UnitOfWork.DataContext.Database.IsOracle())
                {
                    //如果是oracle数据库，将sql语句全部执行
                    foreach (var sentense in sql.ToString().Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
                    {
                        if (!string.IsNullOrWhiteSpace(sentense))
                        {
                            SqlExecute(sentense);
                        }
                    }
                }
                else
                {
                    //mysql执行第一个sql
                    SqlExecute(sql.ToString());
                }
                sql.Clear();
            }
        }

        /// <summary>
        /// Runs one command through Dapper on the context's connection, enlisted in the EF
        /// transaction currently open on the context, or in none. Raw SQL and the context save
        /// therefore commit or roll back together. It returns the affected row count; on failure it
        /// logs the SQL text and rethrows the exception.
        /// </summary>
        private int SqlExecute(string sql)
        {
            int records = 0;
            try
            {
                records = this.UnitOfWork.DataContext.Connection.Execute(
                    sql,
                    transaction: this.UnitOfWork.DataContext.Database.CurrentTransaction?.GetDbTransaction());
            }
            catch (Exception)
            {
                LogEx.LogError($"[{sql}],Sql Execute Error");
                throw;
            }
            return records;
        }

        /// <summary>
        /// Works like the buffer overload but on the last-run SQL, and trims leading and trailing
        /// ';' before the Oracle split; for example ';A;B;' yields A and B.
        /// </summary>
        private void ExecSql()
        {
            if (this.ExecuteSql.Length > 0)
            {
                if (this.UnitOfWork.DataContext.Database.IsOracle())
                {
                    //如果是oracle数据库，将sql语句全部执行
                    foreach (string sentense in this.ExecuteSql.ToString().Trim(';').Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToArray())
                    {
                        if (!string.IsNullOrWhiteSpace(sentense))
                        {
                            SqlExecute(sentense);
                        }
                    }
                }
                else
                {
                    //mysql执行第一个sql
                    SqlExecute(this.ExecuteSql.ToString());
                }
                this.ExecuteSql.Clear();
            }
        }

        /// <summary>
        /// Writes everything that is queued. Histories are queued first, then the flush moves the
        /// queued rows into a context and the batch deletes into the before-SQL. Inside the
        /// transaction the order is: timestamp statements, before-SQL, context save (the clone
        /// context in detached mode, otherwise the main one), then the last-run SQL. A transaction
        /// that is already open is reused and left to its owner; otherwise Commit begins one at
        /// ReadCommitted.
        /// </summary>
        public void Commit()
        {
            //提交事务
            if (isCommit)
            {
                /***记录xx历史表***/
                this.InsertChangeHistories();
                OnlyCommitToUnitOfWork(isExecSql: false);

                // Records whether the caller already holds a transaction; this decides who commits
                // it and whether CompleteNotify and Reset run here.
                bool isTransacted = this.UnitOfWork.DataContext.Database.CurrentTransaction != null;
                Action invoke = () =>
                {
                    //直接使用当前连接
                    if (this.UnitOfWork.DataContext.Database.CurrentTransaction == null)
                    {
                        throw new Exception("UnitOfWorkWrap CurrentTransaction is null");
                    }

                    ExecTimestampSql();//先执行时间戳sql
                    ExecSql(ExecuteVersionSql);
                    //再执行 版本控制的sql

                    if (this.IsDetachedCommitted)
                    {
                        // The clone context joins the main context's DbTransaction, so its save
                        // and the raw SQL commit as one; in detached mode the main context is not
                        // saved at all.
                        this.InsertAndDeleteUnitOfWork.DataContext.Database.UseTransaction(this.UnitOfWork.DataContext.Database.CurrentTransaction.GetDbTransaction());

                        this.InsertAndDeleteUnitOfWork.Commit(true);
                        // After its save the clone context must still see the shared transaction;
                        // if it does not, the two contexts no longer write together and the commit
                        // throws.
                        if (this.InsertAndDeleteUnitOfWork.DataContext.Database.CurrentTransaction == null)
                            throw new Exception("事务不一致");
                    }

                    if (!this.IsDetachedCommitted)
                    {
                        // When automatic detection is switched off, DetectChanges is called here
                        // so edits to tracked entities are still saved, unless the wrap was told
                        // to ignore auto-detect.
                        if (!this.IsIngoreAutoDetect && this.UnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled == false)
                        {
                            this.UnitOfWork.DataContext.ChangeTracker.DetectChanges();
                        }
                        this.UnitOfWork.Commit(true);
                    }
                    //执行没有sql参数的sql语句
                    ExecSql();
                };

                if (isTransacted)
                {
                    invoke();
                }
                else
                {
                    using (IDbContextTransaction tran = this.UnitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            invoke();

                            tran.Commit();

                            // Subscribers are told of completion only after the transaction has
                            // committed.
                            CompleteNotify();
                        }
                        catch (Exception ex)
                        {
                            // Pending work is dropped before the rollback, so nothing of the
                            // failed commit is written by a later Commit on this wrap.
                            Reset();
                            try
                            {
                                // A rollback failure is only logged, so the exception rethrown is
                                // the first one.
                                tran.Rollback();
                            }
                            catch (Exception rollBackEx)
                            {
                                LogEx.LogError(rollBackEx);
                            }
                            LogExExt.LogError(ex);
                            throw;
                        }
                    }
                }
                //提交后分离
                this.Detached();
            }

            //如果是自动检测了 
            if (!this.IsIngoreAutoDetect)
            {
                // Restores automatic change detection to the stored value after every Commit, even
                // a prohibited one, unless auto-detect is ignored.
                this.UnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
            }
        }

        /// <summary>
        /// When true, Commit neither calls DetectChanges nor restores AutoDetectChangesEnabled.
        /// </summary>
        public bool IsIngoreAutoDetect { get; private set; }

        /// <summary>
        /// 提交事务时是否在新的链接中提交
        /// </summary>
        public bool IsDetachedCommitted { get; private set; }
        /// <summary>
        /// 设置提交事务时是否在新的链接中提交
        /// </summary>
        public void SetDetachedCommitted(bool isDetachedCommitted)
        {
            // Tracking, Trackings and Update attach to the context chosen when they are called,
            // while queued rows go to the context chosen when Commit flushes them.
            this.IsDetachedCommitted = isDetachedCommitted;
        }

        /// <summary>
        /// 是否忽略自动检测变化
        /// </summary>
        /// <param name="isIngoreAutoDetect"></param>
        public void SetIsIngoreAutoDetect(bool isIngoreAutoDetect)
        {
            // The setting holds for every later Commit until it is set again.
            this.IsIngoreAutoDetect = isIngoreAutoDetect;
        }

        public void ResetDetachedCommitted()
        {
            // Makes later tracking and commits use the main context again.
            this.IsDetachedCommitted = false;
        }

        /// <summary>
        /// 禁止提交
        /// </summary>
        public bool IsProhibitCommit { get => !isCommit; }
        /// <summary>
        /// 禁止提交
        /// </summary>
        public void ProhibitCommit()
        {
            // Commit then writes nothing and keeps all queued work until ResetCommit; only the
            // auto-detect restore still runs.
            this.isCommit = false;
        }
        /// <summary>
        /// 恢复禁止提交状态
        /// </summary>
        public void ResetCommit()
        {
            // Lets the next Commit write the work that was held back.
            this.isCommit = true;
        }

        public void EnableDetect()
        {
        }

        public void DisableDetect()
        {
        }

        /// <summary>
        /// 底层库存处理缓存
        /// </summary>
        /// <param name="model"></param>
        public void Insert(inv_hold model)
        {
            // The list is created for the first hold and reused until the flush clears it.
            if (invHolds == null)
            {
                invHolds = new List<inv_hold>();
            }
            invHolds.Add(model);
        }

        /// <summary>
        /// 底层库存处理记录
        /// </summary>
        /// <param name="model"></param>
        public void Insert(inv_trans model)
        {
            // Rows queued here are added to the context and also reported to invTransRecord's
            // subscribers at the flush.
            if (invTrans == null)
            {
                invTrans = new List<inv_trans>();
            }
            invTrans.Add(model);
        }

        /// <summary>
        /// 出库订单包装操作插入
        /// </summary>
        /// <param name="model"></param>
        public void Insert(shipping_operation model)
        {
            // The list is created for the first operation and emptied at the flush.
            if (operations == null)
            {
                operations = new List<shipping_operation>();
            }
            operations.Add(model);
        }


        /// <summary>
        /// 创建新的实体
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="models"></param>
        public void Insert<TEntity>(List<TEntity> models) where TEntity : class
        {
            // Each item goes through the generic single Insert, because overload resolution is
            // fixed at compile time while TEntity is open. Items of inv_hold or shipping_operation
            // therefore land in the per-type queue, and only inv_trans is redirected to its own
            // list by the type check in that method.
            foreach (var item in models)
            {
                this.Insert(item);
            }
        }

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="models"></param>
        public void Delete<TEntity>(List<TEntity> models) where TEntity : class
        {
            // Each item follows the single Delete rule: it is unqueued if it is pending as an
            // insert, and queued for deletion otherwise.
            foreach (var item in models)
            {
                this.Delete(item);
            }
        }

        /// <summary>
        /// 创建新实体
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="model"></param>
        /// <param name="condition">已存在的记录的检查条件</param>
        /// <returns></returns>
        public void Insert<TEntity>(TEntity model, Func<TEntity, bool> condition = null) where TEntity : class
        {
            // A null model is ignored.
            if (model == null)
            {
                return;
            }

            Type currentType = typeof(TEntity);

            // A collection passed as one entity is rejected; lists have to go through the list
            // overload.
            if (typeof(IEnumerable).IsAssignableFrom(currentType))
            {
                throw new ArgumentException(C.R(currentType.Name + "是集合类型"));
            }

            //专门处理 undo 事物库存
            if (currentType == typeof(inv_trans))
            {
                // inv_trans rows go to their own queue, so the flush can report them to
                // subscribers; they skip the delete check, the condition, auto-fill and Notify.
                Insert(model as inv_trans);
                return;
            }

            // A model already queued for deletion is not inserted, so Delete followed by Insert of
            // the same object leaves only the delete.
            if (deletes.ContainsKey(currentType))
            {
                if (deletes[currentType].Contains(model))
                {
                    //已经被删除的实体不需再插入
                    return;
                }
            }

            // The condition is checked only against models already queued under this type and
            // never against the database. For example, with condition x => x.CODE == model.CODE, a
            // second model with the same CODE is dropped.
            if (!inserts.ContainsKey(currentType))
            {
                inserts.Add(currentType, CommonMethod.MakeList(currentType));
            }
            else if (condition != null)
            {
                //如果已经存未持久化要插入的实体中存在条件的记录，那么进行跳过
                ICollection<TEntity> entitys = inserts[currentType] as ICollection<TEntity>;
                if (entitys != null && entitys.Where(condition).Any())
                {
                    return;
                }
            }

            //Commit是自动时间填充
            if (IsAutoFillData)
            {
                // Fields are filled before queueing, so the values are present when the model is
                // later added to the context.
                CommonMethod.AutoFillModelData(model, this.unity);
            }

            inserts[currentType].Add(model);

            // Both subscribers are told of the addition right away, before anything is saved.
            Notify(model, OrderChangeTopic.AddNew);
        }

        /// <summary>
        /// 更新实体 save전 call 필요
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="model"></param>
        public void Update<TEntity>(TEntity model) where TEntity : class, new()
        {
            //未启用跟踪自动检测跟踪
            if (!IsDetachedCommitted)
            {
                // With automatic detection off, the model is attached and marked Modified, so the
                // save writes every mapped column of it.
                if (this.UnitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled == false)
                {
                    this.UnitOfWork.DataContext.Set<TEntity>().Attach(model);
                    this.UnitOfWork.DataContext.Entry(model).State = EntityState.Modified;
                }
                //启用自动检测追踪，启动使用新追踪方式，并且当前没有追踪该对象
                else if (IsUsingNewTracking && !trackings.Contains(model))
                {
                    this.UnitOfWork.DataContext.Set<TEntity>().Attach(model);
                    this.UnitOfWork.DataContext.Entry(model).State = EntityState.Modified;
                    //追踪该对象
                    trackings.Add(model);
                }
            }
            else
            {
                // In detached mode the model is attached to the clone context as Unchanged, so
                // edits made after this call are saved and edits made before it are not detected.
                this.Tracking(model);
            }

            // The change is reported as Modified even when nothing was attached.
            Notify(model, OrderChangeTopic.Modified);
        }

        /// <summary>
        /// 删除实体
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="model"></param>
        public void Delete<TEntity>(TEntity model) where TEntity : class
        {
            if (model == null)
            {
                return;
            }

            Type currentType = typeof(TEntity);

            // A model still waiting to be inserted is taken out of that queue, and no delete is
            // queued for it.
            if (inserts.ContainsKey(currentType))
            {
                if (inserts[currentType].Contains(model))
                {
                    inserts[currentType].Remove(model);
                    return;
                }
            }
            if (!deletes.ContainsKey(currentType))
            {
                deletes.Add(currentType, CommonMethod.MakeList(currentType));
            }
            // A model is queued at most once per type, however often Delete is called.
            if (!deletes[currentType].Contains(model))
            {
                deletes[currentType].Add(model);
            }
        }

        /// <summary>
        /// 实体对象内容修改通知接口
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="topic"></param>
        public void Notify(object obj, OrderChangeTopic topic)
        {
            // A failing subscriber is logged and ignored, so notification never stops an insert or
            // update from being queued. The entity-modify subscriber is called first, and an
            // exception there skips the order change subscriber.
            try
            {
                this.entityModifySubscriber.Notify(obj, topic);
                this.changeSubscriber.Notify(obj, topic);
            }
            catch (Exception ex)
            {
                LogEx.LogError("UnitOfWork Notify报错", ex);
            }
        }

        /// <summary>
        /// 从未提交到数据的新增实体集合中获取指定条件的数据。
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public List<TEntity> GetByQuery<TEntity>(Expression<Func<TEntity, bool>> exp, ICollection<TEntity> excludeEntities = null) where TEntity : class
        {
            // Searches only the entities queued for insert under this exact type, never the
            // database, reading that list through an as-cast to List<TEntity>. With nothing of the
            // type queued it returns an empty list.
            Type type = typeof(TEntity);
            if (inserts.ContainsKey(type))
            {
                var results = (inserts[type] as List<TEntity>).AsQueryable().Where(exp).ToList();
                // The excluded entities are taken out of the returned list only, not out of the
                // insert queue.
                if (excludeEntities != null)
                {
                    results.RemoveAll(excludeEntities);
                }
                return results;
            }
            return new List<TEntity>();
        }
        /// <summary>
        /// 获取符合条件的实体对象
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public TEntity Get<TEntity>(Expression<Func<TEntity, bool>> exp) where TEntity : class
        {
            // Returns the first queued insert that matches, or null when none matches or none of
            // this type is queued.
            Type type = typeof(TEntity);
            if (inserts.ContainsKey(type))
            {
                var results = (inserts[type] as List<TEntity>).AsQueryable().Where(exp).FirstOrDefault();
                return results;
            }
            return null;
        }

        /// <summary>
        /// 从未提交到数据的新增实体集合中获取指定条件的数据
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<TEntity> GetByQuery<TEntity>(QueryModel query) where TEntity : class
        {
            // Applies the QueryModel through the framework's dynamic Where, over the queued
            // inserts of this type only.
            Type type = typeof(TEntity);
            if (inserts.ContainsKey(type))
            {
                var results = (inserts[type] as List<TEntity>).AsQueryable()
                    .Where(query)
                    .ToList();

                return results;
            }
            return new List<TEntity>();
        }

        /// <summary>
        /// 执行更新
        /// </summary>
        /// <param name="sql"></param>
        internal void AppendTimestampSql(string sql)
        {
            // At Commit the statement runs before everything else and must change at least one
            // row, or the whole commit fails with EFConcurrencyException.
            ExecuteTimestampSql.Add(sql);
        }

        /// <summary>
        /// 获取此次提交执行SQL
        /// </summary>
        /// <param name="isCommit"></param>
        /// <returns></returns>
        internal StringBuilder GetExecuteSql(bool isCommit)
        {
            // Gives the last-run SQL buffer itself, so the caller can append to it, when isCommit
            // is false, and null when it is true.
            if (!isCommit)
            {
                return ExecuteSql;
            }
            else
            {
                return null;
            }
        }
        public void ExecuteRevertVersion(string sql)
        {
            // Goes into the before-SQL, which runs after the timestamp statements and before the
            // context save; the text needs its own ';' to stay apart from the next statement.
            this.ExecuteVersionSql.Append(sql);
        }

        /// <summary>
        /// 执行sql，最后才执行的sql
        /// </summary>
        /// <param name="sql"></param>
        public void ExecuteSqlRaw(string sql)
        {
            // Runs after the context save, at the end of Commit. MySQL receives the whole buffer
            // in one command, so each statement needs its own ';'.
            this.ExecuteSql.Append(sql);
        }

        //非insert、delete 的SQL语句，先提交   放到execute last sql 之前的操作
        public void ExecuteBeforeSqlRaw(string sql)
        {
            // Runs before the context save, together with the generated batch deletes.
            this.ExecuteBeforeSql.Append(sql);
        }

        /// <summary>
        /// An insert statement, run on commit with the statements executed before the last SQL.
        /// </summary>
        public void InsertBySql(string sql)
        {
            // Ends the statement with exactly one ';', for example 'INSERT x;; ' becomes 'INSERT
            // x;', so both the Oracle split and the single MySQL command see it as one statement.
            this.ExecuteBeforeSql.Append(sql.TrimEnd().TrimEnd(';')).Append(';');
        }

        /// <summary>
        /// 删除指定类型的所有数据
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        public void DeleteAll<TEntity>() where TEntity : class
        {
            // The CLR type name is used as the table name, and the TRUNCATE joins the before-SQL,
            // so it runs before the context save of the same commit.
            string tableName = typeof(TEntity).Name;
            this.ExecuteVersionSql.Append("TRUNCATE TABLE " + tableName + ";");
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="condition">匹配条件</param>
        /// <param name="updateExpression">更新表达式</param>
        public void BatchUpdate<TEntity>(Expression<Func<TEntity, bool>> condition, Expression<Func<TEntity, TEntity>> updateExpression) where TEntity : class
        {
            var queryable = this.UnitOfWork.DataContext.Set<TEntity>()
                .Where(condition);

            //获取实体对应的数据库表名
            var tableName = this.GetTableName<TEntity>();
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="condition"></param>
        /// <param name="updateFactory"></param>
        public void BatchUpdate<TEntity>(
            QueryModel condition,
            Expression<Func<TEntity, TEntity>> updateFactory) where TEntity : class
        {
            // Builds one UPDATE now and appends it to the last-run SQL, so it runs after the
            // context save. For example, condition ID EQ 7 with x => new T { QTY = 5 } gives
            // UPDATE T SET QTY = 5 WHERE ID = 7; with extra spaces, using the type name as the
            // table name.
            var tableName = this.GetTableName<TEntity>();
            var setValues = this.ResolveUpdateFromQueryDictValues(updateFactory);
            var where = this.GenerateWhere<TEntity>(condition);
            this.ExecuteSql.Append(
                UpdateSqlTemplate
                .Replace("{TableName}", tableName)
                .Replace("{SetValue}", this.GenerateSet(setValues))
                .Replace("{Where}", where)
            );
        }

        public void BatchUpdate<TEntity>(
            QueryModel condition, TEntity entity) where TEntity : class
        {
            var tableName = this.GetTableName<TEntity>();
            // The SET columns come from the entity's readable, non-virtual, non-null properties,
            // leaving out int and decimal values of zero or less; for example QTY 0 and NAME 'A'
            // set only NAME.
            var setValues = this.ResolveUpdateFromQueryDictValues(entity);
            var where = this.GenerateWhere<TEntity>(condition);
            this.ExecuteSql.Append(
                UpdateSqlTemplate
                .Replace("{TableName}", tableName)
                .Replace("{SetValue}", this.GenerateSet(setValues))
                .Replace("{Where}", where)
            );
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public void BatchDelete<TEntity>(QueryModel condition) where TEntity : class
        {
            // Only equality and IN conditions can be merged, so anything else throws. Each item's
            // Method is rewritten to EQ or IN on the caller's own QueryModel.
            foreach (var item in condition.Items)
            {
                var kind = KindOf(item);
                if (kind != CompareKind.Equal && kind != CompareKind.In)
                {
                    throw new ArgumentException("BatchDelete只能是Equal或StdIn条件");
                }
                // The merge below knows the two forms by EQ and IN.
                item.Method = kind == CompareKind.Equal ? QueryMethod.EQ : QueryMethod.IN;
            }

            var type = typeof(TEntity);
            if (!this.batchDeletes.ContainsKey(type))
            {
                // On the first request for a type its place in the order is recorded and the items
                // are copied, so later merges leave the caller's objects alone.
                this.batchDeleteSeqs.Add(type);
                QueryModel query = new QueryModel();
                query.Items.AddRange(condition.Items.Select(n => new ConditionItem()
                {
                    Field = n.Field,
                    Method = n.Method,
                    OrGroup = n.OrGroup,
                    Value = n.Value,
                    Prefix = n.Prefix
                }));
                this.batchDeletes.Add(type, query);
                return;
            }

            var items = this.batchDeletes[type].Items;
            foreach (var item in condition.Items)
            {
                // An item matches an existing one by field and OrGroup; an empty OrGroup matches
                // only another empty one.
                var res = string.IsNullOrEmpty(item.OrGroup);
                ConditionItem exists = null;
                if (res)
                    exists = items.FirstOrDefault(n => n.Field == item.Field && string.IsNullOrEmpty(n.OrGroup));
                else
                    exists = items.FirstOrDefault(n => n.Field == item.Field && n.OrGroup == item.OrGroup);

                if (exists == null)
                {
                    // A field not seen before is added as the caller's own item, not as a copy.
                    items.Add(item);
                    continue;
                }
                // An EQ becomes IN over a new list holding the old value plus the new value or
                // values; for example ID EQ 1 followed by ID EQ 2 gives ID IN (1, 2).
                if (exists.Method == QueryMethod.EQ)
                {
                    exists.Method = QueryMethod.IN;
                    var value = exists.Value;
                    // The list's element type follows the old value's runtime type. It is extended
                    // through reflection because that type is only known at run time.
                    var list = CommonMethod.MakeList(value.GetType());
                    list.Add(value);

                    if (item.Method == QueryMethod.EQ)
                    {
                        list.Add(item.Value);
                    }
                    else
                    {
                        var condValueList = item.Value as IList;
                        if (condValueList == null)
                        {
                            throw new ArgumentException("BatchDelete Merge new Conditions cannot convert as IList");
                        }
                        list.GetType().GetMethod("AddRange").Invoke(list, new[] { condValueList });
                    }
                    exists.Value = list;
                }
                else
                {
                    // An existing IN list is copied and then extended; for example ID IN (1, 2)
                    // merged with ID IN (3, 4) gives ID IN (1, 2, 3, 4). The copy takes its
                    // element type from the first value.
                    var condValueList = exists.Value as IList;
                    if (condValueList == null)
                    {
                        throw new ArgumentException("BatchDelete Merge Conditions cannot convert as IList");
                    }
                    var list = CommonMethod.MakeList(condValueList[0].GetType());
                    var addRangeMethod = list.GetType().GetMethod("AddRange");
                    addRangeMethod.Invoke(list, new[] { condValueList });
                    if (item.Method == QueryMethod.EQ)
                    {
                        list.Add(item.Value);
                    }
                    else
                    {
                        var condValueInItem = item.Value as IList;
                        if (condValueInItem == null)
                        {
                            throw new ArgumentException("BatchDelete Merge new Conditions cannot convert as IList");
                        }
                        addRangeMethod.Invoke(list, new[] { condValueInItem });
                    }
                    exists.Value = list;
                }
            }
        }

        /// <summary>
        /// Turns one merged condition into a DELETE in the before-SQL, so batch deletes run before
        /// the context save and before the last-run SQL.
        /// </summary>
        private void BatchDelete(Type type, QueryModel condition)
        {
            var tableName = this.GetTableName(type);
            var where = this.GenerateWhere(type, condition);

            this.ExecuteBeforeSql.Append(
                DeleteSqlTemplate
                .Replace("{TableName}", tableName)
                .Replace("{Where}", where)
            );
        }

        /// <summary>How a condition compares: its method as the framework folds it, a list given to an equal- or contains-like method as an IN.</summary>
        private static CompareKind KindOf(ConditionItem item)
        {
            // A string is IEnumerable but counts as a single value here. For example EQ with value
            // new[] { 1, 2 } becomes In, and a not-contains method given a list becomes NotIn;
            // every other method keeps the framework's classification.
            var kind = QueryableSearcher.Classify(item.Method);
            var isList = item.Value is IEnumerable && !(item.Value is string);
            if (isList && (kind == CompareKind.Equal || kind == CompareKind.Contains))
            {
                return CompareKind.In;
            }
            if (isList && (kind == CompareKind.NotEqual || kind == CompareKind.NotContains))
            {
                return CompareKind.NotIn;
            }
            return kind;
        }

        private string GenerateWhere<TEntity>(QueryModel condition) where TEntity : class
        {
            return GenerateWhere(typeof(TEntity), condition);
        }

        private string GenerateWhere(Type entityType, ConditionGroup conditionGroup, ISqlDialect sqlDialect)
        {
            // The ungrouped items come first, joined by AND; each OR child is then wrapped in
            // parentheses and AND-ed on, with its subgroups joined by the child's operator. For
            // example A with subgroups (B AND C) and (D) gives A AND ( ( B AND C ) OR ( D ) ).
            var sb = new StringBuilder();

            sb.Append(this.GenerateWhere(entityType, conditionGroup.Items, sqlDialect));

            foreach (var child in conditionGroup.Childrens)
            {
                // When there are no ungrouped items, the first child starts without AND.
                sb.Append(sb.Length > 0 ? " AND ( " : " ( ");
                foreach (var group in child.Groups)
                {
                    sb.Append(" ( ");
                    sb.Append(this.GenerateWhere(entityType, group, sqlDialect));
                    sb.Append(" ) ");
                    // Subgroups are compared with the last one to place the operator only between
                    // them.
                    if (group != child.Groups.Last())
                    {
                        sb.Append(string.Format($" {child.Op} "));
                    }
                }
                sb.Append(" ) ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds one predicate per condition and joins them with AND; field names are written as
        /// given, once the entity type is shown to have such a property.
        /// </summary>
        private string GenerateWhere(Type entityType, List<ConditionItem> conditions, ISqlDialect sqlDialect)
        {
            List<string> wheres = new List<string>();

            foreach (var item in conditions)
            {
                // Each method compares as its name says (the framework's own folding of the names);
                // a list given to an equal- or contains-like method is an IN.
                var kind = KindOf(item);
                // Skip conditions add nothing to the WHERE text.
                if (kind == CompareKind.Skip)
                {
                    continue;
                }
                // A null value produces IS NULL for an equal-like method and IS NOT NULL for every other.
                if (item.Value == null || kind == CompareKind.IsNull || kind == CompareKind.IsNotNull || kind == CompareKind.NullOrEmpty)//用于处理空值条件
                {
                    // NullOrEmpty gives ( F IS NULL OR F = '' ); an explicit IsNull or IsNotNull
                    // gives the plain null test.
                    var isNull = kind == CompareKind.Equal || kind == CompareKind.IsNull || kind == CompareKind.NullOrEmpty;
                    wheres.Add(kind == CompareKind.NullOrEmpty
                        ? $" ({item.Field} IS NULL OR {item.Field} = '')"
                        : $" {item.Field} {(isNull ? "IS" : "IS NOT")} NULL");
                    continue;
                }
                string str = $" {item.Field} ";
                // The property lookup uses the exact, case-sensitive name, and an unknown field
                // throws before any SQL is built.
                var prop = entityType.GetProperty(item.Field);
                if (prop == null)
                {
                    throw new Exception($"The prop {item.Field} must be of type {entityType.Name}.");
                }

                // Numbers are written bare, and dates and text are quoted through QuoteSqlText.
                if (kind == CompareKind.In || kind == CompareKind.NotIn)
                {
                    if (kind == CompareKind.NotIn)
                    {
                        str += " NOT ";
                    }
                    str += " IN (";
                    var values = item.Value as IEnumerable;
                    var strList = new List<string>();
                    // The values are also turned into text here, for the date and text branches.
                    foreach (var value in values)
                    {
                        strList.Add(value.ToString());
                    }
                    // The column's type, not the value's type, picks the format. For example an
                    // int column with values 1 and 2 gives IN ( 1,2), and a text column with a'b
                    // and c gives IN ( 'a''b','c').
                    if (Utility.IsDecimal(prop.PropertyType) || Utility.IsInteger(prop.PropertyType))
                    {
                        str += $" {string.Join(",", values.Cast<object>().Select(n => FormatSqlNumber(n)))}";
                    }
                    else if (Utility.IsDateTime(prop.PropertyType))
                    {
                        // Each date is parsed from its text, formatted by the database dialect and
                        // then quoted.
                        str += $" '{string.Join("','", strList.Select(n => QuoteSqlText(sqlDialect.GetDateValue(Convert.ToDateTime(n).ToDateTime()).ToString())))}'";
                    }
                    else
                    {
                        str += $" '{string.Join("','", strList.Select(n => QuoteSqlText(n)))}'";
                    }
                    str += ")";
                }
                else if (kind == CompareKind.Contains || kind == CompareKind.NotContains || kind == CompareKind.StartsWith || kind == CompareKind.EndsWith)
                {
                    // The text is quoted first, and then % and _ get a backslash so they match
                    // literally. For example Contains 5_0 gives LIKE '%5\_0%'; StartsWith drops
                    // the leading % and EndsWith the trailing one.
                    var text = QuoteSqlText(item.Value.ToString()).Replace("%", "\\%").Replace("_", "\\_");
                    str += $"{(kind == CompareKind.NotContains ? " NOT" : "")} LIKE '{(kind == CompareKind.StartsWith ? "" : "%")}{text}{(kind == CompareKind.EndsWith ? "" : "%")}'";
                }
                else
                {
                    // Equal, and any kind not listed here, fall through to =.
                    str += kind switch
                    {
                        CompareKind.NotEqual => " != ",
                        CompareKind.GreaterThan => " > ",
                        CompareKind.GreaterThanOrEqual => " >= ",
                        CompareKind.LessThan => " < ",
                        CompareKind.LessThanOrEqual => " <= ",
                        _ => " = ",
                    };
                    if (Utility.IsDecimal(prop.PropertyType) || Utility.IsInteger(prop.PropertyType))
                    {
                        str += $" {FormatSqlNumber(item.Value)}";
                    }
                    else if (Utility.IsDateTime(prop.PropertyType))
                    {
                        // A single date is written as the dialect formats it, inside quotes.
                        str += $" '{sqlDialect.GetDateValue(Convert.ToDateTime(item.Value).ToDateTime())}'";
                    }
                    else
                    {
                        str += $" '{QuoteSqlText(item.Value.ToString())}'";
                    }
                }


                wheres.Add(str);
            }

            return String.Join(" AND ", wheres);
        }

        public string GenerateWhere(Type entityType, QueryModel condition)
        {
            // The dialect is picked from the main context, and the items are grouped by OrGroup
            // before the text is built.
            ISqlDialect sqlDialect = SqlDialectFactory.CreateInstance(this.UnitOfWork.DataContext);

            var conditionGroup = this.GroupConditions(condition.Items);

            return GenerateWhere(entityType, conditionGroup, sqlDialect);
        }

        private string GenerateSet(Dictionary<PropertyInfo, object> setValues)
        {
            // The database type here comes from the work context, whereas QuoteSqlText asks the
            // main context.
            bool isOracle = CommonMethod.GetDatabaseType(this.unity) == "ORACLE";

            var valueStrs = new List<string>();

            foreach (var item in setValues)
            {
                var prop = item.Key;
                // A null value sets the column to NULL.
                if (item.Value == null)
                {
                    valueStrs.Add($" {prop.Name} = NULL");
                    continue;
                }
                string str = $" {prop.Name} = ";
                // Numbers are written in invariant culture, without quotes.
                if (Utility.IsDecimal(prop.PropertyType) || Utility.IsInteger(prop.PropertyType))
                {
                    str += $" {FormatSqlNumber(item.Value)}";
                }
                else if (Utility.IsDateTime(prop.PropertyType))
                {
                    if (isOracle)
                    {
                        // Oracle wraps the date text in to_date with a year-month-day, 24-hour
                        // mask; other databases get the same text quoted.
                        str += $" to_date('{Convert.ToDateTime(item.Value).ToDateTime()}', 'yyyy-mm-dd hh24:mi:ss')";
                    }
                    else
                    {
                        str += $" '{Convert.ToDateTime(item.Value).ToDateTime()}'";
                    }
                }
                else
                {
                    str += $" '{QuoteSqlText(item.Value.ToString())}'";
                }

                valueStrs.Add(str);
            }

            return string.Join(", ", valueStrs);
        }

        private static string FormatSqlNumber(object value)
        {
            // Converting through decimal with invariant culture keeps '.' as the separator
            // whatever the thread culture, so 1234.5 stays 1234.5 rather than 1234,5. A value that
            // is not a number throws FormatException or InvalidCastException.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        private string QuoteSqlText(string value)
        {
            var text = value;
            // Outside Oracle backslashes are doubled, since MySQL treats a backslash in a string
            // literal as an escape. Single quotes are doubled for every database, so O'Brien
            // becomes O''Brien.
            if (!this.UnitOfWork.DataContext.Database.IsOracle())
            {
                text = text.Replace("\\", "\\\\");
            }
            return text.Replace("'", "''");
        }

        private string GetTableName<TEntity>() where TEntity : class
        {
            // The entity's CLR type name is the table name; no EF mapping is consulted.
            return typeof(TEntity).Name;
        }

        private string GetTableName(Type type)
        {
            return type.Name;
        }

        /// <summary>
        /// Serves BatchUpdate with an entity. A property left null, or an int or decimal at zero or
        /// below, is not written, so that overload cannot set such a column to 0. Other numeric
        /// types, such as long, are kept even at 0.
        /// </summary>
        public Dictionary<PropertyInfo, object> ResolveUpdateFromQueryDictValues<TEntity>(TEntity updateData)
            where TEntity : class
        {
            var valuesDict = new Dictionary<PropertyInfo, object>();

            foreach (var prop in typeof(TEntity).GetProperties())
            {
                if (!prop.CanRead)
                {
                    continue;
                }
                if (prop.GetAccessors().Any(n => n.IsVirtual))
                {
                    continue;
                }
                var value = prop.GetValue(updateData, null);
                if (value == null)
                {
                    continue;
                }
                if (prop.PropertyType == typeof(int) || prop.PropertyType == typeof(int?)
                    || prop.PropertyType == typeof(decimal) || prop.PropertyType == typeof(decimal?))
                {
                    if (Convert.ToDecimal(value) <= 0)
                    {
                        continue;
                    }
                }
                valuesDict.Add(prop, value);
            }
            return valuesDict;
        }

        /// <summary>
        /// Reads column values out of a member-init expression such as x =&gt; new T { QTY = qty,
        /// NOTE = "a" } without compiling it. Each binding names its column, and its value may be a
        /// constant, a captured variable, or a chain of members rooted at a captured variable or a
        /// static member. At least one binding is required.
        /// </summary>
        public Dictionary<PropertyInfo, object> ResolveUpdateFromQueryDictValues<TEntity>(Expression<Func<TEntity, TEntity>> updateFactory)
            where TEntity : class
        {
            var valuesDict = new Dictionary<PropertyInfo, object>();

            // Anything other than new T { ... } is rejected.
            if (!(updateFactory.Body is MemberInitExpression memberInitExpression))
            {
                throw new Exception($"The update expression must be of type MemberInitExpression.");
            }

            var args = memberInitExpression.Bindings;
            var entityType = typeof(TEntity);

            foreach (var memberBinding in args)
            {
                var colName = memberBinding.Member.Name;
                var colProp = entityType.GetProperty(colName);
                var setStatement = memberBinding as MemberAssignment;

                if (setStatement == null)
                {
                    throw new Exception($"The update expression MemberBinding must be of type MemberAssignment.");
                }

                Expression expression = setStatement.Expression;

                object value = (object)null;
                string fieldName = null;
                // Conversion nodes are unwrapped, so a value converted to a nullable column type
                // is read from its operand. A MemberExpression always has NodeType MemberAccess,
                // so the loop stops at the first member it reaches.
                while (true)
                {
                    if (expression is UnaryExpression)
                    {
                        expression = ((UnaryExpression)expression).Operand;
                    }
                    else if (expression is MemberExpression)
                    {
                        var me = expression as MemberExpression;
                        fieldName = me.Member.Name;
                        if (me.NodeType == ExpressionType.MemberAccess)
                        {
                            break;
                        }

                        expression = me.Expression;
                    }
                    else
                    {
                        break;
                    }
                }

                // A bare constant, such as NOTE = "a", is itself the value.
                if (expression is ConstantExpression)
                {
                    value = (expression as ConstantExpression).Value;
                    if (!string.IsNullOrEmpty(fieldName) && value.GetType().IsClass)
                    {
                        var field = value.GetType().GetField(fieldName);
                        if (field == null)
                        {
                            throw new Exception($"{colName} exclusive any field.");
                        }
                        value = field.GetValue(value);
                    }
                }
                else if (expression.NodeType == ExpressionType.MemberAccess)
                {
                    // The member chain is pushed from the outermost member down to its root, then
                    // popped so it is evaluated from the root outwards. For QTY = order.Qty with
                    // order captured, popping order first reads the closure's field, and Qty is
                    // then read from that object.
                    Stack<MemberExpression> stack = new Stack<MemberExpression>();
                    while (expression is MemberExpression)
                    {
                        var me = expression as MemberExpression;
                        stack.Push(me);
                        expression = me.Expression;
                    }

                    MemberExpression memberExpression = null;
                    while (stack.Count > 0)
                    {
                        memberExpression = stack.Pop();
                        if (value == null)
                        {
                            // The first member either hangs off a constant, the closure object
                            // holding captured variables, or has no instance and must be static,
                            // as with DateTime.Now read through GetValue(null). A member read from
                            // the lambda's own parameter fits neither case, so it throws.
                            var constantExp = memberExpression.Expression as ConstantExpression;
                            if (constantExp == null)
                            {
                                var prop = memberExpression.Member as PropertyInfo;
                                FieldInfo field = null;
                                if (prop == null)
                                {
                                    field = memberExpression.Member as FieldInfo;
                                    if (field == null || !field.IsStatic)
                                    {
                                        throw new Exception($"{memberExpression.Member.Name} exclusive any static Field.");
                                    }
                                }
                                else if (prop.GetAccessors().Any(n => !n.IsStatic))
                                {
                                    throw new Exception($"{memberExpression.Member.Name} exclusive any static Property.");
                                }
                                value = prop != null ? prop.GetValue(null) : field.GetValue(null);
                            }
                            else
                            {
                                value = constantExp.Value;
                                if (value.GetType().IsClass)
                                {
                                    // Captured variables are fields of the closure; the lookup
                                    // falls back to non-public and static fields when no public
                                    // field has that name.
                                    var field = value.GetType().GetField(memberExpression.Member.Name);
                                    if (field == null)
                                    {
                                        field = value.GetType().GetField(memberExpression.Member.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                                    }
                                    if (field == null)
                                    {
                                        throw new Exception($"{memberExpression.Member.Name} exclusive any field.");
                                    }
                                    value = field.GetValue(value);
                                }
                            }
                        }
                        else
                        {
                            // Each later member is read from the value the previous member
                            // produced.
                            var prop = memberExpression.Member as PropertyInfo;
                            if (prop == null)
                            {
                                var field = memberExpression.Member as FieldInfo;
                                if (field == null)
                                {
                                    throw new Exception($"{memberExpression.Member.Name} exclusive any field.");
                                }
                                value = field.GetValue(value);
                            }
                            else
                            {
                                value = prop.GetValue(value);
                            }
                        }
                    }
                }

                // The column property is found by the binding's member name on TEntity.
                valuesDict.Add(colProp, value);
            }

            if (valuesDict.Count == 0)
            {
                throw new Exception("Invalid update expression. Atleast one column must be updated");
            }

            return valuesDict;
        }

        public void UsingNewTracking()
        {
            // From now on, Update attaches untracked models and marks them Modified, and the flush
            // attaches deleted entities before removing them.
            isUsingNewTracking = true;
        }

        /// <summary>
        /// 进行条件分组
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private ConditionGroup GroupConditions(List<ConditionItem> items)
        {
            // Items with an empty OrGroup go to the top level and are AND-ed. The others are
            // grouped by the text before the first comma, one OR child per group, and inside it by
            // the text after the comma into subgroups whose items are AND-ed. For example A '', B
            // 'g,1', C 'g,1', D 'g,2' gives A AND ( ( B AND C ) OR ( D ) ).
            var group = new ConditionGroup();

            group.Items = items.Where(n => string.IsNullOrEmpty(n.OrGroup)).ToList();
            group.Childrens = new List<ConditionGroupChild>();
            var orGroups = items.Where(n => !string.IsNullOrEmpty(n.OrGroup)).GroupBy(n => n.OrGroup.Split(',')[0]);
            foreach (var orGroup in orGroups)
            {
                var child = new ConditionGroupChild()
                {
                    Op = ConditionOp.OR,
                    Groups = orGroup.GroupBy(n =>
                    {
                        var index = n.OrGroup.Split(',');
                        // An OrGroup without exactly one comma, such as 'g' or 'g,1,x', falls into
                        // the subgroup with the empty key.
                        if (index.Length != 2)
                        {
                            return string.Empty;
                        }
                        return index[1];
                    })
                    .Select(n => new ConditionGroup()
                    {
                        Childrens = new List<ConditionGroupChild>(),
                        Items = n.ToList()
                    }).ToList()
                };
                group.Childrens.Add(child);
            }
            return group;
        }

        /// <summary>
        /// 事件处理完成后的回调
        /// </summary>
        public void CompleteNotify()
        {
            // Commit calls this only after committing a transaction it began itself; under a
            // caller's transaction Commit does not call it.
            this.EntityModifySubscriberCompleteNotify();
        }

        /// <summary>
        /// 实体对象内容修改通知的完成回调
        /// </summary>
        private void EntityModifySubscriberCompleteNotify()
        {
            try
            {
                // A failure in the completion callback is logged and not rethrown, so it cannot
                // fail a commit that has already succeeded.
                this.entityModifySubscriber.CompleteNotify();
            }
            catch (Exception ex)
            {
                LogEx.LogError("UnitOfWork entityModifySubscriber CompleteNotify", ex);
            }
        }

        /// <summary>
        /// 更新库存包装接口
        /// </summary>
        /// <param name="procData"></param>
        /// <param name="execSql"></param>
        public virtual void UpdateInventory(SP_INVENTORY_EXECUTE procData, string execSql)
        {
            // With a handler installed, the procedure data go to it and execSql is not used.
            // Otherwise execSql is queued with a ';' in the last-run SQL, which runs after the
            // context save.
            if (this.updateInventoryProcess != null)
            {
                this.updateInventoryProcess.UpdateInventory(procData);
            }
            else
            {
                this.ExecuteSql.Append($"{execSql};");
            }
        }

        /// <summary>
        /// 条件组
        /// </summary>
        private class ConditionGroup
        {
            /// <summary>
            /// Conditions AND-ed at this level.
            /// </summary>
            public List<ConditionItem> Items { get; set; }
            /// <summary>
            /// OR children, each AND-ed on after the items.
            /// </summary>
            public List<ConditionGroupChild> Childrens { get; set; }
        }

        /// <summary>
        /// 条件组孩子节点
        /// </summary>
        private class ConditionGroupChild
        {
            /// <summary>
            /// Subgroups joined by Op.
            /// </summary>
            public List<ConditionGroup> Groups { get; set; }
            /// <summary>
            /// GroupConditions sets this to OR.
            /// </summary>
            public ConditionOp Op { get; set; }
        }

        /// <summary>
        /// 条件操作符
        /// </summary>
        private enum ConditionOp
        {
            AND,
            OR
        }
    }
}
