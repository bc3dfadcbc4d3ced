using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// SKU class maintenance; SaveSkuClass covers both create and update, depending on the DTO.
    /// </summary>
    public interface ISkuClassService
    {
        /// <summary>
        /// 根据【SkuClass】IDs删除分类数据
        /// </summary>
        /// <param name="SkuClassIDs"></param>
        /// <returns></returns>
        bool DeleteSkuClassById(List<string> SkuClassIDs);

        /// <summary>
        /// 根据RecordId获取分类编辑数据
        /// </summary>
        /// <param name="SkuClassId"></param>
        /// <returns></returns>
        SkuClassEditDTO GetSkuClassEditDTOById(string SkuClassId);

        /// <summary>
        /// 根据用户输入的WHERE条件数据查询分类列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<SkuClassQueryDTO> GetSkuClassQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 修改或者新增分类
        /// </summary>
        /// <param name="SkuClassDto"></param>
        /// <returns></returns>
        bool SaveSkuClass(SkuClassEditDTO SkuClassDto);
    }
}
