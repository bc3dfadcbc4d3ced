namespace SCM.WMS7.Service.Common.SkuMutex
{
    public static class SizeConstraint
    {
    }
}
