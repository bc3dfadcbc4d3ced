/*
 * Declares an enum with one member, NotCross, which has the underlying value 0 and is the type's
 * default.
 */
namespace SCM.WMS7.DTO.Setting
{
    public enum TallyStrategy
    {
        NotCross,
    }
}
