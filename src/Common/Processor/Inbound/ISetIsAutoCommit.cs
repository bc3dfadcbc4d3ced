/*
 * A single switch that tells an implementer whether to commit automatically.
 */
namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    public interface ISetIsAutoCommit
    {
        void SetIsAutoCommit(bool isAutoCommit);
    }
}
