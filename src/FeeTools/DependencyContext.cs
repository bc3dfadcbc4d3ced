namespace SCM.WMS7.Service.FeeTools
{
    public static class DependencyContext
    {
    }
}
