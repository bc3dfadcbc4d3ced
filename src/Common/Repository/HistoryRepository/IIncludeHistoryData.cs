/*
 * Declares two parameterless void switches, one toward history data and one back toward active
 * data; the current mode is not exposed.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public interface IIncludeHistoryData
    {
        /// <summary>
        /// 切换为历史数据
        /// </summary>
        void SwitchToHistory();

        /// <summary>
        /// 切换为活动数据
        /// </summary>
        void SwitchHotData();
    }
}
