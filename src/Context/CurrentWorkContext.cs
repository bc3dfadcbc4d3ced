namespace SCM.WMS7.Service.Context
{
    public static class CurrentWorkContext
    {
    }
}
