/*
 * Finds the open split records that share a given record's wave and grid port, and a subclass's
 * Filter then narrows them by the record's dimension. Init sets the record and clears the cache.
 * GroupData runs the query on first read and keeps the list until the next Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.GridPortOrder.Dimension
{
    public abstract partial class GridPortOrderDataDimensionBase : IGridPortOrderDataDimension
    {

        /// <summary>
        /// Null until GroupData is first read, and again after each Init.
        /// </summary>
        private List<wave_pick_task_customer_split> groupData;
        private IWmsWorkContext wmsWorkContext;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Resolved from the work context on first use only.
        /// </summary>
        private CrudRepositoryBase Repo => repo ??= wmsWorkContext.Resolve<CrudRepositoryBase>();
        /// <summary>
        /// Set by Init; it must be set before GroupData is read, because the query reads its wave
        /// and port.
        /// </summary>
        protected wave_pick_task_customer_split gridPortOrderData;

        protected abstract IQueryable<wave_pick_task_customer_split> Filter(IQueryable<wave_pick_task_customer_split> search);

        public List<wave_pick_task_customer_split> GroupData {
            get {
                if (groupData == null)
                {
                    groupData = GetGroupData();
                }
                return groupData;
            }
        }

        public GridPortOrderDataDimensionBase(IWmsWorkContext wmsWorkContext)
        {
            this.wmsWorkContext = wmsWorkContext;
        }

        public void Init(wave_pick_task_customer_split gridPortOrderData)
        {
            this.gridPortOrderData = gridPortOrderData;
            this.groupData = null;
        }

        List<wave_pick_task_customer_split> GetGroupData() {
           
            // Closed and completed rows are left out; a null STATUS counts as 0.
            int[] completedStatus = new int[] { GridPortOrderDataStatus.Close, GridPortOrderDataStatus.Complete};
            var result = Repo.GetQueryableByQuery<wave_pick_task_customer_split>(w => w.WAVE_ID == gridPortOrderData.WAVE_ID
            && w.GRID_PORT_ID == gridPortOrderData.GRID_PORT_ID && !completedStatus.Contains(w.STATUS.GetValueOrDefault())
            , false);

            // Filter narrows the queryable before ToList, so it becomes part of the same database
            // query.
            result = Filter(result);
            return result.ToList();
        }

    }
}
