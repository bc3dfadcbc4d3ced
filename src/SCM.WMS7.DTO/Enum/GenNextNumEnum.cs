/*
 * A one-member enum; BILLING_RECEIVABLE is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum GenNextNumEnum
    {
        BILLING_RECEIVABLE,
    }
}
