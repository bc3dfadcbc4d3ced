namespace SCM.WMS7.Service.TaskPerformance.WavePickTask
{
    /// <summary>
    /// 关联出库作业
    /// </summary>
    public interface IWavePickTaskRelatedOrderProcess
    {
        /// <summary>
        /// 取消关联出库单
        /// </summary>
        void Cancel();

        /// <summary>
        /// 取消关联出库作业
        /// </summary>
        void CancelTask();
    }
}
