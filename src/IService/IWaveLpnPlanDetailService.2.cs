/*
 * Declares generate, revoke, confirm and merge operations on wave Lpn plan details. Generate and
 * revoke take wave ids, confirm takes plain ids, and merge takes a single SearchParameter.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IWaveLpnPlanDetailService
    {
        List<SyncResult> GenerateLpnPlanDetail(List<string> Waveids);


        List<SyncResult> RevokeLpnPlanDetail(List<string> Waveids);

        List<SyncResult> ConfirmLpnPlanDetail(List<string> ids);


        List<SyncResult> MergeLpnPlanDetail(SearchParameter searchParameter);

        /// <summary>
        /// The fully qualified SearchParameters type separates this list query from the
        /// SearchParameter used by MergeLpnPlanDetail.
        /// </summary>
        List<VWaveLpnPlanDetailMergeQueryDto> GetLpnPlanDetailMergeList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);
    }
}
