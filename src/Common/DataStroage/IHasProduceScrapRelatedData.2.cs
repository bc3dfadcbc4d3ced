/*
 * Setter contract that hands an implementer a ProduceScrapRelatedData from the DTO.Other
 * namespace.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasProduceScrapRelatedData
    {
        /// <summary>
        /// 设置数据
        /// </summary>
        void SetProduceScrapRelatedData(DTO.Other.ProduceScrapRelatedData locData);
    }
}
