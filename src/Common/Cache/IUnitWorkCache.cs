/*
 * Switch that turns on unit-of-work caching, with a flag that reports whether it is on.
 */
namespace SCM.WMS7.Service.Common.Cache
{
    public interface IUnitWorkCache
    {
        void EnableUnitWorkCache();

        bool IsUsingUnitWorkCache { get; }
    }
}
