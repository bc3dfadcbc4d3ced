using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Collect
{
    /// <summary>
    /// 功能数据收集工厂类，注意这个类返回的都是告一段落的结果
    /// 如果带有分片的逻辑，那么，只有所有逻辑执行完成后，才会创建对应的结果数据
    /// </summary>
    public interface IBusinessFunctionDataCollectFactory
    {
        /// <summary>
        /// The collected results of every function, looked up by function name.
        /// </summary>
        IBusinessFunctionDataCollects Data { get; }

        /// <summary>
        /// 添加指定的步骤数据
        /// </summary>
        /// <param name="functionName">功能名称</param>
        /// <param name="stepName">步骤名称</param>
        /// <returns></returns>
        IBusinessFunctionStepDataCollect Create(FunctionName functionName, string stepName);

        /// <summary>
        /// 返回当前步骤
        /// </summary>
        /// <param name="functionName"></param>
        /// <returns></returns>
        IBusinessFunctionStepDataCollect GetCurrentStep(FunctionName functionName);
    }
}
