/*
 * Wraps a date string in an Oracle to_date call using a 24-hour format.
 */
namespace SCM.WMS7.Service.ExecuteSql
{
    public class OracleSqlDialect : ISqlDialect
    {
        public string GetDateValue(string val)
        {
            return $"to_date('{ val}', 'yyyy-MM-dd hh24:mi:ss')";
        }
    }
}
