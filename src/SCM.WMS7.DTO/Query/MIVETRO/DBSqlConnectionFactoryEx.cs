namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public static class DBSqlConnectionFactoryEx
    {
    }
}
