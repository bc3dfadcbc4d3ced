/*
 * Declares unit-of-measure maintenance: batch delete by a list of ids, a single read by id, search
 * by SearchParameters, and save from an edit DTO, with each write reporting success as one bool.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 计量单位接口
    /// </summary>
    public interface IUomService
    {

        /// <summary>
        /// 通过计量单位编号数组删除
        /// </summary>
        /// <param name="uomIDs"></param>
        /// <returns></returns>
        bool DeleteUomById(List<string> uomIDs);

        UomEditDTO GetUomEditDTOById(string uomId);

        List<UomQueryDTO> GetUomQueryDTOByParam(SearchParameters seachParameters);


        bool SaveUom(UomEditDTO uomDto);
    }
}
