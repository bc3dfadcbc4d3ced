/*
 * Lazily loads and caches one slotting adjustment, its details and its status rows through the
 * repository, keyed by the registered order id. Register picks the order and clears the cache when
 * the id changes. GetOrder, GetDetails and GetAllProcess each query only on a cache miss and keep
 * the result. Fill loads rows for many ids at once into caller-owned lists, which a subclass can
 * pass back through SetData. Reset, Refresh and SetData change the cached state directly, and
 * SetData has no effect until an order is registered.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class SlottingAdjRelatedData : ISlottingAdjRelatedData
    {
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        protected slotting_adj _order;

        protected List<slotting_adj_detail> ajay;

        protected List<slotting_adj_status> _process;

        /// <summary>
        /// Set by Register and applied to the details query in GetDetails; Reset and Refresh leave
        /// it unchanged.
        /// </summary>
        private Expression<Func<slotting_adj_detail, bool>> _detailsFilter;

        public string OrderId
        {
            get;
            private set;
        }

        /// <summary>
        /// An order counts as registered when OrderId is neither null nor empty, and the getters
        /// don't query while it is unregistered.
        /// </summary>
        private bool IsRegistered
        {
            get
            {
                return !string.IsNullOrEmpty(OrderId);
            }
        }

        public virtual bool IsNoTracking
        {
            get;
            set;
        }

        public SlottingAdjRelatedData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
        {
            _repo = repo;
        }

        public virtual void Register(string orderId, Expression<Func<slotting_adj_detail, bool>> detailsFilter = null)
        {
            // Registering the current id again keeps the cache; any other id, including null or
            // empty, clears it.
            if (!string.IsNullOrEmpty(orderId) && OrderId == orderId)
            {
                return;
            }
            Reset();
            OrderId = orderId;
            _detailsFilter = detailsFilter;
        }

        public void Reset()
        {
            _order = null;
            ajay = null;
            _process = null;
        }

        /// <summary>
        /// Drops what is cached for the order and registers it again, so the next GetOrder or
        /// GetDetails reads the database (after the order's rows were written).
        /// </summary>
        public void Refresh(string orderId)
        {
            Reset();
            OrderId = orderId;
        }

        public virtual void Fill(List<string> orderIds, List<slotting_adj> orders = null, List<slotting_adj_detail> details = null, List<slotting_adj_status> process = null, Expression<Func<slotting_adj_detail, bool>> detailFilter = null)
        {
            if (StringHelper.IsEmpty(orderIds))
            {
                return;
            }
            // Each non-null list both requests that table and receives its rows, while a null list
            // skips the query.
            if (orders != null)
            {
                IQueryable<slotting_adj> queryable = _repo.GetQueryableByQuery<slotting_adj>((slotting_adj n) => orderIds.Contains(n.SLOTTING_ADJ_ID));
                if (IsNoTracking)
                {
                    queryable = queryable.AsNoTracking();
                }
                List<slotting_adj> list = queryable.ToList();
                // Rows whose SLOTTING_ADJ_ID is already in the caller's list are skipped, so
                // objects the caller supplied are kept over freshly read ones.
                orders.AddRange(list.Where((slotting_adj w) => !orders.Any((slotting_adj a) => a.SLOTTING_ADJ_ID == w.SLOTTING_ADJ_ID)));
            }
            if (details != null)
            {
                IQueryable<slotting_adj_detail> queryable2 = _repo.GetQueryableByQuery<slotting_adj_detail>((slotting_adj_detail n) => orderIds.Contains(n.SLOTTING_ADJ_ID));
                if (detailFilter != null)
                {
                    queryable2 = queryable2.Where(detailFilter);
                }
                if (IsNoTracking)
                {
                    queryable2 = queryable2.AsNoTracking();
                }
                List<slotting_adj_detail> list2 = queryable2.ToList();
                // Details are matched by GUID instead, and the status rows below are appended
                // without any such check.
                details.AddRange(list2.Where((slotting_adj_detail w) => !details.Any((slotting_adj_detail a) => a.GUID == w.GUID)));
            }
            if (process != null)
            {
                IQueryable<slotting_adj_status> queryable3 = _repo.GetQueryableByQuery<slotting_adj_status>((slotting_adj_status n) => orderIds.Contains(n.SLOTTING_ADJ_ID));
                if (IsNoTracking)
                {
                    queryable3 = queryable3.AsNoTracking();
                }
                process.AddRange(queryable3.ToList());
            }
        }

        public slotting_adj GetOrder()
        {
            // A missing order isn't cached, so while registered each call repeats GetByID as long
            // as the result stays null.
            if (_order != null)
            {
                return _order;
            }
            if (IsRegistered)
            {
                _order = _repo.GetByID<slotting_adj>(OrderId);
            }
            return _order;
        }

        public List<slotting_adj_detail> GetDetails()
        {
            // The cache is used only when StringHelper.IsEmpty rejects it, so a cached list it
            // reports empty is read from the database again.
            if (!StringHelper.IsEmpty(ajay))
            {
                return ajay;
            }
            if (IsRegistered)
            {
                IQueryable<slotting_adj_detail> queryable = _repo.GetQueryableByQuery<slotting_adj_detail>((slotting_adj_detail x) => x.SLOTTING_ADJ_ID == OrderId);
                if (_detailsFilter != null)
                {
                    queryable = queryable.Where(_detailsFilter);
                }
                ajay = queryable.ToList();
            }
            // When no order is registered, an empty list is returned but not stored.
            return ajay ?? new List<slotting_adj_detail>();
        }

        public slotting_adj_detail GetDetail(decimal lineId)
        {
            // Looks up through GetDetails, so it may run the details query first; the first match
            // on LINE_ID is returned.
            return GetDetails().FirstOrDefault((slotting_adj_detail x) => x.LINE_ID == lineId);
        }

        public List<slotting_adj_status> GetAllProcess()
        {
            if (_process != null)
            {
                return _process;
            }
            if (IsRegistered)
            {
                // Rows are sorted by SEQ_NO only here; lists given through SetData are returned in
                // their given order.
                _process = (from n in _repo.GetQueryableByQuery<slotting_adj_status>((slotting_adj_status n) => n.SLOTTING_ADJ_ID == OrderId)
                            orderby n.SEQ_NO
                            select n).ToList();
            }
            // Unlike GetDetails, this returns null when no order is registered.
            return _process;
        }

        public slotting_adj_detail GetDetail(string guid)
        {
            return GetDetails().FirstOrDefault((slotting_adj_detail x) => x.GUID == guid);
        }

        public void SetData(slotting_adj order = null, List<slotting_adj_detail> details = null, List<slotting_adj_status> process = null)
        {
            // Ignored when unregistered; otherwise all three are replaced, and a null one makes
            // its getter load from the database on next use.
            if (IsRegistered)
            {
                _order = order;
                ajay = details;
                _process = process;
            }
        }
    }
}
