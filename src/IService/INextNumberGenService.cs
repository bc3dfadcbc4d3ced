using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for maintaining number generation records. Deletion takes a list of IDs and reports
    /// success as a single bool, so callers cannot tell which IDs failed. Saving takes the same
    /// edit DTO that the get-by-ID method returns.
    /// </summary>
    public interface INextNumberGenService
    {
        /// <summary>
        /// 通过ID删除NextNumberGen
        /// </summary>
        /// <param name="NextNumberGenIDs"></param>
        bool DeleteNextNumberGenById(List<string> NextNumberGenIDs);

        /// <summary>
        /// 通过ID获取NextNumberGenEditDTO
        /// </summary>
        /// <param name="NextNumberGenId"></param>
        /// <returns></returns>
        NextNumberGenDTO GetNextNumberGenEditDTOById(string NextNumberGenId);

        /// <summary>
        /// 通过条件获取NextNumberGen
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<NextNumberGenSearchDTO> GetNextNumberGenQueryDTOByParam(SearchParameters seachParameters);
        /// <summary>
        /// 保存NextNumberGen
        /// </summary>
        /// <param name="NextNumberGenDto"></param>
        /// <returns></returns>
        bool SaveNextNumberGen(NextNumberGenDTO NextNumberGenDto);
    }
}
