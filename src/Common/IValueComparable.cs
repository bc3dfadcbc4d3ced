/*
 * Compare is generic per call, so one implementer compares values of any type T.
 */
namespace SCM.WMS7.Service.Common
{
    public interface IValueComparable
    {
        int Compare<T>(T a, T b);
    }
}
