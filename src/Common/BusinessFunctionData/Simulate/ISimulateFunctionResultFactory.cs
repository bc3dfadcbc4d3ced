/*
 * Factory that builds a simulated function result from a function name and a sub-domain; the
 * result's Respository exposes the stored data.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟的功能结果工厂
    /// </summary>
    public interface ISimulateFunctionResultFactory
    {
        ISimulateFunctionResult Create(FunctionName functionName, string subDomain);
    }
}
