/*
 * Declares a factory that builds an IMutlipleExecute bound to a given IFlowManager.
 */
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute
{
    public interface IMutlipleExecuteFactory
    {
        IMutlipleExecute Create(IFlowManager flowManager);
    }
}
