using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.LocConvergeAssign
{
    /// <summary>
    /// 分配集货道信息
    /// </summary>
    public class AssignLocConvergeInfo
    {
        /// <summary>
        /// 货主Id
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// 集货道Id
        /// </summary>
        public string LocConvergeId { get; set; }

        /// <summary>
        /// 分配体积
        /// </summary>
        public decimal Volumn { get; set; }

        /// <summary>
        /// 是否分配完成
        /// </summary>
        public bool IsAllocationCompleted { get; set; }
    }

    /// <summary>
    /// 分配集货道返回结果描述类
    /// </summary>
    public class AssignLocConvergeResult
    {
        /// <summary>
        /// 分配的出库单Id列表
        /// </summary>
        public List<string> ShippingOrderIds { get; set; }

        /// <summary>
        /// 分配集货道信息列表
        /// </summary>
        public List<AssignLocConvergeInfo> LocConverges { get; set; }

        /// <summary>
        /// 波次号
        /// </summary>
        public string WaveId { get; set; }

        /// <summary>
        /// 货主
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// 出库单
        /// </summary>
        public string ShippingOrderId { get; set; }

        /// <summary>
        /// 分配集货道的维度
        /// </summary>
        public LocConvergeAssignDimension Dimension { get; set; }

    }
}
