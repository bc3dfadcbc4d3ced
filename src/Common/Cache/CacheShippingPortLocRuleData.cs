/*
 * Holds one exit assignment rule at a time and lazily loads the rule row and its detail lines from
 * the repository, caching both until a different rule id is registered. Register must come first;
 * while no id is registered, GetRule returns null and GetDetails returns an empty list. The
 * constraint getters find a detail line by LINE_ID and resolve its order, location or SKU
 * constraint through the constraint service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.RelatedData;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Cache
{
	public class CacheShippingPortLocRuleData : ICacheShippingPortLocRuleData
	{
		protected CrudRepositoryBase repo;
		public string RuleId { get; private set; }

		private bool IsRegistered => !String.IsNullOrEmpty(RuleId);
		private exit_assign_rule rule;
		private IConstraintService constraintService;

		/// <summary>The repository the rule is read from and the service of its order, location and SKU constraints.</summary>
		public CacheShippingPortLocRuleData(CrudRepositoryBase repo, IConstraintService constraintService)
		{
			this.repo = repo;
			this.constraintService = constraintService;
		}

		public void Register(string ruleId, Expression<Func<exit_assign_rule_detail, bool>> detailsFilter = null)
		{
			// Registering the same non-empty id again keeps the cached rows and the earlier
			// filter, and the new filter is ignored. A different id, null or empty clears both
			// caches.
			if (!string.IsNullOrEmpty(ruleId) && ruleId == RuleId) return;

			this.Reset();
			this.RuleId = ruleId;
			this.detailsFilter = detailsFilter;
		}

		private void Reset()
		{
			this.rule = null;
			this.ruleDetails = null;
		}

		public exit_assign_rule GetRule()
		{
			// A null result from GetByID is not cached, so a missing rule is looked up again on
			// every call.
			if (this.rule != null) return this.rule;
			if (IsRegistered)
			{
				this.rule = repo.GetByID<exit_assign_rule>(RuleId);
			}
			return this.rule;
		}

		private List<exit_assign_rule_detail> ruleDetails;
		private Expression<Func<exit_assign_rule_detail, bool>> detailsFilter;

		public List<exit_assign_rule_detail> GetDetails()
		{
			if (this.ruleDetails != null) return this.ruleDetails;

			if (IsRegistered)
			{
				var query = repo.GetQueryableByQuery<exit_assign_rule_detail>(n => n.EXIT_ASSIGN_RULE_ID == this.RuleId);
				if (detailsFilter != null) query = query.Where(detailsFilter);
				// Details come back sorted by LINE_ID, and this list is cached and shared with
				// every caller.
				this.ruleDetails = query.OrderBy(n => n.LINE_ID).ToList();
			}
			// The empty list for an unregistered rule is new on each call and is not cached.
			return this.ruleDetails ?? new List<exit_assign_rule_detail>();
		}

		public List<constraints_detail> GetOrderConstraints(decimal lineId)
		{
			var detail = this.GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
			if (detail != null && !string.IsNullOrEmpty(detail.ORDER_CONSTRAINT_ID))
			{
				return constraintService.GetDetailsById(detail.ORDER_CONSTRAINT_ID);
			}
			return new List<constraints_detail>();
		}

		public List<constraints_detail> GetLocConstraints(decimal lineId)
		{
			var detail = this.GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
			if (detail != null && !string.IsNullOrEmpty(detail.LOC_CONSTRAINT_ID))
			{
				return constraintService.GetDetailsById(detail.LOC_CONSTRAINT_ID);
			}
			return new List<constraints_detail>();
		}

		public List<constraints_detail> GetSkuConstraints(decimal lineId)
		{
			var detail = this.GetDetails().FirstOrDefault(n => n.LINE_ID == lineId);
			if (detail != null && !string.IsNullOrEmpty(detail.CONSTRAINT_ID))
			{
				return constraintService.GetDetailsById(detail.CONSTRAINT_ID);
			}
			return new List<constraints_detail>();
		}
	}
}
