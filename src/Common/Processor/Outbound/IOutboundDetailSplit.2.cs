/*
 * Outbound detail that splits goods, returning a decimal and reporting whether the split is
 * complete.
 */
namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public interface IOutboundDetailSplit : IOutboundDetail
    {
        void SetResetSyncOrder();

        /// <summary>
        /// 分货
        /// </summary>
        decimal Split();

        bool IsCompleted { get; }
    }
}
