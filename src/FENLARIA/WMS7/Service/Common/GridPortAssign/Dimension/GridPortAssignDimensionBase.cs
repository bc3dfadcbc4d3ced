/*
 * Supplies the shared grouping for order-based dimensions. Group runs the subclass Filters,
 * buckets the remaining orders with GroupKey, and builds one AssignGridPortResult per bucket. Each
 * result is seeded with the dimension and the rule line's port type and line id, and
 * FillGroupField then copies the group fields from the bucket's first order.
 */
using SCM.WMS7.Service.Common.GridPortAssign;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWork.WebUI;
using System.Data.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI.Constraint;
namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 订单格口指派维度抽象类
    /// </summary>
    public abstract class GridPortAssignDimensionBase : GridPortAssignDimensionBaseNew
	{

		/// <summary>
		/// 组Key实现
		/// </summary>
		protected abstract Func<v_shipping_list, string> GroupKey { get; } 

		/// <summary>
		/// 填充DTO
		/// </summary>
		/// <param name="order"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		protected abstract AssignGridPortResult FillGroupField(v_shipping_list order, AssignGridPortResult data);

		public GridPortAssignDimensionBase(CrudRepositoryBase repo)
			: base(repo)
		{
		}
		/// <summary>
		/// 分组数据
		/// </summary>
		public override List<AssignGridPortResult> Group(List<v_shipping_list> vorders)
		{
			var groups = new List<AssignGridPortResult>();
			// Filters may remove orders or throw; the default returns the list as is, and if every
			// order is filtered out Group returns an empty list.
			vorders = Filters(vorders);//加工数据
			foreach (var group in vorders.GroupBy(GroupKey))
			{
				// This reads the rule stored by Init, so Init must be called before Group.
				groups.Add(FillGroupField(group.First(), new AssignGridPortResult() {
					Dimension = this.Dimension, GridPortType = rule.GRID_PORT_TYPE, GridRuleLineId = rule.LINE_ID
				}));
			}
			return groups;
		}

		/// <summary>
		/// 额外的加工
		/// </summary>
		/// <param name="vorders"></param>
		/// <returns></returns>
		protected virtual List<v_shipping_list> Filters(List<v_shipping_list> vorders)
		{
			return vorders;
		}

		/// <summary>
		/// Exposes the rule stored by Init to subclasses such as the customer dimension, which
		/// reads its line id and constraints.
		/// </summary>
		protected grid_port_rule_detail Rule => rule;

	}
}
