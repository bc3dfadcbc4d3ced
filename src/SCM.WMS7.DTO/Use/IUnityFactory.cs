/*
 * Declares one method that takes an untyped object and returns one.
 */
namespace SCM.WMS7.DTO.Use
{
    public interface IUnityFactory
    {
        object ResolveWmsCoreService(object model);
    }
}
