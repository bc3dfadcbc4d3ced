using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for maintaining SKU property relations, keyed by GUID. Delete reports failures as a
    /// result list instead of throwing.
    /// </summary>
    public interface ISkuPropertyRelationService
    {
        /// <summary>
        /// autofill user info for a model.
        /// </summary>
        void AutoFillModelData<T>(T oraModel);

        /// <summary>
        /// 查询明细
        /// </summary>
        /// <param name="guid">PK</param>
        SkuPropertyRelationEditDTO GetSkuPropertyRelationEditDTOById(string guid);

        /// <summary>
        /// 查询
        /// </summary>
        List<SkuPropertyRelationQueryDTO> GetSkuPropertyRelationByParam(SearchParameters searchParameters);

        /// <summary>
        /// 删除
        /// </summary>
        List<SyncResult> DeleteSkuPropertyRelationById(List<string> guids);

        /// <summary>
        /// 保存 
        /// </summary>
        bool SaveSkuPropertyRelationEditDTO(SkuPropertyRelationEditDTO editDto);

    }
}
