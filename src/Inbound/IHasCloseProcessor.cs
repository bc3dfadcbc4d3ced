/*
 * Exposes a receipt close processor through a read-only property.
 */
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.Inbound
{
    public interface IHasCloseProcessor
    {
         ReceiptCloseProcessor CloseProcessor { get; }
    }
}
