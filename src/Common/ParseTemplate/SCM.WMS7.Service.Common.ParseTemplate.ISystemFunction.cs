/*
 * GetData takes no arguments and returns a string.
 */
namespace SCM.WMS7.Service.Common.ParseTemplate
{
    public interface ISystemFunction
    {
        string GetData();
    }
}
