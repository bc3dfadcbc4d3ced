using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能运行数据收集工厂.
    /// </summary>
    public interface IBusinessFunctionDataCollectFactory
    {
        /// <summary>
        /// Holds collected data for all functions. Create and GetCurrentStep work per FunctionName.
        /// </summary>
        IBusinessFunctionDataCollects Data { get; }

        /// <summary>
        /// 创建明细数据
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="stepName"></param>
        /// <returns></returns>
        IBusinessFunctionStepDataCollect Create(FunctionName functionName, string stepName);

        /// <summary>
        /// 获取当前已运行到的步骤.
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        IBusinessFunctionStepDataCollect GetCurrentStep(FunctionName functionName);
    }
}
