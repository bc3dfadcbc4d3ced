/*
 * Sets up the shared job-data generation base for the warehouse KPI job by supplying its module
 * label and job class id. All other behaviour comes from GenerateJobDataProcessorBase.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum.KPICode;
using SCM.WMS7.DTO.Vm.Rule.WhKPI;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Job.Generate;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Rule.Job
{
    public class GenerateWhKPIJobDataProcessor : GenerateJobDataProcessorBase
    {
        public GenerateWhKPIJobDataProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string GetModule()
        {
            return "仓库KPI";
        }

        /// <summary>
        /// Job class id under which the base class generates this job's data.
        /// </summary>
        protected override string GetJobClassId()
        {
            return "AutoAnalysisWhKPI";
        }
    }
}
