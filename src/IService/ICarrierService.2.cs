/*
 * Declares carrier members that return either query DTOs or edit DTOs for the same
 * SearchParameters input, a save and a delete that each report a bool, and a single fetch by
 * string id.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ICarrierService
    {
        List<CarrierQueryDTO> GetCarrierQueryDTOByParam(SearchParameters seachParameters);
        List<CarrierEditDTO> GetCarrierEditDTOByParam(SearchParameters seachParameters);

        bool SaveCarrier(CarrierEditDTO customerDTO);

        CarrierEditDTO GetCarrierEditDTOById(string carrierID);

        /// <summary>
        /// Returns MultiPlatformQueryDTO rows from a SearchParameters input, unlike the other
        /// searches here, which return carrier DTOs.
        /// </summary>
        List<MultiPlatformQueryDTO> GetMultiPlatformQuery(SearchParameters search);

        bool DeleteCarrierById(List<string> carrierIDs);
    }
}
