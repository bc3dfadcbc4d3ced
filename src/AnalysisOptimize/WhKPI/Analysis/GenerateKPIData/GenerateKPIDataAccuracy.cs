using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.WhKPIData;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using SCM.WMS7.Service.Common.Period.Calendar;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData
{
    /// <summary>
    /// Accuracy generator; it adds only a work context to the shared base.
    /// </summary>
    public class GenerateKPIDataAccuracy : GenerateKPIDataBase
    {
        private IWmsWorkContext context;

        public GenerateKPIDataAccuracy(IWmsWorkContext context, IWhKpiRuleRelatedData ruleRelatedData, CalendarFactory calendarFactory, IDataSourceRepositoryFactory repositoryFactory) : base(ruleRelatedData, calendarFactory, repositoryFactory)
        {
            this.context = context;
        }

        /// <summary>
        /// Accuracy is counted by the stock-count calculators (IInvCountAccuracyFactory); the rule column that names
        /// their calculate way is shown nowhere.
        /// </summary>
        protected override void AppendKPIData(IList<IWhKPIData> orders, KPIDataDTO kpiData)
        {
            throw new System.NotSupportedException("GenerateKPIDataAccuracy.AppendKPIData is not in this tree.");
        }
    }
}
