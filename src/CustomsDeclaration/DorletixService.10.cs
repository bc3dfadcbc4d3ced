/*
 * Exposes three inventory operations of the customized service: a per-location summary of
 * inventory rows, a flat listing of them, and a check that a target location may take stock under
 * its mixing flags. The two listing methods both start from SearchInvs and return an
 * anonymous-type projection, or null when nothing matches. The location check reads the location
 * through _repo, collects distinct lots from vinventory using the caller's query, and then hands
 * the rest of the checking to CheckLocAllowMixLotAndMixSku.
 */
using AutoMapper;
using Quantum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBConst;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DBHelper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tracer;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.Model;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix;
using SCM.WMS7.DTO.CustomsDeclaration.Dorletix.Print;
using SCM.WMS7.DTO.Customization.Dorletix;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Export.Dorletix;
using SCM.WMS7.DTO.Import.Dorletix;
using SCM.WMS7.DTO.InnerItem;
using SCM.WMS7.DTO.InnerItem.Wcs;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.Results;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EntityFrameworkCoreEx.DynamicSearch;
using SCM.WMS7.DTO.Edit.wms_api;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制service
    /// </summary>
    public partial class DorletixService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IDorletixService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        #region 查看明细报表

        /// <summary>
        /// Counts cases as distinct LPN_ID values per location, SKU and produce date; for example,
        /// rows with LPNs A, A and B in one group give CaseCount 2.
        /// </summary>
        public object GetSummaryInvs(QueryModel search)
        {
            var dataList = SearchInvs(search);
            // A missing or empty search yields null rather than an empty sequence, so callers must
            // handle null.
            if (dataList == null || !dataList.Any())
            {
                return null;
            }

            // SKU_CLASS_ID comes from the first row of each group, so any differing class IDs
            // within one group are reduced to a single value.
            var result = dataList
                .GroupBy(x => new { LOC = x.LOC, SKU_ID = x.SKU_ID, PRODUCE_DATE = x.PRODUCE_DATE })
                .Select(x => new
                {
                    LOC = x.Key.LOC,
                    SKU_ID = x.Key.SKU_ID,
                    PRODUCE_DATE = x.Key.PRODUCE_DATE,
                    SKU_CLASS_ID = x.FirstOrDefault()?.SKU_CLASS_ID,
                    CaseCount = x.GroupBy(n => n.LPN_ID).Count(),
                });

            return result;
        }

        public object GetInvs(QueryModel search)
        {
            // Materializing once lets Any and the projection run over the same list.
            var dataList = SearchInvs(search).ToList();
            if (!dataList.Any())
            {
                return null;
            }

            var result = dataList
                .Select(x => new
                {
                    LPN_ID = x.LPN_ID,
                    SKU_ID = x.SKU_ID,
                    OWNER_ID = x.OWNER_ID,
                    SKU_CLASS_ID = x.SKU_CLASS_ID,
                    LOT_ATTR12 = x.LOT_ATTR12
                });
            return result;
        }

        /// <summary>
        /// Throws BusinessException when the location is missing, not active, or would end up
        /// holding more than one lot while lot mixing is off.
        /// </summary>
        public void CheckLocAllowMixLot(SearchParameters search, string loc)
        {
            var location = _repo.GetByID<location>(loc);
            if (location == null || location.IS_ACTIVE != "Y")
            {
                throw new BusinessException("货位不存在或者状态不正确");
            }

            // Any flag value other than "Y", including null, counts as not allowed.
            bool allowMixSku = location.IS_MIXSKU == "Y";
            bool allowMixLot = location.IS_MIXLOT == "Y";
            if (allowMixSku && allowMixLot)
            {
                // When both kinds of mixing are allowed, there is nothing to check, so no
                // inventory query runs.
                return;
            }

            // The filter is applied in the query, while the lot selection and Distinct run in
            // memory; for example, lots L1, L1 and L2 give two distinct lots.
            var lotList = _repo.GetQueryableByQuery<vinventory>()
                .Where(search.QueryModel).ToList()
                .Select(c => c.KEY_LOT)
                .Distinct().ToList();
            if (!allowMixLot && lotList.Count > 1)
            {
                throw new BusinessException($"目标货位{loc}存在多个批次货品");
            }

            // Reached only when at least one kind of mixing is forbidden, with the distinct lots
            // and both flags passed on.
            CheckLocAllowMixLotAndMixSku(search, loc, lotList, allowMixLot, allowMixSku);
        }
        #endregion
    }
}
