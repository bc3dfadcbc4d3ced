/*
 * Names four request methods, Get, Post, Put and Delete, valued 0 to 3.
 */
namespace SCM.WMS7.Proxy.ApiClientEx
{
    public enum MethodType
    {
        Get,
        Post,
        Put,
        Delete
    }
}
