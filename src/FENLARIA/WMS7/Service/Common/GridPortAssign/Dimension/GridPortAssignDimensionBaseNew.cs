using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common.GridPortAssign.Dimension;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.Model.Models;
using System.Collections.Generic;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Extensions;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 订单格口指派维度抽象类
    /// </summary>
    public abstract class GridPortAssignDimensionBaseNew :
		IGridPortAssignDimension
	{
		protected grid_port_rule_detail rule;
		protected CrudRepositoryBase repo;
		protected AssignGridPortType? assignType;

		/// <summary>
		/// 设置指定维度
		/// </summary>
		protected abstract GridPortAssignDimension Dimension { get; }

		/// <summary>
		/// 分组数据
		/// </summary>
		/// <param name="vorders"></param>
		/// <returns></returns>
		public abstract List<AssignGridPortResult> Group(List<v_shipping_list> vorders);

		/// <summary>
		/// 移除排除已配置单据
		/// </summary>
		/// <param name="results"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public abstract List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type);

		public GridPortAssignDimensionBaseNew(CrudRepositoryBase repo)
		{
			this.repo = repo;
		}
		protected grid_port_rule_detail Rule => rule;

		public void Init(grid_port_rule_detail rule)
		{
			this.rule = rule;
		}

		/// <summary>
		/// The value may be null, meaning no assignment type was given.
		/// </summary>
		public void SetAssingType(AssignGridPortType? assignType)
		{
			this.assignType = assignType;
		}

		/// <summary>
		/// The grid-port assignments already stored (wave_pick_task_customer_split) that match the
		/// filter; the dimensions' RemoveAssinged drop the results already assigned.
		/// </summary>
		protected List<SCM.WMS7.Model.Models.wave_pick_task_customer_split> GetAssigned(System.Linq.Expressions.Expression<System.Func<SCM.WMS7.Model.Models.wave_pick_task_customer_split, bool>> filter)
		{
			return repo.GetByQuery(filter);
		}
	}
}
