using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Autofac;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    /// <summary>
    /// Keeps the work context so repositories can be obtained for a given data source.
    /// </summary>
    public class DataSourceRepositoryFactory : IDataSourceRepositoryFactory
    {
        IWmsWorkContext context;
        public DataSourceRepositoryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
