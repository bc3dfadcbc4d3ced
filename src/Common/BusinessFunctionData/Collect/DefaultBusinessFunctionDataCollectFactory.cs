using Quantum.Framework;
using Quantum.Framework.LocateService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 默认业务功能执行工厂
    /// </summary>
    public partial class DefaultBusinessFunctionDataCollectFactory : IBusinessFunctionDataCollectFactory
    {
        private IWmsWorkContext iocCotainer;

        private IBusinessFunctionDataCollects data;
        public DefaultBusinessFunctionDataCollectFactory(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
        }

        /// <summary>
        /// Returns the step reported by GetLastStepName, or null when the function has no collect
        /// or no steps.
        /// </summary>
        public IBusinessFunctionStepDataCollect GetCurrentStep(FunctionName functionName)
        {
            var func = this.Data.Get(functionName);
            if (func != null)
            {
                var step = func.GetLastStepName();
                if (!string.IsNullOrEmpty(step)) return func.Get(step);
            }
            return null;
        }
    }
}
