/*
 * Declares a static class with no members, so it cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public static class ModelQuery
    {
    }
}
