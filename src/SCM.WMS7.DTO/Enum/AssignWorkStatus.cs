/*
 * New is 0, so a field of this type left unset reads as New.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum AssignWorkStatus
    {
        New,
        Submitted,
    }
}
