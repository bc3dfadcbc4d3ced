/*
 * Declares read access to stored simulation results for one FunctionName, keyed by id. It covers
 * an existence check, the overall result, statistics, and per-step output and part errors.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    /// <remarks>
    /// 通过id获取模拟执行结果(累加的数据)
    /// </remarks>
    public interface ISimulateFunctionResultRespository
    {
        SCM.WMS7.DTO.Enum.FunctionName FunctionName { get; }

        bool IsExist(string id);
            
        DTO.SimulateResultDTO GetResult(string id);

        object GetStatisticalResult(string id);

        object GetStepOutput(string id, string stepName);

        object GetStepPartErrors(string id, string stepName);
    }
}
