/*
 * Declares logging for ordinary operation info and for user-defined-field operation info.
 */
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service.OperationLog
{
    public interface IOperationLogProcessor
    {
        void Log(OperationInfo operation);
        void UdfLog(UdfOperationInfo operation);
    }
}
