/*
 * Shared string values naming label print sources and SQL database types.
 */
namespace SCM.WMS7.Service.Common
{
    //解决传入实体解决name
    public static class ResolveName
    {
        public static string PrintLableSource_DHLGermany = "DHLGermany";
        public static string PrintLableSource_OTHER = "OTHER";
        public static string ExecuteSql_MySql = "MYSQL";
        public static string ExecuteSql_Oracle = "ORACLE";
    }

}
