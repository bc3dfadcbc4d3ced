/*
 * Outbound detail processor that can execute and cancel, and carries a step number, a description
 * and shipping order options.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Outbound;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IOutboundDetailProcessor : IOutboundDetail, IDetailProcessor
    {
        int Step { get; }

        void SetOptions(ShippingOrderOptions options);

        /// <summary>
        /// 处理类描述
        /// </summary>
        string Description { get; }
    }
}
