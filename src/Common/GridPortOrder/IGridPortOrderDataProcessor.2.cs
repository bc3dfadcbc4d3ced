/*
 * Two operations, Completed and Closed, each taking a guid string identifier.
 */
namespace SCM.WMS7.Service.Common.GridPortOrder
{
    public interface IGridPortOrderDataProcessor
    {
        void Completed(string guId);

        void Closed(string guId);
    }
}
