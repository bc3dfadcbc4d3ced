using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 波次备货明细服务
    /// </summary>
    public interface IWaveLpnPlanDetailService
    {
        /// <summary>
        /// 生成/重生成波次备货明细
        /// </summary>
        /// <param name="Waveids">波次ids</param>
        /// <returns></returns>
        List<SyncResult> GenerateLpnPlanDetail(List<string> Waveids);

        /// <summary>
        /// 取消波次备货明细
        /// </summary>
        /// <param name="Waveids">波次ids</param>
        /// <returns></returns>
        List<SyncResult> RevokeLpnPlanDetail(List<string> Waveids);

        /// <summary>
        /// 备货确认
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> ConfirmLpnPlanDetail(List<string> ids);

        /// <summary>
        /// 备货合并
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        List<SyncResult> MergeLpnPlanDetail(SearchParameter searchParameter);
        /// <summary>
        /// 获取最终结果
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<VWaveLpnPlanDetailMergeQueryDto> GetLpnPlanDetailMergeList(SearchParameters seachParameters);
    }
}
