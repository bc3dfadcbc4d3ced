using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.DTO.Query.ShippingStockup
{
    /// <summary>
    /// Messages of the WMS7 service resource set; each accessor returns the resource text of its
    /// key (C.R), the key being the accessor's name.
    /// </summary>
    public static class CR_WMS7_SERVICE
    {
        public static string 托盘信息必传() => C.R(nameof(托盘信息必传));

        public static string 出库单已关闭Cannot分配库存() => C.R(nameof(出库单已关闭Cannot分配库存));

        public static string 出库单明细不存在或已关闭() => C.R(nameof(出库单明细不存在或已关闭));
    }
}
