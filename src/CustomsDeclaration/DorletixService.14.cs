/*
 * Supports suggested picking by querying stocked lot inventory and checking whether a target
 * location may take stock that would mix lots or SKUs. SearchInvs narrows a caller's query to
 * positive stock with a real LPN and projects location, owner, SKU, LPN, date and class fields.
 * CheckLocAllowMixLotAndMixSku reads current stock at one location and throws a BusinessException
 * on a disallowed mix.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DorletixService : BaseService, IDorletixService, IAppService
    {
        #region 建议拣货

        private IEnumerable<dynamic> SearchInvs(QueryModel search)
        {
            // These filters are added to the caller's QueryModel in place, so the same object
            // keeps them after the call.
            search.Items.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            search.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.NotEqual, Value = "N/A" });
            var invs = _repo.GetQueryableByQuery<vinventory_lot>().Where(search, "")
                .Select(x => new { x.LOC, x.OWNER_ID, x.SKU_ID, x.LPN_ID, x.PRODUCE_DATE, x.LOT_ATTR12, x.SKU_CLASS_ID })
                .ToList();
            return invs;
        }


        private void CheckLocAllowMixLotAndMixSku(DynamicSearch.SearchParameters search, string loc, List<string> keyLots, bool isMixLot, bool isMixSku)
        {
            string lc = loc;
            // Only rows with stock at this location count, so an empty location passes both
            // checks.
            var lkKeyLot = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(c => c.INV_QTY > 0 && c.LOC == lc, false);
            if (!isMixLot)//如果不可以混批次
            {
                // Any stocked lot at the location that is not in keyLots counts as mixing.
                if (lkKeyLot.Any(c => !keyLots.Contains(c.KEY_LOT)))
                {
                    throw new BusinessException($"目标货位{lc}不允许批次混放");
                }
            }
            string skuid = string.Empty;
            if (search.QueryModel.Items.Any(c => c.Field == "SKU_ID"))
            {
                // Without a SKU_ID condition, skuid stays empty, so any stocked row fails the SKU
                // check when mixing is off.
                skuid = search.QueryModel.Items.First(c => c.Field == "SKU_ID").Value.ToString();
            }
            if (!isMixSku)
            {
                if (lkKeyLot.Any(c => c.SKU_ID != skuid))
                {
                    throw new BusinessException($"目标货位{lc}不允许货品混放");
                }
            }
        }
        #endregion
    }
}
