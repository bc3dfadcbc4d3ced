namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 任务数据部分执行方式
    /// </summary>
    public enum TaskDataPartExecuteMode
    {
        /// <summary>
        /// 取消
        /// </summary>
        Cancel,

        /// <summary>
        /// 重新开放
        /// </summary>
        ReOpen
    }
}
