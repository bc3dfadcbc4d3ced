/*
 * Runs a tally in three steps. Init stores the request. Tallying checks that the subclass's lines
 * exist, then asks the rule's strategy for each line's group, writes the group onto the line and
 * collects the group numbers. The lines are loaded once and cached. The rule id and the lines come
 * from the subclass.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Auth.Enum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Asn;
using SCM.WMS7.DTO.BasicData.Enum;
using SCM.WMS7.DTO.Operation.Adjustment;
using SCM.WMS7.DTO.Operation.Asn;
using SCM.WMS7.DTO.Operation.MoveTask;
using SCM.WMS7.DTO.Operation.MoveTask.Enum;
using SCM.WMS7.DTO.Operation.ShippingOrder;
using SCM.WMS7.DTO.Operation.ShippingOrder.Enum;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Api.Asn.AsnDetail;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Common.Tally.Level
{
    public abstract partial class TallyLevelBase : ITallyLevel
    {
        protected IWmsWorkContext unity;
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        protected TallyRequestDTO request;
        /// <summary>
        /// Created empty by Init, so Init must run before Tallying adds to it.
        /// </summary>
        private List<int> groupIds;
        /// <summary>
        /// Accessed dynamically, so any line type with OWNER_ID, SKU_ID and a string TALLY_GROUP_ID
        /// works here. Init does not clear it, so a second request on the same object reuses the
        /// lines of the first.
        /// </summary>
        private dynamic details;

        protected TallyLevelBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }
        protected abstract string GetRuleId();
        protected abstract object GetDetails();
        public void Init(TallyRequestDTO request)
        {
            this.request = request;
            groupIds = new List<int>();
        }
        public List<int> Tallying()
        {
            // Validation runs first and loads the lines. An empty set throws before the rule is
            // read.
            TallyValidate();
            BindGroupId();
            // Duplicates collapse in order of first appearance. For example, lines given 2, 2 and
            // 5 return [2, 5].
            return groupIds.Distinct().ToList();
        }
        /// <summary>
        /// Groups the details: the computing strategy of the tally rule (TALLY_RULE_COMPUTING_STRATEGY, the name the strategies are
        /// registered under), given the request, works out each line's group from its owner and SKU; the group goes on the line
        /// (TALLY_GROUP_ID) and into the result. Lines no group matches stay ungrouped.
        /// </summary>
        private void BindGroupId()
        {
            var rule = repo.GetByID<tally_rule>(GetRuleId());
            if (rule == null)
            {
                // The rule id is read a second time only to build the message.
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("TALLY_RULE_ID"), GetRuleId()));
            }
            var strategy = unity.Resolve<SCM.WMS7.Service.Common.Tally.Strategy.ITallyStrategy>(rule.TALLY_RULE_COMPUTING_STRATEGY);
            (strategy as SCM.WMS7.Service.Common.Tally.Strategy.TallyStrategyBase)?.Init(request);
            // One strategy object serves all lines and is re-initialised with each line's owner
            // and SKU before its group is computed.
            foreach (var detail in Details)
            {
                strategy.Init((string)detail.OWNER_ID, (string)detail.SKU_ID);
                int? groupId = strategy.CalcGroupId();
                if (groupId.HasValue)
                {
                    detail.TALLY_GROUP_ID = groupId.Value.ToString();
                    groupIds.Add(groupId.Value);
                }
            }
        }

        protected virtual void TallyValidate()
        {
            // Null and an empty list are both rejected with the same business error.
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("没有可理货的明细数据"));
            }
        }
        private dynamic Details
        {
            get
            {
                // A null result is not cached, so GetDetails is called again on the next access.
                if (details == null)
                {
                    details = GetDetails();
                }
                return details;
            }
        }
    }
}
