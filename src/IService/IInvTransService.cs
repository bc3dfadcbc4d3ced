/*
 * Declares a search over inventory transactions that returns InvTransQueryDTO rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Has one member, a search over inventory transactions.
    /// </summary>
    public interface IInvTransService
    {
        /// <summary>
        /// 查询库存事务
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<InvTransQueryDTO> Search(SearchParameters searchParameters);
    }
}
