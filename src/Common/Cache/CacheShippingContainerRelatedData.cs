/*
 * Preloads shipping containers and their detail lines for a batch of container ids and keys them
 * by container id, so that registering one container takes its data from memory instead of the
 * repository. Fill must run first: the base class appends query results into the caller's lists,
 * and this class then indexes them. Register later hands the matching entries to the base class
 * through SetData.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
	/// <summary>
	/// 缓存出货箱及其相关数据
	/// </summary>
	public class CacheShippingContainerRelatedData : ShippingContainerRelatedData
	{
		/// <summary>
		/// Detail lines grouped by container id; this stays null until Fill receives a non-empty
		/// detail list.
		/// </summary>
		private Dictionary<string, List<shipping_container_detail>> allDetails;
		private Dictionary<string, shipping_container> orders;

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="repo">仓储</param>
		public CacheShippingContainerRelatedData(CrudRepositoryBase repo) : base(repo)
		{
		}

		/// <summary>
		/// 填充缓存
		/// </summary>
		/// <param name="orderIds">工单号列表</param>
		/// <param name="orders">出货箱列表</param>
		/// <param name="details">出货箱明细列表</param>
		public void Fill(List<string> orderIds, List<shipping_container> orders = null, List<shipping_container_detail> details = null)
		{
			// Rows are appended into the lists passed in, so callers must pass lists rather than
			// null to get anything cached; ToDictionary below throws if one container id appears
			// twice.
			base.Fill(orderIds, orders, details);

			//判断出货箱列表是否有效
			if (StringHelper.IsEmpty(orders) == false)
			{
				//填充出货箱缓存
				this.orders = orders.ToDictionary(t => t.SHIPPING_CONTAINER_ID, v => v);
			}

			//判断出货箱明细列表是否有效
			if (StringHelper.IsEmpty(details) == false)
			{
				//填充出货箱明细缓存
				allDetails = details.GroupBy(g => g.SHIPPING_CONTAINER_ID).ToDictionary(t => t.Key, v => v.ToList());
			}
		}

		/// <summary>
		/// 注册出货箱
		/// </summary>
		/// <param name="orderId">出货箱Id</param>
		public override void Register(string orderId)
		{
			//先调用父类注册
			base.Register(orderId);

			//仍然注册失败则返回
			if (IsRegistered == false)
			{
				return;
			}

			// A container missing from the cache leaves null here, and the base getters then load
			// it from the repository on first use.
			List<shipping_container_detail> orderDetails = null;
			shipping_container order = null;

			//从缓存读取明细
			if (allDetails != null)
			{
				allDetails.TryGetValue(orderId, out orderDetails);
			}

			//从缓存读取出货箱
			if (this.orders != null)
			{
				this.orders.TryGetValue(orderId, out order);
			}

			//设置数据
			SetData(order, orderDetails);
		}

		/// <summary>
		/// 获得全部出货箱
		/// </summary>
		/// <returns></returns>
		public List<shipping_container> GetAllOrder()
		{
			if (orders == null)
			{
				return new List<shipping_container>();
			}

			return orders.Values.ToList();
		}

		/// <summary>
		/// 获得全部出货箱明细
		/// </summary>
		/// <returns></returns>
		public List<shipping_container_detail> GetAllDetails()
		{
			if (allDetails == null)
			{
				return new List<shipping_container_detail>();
			}

			return allDetails.Values.SelectMany(s => s).ToList();
		}
	}
}
