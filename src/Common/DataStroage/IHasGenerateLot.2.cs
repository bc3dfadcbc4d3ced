/*
 * Setter contract through which an implementer is handed an IGenerateLot.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.Service.Common.Processor.GenerateLot;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasGenerateLot
    {
        void SetGenerateLot(IGenerateLot generateLot);
    }
}
