/*
 * Factory with one parameterless method that returns an IOrderPriorSort instance.
 */
namespace SCM.WMS7.Service.Common.DistributeSort
{
    public interface IOrderPriorSortFactory
    {
        IOrderPriorSort CreateOrderPriorSort();
    }
}
