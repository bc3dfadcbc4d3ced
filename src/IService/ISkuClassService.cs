using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for maintaining SKU categories. Saving a category rejects one that is its own
    /// parent or whose parent already names it as parent; deeper loops are not checked here.
    /// </summary>
    public interface ISkuClassService
    {
        /// <summary>
        /// autofill user info for a model.
        /// </summary>
        void AutoFillModelData<T>(T oraModel);

        /// <summary>
        /// 删除SKU分类
        /// </summary>
        bool DeleteSkuClassById(List<string> SkuClassIDs);

        /// <summary>
        /// 查询SKU分类明细
        /// </summary>
        /// <param name="SkuClassId">分类ID</param>
        SkuClassEditDTO GetSkuClassEditDTOById(string SkuClassId);

        /// <summary>
        /// 查询SKU分类
        /// </summary>
        /// <param name="seachParameters">查询参数</param>
        List<SkuClassQueryDTO> GetSkuClassQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存SKU分类
        /// </summary>
        /// <param name="SkuClassDto"> SKU分类</param>
        bool SaveSkuClass(SkuClassEditDTO SkuClassDto);
    }
}
