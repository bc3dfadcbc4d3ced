/*
 * Holds a lock description constant whose value matches its own name.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.QUARETOR
{
    public static class QUARETORLockDesc
    {
        public const string ShippingContainerAllReview = "ShippingContainerAllReview";
    }
}
