/*
 * Holds one transfer order per registration and lazily loads its header, detail lines, pick
 * details and status steps from the repository. Each result stays in a field until Register
 * switches to another order or Reset clears it. Every getter queries once and then returns the
 * cached value, so the first load decides what later calls see, including which filter shaped the
 * detail or pick list. The Attach methods seed or extend these caches with entities the caller
 * already holds, and Reload refreshes the cached header, steps and lines from the database.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.DataBaseContext;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheInvOtransferRelatedData : ICacheInvOtranferRelatedData
    {
        protected CrudRepositoryBase repo;

        public CacheInvOtransferRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public string OrderId { get; private set; }

        /// <summary>
        /// A null or empty OrderId counts as unregistered; getters then skip the database and
        /// return null or a new empty list.
        /// </summary>
        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(OrderId);
            }
        }

        public void Register(string orderId,
            Expression<Func<inv_otransfer_detail, bool>> detailsFilter = null)
        {
            // Registering the same non-empty ID again keeps every cache and the earlier
            // detailsFilter, so a filter passed with it has no effect; any other ID, including
            // null or empty, clears the caches first.
            if (!string.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                return;             //订单ID相同时，不需要重新Reset，反之必需清除缓存重新获取
            }

            Reset();
            OrderId = orderId;
            this.detailsFilter = detailsFilter;
        }

        /// <summary>
        /// Clears cached data only; OrderId and detailsFilter are kept, so the next getter reloads
        /// the same order.
        /// </summary>
        public void Reset()
        {
            order = null;
            process = null;
            details = null;
            picks = null;
        }

        #region order
        private inv_otransfer order;
        /// <summary>
        /// A null result is not cached, so each call queries again until a header is found or
        /// attached.
        /// </summary>
        public inv_otransfer GetOrder()
        {
            if (order != null)
            {
                return order;
            }
            if (IsRegistered)
            {
                order = repo.GetByID<inv_otransfer>(OrderId);
            }
            return order;
        }

        public InvOtransferEditDTO BuildOrderDTO()
        {
            return WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferEditDTO>(GetOrder());
        }
        #endregion

        #region details
        private List<inv_otransfer_detail> details = null;
        Expression<Func<inv_otransfer_detail, bool>> detailsFilter;

        /// <summary>
        /// The Register filter is applied only on the first load; once details are cached by any
        /// overload or AttachDetails, that same list is returned. When unregistered, a new empty
        /// list is returned each time and nothing is cached.
        /// </summary>
        public List<inv_otransfer_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                var d = repo.GetQueryableByQuery<inv_otransfer_detail>(x => x.OTRANSFER_ID == OrderId);
                if (detailsFilter != null)
                {
                    d = d.Where(detailsFilter);
                }
                details = d.ToList();
            }

            return details ?? new List<inv_otransfer_detail>();
        }

        /// <summary>
        /// The argument is used only when nothing is cached, and it replaces the Register filter
        /// rather than adding to it; the list built here becomes what GetDetails() and
        /// GetDetails(decimal) read.
        /// </summary>
        public List<inv_otransfer_detail> GetDetails(Expression<Func<inv_otransfer_detail, bool>> detailsFilter)
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                details = repo.GetQueryableByQuery<inv_otransfer_detail>(x => x.OTRANSFER_ID == OrderId)
                        .Where(detailsFilter).ToList();
            }

            return details ?? new List<inv_otransfer_detail>();
        }

        public List<inv_otransfer_detail> GetDetails(List<decimal> lintIds)
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                details = repo.GetByQueryAsync<inv_otransfer_detail>(x => x.OTRANSFER_ID == OrderId && lintIds.Contains(x.LINE_ID)).Result;
            }

            return details ?? new List<inv_otransfer_detail>();
        }


        /// <summary>
        /// 使已获得的数据（OTRANSFER_DETAIL）与给予的数据（detail）合并
        /// 合并过程不会破坏已有的数据，不会重复插入
        /// </summary>
        /// <param name="details"></param>
        public void AttachDetails(List<inv_otransfer_detail> details)
        {
            if (this.details == null)
            {
                // The caller's list object itself becomes the cache, so later attaches add to that
                // same list.
                this.details = details;
                return;
            }
            // Keys are taken before adding, so incoming items are checked only against lines
            // already cached: cached 1, 2 plus incoming 2, 3 gives 1, 2, 3.
            var linids = this.details.Select(s => s.LINE_ID).ToList();
            this.details.AddRange(details.Where(w => !linids.Contains(w.LINE_ID)));
        }

        /// <summary>
        /// 可以不对外使用
        /// </summary>
        /// <param name="data"></param>
        public void AttachOrder(inv_otransfer data)
        {
            // An already loaded or attached header wins and the argument is dropped.
            if (order != null)
            {
                return;
            }
            order = data;
        }

        /// <summary>
        /// Searches the cached list, which may be filtered or limited to some line IDs, so a line
        /// outside that set gives null.
        /// </summary>
        public inv_otransfer_detail GetDetails(decimal lintId)
        {
            return GetDetails().FirstOrDefault(f => f.LINE_ID == lintId);
        }

        #endregion


        #region picks
        private List<inv_otransfer_opick_detail> picks = null;

        /// <summary>
        /// Unlike GetDetails(), no registered filter applies; the first load by either overload
        /// fixes the cached picks.
        /// </summary>
        public List<inv_otransfer_opick_detail> GetPicks()
        {
            if (picks != null)
            {
                return picks;
            }
            if (IsRegistered)
            {
                picks = repo.GetByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == OrderId);
            }

            return picks ?? new List<inv_otransfer_opick_detail>();
        }

        public List<inv_otransfer_opick_detail> GetPicks(Expression<Func<inv_otransfer_opick_detail, bool>> detailsFilter)
        {
            if (picks != null)
            {
                return picks;
            }
            if (IsRegistered)
            {
                picks = repo.GetQueryableByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == OrderId)
                        .Where(detailsFilter).ToList();
            }

            return picks ?? new List<inv_otransfer_opick_detail>();
        }

        /// <summary>
        /// 使已获得的数据（OTRANSFER_OPICK_DETAIL）与给予的数据（detail）合并
        /// 合并过程不会破坏已有的数据，不会重复插入
        /// </summary>
        /// <param name="details"></param>
        public void AttachPicks(List<inv_otransfer_opick_detail> details)
        {
            if (picks == null)
            {
                picks = details;
                return;
            }
            var guids = picks.Select(s => s.GUID).ToList();
            picks.AddRange(details.Where(w => !guids.Contains(w.GUID)));
        }

        #endregion

        public InvOtransferDetailEditDTO BuildDetailDTO(decimal lineId)
        {
            return WmsAutoMapper.Mapper.Map<inv_otransfer_detail, InvOtransferDetailEditDTO>(GetDetails(lineId));
        }


        /// <summary>
        /// An unknown stepCode returns null before any SEQ_NO comparison.
        /// </summary>
        public inv_otransfer_status GetPreviousProcess(int stepCode)
        {
            var step = GetProcess(stepCode);
            if (step == null)
            {
                return null;
            }

            // Returns null when no step has a lower SEQ_NO, for example when stepCode is the first
            // step. Because the list is sorted by SEQ_NO, the result is the step just before it.
            return GetAllProcess().LastOrDefault(n => n.SEQ_NO < step.SEQ_NO);
        }

        public inv_otransfer_status GetProcess(int stepCode)
        {
            var allSteps = GetAllProcess();
            // GetAllProcess returns null rather than an empty list when no order is registered,
            // hence the null check.
            if (allSteps == null || allSteps.Count == 0)
            {
                return null;
            }

            return allSteps.FirstOrDefault(n => n.STATUS == stepCode);
        }

        /// <summary>
        /// Only fills an empty cache and stores the list as given; GetPreviousProcess relies on
        /// SEQ_NO order to find the step just before.
        /// </summary>
        public void AttachProcesss(List<inv_otransfer_status> status)
        {
            if (process != null)
            {
                return;
            }
            process = status;
        }

        private List<inv_otransfer_status> process;
        public List<inv_otransfer_status> GetAllProcess()
        {
            if (process != null)
            {
                return process;
            }
            if (IsRegistered)
            {
                // Sorted ascending by SEQ_NO: steps 10, 20, 30 with current step 30 make
                // GetPreviousProcess return the step at 20.
                process = repo.GetQueryableByQuery<inv_otransfer_status>(n => n.ORDER_ID == OrderId).OrderBy(n => n.SEQ_NO).ToList();
            }

            return process;
        }


        /// <summary>
        /// 通过GetOrder()获取到的数据都可以DbContext Reload
        /// 以避免后续处理的数据与实际数据库不一致
        /// </summary>
        public void Reload()
        {
            // Only entities already cached are refreshed; picks are not reloaded and nothing new
            // is queried.
            if (order != null)
            {
                repo.Reload(order);
            }
            if (process != null)
            {
                foreach (inv_otransfer_status s in process)
                {
                    repo.Reload(s);
                }
            }
            if (details != null)
            {
                foreach (inv_otransfer_detail d in details)
                {
                    repo.Reload(d);
                }
            }
        }

    }
}
