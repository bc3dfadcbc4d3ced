/*
 * Answers, for a step number, whether it has started or is processing.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderProcessStatus
{
    public interface IOrderProcessStatus
    {
        bool IsStart(int step);

        bool IsProcessing(int step);
    }
}
