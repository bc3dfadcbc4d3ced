/*
 * Finds the shipping containers that hold any of the given shipping orders: it gathers container
 * ids from the detail rows first, then loads those containers.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Outbound {
	/// <summary>
	/// 发货容器Service
	/// </summary>
	public partial class ShippingContainerService : BaseService, IShippingContainerService {
		public List<shipping_container> SearchByShippingOrderIds(List<string> orderIds) {
			// Distinct drops repeats when one container has several matching detail rows, and an
			// empty orderIds list matches no details.
			var shippingContainerIds =
				 _repo.GetQueryableByQuery<shipping_container_detail>(o => orderIds.Contains(o.SHIPPING_ORDER_ID), false).Select(S => S.SHIPPING_CONTAINER_ID).Distinct().ToList();
			return _repo.GetByQuery<shipping_container>(s => shippingContainerIds.Contains(s.SHIPPING_CONTAINER_ID), true, false);
		}
	}
}
