/*
 * Lazily loads and caches a rule header and, in the two-type variant, its detail rows, for the
 * rule ID set through Register. GetOrder reads the header once per registered rule through
 * repo.GetByID and drops it when SetActiveOnly's IS_ACTIVE = Y condition doesn't match. GetDetails
 * depends on GetOrder and queries details by the column that a subclass names in RuleIdField, plus
 * an optional expression. Registering a new rule ID clears cached results so they reload on next
 * access.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public abstract class RuleRelatedDataBase<T> : IRuleRelatedData<T>
        where T : class, new()
    {
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        protected RuleRelatedDataBase(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected T order;

        /// <summary>
        /// True once a non-empty rule ID has been registered.
        /// </summary>
        protected bool IsRegistered => !string.IsNullOrEmpty(RuleId);
        public string RuleId { get; private set; }
        /// <summary>
        /// Set on the first lookup, so a rule with no row isn't queried again until Reset.
        /// </summary>
        private bool isGetedOrder;
        private QueryModel filter;

        protected abstract string RuleIdField { get; }

        /// <summary>
        /// Registering the current ID again keeps the cached order.
        /// </summary>
        public virtual void Register(string ruleId)
        {
            if (ruleId == RuleId)
            {
                return;
            }
            RuleId = ruleId;
            Reset();
        }

        /// <summary>
        /// The SetActiveOnly filter survives a reset.
        /// </summary>
        protected virtual void Reset()
        {
            order = null;
            isGetedOrder = false;
        }

        /// <summary>
        /// The condition is checked only when GetOrder queries, so call this before the first
        /// GetOrder for a rule.
        /// </summary>
        public void SetActiveOnly()
        {
            filter = new QueryModel();
            filter.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Value = "Y" });
        }

        public T GetOrder()
        {
            if (order != null)
            {
                return order;
            }
            if (!isGetedOrder)
            {
                isGetedOrder = true;
                order = repo.GetByID<T>(RuleId);
                if (order != null && filter!=null)
                {
                    // Runs the filter over a one-item in-memory list. An order that fails it is
                    // dropped, and because isGetedOrder stays true, it isn't read again.
                    if (!new List<T>{order}.AsQueryable().Where(filter).Any())
                    {
                        order = null;
                    }
                }
            }
            return order;
        }

        /// <summary>
        /// Doesn't change isGetedOrder, so after SetData(null) on a rule not yet looked up,
        /// GetOrder still queries.
        /// </summary>
        protected void SetData(T order)
        {
            this.order = order;
        }
    }


    public abstract class RuleRelatedDataBase<T,TDetail>
        where T : class, new()
        where TDetail : class, new()
    {
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase aizu;

        protected RuleRelatedDataBase(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            this.aizu = repo;
        }

        private T order;
        public string RuleId { get; private set; }
        private bool isGetedOrder;
        private QueryModel filter;
        private List<TDetail> details;
        private Expression<Func<TDetail, bool>> detailFitler;

        /// <summary>
        /// A new ID clears both order and details, while the same ID with a different filter clears
        /// only details. Filters are compared by reference, so an equal but newly built expression
        /// also reloads details.
        /// </summary>
        public void Register(string ruleId, Expression<Func<TDetail, bool>> detailFitler = null)
        {
            if (ruleId != RuleId)
            {
                Reset();
            }
            if (ruleId == RuleId && this.detailFitler != detailFitler)
            {
                ResetDetail();
            }

            RuleId = ruleId;
            this.detailFitler = detailFitler;
        }

        protected virtual void Reset()
        {
            order = null;
            details = null;
            isGetedOrder = false;
        }

        protected virtual void ResetDetail()
        {
            details = null;
        }

        public void SetActiveOnly()
        {
            filter = new QueryModel();
            filter.Items.Add(new ConditionItem { Field = "IS_ACTIVE", Value = "Y" });
        }

        public T GetOrder()
        {
            if (order != null)
            {
                return order;
            }
            if (!isGetedOrder)
            {
                isGetedOrder = true;
                order = aizu.GetByID<T>(RuleId);
                if (order != null && filter != null)
                {
                    if (!new List<T> { order }.AsQueryable().Where(filter).Any())
                    {
                        order = null;
                    }
                }
            }
            return order;
        }

        protected abstract string RuleIdField { get; }

        /// <summary>
        /// Details load only when GetOrder finds an order. Otherwise a new empty list is returned
        /// and nothing is cached, so later calls try again.
        /// </summary>
        public List<TDetail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }
            if (GetOrder() != null)
            {
                var query = new QueryModel();
                query.Items.Add(new ConditionItem { Field = RuleIdField, Value = RuleId });
                var dataQuery = aizu.GetQueryableByQuery<TDetail>().Where(query);
                // The expression narrows the query after the rule-ID condition.
                if (detailFitler != null)
                {
                    dataQuery = dataQuery.Where(detailFitler);
                }

                details = dataQuery.ToList();
            }
            return details ?? new List<TDetail>();
        }
    }

    public class CacheCarryRuleRelatedData : RuleRelatedDataBase<multipoint_carry_rule, multipoint_carry_rule_detail>
    {
        public CacheCarryRuleRelatedData(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo) : base(repo)
        {
        }

        /// <summary>
        /// Details are matched on CARRY_RULE_ID.
        /// </summary>
        protected override string RuleIdField => nameof(multipoint_carry_rule.CARRY_RULE_ID);
    }
}
