/*
 * Declares the contract for SKU property relations: fetch, search, save and delete, with records
 * addressed by string guids.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuPropertyRelationService
    {
        SkuPropertyRelationEditDTO GetSkuPropertyRelationEditDTOById(string guid);

        List<SkuPropertyRelationQueryDTO> GetSkuPropertyRelationByParam(SearchParameters searchParameters);

        /// <summary>
        /// Deletion reports its outcome as SyncResult values, while saving returns only a bool.
        /// </summary>
        List<SyncResult> DeleteSkuPropertyRelationById(List<string> guids);

        bool SaveSkuPropertyRelationEditDTO(SkuPropertyRelationEditDTO editDto);
    }
}
