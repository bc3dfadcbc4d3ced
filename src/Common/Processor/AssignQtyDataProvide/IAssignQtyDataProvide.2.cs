/*
 * Says whether a quantity exists and returns it as a decimal.
 */
namespace SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide
{

    public interface IAssignQtyDataProvide
    {
         bool HasQty { get; }

        decimal GetQty();
    }
}
