/*
 * Static class with no members; nothing in it can be called.
 */
namespace SCM.WMS7.Service.Outbound
{
    public static class asnoperator
    {
    }
}
