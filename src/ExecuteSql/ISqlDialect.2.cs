/*
 * Declares database-specific formatting of a date value string for SQL.
 */
namespace SCM.WMS7.Service.ExecuteSql
{
    public interface ISqlDialect
    {
        string GetDateValue(string val);
    }
}
