/*
 * Read-only store of simulation results for one FunctionName, where each lookup takes a result id
 * and step-level lookups also take a step name.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    /// <summary>
    /// 结果数据存储库
    /// </summary>
    public interface ISimulateFunctionResultRespository
    {
        FunctionName FunctionName { get; }
        bool IsExist(string id);
        SimulateResultDTO GetResult(string id);
        object GetStatisticalResult(string id);
        /// <summary>
        /// Step outputs and part errors come back as object, so callers must cast them to the
        /// step's own type.
        /// </summary>
        object GetStepOutput(string id,string stepName);
        object GetStepPartErrors(string id,string stepName);
    }
}
