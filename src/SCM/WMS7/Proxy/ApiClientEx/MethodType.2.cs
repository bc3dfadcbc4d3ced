/*
 * With no values assigned, Get is 0, Post 1, Put 2 and Delete 3.
 */
namespace SCM.WMS7.Proxy.ApiClientEx
{
    /// <summary>
    /// Http请求方式
    /// </summary>
    public enum MethodType
    {
        Get,
        Post,
        Put,
        Delete
    }
}
