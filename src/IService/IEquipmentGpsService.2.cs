/*
 * Declares search, lookup, save, delete and import of equipment GPS records, which are addressed
 * by a string guid. Import takes a list of import DTOs and returns a list of object.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IEquipmentGpsService
    {
        List<EquipmentGpsQueryDTO> GetGpsQueryDTOByParam(SearchParameters seachParameters);
        string DeleteGpsByGuId(List<string> ContainerIDs);
        EquipmentGpsEditDTO GetGpsEditDTOById(string gpsGuid);
        string SaveGps(EquipmentGpsEditDTO gpsDto);
        List<object> ImportEquipmentGps(List<EquipmentGpsImportDTO> items);
    }
}
