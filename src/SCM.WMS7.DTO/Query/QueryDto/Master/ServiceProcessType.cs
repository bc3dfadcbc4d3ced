/*
 * Defines a single enum value, And, which is also its default of zero.
 */
namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    public enum ServiceProcessType
    {
        And,
    }
}
