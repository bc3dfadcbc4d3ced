/*
 * Caches a disassembly order and its related rows (BOM, detail, pick, putaway, stock-up and status
 * rows) for one registered order id. Register clears everything when the id changes or is empty,
 * and while no id is registered each getter returns null, zero or an empty list. After
 * EnableUnitWorkCache, the order and status rows are read from the unit of work first, with the
 * repository as fallback, and unit-of-work BOM lines are merged into the repository ones. SetData
 * lets a caller seed or extend the cache with rows it already holds, which later getters return
 * without a query.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DynamicExpressionApi;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public class DisassemblyOrderRelatedData : IDisassemblyOrderRelatedData, IUnitWorkCache
    {
        private CrudRepositoryBase repo;
        private string orderId;

        /// <summary>
        /// 永远由内部动态加载数据
        /// </summary>
        private disassembly_order order;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<disassembly_bom_detail> bomDetails;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<disassembly_detail> details;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<disassembly_pick_detail> picks;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<production_stockup_detail> stockups;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<disassembly_putaway_detail> putawayDetails;
        /// <summary>
        /// 优先查询，有则直接使用
        /// </summary>
        private List<disassembly_status> status;

        /// <summary>
        /// Applied in GetBomDetails when set; Reset clears it.
        /// </summary>
        private Expression<Func<disassembly_bom_detail, bool>> bomDetailFilter;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public DisassemblyOrderRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        public string OrderId
        {
            get { return orderId; }
        }

        public void Register(string orderId)
        {
            // Registering an empty id always clears the cache; registering the current id again
            // keeps it.
            if(this.orderId != orderId || string.IsNullOrEmpty(orderId))
            {
                this.orderId = orderId;
                this.Reset();
            }
        }

        public void Reset()
        {
            this.order = null;
            this.bomDetails = null;
            this.details = null;
            this.picks = null;
            this.putawayDetails = null;
            this.status = null;
            this.bomDetailFilter = null;
            this.stockups = null;
        }

        public bool IsRegistered { get { return !string.IsNullOrEmpty(OrderId); } }

        /// <summary>
        /// Set only by EnableUnitWorkCache; Reset does not clear it, so it stays on across
        /// registrations.
        /// </summary>
        public bool IsUsingUnitWorkCache { get; private set; }

        public bool IsRegisteredOrder(string orderId)
        {
            // True only when an id is registered and it equals the argument, so an empty argument
            // never matches.
            return this.IsRegistered && this.orderId == orderId;
        }

        public disassembly_order GetOrder()
        {
            if(!IsRegistered)
            {
                return null;
            }

            // A cached order, including one given through SetData, is returned without any lookup.
            if(order != null)
            {
                return order;
            }

            if(IsUsingUnitWorkCache)
            {
                // The unit of work is read first; when it finds nothing, the repository query
                // below runs.
                order = unitOfWork.GetByQuery<disassembly_order>(n => n.DISASSEMBLY_ID == orderId).FirstOrDefault();
            }

            if(order == null)
            {
                order = repo.Get<disassembly_order>(n => n.DISASSEMBLY_ID == orderId);
            }

            return order;

        }

        public List<disassembly_status> GetStatus()
        {
            if(!IsRegistered)
            {
                return new List<disassembly_status>();
            }
            if(status != null)
            {
                return status;
            }

            if(IsUsingUnitWorkCache)
            {
                status = unitOfWork.GetByQuery<disassembly_status>(n => n.ORDER_ID == orderId);
                // An empty unit-of-work result is treated as a miss, so the repository is asked
                // instead.
                if(status.Count == 0)
                {
                    status = null;
                }
            }
            
            if(status == null)
            {
                status = repo.GetByQuery<disassembly_status>(n => n.ORDER_ID == orderId);
            }
            return status;
        }

        public disassembly_status GetStatus(int step)
        {
            // Returns the first status row for that step, or null when none has it.
            return GetStatus().FirstOrDefault(n => n.STATUS == step);
        }

        public List<disassembly_bom_detail> GetBomDetails()
        {
            if(!IsRegistered)
            {
                return new List<disassembly_bom_detail>();
            }
            // Once built, the merged list is returned unchanged until Reset.
            if(bomDetails != null)
            {
                return bomDetails;
            }

            // The repository rows are fetched first and, when bomDetailFilter is set, narrowed by
            // it before being listed.
            var query = repo.GetQueryableByQuery<disassembly_bom_detail>(n => n.DISASSEMBLY_ID == orderId);
            if(bomDetailFilter != null)
            {
                query = query.Where(bomDetailFilter);
            }
            bomDetails = query.ToList();

            if(IsUsingUnitWorkCache)
            {
                var localBomDetails = unitOfWork.GetByQuery<disassembly_bom_detail>(n => n.DISASSEMBLY_ID == orderId);
                // The first unit-of-work line alone decides whether all of them are appended: if
                // it is already in the list, none are added.
                if(localBomDetails.Count > 0 && !bomDetails.Contains(localBomDetails.First()))
                {
                    bomDetails.AddRange(localBomDetails);
                }
            }
            return bomDetails;
        }

        public List<disassembly_bom_detail> GetBomDetails(ICollection<decimal> lindIds)
        {
            // Filters the cached lines in memory; an id with no matching line is skipped.
            return GetBomDetails().Where(n => lindIds.Contains(n.LINE_ID)).ToList();
        }

        public List<production_stockup_detail> GetStockups()
        {
            if(!IsRegistered)
            {
                return new List<production_stockup_detail>();
            }
            // Loaded once per registration, and kept even when empty.
            if(stockups == null)
            {
                // Only disassembly-type stock-up lines whose production order id equals this
                // disassembly id are loaded.
                var type = SCM.WMS7.DTO.Enum.ProductionType.Disassembly.Code();
                stockups = repo.GetByQuery<production_stockup_detail>(n => n.PRODUCTION_ORDER_ID == orderId
                    && n.PRODUCTION_TYPE == type);
            }

            return stockups;
        }

        public List<production_stockup_detail> GetStockups(IList<string> guids)
        {
            // Filters by GUID in memory, loading the stock-up lines first if needed.
            return GetStockups().Where(n => guids.Contains(n.GUID)).ToList();
        }

        /// <summary>
        /// The order's putaway lines, loaded once per registration.
        /// </summary>
        public List<disassembly_putaway_detail> GetPutawayDetails()
        {
            if (!IsRegistered)
            {
                return new List<disassembly_putaway_detail>();
            }
            if (putawayDetails == null)
            {
                putawayDetails = repo.GetByQuery<disassembly_putaway_detail>(n => n.DISASSEMBLY_ID == orderId, true, false);
            }
            return putawayDetails;
        }

        public List<disassembly_pick_detail> GetPickDetails()
        {
            if(!IsRegistered)
            {
                return new List<disassembly_pick_detail>();
            }
            if(picks == null)
            {
                // The list is cached after the first query, even when empty.
                picks = repo.GetByQuery<disassembly_pick_detail>(n => n.DISASSEMBLY_ID == orderId);
            }

            return picks;
        }

        public List<disassembly_detail> GetDetails()
        {
            if(!IsRegistered)
            {
                return new List<disassembly_detail>();
            }
            if(details == null)
            {
                return repo.GetByQuery<disassembly_detail>(n => n.DISASSEMBLY_ID == orderId);
            }

            return details;
        }

        public decimal GetMaxDetailLineId()
        {
            if (!IsRegistered)
            {
                return 0;
            }

            return repo.GetQueryableByQuery<disassembly_detail>(n => n.DISASSEMBLY_ID == orderId)
                .OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
        }

        public void SetData(disassembly_order order, List<disassembly_bom_detail> bomDetails, 
            List<disassembly_pick_detail> picks, List<disassembly_status> status)
        {
            // A non-null order replaces the cached one; null arguments leave their cache as it is.
            if (order != null)
                this.order = order;

            if(bomDetails != null)
            {
                // Lines are appended to an already loaded list; otherwise the caller's list itself
                // becomes the cache, so later changes to either list are seen by both.
                if (this.bomDetails != null)
                    this.bomDetails.AddRange(bomDetails);
                else
                    this.bomDetails = bomDetails;
            }

            if (picks != null)
            {
                if (this.picks != null)
                    this.picks.AddRange(picks);
                else
                    this.picks = picks;
            }

            // Status rows replace the cached list rather than extend it.
            if (status != null)
                this.status = status;
        }

        public void EnableUnitWorkCache()
        {
            IsUsingUnitWorkCache = true;
        }
    }
}
