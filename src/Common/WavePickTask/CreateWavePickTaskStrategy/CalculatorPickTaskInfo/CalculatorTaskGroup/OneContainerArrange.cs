using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    /// <summary>
    /// 单次容器组盘
    /// </summary>
    public class OneContainerArrange
    {
        /// <summary>
        /// 容器ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 已经使用的容量
        /// </summary>
        public CapacityInfo UsedCapacity { get; set; }

        /// <summary>
        /// 总容量
        /// </summary>
        public CapacityInfo TotalCapacity { get; set; }

        /// <summary>
        /// 区域信息
        /// </summary>
        public area Area { get; set; }

        /// <summary>
        /// 客户ID
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// 是否为空容器（无商品信息）
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// 是否容量位已满
        /// </summary>
        public bool IsFull { get; set; }
    }
}
