/*
 * Declares zone maintenance: listing by search parameters, deleting by keys, loading and saving
 * edit DTOs, and importing untyped rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IZoneService
    {
        List<ZoneQueryDTO> GetZoneDtoList(SearchParameters searchParameters);

        /// <summary>
        /// Takes a list of keys, so several zones can be removed in one call.
        /// </summary>
        void DeleteZone(List<string> keyValues);

        ZoneEditDTO GetZoneEditDto(string zoneId);

        /// <summary>
        /// Reports its outcome as a bool rather than as result objects.
        /// </summary>
        bool SaveZone(ZoneEditDTO model);

        /// <summary>
        /// 根据导入数据导入库区或储位
        /// </summary>
        /// <param name="objectList">导入的数据对象集合</param>
        /// <returns>导入失败的数据集合</returns>
        List<object> SaveImportZone(List<object> objectList);


    }
}
