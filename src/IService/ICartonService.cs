/*
 * Declares carton master-data operations: delete by an id list, fetch an edit DTO by id, search
 * query DTOs, and save an edit DTO, each write reporting success as a bool.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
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
