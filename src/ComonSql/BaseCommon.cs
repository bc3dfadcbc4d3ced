namespace SCM.WMS7.Service.ComonSql
{
    public static class BaseCommon
    {
    }
}
