/*
 * Close-time check of an inventory count order for count differences. It runs only at the Closed
 * step and only when the rule has an INVCOUNT_DIFF_CLOSE_PROMPT. Orders still in New, CReleased,
 * InCounting or Counted are checked against their first count (FST). Orders in any other status
 * are checked against the recount (REC). A difference found either way stops the close with a
 * BusinessException.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.InvCountRuleStrategy
{
    /// <summary>
    /// 盘点单关单前校验图盘差
    /// </summary>
    public class InvCountRuleStrategyDiffClose : InvCountRuleStrategyValidation
    {
        public InvCountRuleStrategyDiffClose(IWmsWorkContext unity) : base(unity) { }
        #region 策略定义

        /// <summary>
        /// A null rule gives a null prompt, which makes Check skip this strategy entirely.
        /// </summary>
        protected override string Prompt { get { return rule?.INVCOUNT_DIFF_CLOSE_PROMPT; } }
        /// <summary>
        /// Limits the strategy to the Closed step, and the builder filters on this list.
        /// </summary>
        protected override List<int> ValidSteps { get { return new List<int>() { InvCountStatus.Closed }; } }

        public override DTO.Enum.InvCountRuleStrategy Strategy
        {
            get
            {
                return DTO.Enum.InvCountRuleStrategy.DiffClose;
            }
        }
        #endregion
        protected override void CheckValid()
        {
            InvInfoService invService = GetInvInfoService();
            bool hasDiff = false;
            if (StructExtensions.IsIn(order.INVCOUNT_STATUS_SC, new int[] {
                   InvCountStatus.New,
                   InvCountStatus.CReleased,
                   InvCountStatus.InCounting,
                   InvCountStatus.Counted}))
            {
                hasDiff = invService.HasIntCountDifference(order.INVCOUNT_ID, InvCountType.FST);
                // When a recount is required (IS_REC_COUNT "Y"), a first-count difference gets the
                // specific not-yet-recounted message. Otherwise the same difference falls through
                // to the generic error below.
                if (hasDiff && order.IS_REC_COUNT == "Y")
                {
                    throw new BusinessException(C.R("盘点单号[" + order.INVCOUNT_ID + "]初盘有差异,还未复盘"));
                }
            }
            else
            {
                // Any status outside the list above is judged on the recount result only.
                hasDiff = invService.HasIntCountDifference(order.INVCOUNT_ID, InvCountType.REC);
            }
            if (hasDiff)
            {
                throw new BusinessException(C.R("盘点单号[" + order.INVCOUNT_ID + "]盘点有差异"));
            }
        }
    }
}
