/*
 * Declares WholeShippingOptimizeExecutor with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.QueryOption.ShippingPickDetail
{
    public class WholeShippingOptimizeExecutor
    {
    }
}
