/*
 * Caches one load order at a time. Register names the order, and GetOrder, GetDetails, GetStatus
 * and MaxDetailLineId each query the repository on first use and keep the result until Register
 * switches to another id. SetData lets a caller supply an order and details it already holds. Fill
 * fetches rows for many orders into caller-supplied lists without touching the registered state.
 */
using Quantum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class LoadOrderRelatedData : ILoadOrderRelatedData
    {
        protected CrudRepositoryBase repo;

        public LoadOrderRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        private load_order order;
        private List<load_order> orders;
        private List<load_order_detail> details;
        private List<load_status> status;
        private decimal? maxDetailLineId;
         

        #region 相应函数

        public decimal MaxDetailLineId 
        {
            get {
                if (!maxDetailLineId.HasValue)
                {
                    maxDetailLineId = GetDetailMaxLineId();
                }
                return maxDetailLineId.Value;
            }
        } 

        public string OrderId { get; private set; } = null;
        public bool IsRegistered { get { return !string.IsNullOrEmpty(OrderId); } }


        /// <summary>
        /// Re-registering the same id keeps the caches; an empty or null id always clears them and
        /// leaves nothing registered.
        /// </summary>
        public virtual void Register(string orderId)
        {
            if (string.IsNullOrEmpty(orderId) || orderId != OrderId)
            {
                OrderId = orderId;
                Reset();
            }
        }

        private void Reset()
        {
            order = null;
            orders = null;
            details = null;
            status = null;
            maxDetailLineId = null;
        }

        /// <summary>
        /// A null result is not remembered, so an order that does not exist is queried again on
        /// each call.
        /// </summary>
        public load_order GetOrder()
        {
            if (order != null)
                return order;

            if (IsRegistered)
            {
                order = repo.GetByID<load_order>(OrderId);
            }

            return order;
        }


        public List<load_order_detail> GetDetails()
        {
            // An empty list counts as not loaded, so an order without lines is queried again on
            // each call.
            if (details != null && details.Any())
                return details;

            if (IsRegistered)
            {
                details = repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == OrderId, false).OrderBy(n => n.LINE_ID).ToList();
            }

            return details;
        }

        private decimal GetDetailMaxLineId()
        {
            if (details != null)
            {
                return details.Count == 0 ? 0 : details.Max(n => n.LINE_ID);
            }
            else
            {
                return repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == OrderId, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            }
        }

        /// <summary>
        /// Not cached: each call made without loaded details runs a distinct query over the order's
        /// lines.
        /// </summary>
        public List<string> GetDetailStatus()
        {
            if (details != null)
            {
                return details.Select(n => n.LOAD_STATUS).Distinct().ToList();
            }
            else
            {
                return repo.GetQueryableByQuery<load_order_detail>(n => n.LOAD_ID == OrderId, false).Select(n => n.LOAD_STATUS).Distinct().ToList();
            }
        }

        public List<load_status> GetStatus()
        {
            if (status != null && status.Any())
                return status;

            if (IsRegistered)
            {
                status = repo.GetQueryableByQuery<load_status>(n => n.ORDER_ID == OrderId, false).OrderBy(n=>n.SEQ_NO).ToList();
            }

            return status;
        }

        public load_status GetStatus(int status)
        {
            // Picks the first status record, in SEQ_NO order, whose STATUS matches.
            return GetStatus().FirstOrDefault(f => f.STATUS == status);
        }


        #endregion

        /// <summary>
        /// Ignored when no order is registered. A null order, or null or empty details, leaves the
        /// matching getter to query as usual.
        /// </summary>
        public void SetData(load_order order, List<load_order_detail> details)
        {
            if (!IsRegistered)
                return;

            this.order = order;
            this.details = details;
        }


        /// <summary>
        /// Appends to whichever lists are non-null and skips the query for a null list; the
        /// registered order and its caches are untouched.
        /// </summary>
        public void Fill(List<string> orderIds, List<load_order> orders, List<load_order_detail> details)
        {
            if (orderIds.IsEmpty())
                return;

            if (orders != null)
            {
                orders.AddRange(repo.GetByQuery<load_order>(a => orderIds.Contains(a.LOAD_ID), true, false));
            }

            if (details != null)
            {
                details.AddRange(repo.GetByQuery<load_order_detail>(a => orderIds.Contains(a.LOAD_ID), true, false));
            }
        }
    }
}
