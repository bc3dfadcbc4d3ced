/*
 * Declares carton members: delete by a list of ids and save an edit DTO, each returning a bool,
 * plus a fetch of one CartonEditDTO by id and a search returning CartonQueryDTO rows.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface ICartonService
    {
        bool DeleteCartonById(List<string> CartonIDs);

        CartonEditDTO GetCartonEditDTOById(string CartonId);

        List<CartonQueryDTO> GetCartonQueryDTOByParam(SearchParameters seachParameters);

        bool SaveCarton(CartonEditDTO CartonDto);
    }
}
