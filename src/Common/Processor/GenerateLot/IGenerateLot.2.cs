/*
 * Produces a lot_attribute record; SetLotId supplies a lot id for it.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateLot
{
    public interface IGenerateLot
    {
        void SetLotId(string lotId);
        lot_attribute Generate();
    }
}
