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
    /// Accuracy generator over the shared base, counting through the stock-count accuracy calculators.
    /// </summary>
    public class GenerateKPIDataAccuracy : GenerateKPIDataBase
    {
        private IWmsWorkContext context;

        public GenerateKPIDataAccuracy(IWmsWorkContext context, IWhKpiRuleRelatedData ruleRelatedData, CalendarFactory calendarFactory, IDataSourceRepositoryFactory repositoryFactory) : base(ruleRelatedData, calendarFactory, repositoryFactory)
        {
            this.context = context;
        }

        /// <summary>
        /// Accuracy is counted by the stock-count calculator of the rule's CALCULATION_WAY (IInvCountAccuracyFactory); an
        /// unknown way stops the run with a business error, as the other KPI choices do.
        /// </summary>
        protected override void AppendKPIData(IList<IWhKPIData> orders, KPIDataDTO kpiData)
        {
            var calculateWay = Rule.CALCULATION_WAY.ToEnum<AccuracyInvCountCalculateWay>();
            if (calculateWay == null)
            {
                throw new BusinessException($"计算方式{Rule.CALCULATION_WAY}没有匹配的AccuracyInvCountCalculateWay");
            }
            context.Resolve<InvCountAccuracy.IInvCountAccuracyFactory>().Create(calculateWay.Value).AppendKPIData(orders, kpiData);
        }
    }
}
