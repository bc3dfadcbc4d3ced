/*
 * HasProcessed is value 0, so an unset field of this type already reads as HasProcessed.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AbnormalProcessStatus
    {
        HasProcessed,
    }
}
