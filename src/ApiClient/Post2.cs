namespace SCM.WMS7.Service.ApiClient
{
    public class Post2<T1, T2>
    {
    }
}
