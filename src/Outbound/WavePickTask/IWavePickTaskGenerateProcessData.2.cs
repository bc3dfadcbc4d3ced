using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.WavePickTask
{
    /// <summary>
    /// 生成数据处理
    /// </summary>
    public interface IWavePickTaskGenerateProcessData
    {
        /// <summary>
        /// 生成数据处理
        /// </summary>
        /// <param name="id">波次捡货作业ID</param>
        Dictionary<wave_pick_task_detail, decimal> GenerateProcessData(string id);

        /// <summary>
        /// 获取处理的作业间Id
        /// </summary>
        List<string> GetProcessTaskIds();
    }
}
