/*
 * Base step of inventory count detail generation, holding the work context, a repository resolved
 * from it, the count order and its details, and giving subclasses the count rule through Rule.
 * Callers set Order and Details, then call Generate, which returns at once when Details is null or
 * empty and otherwise runs the subclass's Decorator.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.InvCount.Dto;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail
{
    //任务明细创建规则装饰器
    public abstract partial class GenerateInvCountDetailDecorator
    {
        protected GenerateInvCountDetailDecorator decorated;
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;

        protected GenerateInvCountDetailDecorator(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        inv_count_rule rule;
        public inv_count Order { get; set; }
        public List<inv_count_detail> Details { get; set; }

        protected inv_count_rule Rule
        {
            get
            {
                // Loaded from Order.INVCOUNT_RULE_ID on first read and reused once found, so Order
                // must be set before Rule is read.
                if (rule == null)
                {
                    rule = this.GetRule(Order.INVCOUNT_RULE_ID);
                }

                return this.rule;
            }
        }

        private inv_count_rule GetRule(string invcountRuleId)
        {
            return repo.GetByID<inv_count_rule>(invcountRuleId);
        }

        public void Generate()
        {
            if (Details == null || Details.Count == 0) return;
            this.Decorator();
        }

        public void SetDecorated(GenerateInvCountDetailDecorator decorated)
        {
            this.decorated = decorated;
        }


        protected abstract void Decorator();
    }

 
}
