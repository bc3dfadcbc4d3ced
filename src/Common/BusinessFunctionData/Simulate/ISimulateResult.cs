/*
 * Reader for one simulation run: Init takes a unique id and a function name, and the getters
 * return the summary DTO or a named step's output or partial errors.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// 模拟结果
    /// </summary>
    public interface ISimulateResult
    {
        void Init(string uniqueId, FunctionName functionName);
        SimulateResultDTO GetResult();
        object GetOutput(string stepName);
        object GetPartErrors(string stepName);
    }
}
