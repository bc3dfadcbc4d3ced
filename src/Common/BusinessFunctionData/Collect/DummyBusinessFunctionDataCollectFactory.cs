/*
 * Stands in for the collecting factory when no data should be gathered. Data is built once over an
 * empty function collect and an empty step. Create hands back whatever step that Data gives for
 * the function and name, and GetCurrentStep always returns null.
 */
using Quantum.Framework;
using Quantum.Framework.LocateService;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 虚拟业务功能执行工厂
    /// </summary>
    public partial class DummyBusinessFunctionDataCollectFactory : IBusinessFunctionDataCollectFactory
    {
        private IWmsWorkContext iocCotainer;

        private DummyBusinessFunctionDataCollects data;
        public DummyBusinessFunctionDataCollectFactory(IWmsWorkContext iocCotainer)
        {
            this.iocCotainer = iocCotainer;
        }

        /// <summary>
        /// 不采集：每个功能都是空采集
        /// </summary>
        public IBusinessFunctionDataCollects Data => this.data ?? (this.data = new DummyBusinessFunctionDataCollects(new EmptyBusinessFunctionDataCollect(new EmptyBusinessFunctionStepDataCollect())));

        public IBusinessFunctionStepDataCollect Create(FunctionName functionName, string stepName)
        {
            return this.Data.Get(functionName).Get(stepName);
        }

        public IBusinessFunctionStepDataCollect GetCurrentStep(FunctionName functionName)
        {
            return null;
        }
    }
}
