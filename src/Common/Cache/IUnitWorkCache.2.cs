/*
 * EnableUnitWorkCache turns on the unit-of-work cache, and IsUsingUnitWorkCache reports whether it
 * is in use.
 */
namespace SCM.WMS7.Service.Common.Cache
{
    public interface IUnitWorkCache
    {
        void EnableUnitWorkCache();
        bool IsUsingUnitWorkCache { get; }
    }
}
