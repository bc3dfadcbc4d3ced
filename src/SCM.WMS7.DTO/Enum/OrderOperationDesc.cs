/*
 * A sealed holder of three const strings, each equal to its member name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public sealed class OrderOperationDesc
    {
        public const string Allocate = "Allocate";
        public const string CancelShipping = "CancelShipping";
        public const string SaveShippingOrder = "SaveShippingOrder";
    }
}
