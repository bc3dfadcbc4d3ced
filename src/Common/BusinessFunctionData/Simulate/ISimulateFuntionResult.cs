/*
 * Declares a simulated function result that exposes its repository. A factory builds one from a
 * FunctionName and a subDomain string.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟执行结果.
    /// </summary>
    public interface ISimulateFunctionResult
    {
        ISimulateFunctionResultRespository Respository { get; }
    }
    
    public interface ISimulateFunctionResultFactory
    {
        ISimulateFunctionResult Create(SCM.WMS7.DTO.Enum.FunctionName functionName, string subDomain);
    }
}
