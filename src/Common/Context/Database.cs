namespace SCM.WMS7.Service.Common.Context
{
    public static class Database
    {
    }
}
