/*
 * Takes a query condition through SetCondition and yields the last passage as a nullable decimal.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    public interface IPutawayPassage
    {
        void SetCondition(QueryModel condition);

        decimal? GetLastPassage();
    }
}
