using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Read-only contract for print points: get one by ID, or search print points and their detail
    /// rows.
    /// </summary>
    public interface IPrintService
    {
        /// <summary>
        /// 通过ID获取PrintPointEditDTO
        /// </summary>
        /// <param name="printPointId"></param>
        /// <returns></returns>
        PrintPointEditDTO GetPrintPoint(string printPointId);

        /// <summary>
        /// 通过条件获取PrintPoint
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<PrintPointQueryDTO> GetPrintPointDatas(SearchParameters search);

        /// <summary>
        /// 通过条件获取PrintPointDetails
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<PrintPointDetailEditDTO> GetPrintPointDetails(SearchParameters search);
    }
}
