/*
 * Setter contract through which an implementer is handed cached owner data as a CacheOwnerInfo.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasOwnerData
    {
        /// <summary>
        /// 设置数据
        /// </summary>
        void SetOwnerData(CacheOwnerInfo ownerData);
    }
}
