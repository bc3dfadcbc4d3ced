/*
 * Declares the static class ReceiptSerialDetail, which has no members, in the search plan core
 * namespace.
 */
namespace SCM.WMS7.Service.Common.SearchPlan.Core
{
    public static class ReceiptSerialDetail
    {
    }
}
