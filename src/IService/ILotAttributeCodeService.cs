/*
 * Declares lot attribute code operations: deleting by ids, loading an edit DTO by code id or by
 * group and code id, searching, saving, and a save preceded by a group name check that returns a
 * string.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    public interface ILotAttributeCodeService
    {
        bool DeleteLotAttributeCodeById(List<string> LotAttributeCodeIDs);

        SCM.WMS7.DTO.Edit.LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string LotAttributeCodeId);

        LotAttributeCodeDTO GetLotAttributeCodeEditDTOById(string groupId, string codeId);

        List<LotAttributeCodeQueryDTO> GetLotAttributeCodeQueryDTOByParam(SearchParameters seachParameters);

        bool SaveLotAttributeCode(SCM.WMS7.DTO.Edit.LotAttributeCodeDTO LotAttributeCodeDto);

        string CheckGroupNameAndSaveLotAttributeCode(LotAttributeCodeDTO LotAttributeCodeDTO);
    }
}
