using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 批次模板服务接口
    /// </summary>
    public interface ILotTemplateService
    {
        /// <summary>
        /// 根据Id删除批次模板信息
        /// </summary>
        /// <param name="LotTemplateIDs"></param>
        /// <returns></returns>
        bool DeleteLotTemplateById(List<string> LotTemplateIDs);
        /// <summary>
        /// 根据Id获取编辑DTO信息
        /// </summary>
        /// <param name="LotTemplateId"></param>
        /// <returns></returns>
        LotTemplateEditDTO GetLotTemplateEditDTOById(string LotTemplateId);
        /// <summary>
        /// 根据查询条件获取列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LotTemplateQueryDTO> GetLotTemplateQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 根据查询条件获取明细列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LotTemplateDetailQueryDTO> GetLotTemplateDetailQueryByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存或编辑批次模板信息
        /// </summary>
        /// <param name="LotTemplateDto"></param>
        /// <returns></returns>
        List<object> SaveLotTemplate(List<LotTemplateEditDTO> LotTemplateDto);

        /// <summary>
        /// Looks up attributes by one lotTemplateId.
        /// </summary>
        List<LotTemplateAttributeDTO> GetLotTemplateAttributes(string lotTemplateId);

        /// <summary>
        /// Takes an owner id and a SKU id together, as GetLotTemlateName does.
        /// </summary>
        List<string> GetLotTemplateHideFieldQuery(string ownerId, string skuId);

        /// <summary>
        /// T has no constraint, so callers can pass data of any type.
        /// </summary>
        List<ShippingOrderLotNameDTO> GetLotTemlateName<T>(string ownerId, string skuId, T data);
    }
}
