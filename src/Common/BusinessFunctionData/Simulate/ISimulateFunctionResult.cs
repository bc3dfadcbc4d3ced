using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟功能结果
    /// </summary>
    public interface ISimulateFunctionResult
    {
        /// <summary>
        /// 结果数据存储库
        /// </summary>
        ISimulateFunctionResultRespository Respository { get; }

    }
}
