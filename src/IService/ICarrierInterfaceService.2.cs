/*
 * Declares carrier interface members: reads return one CarrierInterfaceEditDTO or a list of
 * CarrierInterfaceQueryDTO, while save takes an edit DTO and delete a list of string keys, both
 * returning a bool.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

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
