/*
 * Inbound detail processor that can execute and cancel, and carries a step number, a description
 * and receipt options.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Inbound;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IInboundDetailProcessor : IInboundDetail, IDetailProcessor
    {
        int Step { get;}

        void SetOptions(ReceiptOptions options);

        /// <summary>
        /// 处理类描述
        /// </summary>
        string Description { get; }
    }
}
