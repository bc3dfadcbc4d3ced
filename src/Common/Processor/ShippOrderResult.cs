/*
 * Declares ShippOrderResult, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public static class ShippOrderResult
    {
    }
}
