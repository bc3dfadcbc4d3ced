/*
 * Updates a named step of a flow with an integer status and returns a string.
 */
namespace SCM.WMS7.Service.Common.Processor.OperationFlow
{
    public interface IOperationFlow
    {
        void SetOptions(OperationFlowOptions options);

        string Update(string flow, string stepName, int processStatus);
    }
}
