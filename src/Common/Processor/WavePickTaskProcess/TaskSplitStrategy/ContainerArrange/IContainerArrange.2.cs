namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange
{
    /// <summary>
    /// 容器容量计算
    /// </summary>
    public interface IContainerArrange
    {
        /// <summary>
        /// 初始化容器设置
        /// </summary>
        void Init(ContainerSetting containerSetting);
        /// <summary>
        /// 当前单据能否放入当前容器
        /// </summary>
        bool CanPutin(ContainerCapacity capacity);

        /// <summary>
        /// 最大放入量
        /// </summary>
        /// <param name="capacity"></param>
        /// <returns></returns>
        decimal GetMaxPutinQty(ContainerCapacity capacity);

        /// <summary>
        /// 放入容器
        /// </summary>
        void Putin(ContainerCapacity capacity);

        /// <summary>
        /// 空容器标识
        /// </summary>
        bool IsEmptyContainer { get; }
    }
}
