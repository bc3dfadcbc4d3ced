/*
 * Declares the carrier-interface record contract: fetch one edit DTO by id, search query DTOs with
 * dynamic parameters, save an edit DTO, and delete by a list of keys.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ICarrierInterfaceService
    {
        CarrierInterfaceEditDTO GetCarrierInterfaceEditDTOById(string id);

        List<CarrierInterfaceQueryDTO> SearchCarrierInterfaceQueryDTOList(SearchParameters seachParameters);

        bool SaveCarrierInterface(CarrierInterfaceEditDTO editDto);

        bool DeleteCarrierInterfaceById(List<string> pkList);   
    }
}
