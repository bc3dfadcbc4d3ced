/*
 * Eight modes numbered 0 to 7; _3DPassage is 5, led by an underscore because identifiers cannot
 * start with a digit.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocGroupMode
    {
        AllocateCapacity,
        General,
        EqualChannel,
        Area,
        NoneLocGroup,
        _3DPassage,
        _3DPassageByRuleLine,
        三维多巷道,
    }
}
