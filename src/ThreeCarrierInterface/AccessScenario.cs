using System.ComponentModel;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 接入方案
    /// </summary>
    public enum AccessScenario
    {
        /// <summary>
        /// 服务商系统对接
        /// </summary>
        [Description("服务商系统对接")]
        SP=1,

        /// <summary>
        /// 供应商购买服务商系统
        /// </summary>
        [Description("供应商购买服务商系统")]
        SPSP = 2,

        /// <summary>
        /// 供应商自研系统
        /// </summary>
        [Description("供应商自研系统")]
        SSD = 3,

        /// <summary>
        /// 商家购买服务商系统
        /// </summary>
        [Description("商家购买服务商系统")]
        MPSP = 4,

        /// <summary>
        /// 商家自研系统
        /// </summary>
        [Description("商家自研系统")]
        MSD = 5,
    }
}
