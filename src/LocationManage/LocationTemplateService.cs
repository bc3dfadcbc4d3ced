/*
 * Serves location_template records by handing each call to BaseDataServiceEx. A search returns
 * query DTOs, a key list deletes rows, a key loads an edit DTO, and saving writes the DTO under
 * its LOC_TEMPLATE_ID. AutoFillModelData fills a model's standard columns in two passes: first
 * through the work-context extension, then through the base service.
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
    /// 库位模板服务
    /// </summary>
    public class LocationTemplateService : BaseService, ILocationTemplateService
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
        public LocationTemplateService(BaseDataServiceEx baseDataEx, UnitOfWork<scmwmsContext> unitOfWork, CrudRepositoryBase _crud, IWmsWorkContext unity, UdfMethod udfmethod)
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
            // The extension pass with the work context runs before the base-class fill, so where
            // both write the same column, the base pass's value is the one that stays.
            oraModel.AutoFillModelData(_unity, false, true);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// 查询库位模板信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<LocationTemplateQueryDTO> GetLocationTemplateQueryDtoList(SearchParameters searchParameters)
        {
            return _baseDataEx.GetQueryModeList<location_template, LocationTemplateQueryDTO>(searchParameters);
        }
        /// <summary>
        /// 删除库位模板
        /// </summary>
        /// <param name="listKey">主键</param>
        public bool DeleteLocationTemplateDetail(List<string> listKey)
        {

            // Deletes every template whose LOC_TEMPLATE_ID is in listKey; keys with no row match
            // nothing, and an empty list deletes nothing.
            _baseDataEx.Delete<location_template>(d => listKey.Contains(d.LOC_TEMPLATE_ID));
            // The result is true whenever Delete returns; a failure surfaces as an exception, not
            // as false.
            return true;
        }
        /// <summary>
        /// 通过主键反序列化库位模板
        /// </summary>
        /// <param name="locationTemplateId"></param>
        /// <returns></returns>
        public LocationTemplateEditDTO GetLocationTemplateEditDto(string locationTemplateId)
        {
            return _baseDataEx.GetEditModel<location_template, LocationTemplateEditDTO>(locationTemplateId);    
        }

        /// <summary>
        /// 保存库位模板
        /// </summary>
        /// <returns></returns>
        public bool SaveLocationTemplate(LocationTemplateEditDTO model)
        {
            // SaveModel is given the DTO and LOC_TEMPLATE_ID as the key; the method reports true
            // whenever it returns without throwing.
            _baseDataEx.SaveModel<location_template, LocationTemplateEditDTO>(model, model.LOC_TEMPLATE_ID);
            return true;
        }
    }
}
