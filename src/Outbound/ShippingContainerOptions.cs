using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库配送包装关联选项
    /// </summary>
    public class ShippingContainerOptions
    {
        /// <summary>
        /// 设置出库单号
        /// </summary>
        public bool IsSetOrderId { get; set; }
    }
}
