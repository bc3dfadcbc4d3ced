using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.CommonModels.SearchParameters;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Location template contract. A template has detail lines, and SaveLocationTemplate saves the
    /// template and its details together.
    /// </summary>
    public interface ILocationTemplateService
    {
        /// <summary>
        /// 获取库位模板信息
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<LocationTemplateQueryDTO> GetLocationTemplateQueryDtoList(SearchParameters searchParameters);

        /// <summary>
        /// 删除库位模板明细信息
        /// </summary>
        /// <param name="listKey">库位模板明细Id集合</param>
        /// <returns></returns>
        bool DeleteLocationTemplateDetail(List<string> listKey);

        /// <summary>
        /// 库位模板编辑信息
        /// </summary>
        /// <param name="locationTemplateId">模板Id</param>
        /// <returns></returns>
        LocationTemplateEditDTO GetLocationTemplateEditDto(string locationTemplateId);

        /// <summary>
        /// 保存库位模板信息
        /// </summary>
        /// <param name="model">模板和明细信息</param>
        /// <returns>True 表示成功，False 表示失败</returns>
        bool SaveLocationTemplate(LocationTemplateEditDTO model);
    }
}
