/*
 * Y is the only member, with value 0, so it is also the default of this type.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum CHECK_STATE
    {
        Y,
    }
}
