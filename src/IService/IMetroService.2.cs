/*
 * Declares a stateful serial pick and review contract. Setters store wave, customer, container,
 * search and pick values on the instance. The parameterless SearchSerialPickDatas,
 * SearchSerialPickDetailDatas, WaveSerialPick and SerialShippingContainerReview get their input
 * from this interface only through those stored values.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Base.Metro;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 地铁出库服务
    /// </summary>
    public interface IMetroService
    {
        void SetWaveId(string waveid);

        void SetNextCustomer(bool next);
        void SetShowAll(bool showAll);

        void SetSearchDto(SearchMetroSerialPick search);

        List<MetroSerialPickQuery> SearchSerialPickDatas();

        List<MetroSerialPickDetailQuery> SearchSerialPickDetailDatas();

        void SetPickDto(MetroSerialPick pick);

        void WaveSerialPick();

        void SetShippingContainerId(string shippingContainerId);
        void SetCustomerId(string customerId);

        void SetShippingContainerReviewSkuDTO(ShippingContainerReviewSkuDTO skuDto);

        //地铁验货
        void SerialShippingContainerReview();

        /// <summary>
        /// Unlike the other actions, this summary takes customer, container and serial number as
        /// arguments instead of reading the setters.
        /// </summary>
        ShippingContainerSerialReviewDTO SearchShippingContainerServialReviewSummary(string customerId, string shippingContainerId, string serialNo);
    }
}
