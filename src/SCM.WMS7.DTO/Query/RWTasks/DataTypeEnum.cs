/*
 * Lists two data kinds, Query and Excel; Query is the zero default.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public enum DataTypeEnum
    {
        Query,
        Excel,
    }
}
