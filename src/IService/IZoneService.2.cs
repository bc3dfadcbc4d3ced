using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// DeleteZone takes a list of keys in one call. SaveImportZone returns List&lt;object&gt;, so
    /// the shape of each per-row import result is set by the implementation.
    /// </summary>
    public interface IZoneService
    {
        /// <summary>
        /// 查询库区列表数据
        /// </summary>
        List<ZoneQueryDTO> GetZoneDtoList(SearchParameters searchParameters);


        /// <summary>
        ///删库区
        /// </summary>
        void DeleteZone(List<string> keyValues);

        /// <summary>
        /// 获取编辑库区页面数据
        /// </summary>
        /// <param name="zoneId"></param>
        /// <returns></returns>
        ZoneEditDTO GetZoneEditDto(string zoneId);

        /// <summary>
        /// 保存库区
        /// </summary>
        bool SaveZone(ZoneEditDTO model);



        #region 数据导入（库区）

        /// <summary>
        /// 库区批量保存
        /// </summary>
        /// <returns></returns>
        List<Object> SaveImportZone(List<object> objectList);

        #endregion
    }

}
