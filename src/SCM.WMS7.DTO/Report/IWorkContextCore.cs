/*
 * Declares a single generic Resolve<T>() that returns a value of whatever type the caller names as
 * T.
 */
namespace SCM.WMS7.DTO.Report
{
    public interface IWorkContextCore
    {
        T Resolve<T>();
    }
}
