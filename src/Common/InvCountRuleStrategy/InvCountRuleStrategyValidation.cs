/*
 * Framework for inventory count rule checks applied at count steps. The builder resolves each
 * strategy and keeps those whose ValidSteps include the step or that declare none. It then hands
 * each one the rule, order and prompt options through setters. The caller runs Check, which calls
 * the subclass's CheckValid only if the strategy has a prompt and the options are empty or equal
 * to it. The setters must run before Check, since CheckValid reads rule and order.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.InvCountRuleStrategy
{
    public abstract partial class InvCountRuleStrategyValidation
    {
        private IWmsWorkContext unity;
        /// <summary>
        /// Taken from unity at construction and left for subclasses to query with.
        /// </summary>
        protected CrudRepositoryBase repo;
        protected inv_count_rule rule;
        protected inv_count order;
        /// <summary>
        /// Options passed down by the caller that select which prompted strategy may run.
        /// </summary>
        private string promptOptions;
        public InvCountRuleStrategyValidation(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.GetRepository();
        }
        protected InvInfoService GetInvInfoService()
        {
            return unity.Resolve<InvInfoService>();
        }

        public abstract DTO.Enum.InvCountRuleStrategy Strategy { get; }
        protected abstract void CheckValid();
        #region 策略定义
        private string PromptOptions { get { return promptOptions; } }
        protected virtual string Prompt { get { return null; } }
        protected virtual List<int> ValidSteps { get { return null; } }
        /// <summary>
        /// A null or empty ValidSteps list means the strategy applies at every step.
        /// </summary>
        public bool IsVaildStep(int step)
        {
            if( ValidSteps ==null || ValidSteps.Count==0)
            {
                return true;
            }
            return ValidSteps.Contains(step);
        }
        #endregion
        #region 执行方法定义
        public void SetPromptOptions(string promptOptions)
        {
            this.promptOptions = promptOptions;
        }
        public void SetInvCountData(inv_count order)
        {
            this.order = order;
        }
        public void SetRule(inv_count_rule rule)
        {
            this.rule = rule;
        }
        /// <summary>
        /// 校验
        /// </summary>
        public void Check()
        {
            // No prompt means the strategy is off for this rule. For example, DiffClose with an
            // empty INVCOUNT_DIFF_CLOSE_PROMPT never checks.
            if (string.IsNullOrEmpty(Prompt))
            {
                return;
            }
            // Empty options run every prompted strategy. Otherwise only a matching prompt runs:
            // options "A" run a strategy whose Prompt is "A" and skip one whose Prompt is "B".
            if (string.IsNullOrEmpty(PromptOptions) || Prompt == PromptOptions)
            {
                CheckValid();
            }
        }
        #endregion
    }

    public class InvCountRuleStrategyValidationBuilder
    {
        /// <summary>
        /// The strategy validations (one per InvCountRuleStrategy, resolved from unity) that apply at the step,
        /// each given the rule, the count order and the prompt options.
        /// </summary>
        public static IEnumerable<InvCountRuleStrategyValidation> Builder(int step, IWmsWorkContext unity, inv_count_rule rule, inv_count order, string promptOptions)
        {
            // Only strategies listed here take part, and the list currently holds just DiffClose.
            var validations = new List<InvCountRuleStrategyValidation> { unity.Resolve<InvCountRuleStrategyDiffClose>() };
            // Steps outside a strategy's ValidSteps drop it before any setter is called.
            foreach (var validation in validations.Where(n => n.IsVaildStep(step)))
            {
                validation.SetRule(rule);
                validation.SetInvCountData(order);
                validation.SetPromptOptions(promptOptions);
                // The method is an iterator, so strategies are resolved and configured only as the
                // caller enumerates, and each new enumeration repeats both.
                yield return validation;
            }
        }
    }
}
