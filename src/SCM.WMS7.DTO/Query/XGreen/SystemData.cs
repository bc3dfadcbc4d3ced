/*
 * Declares SystemData as a static class with no members, so it cannot be instantiated and holds no
 * state.
 */
namespace SCM.WMS7.DTO.Query.XGreen
{
    public static class SystemData
    {
    }
}
