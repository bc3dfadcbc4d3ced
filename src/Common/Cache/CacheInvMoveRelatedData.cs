/*
 * Caches one inventory-move order and its related rows for a registered order ID, loading the
 * order, detail lines, pick details and status steps from the repository only on first request.
 * Register sets the ID and clears the per-order caches, so it must come before any getter returns
 * data; unregistered getters give null or empty lists. The Attach methods merge rows already in
 * memory into the caches without querying. Fill loads several orders at once into dictionaries
 * keyed by MOVE_ID and also replaces the single-order detail and pick caches with the combined
 * rows.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheInvMoveRelatedData : ICacheInvMoveRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheInvMoveRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        public string OrderId { get; private set; }
        /// <summary>
        /// 是否已经注册
        /// </summary>
        private bool IsRegistered => !string.IsNullOrEmpty(OrderId);
        /// <summary>
        /// Registering the same non-empty ID again does nothing, keeping the caches and the earlier
        /// filter, so a new detailsFilter passed with that ID is ignored. Any other ID, including
        /// null or empty, clears the caches first; null or empty leaves the instance unregistered.
        /// </summary>
        public void Register(string orderId, Expression<Func<inv_move_detail, bool>> detailsFilter = null)
        {
            if (!string.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                return;
            }
            Reset();
            OrderId = orderId;
            this.detailsFilter = detailsFilter;
        }
        /// <summary>
        /// Clears only the per-order caches; OrderId, the stored detail filter and the dictionaries
        /// set by Fill are kept, so the getters reload the same order on next use.
        /// </summary>
        public void Reset()
        {
            order = null;
            process = null;
            details = null;
            picks = null;
        }

        //订单

        private inv_move order;
        /// <summary>
        /// 获取注册订单的信息
        /// </summary>
        /// <returns></returns>
        public inv_move GetOrder()
        {
            // A null result is not cached, so an unregistered instance or a missing row repeats
            // the lookup on every call.
            if (order != null)
            {
                return order;
            }
            if (IsRegistered)
            {
                order = repo.GetByID<inv_move>(OrderId);
            }
            return order;
        }

        /// <summary>
        /// 构建客户端订单
        /// </summary>
        /// <returns></returns>
        public InvMoveEditDTO BuildOrderDTO()
        {
            // Passes null to the mapper when GetOrder finds nothing.
            return WmsAutoMapper.Mapper.Map<inv_move, InvMoveEditDTO>(GetOrder());
        }

        /// <summary>
        /// Set by Register and applied only by the parameterless GetDetails.
        /// </summary>
        private Expression<Func<inv_move_detail, bool>> detailsFilter;
        private List<inv_move_detail> details;
        /// <summary>
        /// All GetDetails overloads share the details field, so whichever loads first fixes its
        /// contents: after GetDetails(filter) runs, a later GetDetails() or GetDetails(lineIds)
        /// returns that filtered list without querying again.
        /// </summary>
        public List<inv_move_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                // The query is not run until ToList, so the optional filter is composed into the
                // same query rather than applied to loaded rows.
                var details = this.repo.GetQueryableByQuery<inv_move_detail>(x => x.MOVE_ID == OrderId);
                if (detailsFilter != null)
                {
                    details = details.Where(detailsFilter);
                }
                this.details = details.ToList();
            }
            // When unregistered, a fresh empty list is returned and not cached, so AttachDetails
            // never extends it.
            return details ?? new List<inv_move_detail>();
        }
        public List<inv_move_detail> GetDetails(Expression<Func<inv_move_detail, bool>> detailsFilter)
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {

                this.details = this.repo.GetQueryableByQuery<inv_move_detail>(x => x.MOVE_ID == OrderId).Where(detailsFilter).ToList();
            }
            return details ?? new List<inv_move_detail>();
        }
        public List<inv_move_detail> GetDetails(List<decimal> lintIds)
        {
            if (details != null)
            {
                return details;
            }
            if (IsRegistered)
            {
                details = repo.GetByQueryAsync<inv_move_detail>(x => x.MOVE_ID == OrderId && lintIds.Contains(x.LINE_ID)).Result;
            }
            return details ?? new List<inv_move_detail>();
        }
        /// <summary>
        /// With nothing cached, the given list itself becomes the cache; otherwise only lines whose
        /// LINE_ID is not yet cached are appended, e.g. cached 1, 2 plus attached 2, 3 adds only 3.
        /// Duplicates inside the attached list are not checked against each other.
        /// </summary>
        public void AttachDetails(List<inv_move_detail> details)
        {
            if (this.details == null)
            {
                this.details = details;
                return;
            }
            var linids = this.details.Select(s => s.LINE_ID).ToList();
            this.details.AddRange(details.Where(w => !linids.Contains(w.LINE_ID)).ToList());
        }
        /// <summary>
        /// Goes through the parameterless GetDetails, so if nothing is cached it loads with the
        /// registered filter; returns null when the line is absent or filtered out.
        /// </summary>
        public inv_move_detail GetDetails(decimal lintId)
        {
            return GetDetails().FirstOrDefault(f => f.LINE_ID == lintId);
        }

        //分配明细

        private List<inv_move_pick_detail> picks;
        /// <summary>
        /// Shares the picks cache with the filtered overload and with Fill; blocks on the async
        /// query through Result.
        /// </summary>
        public List<inv_move_pick_detail> GetPicks()
        {
            if (picks != null)
            {
                return picks;
            }
            if (IsRegistered)
            {

                picks = repo.GetByQueryAsync<inv_move_pick_detail>(x => x.MOVE_ID == OrderId).Result;
            }
            return picks ?? new List<inv_move_pick_detail>();
        }
        public List<inv_move_pick_detail> GetPicks(Expression<Func<inv_move_pick_detail, bool>> detailsFilter)
        {
            if (picks != null)
            {
                return picks;
            }
            if (IsRegistered)
            {
                picks = repo.GetQueryableByQuery<inv_move_pick_detail>(x => x.MOVE_ID == OrderId).Where(detailsFilter).ToList();
            }
            return picks ?? new List<inv_move_pick_detail>();
        }
        /// <summary>
        /// Same merge as AttachDetails, keyed on GUID; the separate lists held in
        /// allMovePickDetails are not extended.
        /// </summary>
        public void AttachPicks(List<inv_move_pick_detail> details)
        {
            if (picks == null)
            {
                picks = details;
                return;
            }
            var guids = picks.Select(s => s.GUID).ToList();
            picks.AddRange(details.Where(w => !guids.Contains(w.GUID)).ToList());
        }

        /// <summary>
        /// Maps null when lineId is not among the cached or loaded lines.
        /// </summary>
        public InvMoveDetailEditDTO BuildDetailDTO(decimal lineId)
        {
            return WmsAutoMapper.Mapper.Map<inv_move_detail, InvMoveDetailEditDTO>(GetDetails(lineId));
        }

        //流程

        private List<inv_move_status> process;
        /// <summary>
        /// 获取某个流程的上个流程数据
        /// </summary>
        /// <param name="stepCode"></param>
        /// <returns></returns>
        public inv_move_status GetPreviousProcess(int stepCode)
        {
            // GetAllProcess sorts by SEQ_NO ascending, so the last step with a lower SEQ_NO is the
            // one just before: with steps at 10, 20 and 30, the step at 30 yields the one at 20.
            var currentProcess = GetProcess(stepCode);
            if (currentProcess == null) return null;
            // Returns null when no step has a lower SEQ_NO, as for the first step; an unknown
            // stepCode returns null earlier.
            return GetAllProcess().LastOrDefault(n => n.SEQ_NO < currentProcess.SEQ_NO);
        }

        public inv_move_status GetProcess(int stepCode)
        {
            var allProcess = GetAllProcess();
            if (allProcess == null || allProcess.Count == 0)
            {
                return null;
            }
            // Matches on STATUS, not SEQ_NO; if several steps share a STATUS, the one with the
            // lowest SEQ_NO wins.
            return allProcess.FirstOrDefault(n => n.STATUS == stepCode);
        }

        /// <summary>
        /// Unlike the other getters, this returns null rather than an empty list when unregistered;
        /// the SEQ_NO ordering here is what GetPreviousProcess relies on.
        /// </summary>
        public List<inv_move_status> GetAllProcess()
        {
            if (process != null)
            {
                return process;
            }
            if (IsRegistered)
            {
                process = this.repo.GetQueryableByQuery<inv_move_status>(n => n.ORDER_ID == OrderId).OrderBy(n => n.SEQ_NO).ToList();
            }
            return process;
        }

        /// <summary>
        /// Refreshes only objects already cached; picks and the Fill dictionaries are left as they
        /// are, and nothing not yet loaded is fetched.
        /// </summary>
        public void Reload()
        {
            if (order != null)
            {
                repo.Reload(order);
            }
            if (process != null)
            {
                foreach (var p in process)
                {
                    repo.Reload(p);
                }
            }
            if (details != null)
            {
                foreach (var d in details)
                {
                    repo.Reload(d);
                }
            }
        }

        /// <summary>
        /// 批量填充
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="details"></param>
        public void Fill(List<string> orderIds, List<inv_move> orders, List<inv_move_detail> details = null, List<inv_move_pick_detail> pickDetails = null, Expression<Func<inv_move_pick_detail, bool>> pickDetailFilter = null, Expression<Func<inv_move_detail, bool>> detailFilter = null)
        {
            // The orders, details and pickDetails arguments only switch each load on when
            // non-null; their contents are never read, and each set is queried fresh by orderIds.
            // OrderId is left unchanged.
            if (orderIds.IsEmpty()) return;

            if (orders != null)
            {
                // ToDictionary throws if two rows share a MOVE_ID.
                allOrders = repo.GetByQuery<inv_move>(a => orderIds.Contains(a.MOVE_ID)).ToDictionary(t => t.MOVE_ID, v => v);
            }
            if (details != null)
            {
                var detailsQ = repo.GetQueryableByQuery<inv_move_detail>(x => orderIds.Contains(x.MOVE_ID));
                if (detailFilter != null)
                {
                    detailsQ = detailsQ.Where(detailFilter);
                }
                // Overwrites the single-order details cache with the lines of every listed order,
                // so a later GetDetails() returns this combined list.
                this.details = detailsQ.ToList();
                // Orders with no matching lines get no key.
                this.allDetails = this.details.GroupBy(g => g.MOVE_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
            if (pickDetails != null)
            {
                var pickDetailsQ = repo.GetQueryableByQuery<inv_move_pick_detail>(x => orderIds.Contains(x.MOVE_ID));
                if (pickDetailFilter != null)
                {
                    pickDetailsQ = pickDetailsQ.Where(pickDetailFilter);
                }
                this.picks = pickDetailsQ.ToList();
                this.allMovePickDetails = this.picks.GroupBy(g => g.MOVE_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
        }

        /// <summary>
        /// 获取注册的全部订单
        /// </summary>
        /// <returns></returns>
        public List<inv_move> GetAllOrders()
        {
            // Empty until Fill has loaded orders; nothing here queries the repository.
            if (!allOrders.IsEmpty())
            {
                return allOrders.Select(x => x.Value).ToList();
            }
            return new List<inv_move>();
        }

        /// <summary>
        /// 获取所有的订单明细
        /// </summary>
        /// <returns></returns>
        public List<inv_move_detail> GetAllDetails()
        {

            if (!allDetails.IsEmpty())
            {
                return allDetails.SelectMany(x => x.Value).ToList();
            }
            return new List<inv_move_detail>();
        }

        /// <summary>
        /// 获取所有的分配明细
        /// </summary>
        /// <returns></returns>
        public List<inv_move_pick_detail> GetAllPickDetails()
        {
            if (!allMovePickDetails.IsEmpty())
            {
                return allMovePickDetails.SelectMany(x => x.Value).ToList();
            }
            return new List<inv_move_pick_detail>();
        }

        /// <summary>
        /// 获取某个订单的分配信息
        /// </summary>
        /// <param name="moveId"></param>
        /// <returns></returns>
        public List<inv_move_pick_detail> GetPicks(string moveId)
        {
            // Returns the stored list itself, so a caller's changes show in later calls; an
            // unknown ID or empty group gets a new empty list.
            if (!allMovePickDetails.IsEmpty() && allMovePickDetails.ContainsKey(moveId) && !allMovePickDetails[moveId].IsEmpty())
            {
                return allMovePickDetails[moveId];
            }
            return new List<inv_move_pick_detail>();
        }
        /// <summary>
        /// Set only by Fill; Register and Reset leave these three dictionaries as they are.
        /// </summary>
        private Dictionary<string, inv_move> allOrders;
        private Dictionary<string, List<inv_move_detail>> allDetails;
        private Dictionary<string, List<inv_move_pick_detail>> allMovePickDetails;
    }
}
