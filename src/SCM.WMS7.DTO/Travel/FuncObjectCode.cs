/*
 * Holds one function object code whose value equals its own constant name.
 */
namespace SCM.WMS7.DTO.Travel
{
    public static class FuncObjectCode
    {
        public const string ShippingContainerLocConvergeCompleted = "ShippingContainerLocConvergeCompleted";
    }
}
