/*
 * Declares BOM header and detail maintenance: searches, edit DTO lookups, create, edit and save
 * calls, and deletion. It also saves a separate BOM info type and returns one SyncResult for it.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// BOM服务接口
    /// </summary>
    public interface IBomService
    {
        void Init(string bomId);
        void Create(BomEditDTO bomDTO);
        void Edit(BomEditDTO bomDTO);

        /// <summary>
        /// Takes its ids as one string and returns SyncResult entries instead of a single bool.
        /// </summary>
        List<SyncResult> DeleteBomById(string bomIDs);

        BomEditDTO GetBomEditDTOById(string BomId);

        List<BomQueryDTO> GetBomQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        bool SaveBom(BomEditDTO BomDto);

        List<BomDetailQueryDTO> GetBomDetailQueryParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        BomDetailEditDTO GetBomDetailEditDTOById(BomDetailQueryDTO queryDto);
        bool SaveBomDetail(BomDetailEditDTO bomDto);
        SyncResult SaveSonyBomInfo(SonyBomInfo bomInfo);
    }
}
