/*
 * Declares RawSqlString with no members, so it holds no SQL text itself.
 */
namespace SCM.WMS7.DTO.DataTransfer.Search
{
    public class RawSqlString
    {
    }
}
