/*
 * A static class with no members; it holds no state or behaviour.
 */
namespace SCM.WMS7.Service.WebSocket
{
    public static class Show2
    {
    }
}
