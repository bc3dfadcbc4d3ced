/*
 * Incubator is 0 and the default; EC is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptType
    {
        Incubator,
        EC,
    }
}
