/*
 * Caches the data of one registered inventory count, keyed by OrderId: the header, its details,
 * its status flow, constraint details, serials and a running detail line id. Each getter queries
 * the repository once while registered and then returns the stored object. Register with a
 * different id, Reset and Dispose clear these fields, so the next getter queries again. Fill works
 * apart from the registered order: it loads many orders and their details in one pass into
 * dictionaries that only GetDetails(string) reads and that Reset leaves in place. Getters called
 * while unregistered return null or a new empty list.
 */
using Quantum.Framework.ORM;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Mapper;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using OBLEVEL.WMS7.Utility.Helper;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 盘点单相关缓存缓存直接
    /// </summary>
    public class CacheInvCountRelatedData : ICacheInvCountRelatedData, System.IDisposable
    {
        // 缓存仓储
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvCountRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>With the repository of the current work context.</summary>
        public CacheInvCountRelatedData() : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<Quantum.Framework.IWmsWorkContext>().Resolve<CrudRepositoryBase>())
        {
        }

        /// <summary>
        /// 盘点单抬头信息
        /// </summary>
        private inv_count order;

        /// <summary>
        /// 盘点单单明细信息
        /// </summary>
        private List<inv_count_detail> details;

        /// <summary>
        /// 盘点单明细过滤查询
        /// </summary>
        private Expression<Func<inv_count_detail, bool>> detailsFilter;

        /// <summary>
        /// 盘点单流转信息
        /// </summary>
        private List<inv_count_status> process;

        /// <summary>
        /// 盘点单限制条件表
        /// </summary>
        private List<inv_count_constraint_detail> constraintDetails;

        private List<inv_count_serial> serials;

        /// <summary>
        /// Set only by Fill and keyed by INVCOUNT_ID; Reset clears neither this nor allDetails.
        /// </summary>
        private Dictionary<string, inv_count> allOrders;

        private Dictionary<string, List<inv_count_detail>> allDetails;

        private List<inv_count_sort> sorts;
        /// <summary>
        /// Zero means the line id has not yet been read for the registered order.
        /// </summary>
        private decimal nowLineId;

        /// <summary>
        /// 盘点单ID
        /// </summary>
        public string OrderId
        {
            get;
            private set;
        }

        /// <summary>
        /// 是否已经注册缓存
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(this.OrderId);

        /// <summary>
        /// 注册缓存
        /// </summary>
        /// <param name="orderId"></param>
        public void Register(string orderId)
        {
            // A repeated non-empty id returns early and keeps every cached value. Any other id,
            // empty included, clears the cache first and then replaces OrderId, so an empty id
            // also unregisters.
            if (!string.IsNullOrEmpty(orderId) && this.OrderId == orderId)
            {
                return;
            }
            this.Reset();
            this.OrderId = orderId;
        }

        /// <summary>
        /// Clears only the per-order fields, leaving OrderId, the Fill dictionaries and
        /// detailsFilter as they are. A caller can thus drop stale data but keep the registration,
        /// and the next getter queries again.
        /// </summary>
        public void Reset()
        {
            this.order = null;
            this.process = null;
            this.details = null;
            this.constraintDetails = null;
            this.serials = null;
            this.sorts = null;
            this.nowLineId = 0;
        }

        /// <summary>Drops the registered count's data (Reset).</summary>
        public void Dispose()
        {
            this.Reset();
        }

        /// <summary>
        /// The next detail LINE_ID of the registered count: the largest line id, read once, plus the
        /// lines handed out since.
        /// </summary>
        public decimal GetNextLineId()
        {
            if (this.nowLineId == 0)
            {
                // Casting LINE_ID to decimal? lets Max return null for an order with no lines, and
                // ?? turns that into 0.
                this.nowLineId = this.repo.GetQueryableByQuery<inv_count_detail>(x => x.INVCOUNT_ID == OrderId, false).Select(m => (decimal?)m.LINE_ID).Max() ?? 0;
            }
            return ++this.nowLineId;
        }


        /// <summary>
        /// 获取盘点单主表信息
        /// </summary>
        /// <returns></returns>
        public inv_count GetOrder()
        {
            if (this.order != null)
            {
                return this.order;
            }

            if (this.IsRegistered)
            {
                this.order = this.repo.GetByID<inv_count>(this.OrderId);
            }
            return this.order;
        }

        /// <summary>
        /// 获取盘点单单明细数据
        /// </summary>
        /// <param name="detailsFilter"></param>
        /// <returns></returns>
        public List<inv_count_detail> GetDetails(Expression<Func<inv_count_detail, bool>> detailsFilter = null)
        {
            // All the loading GetDetails overloads share this one list, so the first load decides
            // what is cached. GetDetails(f1) followed by GetDetails(f2) returns the rows for f1,
            // and f2 is not applied.
            if (this.details != null)
            {
                return this.details;
            }

            if (this.IsRegistered)
            {
                var data = this.repo.GetQueryableByQuery<inv_count_detail>(x => x.INVCOUNT_ID == OrderId, false);
                if (detailsFilter != null)
                {
                    // The filter is composed onto the query before ToList, so only matching rows
                    // are loaded.
                    data = data.Where(detailsFilter);
                }
                this.details = data.ToList();
            }
            // The empty list made here is not stored, so adding to it changes nothing in the
            // cache.
            return this.details ?? new List<inv_count_detail>();
        }

        /// <summary>
        /// 获取盘点单单明细数据
        /// </summary>
        /// <param name="invCountId"></param>
        /// <returns></returns>
        public List<inv_count_detail> GetDetails(string invCountId)
        {
            // A hit returns that order's pre-filled list; the cached details of the registered
            // order are left as they are.
            if (this.allDetails != null && this.allDetails.TryGetValue(invCountId, out var orderDetails))
            {
                return orderDetails;
            }
            // An id that Fill never loaded, or no Fill call at all, gives a new empty list.
            return new List<inv_count_detail>();
        }

        /// <summary>
        /// 获取盘点单单明细数据
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<inv_count_detail> GetDetails(QueryModel query)
        {
            if (this.details != null)
            {
                return this.details;
            }

            if (this.IsRegistered)
            {
                var data = this.repo.GetQueryableByQuery<inv_count_detail>(x => x.INVCOUNT_ID == OrderId, false);
                if (query != null)
                {
                    data = data.Where(query);
                }
                this.details = data.ToList();
            }
            return this.details ?? new List<inv_count_detail>();
        }

        /// <summary>
        /// 获取盘点单明细最大行号
        /// </summary>
        /// <returns></returns>
        public decimal GetMaxLineId()
        {
            // Queries on each call and is not affected by the cached details or by the line ids
            // GetNextLineId has handed out.
            return this.repo.GetQueryableByQuery<inv_count_detail>(x => x.INVCOUNT_ID == OrderId, false).Max(m => m.LINE_ID);
        }

        /// <summary>
        /// 获取盘点单单明细数据
        /// </summary>
        /// <param name="lintIds"></param>
        /// <returns></returns>
        public List<inv_count_detail> GetDetails(List<decimal> lintIds)
        {
            if (this.details != null)
            {
                return this.details;
            }

            if (this.IsRegistered)
            {
                // Only lines whose LINE_ID is in lintIds are loaded, and .Result waits for the
                // async query to finish before the list is stored.
                this.details = this.repo.GetByQueryAsync<inv_count_detail>(x => x.INVCOUNT_ID == OrderId && lintIds.Contains(x.LINE_ID)).Result;
            }
            return this.details ?? new List<inv_count_detail>();
        }

        /// <summary>
        /// 追加指定盘点单单明细
        /// </summary>
        /// <param name="details">指定盘点单单明细</param>
        public void AttachDetails(List<inv_count_detail> details)
        {
            // The first attach stores the caller's list itself, so later changes to that list show
            // up in the cache, and the reverse.
            if (this.details == null)
            {
                this.details = details;
                return;
            }

            // Incoming lines whose LINE_ID is already cached are skipped: cached 1 and 2 plus
            // incoming 2 and 3 adds only 3. Lines repeated within the incoming list itself are all
            // added.
            var linids = this.details.Select(s => s.LINE_ID).ToList();
            this.details.AddRange(details.Where(w => !linids.Contains(w.LINE_ID)));
        }

        /// <summary>
        /// 获取盘点单单明细数据
        /// </summary>
        /// <param name="lintId"></param>
        /// <returns></returns>
        public inv_count_detail GetDetails(decimal lintId)
        {
            // Goes through the unfiltered GetDetails, so with nothing cached it loads and stores
            // every line of the order.
            return this.GetDetails().FirstOrDefault(f => f.LINE_ID == lintId);
        }

        /// <summary>
        /// 获取盘点单限制条件表
        /// </summary>
        /// <returns></returns>
        public List<inv_count_constraint_detail> GetRuleConstraintDetails()
        {
            if (this.constraintDetails != null)
            {
                return this.constraintDetails;
            }

            if (this.IsRegistered)
            {
                this.constraintDetails = this.repo.GetByQueryAsync<inv_count_constraint_detail>(q => q.INVCOUNT_ID == this.OrderId).Result;
            }
            return this.constraintDetails ?? new List<inv_count_constraint_detail>();
        }

        /// <summary>
        /// 获取盘点单流水号信息
        /// </summary>
        /// <returns></returns>
        public List<inv_count_serial> GetSerials()
        {
            if (this.serials != null)
            {
                return this.serials;
            }

            if (this.IsRegistered)
            {
                this.serials = this.repo.GetByQueryAsync<inv_count_serial>(q => q.INVCOUNT_ID == this.OrderId).Result;
            }
            return this.serials ?? new List<inv_count_serial>();
        }

        /// <summary>
        /// 获取盘点单上一个流转状态节点
        /// </summary>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        public inv_count_status GetPreviousProcess(int stepCode)
        {
            // GetAllProcess is sorted by SEQ_NO, so the last entry below the step is its direct
            // predecessor. For SEQ_NO 1, 2, 3 and a step at 3, the entry with 2 comes back; the
            // first step gives null.
            var stepProcess = this.GetProcess(stepCode);
            if (stepProcess == null)
            {
                return null;
            }
            return this.GetAllProcess().LastOrDefault(n => n.SEQ_NO < stepProcess.SEQ_NO);
        }

        public inv_count_status GetProcess(int stepCode)
        {
            var allProcess = GetAllProcess();
            // GetAllProcess returns null when no order is registered.
            if (allProcess == null || allProcess.Count == 0)
            {
                return null;
            }

            return allProcess.FirstOrDefault(n => n.STATUS == stepCode);
        }

        public List<inv_count_status> GetAllProcess()
        {
            if (this.process != null)
            {
                return process;
            }

            if (this.IsRegistered)
            {
                // The status table is matched on ORDER_ID, and GetProcess and GetPreviousProcess
                // rely on this sort by SEQ_NO for their order.
                this.process = this.repo.GetQueryableByQuery<inv_count_status>(n => n.ORDER_ID == OrderId, false).OrderBy(n => n.SEQ_NO).ToList();
            }
            return process;
        }

        public void Fill(List<string> orderIds, List<inv_count> orders, List<inv_count_detail> details, QueryModel detailFilter = null)
        {
            if (orderIds.IsEmpty())
            {
                return;
            }
            // orders acts only as a switch: when it is non-null, allOrders is loaded, but the list
            // passed in is neither read nor filled.
            if (orders != null)
            {
                // ToDictionary throws if two loaded orders share an INVCOUNT_ID.
                allOrders = repo.GetByQuery<inv_count>(a => orderIds.Contains(a.INVCOUNT_ID), true, false).ToDictionary(t => t.INVCOUNT_ID, v => v);
            }

            if (details != null)
            {
                var dl = repo.GetQueryableByQuery<inv_count_detail>(a => orderIds.Contains(a.INVCOUNT_ID), false);

                if (detailFilter != null)
                {
                    dl = dl.Where(detailFilter);
                }
                // Loaded rows are appended to the caller's list. The whole list, including rows it
                // held before, is then grouped by INVCOUNT_ID, so each call replaces allDetails.
                details.AddRange(dl.ToList());
                allDetails = details.GroupBy(g => g.INVCOUNT_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
        }

        /// <summary>
        /// 把缓存中的实体对象重新设置为更改或未更改状态
        /// </summary>
        public void Reload()
        {
            // Only the header, the status flow and the details are passed to repo.Reload;
            // constraint details, serials and Fill data are left alone.
            if (order != null)
            {
                repo.Reload(order);
            }

            if (process != null)
            {
                foreach (var processItem in process)
                {
                    repo.Reload(processItem);
                }
            }

            if (details != null)
            {
                foreach (var detailsItem in details)
                {
                    repo.Reload(detailsItem);
                }
            }
        }
    }




}
