/*
 * Declares one contract whose single method returns a BDWaveQueryDTO from a wave ID, location,
 * SKU, external lot, sort field and three boolean flags.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IBideService
    {
        BDWaveQueryDTO SerachWavePickInfo(string WaveId,string Loc,string SkuId,string ExternalLotId,bool NextLoc,bool NextSku, string SortField, bool NextBol);
    }
}
