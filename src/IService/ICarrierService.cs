/*
 * Declares carrier master-data operations: searches that return either query DTOs or edit DTOs
 * from the same SearchParameters, fetch by id, save, delete by an id list, and a multi-platform
 * query.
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
        List<MultiPlatformQueryDTO> GetMultiPlatformQuery(SearchParameters search);
        bool DeleteCarrierById(List<string> carrierIDs);
    }
}
