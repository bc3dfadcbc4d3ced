/*
 * A one-member enum; Reviewed is 0 and the default value.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SSHD_SERIAL_STATUS
    {
        Reviewed,
    }
}
