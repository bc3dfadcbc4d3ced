/*
 * Enumerates five integration scenarios, numbered 1 to 5, each labelled by a Chinese Description
 * attribute for display.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 接入场景
    /// </summary>
    public enum AccessScenario
    {
        [Description("服务商系统对接")]
        SP = 1,
        [Description("供应商购买服务商系统")]
        SPSP = 2,
        [Description("供应商自研系统")]
        SSD = 3,
        [Description("商家购买服务商系统")]
        MPSP = 4,
        [Description("商家自研系统")]
        MSD = 5
    }
}
