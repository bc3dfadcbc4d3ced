using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Generation and cancellation take only a wave id and both return SimpleJsonData, while the
    /// list search returns DTOs.
    /// </summary>
    public interface IWavePalletEstimationService
    {
        /// <summary>
        /// 预分配完成，生成托盘预估信息接口
        /// </summary>
        /// <param name="waveId"></param>
        SimpleJsonData GeneratePalletEstimation(string waveId);

        /// <summary>
        /// 取消预分配订单后，释放预估托盘资源接口
        /// </summary>
        /// <param name="waveId"></param>
        SimpleJsonData CancelPalletEstimation(string waveId);

        /// <summary>
        /// 搜索波次托盘预估信息列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WavePalletEstimationQueryDTO> GetPalletEstimationList(SearchParameters searchParameters);
    }
}
