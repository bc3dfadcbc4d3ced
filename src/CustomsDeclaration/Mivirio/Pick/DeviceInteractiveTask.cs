/*
 * Declares a static class that has no members, so it holds no state or behaviour.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio.Pick
{
    public static class DeviceInteractiveTask
    {
    }
}
