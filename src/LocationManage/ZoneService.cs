/*
 * Serves zone records through BaseDataServiceEx for search, delete, load and save, and adds a bulk
 * import. The import walks the rows in order and rejects those with a blank or already stored
 * ZONE_ID. It inserts each remaining row in its own commit after filling its standard columns
 * through AutoFillModelData. Rejections and exceptions are collected per row, so the rows that
 * pass are saved even when others fail.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
namespace SCM.WMS7.Service.LocationManage
{
    /// <summary>
    /// 库区服务
    /// </summary>
    public class ZoneService : BaseService, IZoneService
    {
        BaseDataServiceEx _baseDataEx;
        UnitOfWork<scmwmsContext> _unitofWork;
        CrudRepositoryBase _crud;
        IWmsWorkContext _unity;
        UdfMethod _udfmethod;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="baseDataEx"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="_crud"></param>
        /// <param name="unity"></param>
        /// <param name="udfmethod"></param>
        public ZoneService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
        {
            _baseDataEx = baseDataEx;
            _unitofWork = unitOfWork;
            this._crud = _crud;
            _unity = unity;
            _udfmethod = udfmethod;
        }
        /// <summary>
        /// 自动设置ORA0
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The extension fill with the work context runs first, then the base-class fill.
            oraModel.AutoFillModelData(_unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// 查询库区信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ZoneQueryDTO> GetZoneDtoList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<zone, ZoneQueryDTO>(searchParameters);
        }

        /// <summary>
        /// 删除库区
        /// </summary>
        /// <param name="keyValues">主键</param>
        public void DeleteZone(List<string> keyValues)
        {
            // Deletes by the list of key values, unlike the template service, which passes a
            // predicate.
            _baseDataEx.Delete<zone>(keyValues);
        }
        /// <summary>
        /// 通过主键反序列化库区
        /// </summary>
        /// <param name="zoneId"></param>
        /// <returns></returns>
        public ZoneEditDTO GetZoneEditDto(string zoneId)
        {
            return _baseDataEx.GetEditModel<zone, ZoneEditDTO>(zoneId);
        }

        /// <summary>
        /// 保存库区
        /// </summary>
        /// <returns></returns>
        public bool SaveZone(ZoneEditDTO model)
        {
            // SaveModel is given ZONE_ID as the key; the result is true whenever it returns
            // without throwing.
            _baseDataEx.SaveModel<zone, ZoneEditDTO>(model, model.ZONE_ID);
            return true;
        }

        /// <summary>
        /// 保存储区导入: each row is checked and committed on its own; the rejected rows come back
        /// as [row, message] pairs.
        /// </summary>
        public List<object> SaveImportZone(List<object> objectList)
        {
            var reList = new List<object>();
            foreach (var obj in objectList)
            {
                // The cast and conversion run outside the try, so an exception there ends the
                // whole import, while rows committed before it stay saved.
                var item = (obj as ZoneImportDTO).ToConvertValue<ZoneImportDTO>();
                try
                {
                    // Whitespace-only ids count as blank here.
                    if (string.IsNullOrWhiteSpace(item.ZONE_ID))
                    {
                        reList.Add(new List<object>() { item, string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"), Quantum.FrameWorkCore.WebUI.C.R("ZONE_ID")) });
                        continue;
                    }
                    // Each insert is committed before the next row is checked, so a ZONE_ID
                    // repeated later in the same import is found here and rejected.
                    if (_crud.GetByID<zone>(item.ZONE_ID) != null)
                    {
                        reList.Add(new List<object>() { item, string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]已存在"), Quantum.FrameWorkCore.WebUI.C.R("ZONE_ID"), item.ZONE_ID) });
                        continue;
                    }
                    var insertModel = new zone();
                    WmsAutoMapper.Mapper.Map(item, insertModel);
                    AutoFillModelData(insertModel);
                    _crud.Insert(insertModel);
                    // Committing per row means a failure on one row leaves earlier inserts in
                    // place.
                    _unitofWork.Commit();
                }
                catch (System.Exception ex)
                {
                    // Exceptions from mapping, filling, insert or commit become a rejection for
                    // this row instead of ending the loop.
                    reList.Add(new List<object>() { item, ex.Message });
                }
            }
            return reList;
        }
    }
}
