/*
 * Executes against a putaway_detail and a location string, using a work context supplied through
 * SetUnity.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayLoc
{
    public interface IPutawayDetailSuggestLocProcess
    {
        void SetUnity(IWmsWorkContext unity);
        void Exceute(putaway_detail putawayDetail, string loc);
    }
}
