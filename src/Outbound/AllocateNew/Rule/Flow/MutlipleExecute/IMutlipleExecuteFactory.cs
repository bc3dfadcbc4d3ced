/*
 * Creates an IMutlipleExecute from the IFlowManager passed to Create.
 */
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute
{
    public interface IMutlipleExecuteFactory
    {
        IMutlipleExecute Create(IFlowManager flowManager);
    }
}
