/*
 * Declares an empty result class with no members or data.
 */
namespace SCM.WMS7.DTO.BatchSendShippingOrder
{
    public class PreSortResult
    {
    }
}
