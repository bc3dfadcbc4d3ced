/*
 * KPI data source for assembly orders. GetOrderIds filters assembly orders with a dynamic query
 * model and returns only the assembly ids, and GetOrders loads the full rows for a given id list
 * as IWhKPIData.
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
    public class AssemblyOrderDataSourceRepository : RepositoryBase<assembly_order>, IDataSourceRepository
    {
        public AssemblyOrderDataSourceRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork) { }

        public List<String> GetOrderIds(QueryModel filter)
        {
            // Projecting to ASSEMBLY_ID returns the ids alone, not whole rows.
            return this.GetQueryableByQuery().Where(filter).Select(x => x.ASSEMBLY_ID).ToList();
        }

        /// <summary>
        /// Loads the orders of these ids; each row is one assessed order (IWhKPIData).
        /// </summary>
        public IList<IWhKPIData> GetOrders(List<string> orderIds)
        {
            // Rows are listed before the cast, so each entity must implement IWhKPIData or Cast
            // throws; an empty id list gives an empty result.
            return this.GetQueryableByQuery().Where(x => orderIds.Contains(x.ASSEMBLY_ID)).ToList().Cast<IWhKPIData>().ToList();
        }
    }
}
