/*
 * Takes the locations suggested by the inherited configure-rule strategy and, when the request
 * names a customer, passes them with that customer id through FilterLocs. GetLocs exposes the
 * LocIds list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other.Enums;
using Quantum.Framework.Exception;
using SCM.WMS7.DTO.MVC;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class DifferentCustomerSuggestLocFunction : PutawayConfigureRuleStrategy, ICustomizedFunction
    {
        private List<string> LocIds;

        public DifferentCustomerSuggestLocFunction(IWmsWorkContext unity) : base(unity)
        {

        }
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            // Candidates come from the inherited rule evaluation, and the customer step below
            // works only on these.
            List<string> locZoneModels = base.BuildLoc(request);

            // 如果建议库位为空 或者 客户为空 ， 返回原值
            if (StringHelper.IsEmpty(locZoneModels) || string.IsNullOrEmpty(request?.CustomerId))
            {
                return locZoneModels;
            }

            // request cannot be null here: a null request makes request?.CustomerId null, so the
            // check above has already returned.
            return FilterLocs(locZoneModels, request.CustomerId);
        }

        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail,
            decimal putawayQty)
        {
            throw new System.NotImplementedException();
        }

        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail,
            decimal putawayQty)
        {
            throw new System.NotImplementedException();
        }

        public List<string> GetLocs()
        {
            return LocIds;
        }
    }
}
