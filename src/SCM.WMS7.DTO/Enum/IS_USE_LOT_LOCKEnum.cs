/*
 * A one-member enum; Lock is 0 and the type's default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum IS_USE_LOT_LOCKEnum
    {
        Lock,
    }
}
