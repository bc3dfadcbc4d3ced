/*
 * Declares queries over lot, location and LPN inventory: a DTO search, a check of whether given
 * search parameters allow a row count, and a setter that records a count from search parameters
 * plus an optional SQL where string.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInventoryQueryService
    {

        List<VInvLotLocLpnQueryDTO> SearchVInvLotLocLpnQuery(SearchParameters searchParam);

        /// <summary>
        /// 根据QueryModel判断是否可以统计行数
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        Boolean IsCanGetCount(SearchParameters searchParam);

        /// <summary>
        /// vinvlotloclpncase SearchParameter的参数，设置VInvLotLocLpnCaseCount的值
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        void SetVInvLotLocLpnCaseCount(SearchParameters searchParam, string sqlWhere = null);
    }
}
