/*
 * Declares the static class Instance, which has no members, in the CommonRule namespace.
 */
namespace SCM.WMS7.Service.CommonRule
{
    public static class Instance
    {
    }
}
