using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 波次预估托盘
    /// </summary>
    public interface IWavePalletEstimationService
    {
        /// <summary>
        /// 生成波次预估托盘数据
        /// </summary>
        /// <param name="waveId">工作波次ID</param>
        /// <returns>生成结果</returns>
        SimpleJsonData GeneratePalletEstimation(string waveId);
        /// <summary>
        /// 取消波次预估托盘
        /// </summary>
        /// <param name="waveId">工作波次ID</param>
        /// <returns>生成结果</returns>
        SimpleJsonData CancelPalletEstimation(string waveId);

        /// <summary>
        /// 获取动态列表数据
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WavePalletEstimationQueryDTO> GetPalletEstimationList(SearchParameters searchParameters);
    }
}
