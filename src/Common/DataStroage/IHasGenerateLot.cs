/*
 * Lets an implementer receive an IGenerateLot instance through SetGenerateLot.
 */
using SCM.WMS7.Service.Common.Processor.GenerateLot;

namespace SCM.WMS7.Service.Common.DataStroage
{
	public interface IHasGenerateLot
    {
        void SetGenerateLot(IGenerateLot generateLot);
    }
}
