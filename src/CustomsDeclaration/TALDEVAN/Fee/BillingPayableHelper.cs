/*
 * Declares the static class BillingPayableHelper, which has no members, in the fee namespace.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public static class BillingPayableHelper
    {
    }
}
