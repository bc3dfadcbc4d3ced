namespace SCM.WMS7.Service.Common.Repository
{
    public static class CustomDataSourceFrom
    {
    }
}
