// Stand-in for the Panda.DynamicWebApi library (no registry serves it): the marker of a class
// whose public methods the host serves as web API actions.
namespace Panda.DynamicWebApi
{
    public interface IDynamicWebApi
    {
    }
}
