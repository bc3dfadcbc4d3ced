/*
 * Declares a service for serial-number picking and container review that holds state. The Set...
 * calls store the wave id, flags, search and pick data, container, customer and SKU DTO on the
 * instance. The searches take no arguments, and neither do WaveSerialPick and
 * SerialShippingContainerReview, so they act on whatever those setters stored.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IMetroService
    {

        void SetWaveId(string waveid);

        void SetNextCustomer(bool next);

        void SetShowAll(bool showAll);


        void SetSearchDto(SearchMetroSerialPick search);

        List<MetroSerialPickQuery> SearchSerialPickDatas();

        List<MetroSerialPickDetailQuery> SearchSerialPickDetailDatas();

        void SetPickDto(MetroSerialPick pick);

        /// <summary>
        /// Takes no arguments, so the pick comes from SetPickDto and the other setters.
        /// </summary>
        void WaveSerialPick();

        /// <summary>
        /// 箱内扫描序列号
        /// </summary>
        /// <param name="shippingContainerId"></param>
        void SetShippingContainerId(string shippingContainerId);

        void SetCustomerId(string customerId);

        void SetShippingContainerReviewSkuDTO(ShippingContainerReviewSkuDTO skuDto);

        void SerialShippingContainerReview();

        /// <summary>
        /// app 单托单次序列号装箱校验查询
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        ShippingContainerSerialReviewDTO SearchShippingContainerServialReviewSummary(string customerId, string shippingContainerId, string serialNo);

    }
}
