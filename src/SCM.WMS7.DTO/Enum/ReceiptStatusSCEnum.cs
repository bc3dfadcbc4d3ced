/*
 * PROCESSED is 0 and the default; DONE is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptStatusSCEnum
    {
        PROCESSED,
        DONE,
    }
}
