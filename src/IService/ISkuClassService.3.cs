using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Product class contract. Save and the batch delete each return one bool, so a failed delete
    /// does not say which id failed.
    /// </summary>
    public interface ISkuClassService
    {
        /// <summary>
        /// 根据条件获得相应的SkuClass的dto
        /// </summary>
        /// <param name="seachParameters">搜索条件</param>
        /// <returns>Dto列表</returns>
        List<SkuClassQueryDTO> GetSkuClassQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 根据Id获得对应的编辑dto
        /// </summary>
        /// <param name="SkuClassId">SkuClassId</param>
        /// <returns>编辑Dto</returns>
        SkuClassEditDTO GetSkuClassEditDTOById(string SkuClassId);

        /// <summary>
        /// 保存Dto
        /// </summary>
        /// <param name="SkuClassDto">商品分类dto</param>
        /// <returns></returns>
        bool SaveSkuClass(SkuClassEditDTO SkuClassDto);

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="SkuClassIDs">SkuClassId列表</param>
        /// <returns>删除成功失败状态</returns>
        bool DeleteSkuClassById(List<string> SkuClassIDs);
    }
}
