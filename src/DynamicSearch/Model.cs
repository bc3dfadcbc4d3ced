namespace SCM.WMS7.Service.DynamicSearch
{
    public static class Model
    {
    }
}
