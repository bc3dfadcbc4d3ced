using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.DTO.Query.ShippingStockup
{
    /// <summary>
    /// Messages of the WMS resource set; each accessor returns the resource text of its key
    /// (C.R), the key being the accessor's name.
    /// </summary>
    public static class CR_WMS
    {
        public static string 出库订单不存在或已删除() => C.R(nameof(出库订单不存在或已删除));
    }
}
