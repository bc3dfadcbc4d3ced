/*
 * Minimal contract that runs processing for one order, given its id.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IOrderProcessor
    {
        void Exceute(string orderId);
    }
}
