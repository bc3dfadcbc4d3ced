/*
 * Declares lot template operations: searching templates and their details, loading and saving
 * templates, deleting by ids, listing a template's attributes, and looking up hidden lot fields
 * and lot names for an owner and SKU.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    public interface ILotTemplateService
    {
        bool DeleteLotTemplateById(List<string> LotTemplateIDs);

        LotTemplateEditDTO GetLotTemplateEditDTOById(string LotTemplateId);

        List<LotTemplateQueryDTO> GetLotTemplateQueryDTOByParam(SearchParameters seachParameters);

        List<LotTemplateDetailQueryDTO> GetLotTemplateDetailQueryByParam(SearchParameters seachParameters);

        List<object> SaveLotTemplate(List<LotTemplateEditDTO> LotTemplateDto);

        List<LotTemplateAttributeDTO> GetLotTemplateAttributes(string lotTemplateId);

        /// <summary>
        /// 查询隐藏的批属性字段
        /// </summary>
        /// <param name="ownerId">货主Id</param>
        /// <param name="skuId">货品Id</param>        
        /// <returns></returns>
        List<string> GetLotTemplateHideFieldQuery(string ownerId, string skuId);

        /// <summary>
        /// Generic over the data argument, so callers can pass any object type along with the owner
        /// and SKU ids.
        /// </summary>
        List<ShippingOrderLotNameDTO> GetLotTemlateName<T>(string ownerId, string skuId, T data);
    }
}
