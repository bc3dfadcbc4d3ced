/*
 * Collects the allocated pick lines of a set of shipping orders, optionally limited to one pallet,
 * as a map from each pick line to its quantity. Init supplies the order ids and pallet id that
 * GetProcessData then uses in its query, so Init must be called first.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration.IService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Sequence;
using Quantum.FrameWorkCore.RedisEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.Service.Lot;
using SCM.WMS7.Contract.LogServices;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWave;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

namespace SCM.WMS7.Service.CustomsDeclaration.Mitano {
	public partial class WaveMergePickGenerateProcess : IGenerateShippingPickDetailProcess {
		CrudRepositoryBase repo;
		List<string> orderIds;
		string lpnId;

		public void Init(List<string> orderIds, string lpnId) {
			this.orderIds = orderIds;
			this.lpnId = lpnId;
		}

		public WaveMergePickGenerateProcess(CrudRepositoryBase repo) {
			this.repo = repo;
		}

		/// <summary>
		/// The allocated picks of the orders (of the pallet, when one is given), each with the
		/// allocated quantity to pick.
		/// </summary>
		public Dictionary<shipping_pick_detail, decimal> GetProcessData() {
			// A null or empty lpnId turns the pallet filter off, so every allocated pick of the
			// listed orders qualifies.
			var anyLpn = string.IsNullOrEmpty(lpnId);
			var picks = repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.ALLOCATED_QTY > 0 && (anyLpn || n.LPN_ID == lpnId));
			// A null ALLOCATED_QTY would read as 0, but the query keeps only rows whose quantity
			// is above zero.
			return picks.ToDictionary(n => n, n => n.ALLOCATED_QTY.GetValueOrDefault());
		}
	}
}
