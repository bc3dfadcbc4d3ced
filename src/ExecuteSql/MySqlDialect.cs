/*
 * Returns the date string unchanged for splicing into SQL text.
 */
namespace SCM.WMS7.Service.ExecuteSql
{
    public class MySqlDialect : ISqlDialect
    {
        public string GetDateValue(string val)
        {
            return val;
        }
    }
}
