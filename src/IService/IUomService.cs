/*
 * Declares delete, fetch, search and save for units of measure; delete and save both report only a
 * bool.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.IService
{
    public interface IUomService
    {
        bool DeleteUomById(List<string> uomIDs);

        UomEditDTO GetUomEditDTOById(string uomId);

        List<UomQueryDTO> GetUomQueryDTOByParam(SearchParameters seachParameters);

        bool SaveUom(UomEditDTO uomDto);
    }

}
