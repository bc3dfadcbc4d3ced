/*
 * KPI data source for VAS orders. GetOrderIds applies a dynamic query filter to VAS orders and
 * returns only their VAS_ORDER_ID values, and GetOrders loads the full rows for an id list,
 * exposed as IWhKPIData.
 */
using Autofac;
using SCM.WMS7.Model.WhKPIData;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.WhKPI.Const;
using System.Linq;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Const;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    public class VasOrderDataSourceRepository : RepositoryBase<vas_order>, IDataSourceRepository
    {
        public VasOrderDataSourceRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork) { }

        public List<String> GetOrderIds(QueryModel filter)
        {
            // Projecting to VAS_ORDER_ID returns the ids alone, not whole rows.
            return this.GetQueryableByQuery().Where(filter).Select(x => x.VAS_ORDER_ID).ToList();
        }

        /// <summary>
        /// Loads the orders of these ids; each row is one assessed order (IWhKPIData).
        /// </summary>
        public IList<IWhKPIData> GetOrders(List<string> orderIds)
        {
            // Rows are listed before the cast, so each entity must implement IWhKPIData or Cast
            // throws; an empty id list yields an empty result.
            return this.GetQueryableByQuery().Where(x => orderIds.Contains(x.VAS_ORDER_ID)).ToList().Cast<IWhKPIData>().ToList();
        }     
    }
}
