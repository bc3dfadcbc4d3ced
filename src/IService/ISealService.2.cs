/*
 * Declares seal maintenance: single save, batch insert and update, delete by ids, queries and
 * import of untyped rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISealService
    {
        bool DeleteSealById(List<string> SealIDs);


        SealEditDTO GetSealEditDTOById(string SealId);


        List<SealQueryDTO> GetSealQueryDTOByParam(SearchParameters seachParameters);


        bool SaveSeal(SealEditDTO SealDto);

        void BatchUpdate(List<SealEditDTO> SealDtos);

        bool BatchInsert(List<SealEditDTO> SealDtos);

        /// <summary>
        /// Several seal ids arrive in one string here, unlike DeleteSealById, which takes a list.
        /// </summary>
        List<SealEditDTO> GetSealEditDTOByIds(string SealIds);

        List<object> ImportSealInformation(List<object> datas);
    }
}
