/*
 * A configure-rule putaway strategy that inherits location building unchanged and adds a helper
 * for finding empty locations.
 */
using Quantum.Framework;
using Quantum.Framework.Exception;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.LotHelper.CommonLotUdfService;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class SameSkuLotAdjacentLocFunction : PutawayConfigureRuleStrategy
    {
        public SameSkuLotAdjacentLocFunction(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// 找到为空的库位
        /// </summary>
        /// <param name="locIds"></param>
        /// <returns></returns>
        private List<string> GetEmptyLocIds(List<string> locIds)
        {
            // Returns those given ids that appear in the v_empty_location view; ids not found are
            // dropped, and an empty input gives an empty list.
            return aini.GetQueryableByQuery<v_empty_location>(x => locIds.Contains(x.LOC)).Select(x => x.LOC).ToList();
        }
    }
}
