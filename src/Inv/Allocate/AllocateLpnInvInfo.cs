using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.Allocate
{
    /// <summary>
    /// 已分配库存结果
    /// </summary>
    public class AllocateLpnInvResult
    {
        /// <summary>
        /// 库存
        /// </summary>
        public vinventory Inv { get; set; }

        /// <summary>
        /// 数
        /// </summary>
        public decimal Qty { get; set; }
    }

    /// <summary>
    /// 已分配库存信息
    /// </summary>
    public class AllocateLpnInvInfo
    {
        /// <summary>
        /// 储位
        /// </summary>
        public string Loc { get; set; }

        /// <summary>
        /// LPN
        /// </summary>
        public string LpnId { get; set; }
    }
}
