/*
 * None is 0 and the default; PutawayRule is 1 and Strategy is 2.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LocSuggestMode
    {
        None,
        PutawayRule,
        Strategy,
    }
}
