namespace SCM.WMS7.Service.ApiClient
{
    public class Post<T1, T2>
    {
    }
}
