/*
 * Holds the shared state of the tally strategies that work out a group id. The constructor takes
 * the repository and the login user's warehouse from the work context. Init(request) keeps the
 * request and loads its rule's details, and Init(ownerId, skuId) sets the owner and SKU. Derived
 * classes implement CalcGroupId over this state. RuleDetails, request, ownerId and skuId stay null
 * until the matching Init has run.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Auth.Enum;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.BasicData.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Tally.Strategy;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Service.Common.Asn;
using SCM.WMS7.DTO.Systemic.Vas;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Tally.Strategy
{
    public abstract class TallyStrategyBase : ITallyStrategy
    {
        protected CrudRepositoryBase repo;
        protected IWmsWorkContext unity;
        protected List<tally_rule_detail> RuleDetails { get; set; }
        protected string wareId;
        protected string ownerId;
        protected string skuId;
        protected TallyRequestDTO request;
        protected TallyStrategyBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            // Read once at construction, so a strategy keeps the warehouse of the user it was
            // created for.
            wareId = unity.LoginUser.WHID;
        }
        public virtual void Init(TallyRequestDTO request)
        {
            this.request = request;
            // The rule details are loaded once for the request's RuleId and then shared by every
            // CalcGroupId call.
            RuleDetails = repo.GetByQuery<tally_rule_detail>(x => x.RULE_ID == request.RuleId);
        }
        public abstract int? CalcGroupId();

        protected ICacheTallyRuleRelatedData ruleRelatedData;

        /// <summary>
        /// Scopes the strategy to one owner and SKU before group calculation.
        /// </summary>
        public void Init(string ownerId, string skuId)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }
    }
}
