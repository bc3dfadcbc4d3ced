namespace SCM.WMS7.EFEx
{
    public static class DynamicSearch
    {
    }
}
