/*
 * Defines lock name constants for cancelling receipts and shipping orders and for updating
 * receipts. Each value equals its identifier.
 */
namespace SCM.WMS7.DTO.Api.CustomsDeclaration.EVMENIX
{
    public static class QuantumLockNames
    {
        public const string EvmenixCancelReceipt = "EvmenixCancelReceipt";
        public const string EvmenixCancelShippingOrder = "EvmenixCancelShippingOrder";
        public const string EvmenixUpdateReceipt = "EvmenixUpdateReceipt";
    }
}
