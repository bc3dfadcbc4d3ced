/*
 * Serves one slotting adjustment at a time from data loaded in bulk for many orders. Fill keeps
 * the caller's order and detail lists and lets the base class append database rows into them. It
 * then groups details and statuses by SLOTTING_ADJ_ID. Each later Register switches the current
 * order and hands that order's slice to SetData, so the base getters read memory instead of the
 * database. Fill must run before Register for this cache to be used, and anything not found in
 * memory is left null for the base getters to load on demand.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheSlottingAdjRelatedData : SlottingAdjRelatedData
    {
        private List<slotting_adj> _orders;

        private List<slotting_adj_detail> _details;

        private Dictionary<string, List<slotting_adj_detail>> allDetails;

        private Dictionary<string, List<slotting_adj_status>> allProcess;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// Reports no-tracking whenever the wrapped unit of work uses new tracking, whatever was
        /// set; otherwise it returns the value stored by the setter.
        /// </summary>
        public override bool IsNoTracking
        {
            get
            {
                if (_unitOfWorkWrap.IsUsingNewTracking)
                {
                    return true;
                }
                return base.IsNoTracking;
            }
            set
            {
                base.IsNoTracking = value;
            }
        }

        public CacheSlottingAdjRelatedData(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
            : base(unitOfWorkWrap, repo)
        {
            _unitOfWorkWrap = unitOfWorkWrap;
        }

        public override void Fill(List<string> orderIds, List<slotting_adj> orders = null, List<slotting_adj_detail> details = null, List<slotting_adj_status> process = null, Expression<Func<slotting_adj_detail, bool>> detailFilter = null)
        {
            if (StringHelper.IsEmpty(orderIds))
            {
                return;
            }
            if (orders != null)
            {
                // The same list object is passed to base.Fill, which appends the loaded rows to
                // it, so this stored reference ends up holding them too.
                _orders = orders;
            }
            if (details != null)
            {
                _details = details;
            }
            base.Fill(orderIds, orders, details, process);
            if (!StringHelper.IsEmpty(details))
            {
                // Built after base.Fill so database rows are grouped as well; for example, details
                // with ids A, A, B give A → 2 rows and B → 1 row.
                allDetails = details.GroupBy((slotting_adj_detail n) => n.SLOTTING_ADJ_ID).ToDictionary((IGrouping<string, slotting_adj_detail> n) => n.Key, (IGrouping<string, slotting_adj_detail> n) => n.ToList());
            }
            if (process != null)
            {
                allProcess = process.GroupBy((slotting_adj_status n) => n.SLOTTING_ADJ_ID).ToDictionary((IGrouping<string, slotting_adj_status> n) => n.Key, (IGrouping<string, slotting_adj_status> n) => n.ToList());
            }
        }

        public override void Register(string orderId, Expression<Func<slotting_adj_detail, bool>> detailsFilter = null)
        {
            if (!StringHelper.IsEmpty(orderId) && OrderId != orderId)
            {
                base.Register(orderId, detailsFilter);
                List<slotting_adj_detail> details = null;
                // The grouped cache is used only when no filter is given, and an order missing
                // from it gets an empty list rather than null.
                if (allDetails != null && detailsFilter == null)
                {
                    if (allDetails.ContainsKey(orderId))
                    {
                        details = allDetails[orderId];
                    }
                    else
                    {
                        details = new List<slotting_adj_detail>();
                    }
                }
                else if (_details != null)
                {
                    IEnumerable<slotting_adj_detail> enumerable = (from n in _details where n.SLOTTING_ADJ_ID == orderId select n);
                    if (detailsFilter != null)
                    {
                        // With a filter, the expression runs in memory over this order's rows of
                        // _details.
                        enumerable = enumerable.AsQueryable().Where(detailsFilter);
                    }
                    details = enumerable.ToList();
                }
                List<slotting_adj> orders = _orders;
                // A null order, details or status list passed here makes the matching base getter
                // read the database later.
                SetData(orders?.FirstOrDefault((slotting_adj x) => x.SLOTTING_ADJ_ID == orderId), details, StringHelper.IsEmpty(allProcess) || !allProcess.ContainsKey(orderId) ? null : allProcess[orderId]);
            }
        }
    }
}
