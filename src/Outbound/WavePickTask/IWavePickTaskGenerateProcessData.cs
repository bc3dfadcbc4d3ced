using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.WavePickTask
{
    /// <summary>
    /// 波次任务生成 中间数据接口
    /// </summary>
    public interface IWavePickTaskGenerateProcessData
    {
        /// <summary>
        /// 根据 任务Id 生成 执行过程 数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Dictionary<wave_pick_task_detail, decimal> GenerateProcessData(string id);

        /// <summary>
        /// 获取 添加过的任务Id
        /// </summary>
        /// <returns></returns>
        List<string> GetProcessTaskIds();
    }
}
