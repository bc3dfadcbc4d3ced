using System;
using SCM.WMS7.Service.Job.Generate;

namespace SCM.Configration.Service.Job
{
    /// <summary>
    /// 任务调度器
    /// </summary>
    public interface IJobProcessorService
    {
        /// <summary>
        /// 设置任务执行器
        /// </summary>
        /// <param name="generateProcessor">执行器</param>
        void SetGenerateProcessor(IGenerateJobDataProcessor generateProcessor);

        /// <summary>
        /// 创建任务
        /// </summary>
        void CreateJob();

        /// <summary>
        /// 暂停任务
        /// </summary>
        void PauseJob();

        /// <summary>
        /// 启动任务
        /// </summary>
        void StartJob();

        /// <summary>
        /// 删除任务
        /// </summary>
        void DeleteJob();

        /// <summary>
        /// 获取上次执行时间
        /// </summary>
        /// <returns></returns>
        DateTime? GetPrevExecuteTime();
    }
}
