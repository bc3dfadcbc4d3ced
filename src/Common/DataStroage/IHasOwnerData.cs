/*
 * Lets an implementer receive a CacheOwnerInfo instance through SetOwnerData.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasOwnerData
    {
        void SetOwnerData(CacheOwnerInfo ownerData);
    }
}
