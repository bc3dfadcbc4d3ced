namespace SCM.WMS7.Service.Common.Repository
{
    public enum CustomDataSourceStatus
    {
    }
}
