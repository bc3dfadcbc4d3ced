namespace SCM.WMS7.Service.Common.ProcessEngin.Model
{
    public static class SkuMutexService
    {
    }
}
