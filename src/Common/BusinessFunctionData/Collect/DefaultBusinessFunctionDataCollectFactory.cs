/*
 * Creates and finds step collectors for business functions in one work context, backed by
 * DefaultBusinessFunctionDataCollects built on first use. Create registers the function when it is
 * missing or only has a placeholder, then reuses or adds the named step. GetCurrentStep asks the
 * function's collect for its last reached step.
 */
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
        /// 本工作区内各业务功能的采集数据
        /// </summary>
        public IBusinessFunctionDataCollects Data => this.data ?? (this.data = new DefaultBusinessFunctionDataCollects(this.iocCotainer));

        /// <summary>
        /// 开始采集功能的一个步骤：功能未采集时先加入；同名步骤已有时返回已有的
        /// </summary>
        public IBusinessFunctionStepDataCollect Create(FunctionName functionName, string stepName)
        {
            // Contains is false both for an unknown function and for one that has only a
            // placeholder. In either case a real collect is added, and Add overwrites the
            // placeholder without throwing.
            if (!this.Data.Contains(functionName))
            {
                this.Data.Add(functionName, new DefaultBusinessFunctionDataCollect { Name = functionName });
            }
            var func = this.Data.Get(functionName);
            var step = func.Get(stepName);
            if (step == null)
            {
                step = new DefaultBusinessFunctionStepDataCollect { StepName = stepName };
                func.Add(stepName, step);
            }
            return step;
        }

        public IBusinessFunctionStepDataCollect GetCurrentStep(FunctionName functionName)
        {
            // With the default Data, Get inserts a placeholder for an unknown function. So just
            // asking for the current step adds an entry that Contains still reports as absent.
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
