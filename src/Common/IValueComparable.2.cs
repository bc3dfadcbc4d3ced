/*
 * Declares a generic comparison of two values of one type that returns an int.
 */
namespace SCM.WMS7.Service.Common
{
    public interface IValueComparable
    {
        int Compare<T>(T a, T b);
    }
}
