/*
 * Declares a simulation result that Init sets up with a unique id and a function name. It is then
 * read as a whole, or per step for output and part errors.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface ISimulateResult
    {
        void Init(string uniqueId, SCM.WMS7.DTO.Enum.FunctionName functionName);

        DTO.SimulateResultDTO GetResult();
        
        object GetOutput(string stepName);

        object GetPartErrors(string stepName);
    }
}
