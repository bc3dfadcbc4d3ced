/*
 * A one-member enum; Y is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum RECEIPT_LPN_RECEIPT_FLAG
    {
        Y,
    }
}
