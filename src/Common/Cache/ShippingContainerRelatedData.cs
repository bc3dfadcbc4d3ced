/*
 * Holds one shipping container chosen by Register and loads its header, detail lines, status rows,
 * types and pick details from the repository on first request. Each result is kept until the
 * container id changes. Each list getter returns its cached list only when it has entries and
 * otherwise queries by the registered id, so an empty result is queried again on every call. Fill
 * is a separate batch helper that appends rows for many ids into caller-supplied lists, and
 * SetData lets a subclass seed the header and details directly.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
	/// <summary>
	/// 出货箱与其相关数据
	/// </summary>
	public class ShippingContainerRelatedData
	{
		private CrudRepositoryBase repo;
		private shipping_container order;
		private List<shipping_container_detail> details;
		private List<shipping_container_status> status;
		private List<shipping_container_type> types;
		/// <summary>
		/// Pick details are found through the PICK_ID values of this container's detail lines, not
		/// by container id.
		/// </summary>
		private List<shipping_pick_detail> pickdetails;

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="repo">仓储</param>
		public ShippingContainerRelatedData(CrudRepositoryBase repo)
		{
			//资料仓储
			this.repo = repo;
		}

		/// <summary>
		/// 出货箱Id
		/// </summary>
		public string OrderId { get; private set; }

		/// <summary>
		/// 是否已注册
		/// </summary>
		public bool IsRegistered { get { return !string.IsNullOrEmpty(OrderId); } }

		/// <summary>
		/// 注册出货箱
		/// </summary>
		/// <param name="orderId">出货箱Id</param>
		public virtual void Register(string orderId)
		{
			//判断数据有效性
			if (string.IsNullOrEmpty(orderId) || orderId != OrderId)
			{
				//记录订单Id
				OrderId = orderId;

				//重置数据
				Reset();
			}
		}

		/// <summary>
		/// 重置数据
		/// </summary>
		private void Reset()
		{
			//重置订单
			order = null;
			//重置明细
			details = null;
			//重置状态
			status = null;
			//重置规格
			types = null;
			//重置拣选明细
			pickdetails = null;
		}

		/// <summary>
		/// 获得出货箱对象
		/// </summary>
		/// <returns></returns>
		public shipping_container GetOrder()
		{
			if (order != null)
			{
				return order;
			}

			// With no id registered, this returns null without touching the repository.
			if (IsRegistered)
			{
				order = repo.GetByID<shipping_container>(OrderId);
			}

			return order;
		}

		/// <summary>
		/// 获得出货箱明细列表
		/// </summary>
		/// <returns></returns>
		public List<shipping_container_detail> GetDetails()
		{
			if (details != null && details.Any())
			{
				return details;
			}

			if (IsRegistered)
			{
				// The query filters on the registered id and sorts the lines by LINE_ID.
				details = repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == OrderId).OrderBy(n => n.LINE_ID).ToList();
			}

			return details;
		}

		/// <summary>
		/// 获得出货箱状态列表
		/// </summary>
		/// <returns></returns>
		public List<shipping_container_status> GetStatus()
		{
			if (status != null && status.Any())
			{
				return status;
			}

			if (IsRegistered)
			{
				status = repo.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == OrderId).OrderBy(n => n.SEQ_NO).ToList();
			}

			return status;
		}

		/// <summary>
		/// 获得出货箱规格列表
		/// </summary>
		/// <returns></returns>
		public List<shipping_container_type> GetTypes()
		{
			if (types != null && types.Any())
			{
				return types;
			}

			if (IsRegistered)
			{
				types = repo.GetQueryableByQuery<shipping_container_type>(n => n.SHIPPING_CONTAINER_ID == OrderId).ToList();
			}

			return types;
		}

		/// <summary>
		/// 获得出货箱拣选明细列表
		/// </summary>
		/// <returns></returns>
		public List<shipping_pick_detail> GetPickdetails()
		{
			if (pickdetails != null && pickdetails.Any())
			{
				return pickdetails;
			}

			// GetDetails runs first because the query below reads the details field that it fills;
			// with no detail lines the field stays null and null is returned.
			if (IsRegistered && GetDetails().Any())
			{
				pickdetails = repo.GetQueryableByQuery<shipping_pick_detail>(n => details.Select(a => a.PICK_ID).Contains(n.PICK_ID)).ToList();
			}

			return pickdetails;
		}

		/// <summary>
		/// 填充缓存
		/// </summary>
		/// <param name="orderIds">工单号列表</param>
		/// <param name="containers">出货箱列表</param>
		/// <param name="details">出货箱明细列表</param>
		public void Fill(List<string> orderIds, List<shipping_container> containers, List<shipping_container_detail> details)
		{
			//判断工单号
			if (StringHelper.IsEmpty(orderIds))
			{
				return;
			}

			// The lists act as outputs: results are appended to whatever the caller passed, and a
			// null list skips that query.
			if (containers != null)
			{
				containers.AddRange(repo.GetByQuery<shipping_container>(a => orderIds.Contains(a.SHIPPING_CONTAINER_ID)));
			}

			if (details != null)
			{
				details.AddRange(repo.GetByQuery<shipping_container_detail>(a => orderIds.Contains(a.SHIPPING_CONTAINER_ID)));
			}
		}

		/// <summary>
		/// 设置数据
		/// </summary>
		/// <param name="order">出货箱</param>
		/// <param name="details">出货箱明细</param>
		protected void SetData(shipping_container order, List<shipping_container_detail> details)
		{
			//判断订单是否已经注册
			if (IsRegistered == false)
			{
				// Passing null for either argument clears that field, so the matching getter
				// queries the repository on its next call.
				return;
			}

			//记录出货箱
			this.order = order;

			//记录出货箱明细
			this.details = details;
		}
	}
}
