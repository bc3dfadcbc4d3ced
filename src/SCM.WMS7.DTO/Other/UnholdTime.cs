/*
 * Two timing choices; Transfer is 0 and therefore the default.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum UnholdTime
    {
        Transfer,
        WhenTransferConfirm,
    }
}
