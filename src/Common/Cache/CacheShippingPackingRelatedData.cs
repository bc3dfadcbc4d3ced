/*
 * Caches shipping packing lookups on top of the base related-data class, so that repeated calls do
 * not query again. GetPackings remembers the packing found for each shipping order id, or null
 * when there is none, and asks the base class only for ids it has not seen. Fill bulk-loads
 * packings, details and detail lists for a set of packing ids into the caller's lists and keeps
 * them grouped by packing id. Register later hands each newly registered id its slice through
 * SetData, so Fill must run before Register for that data to be used. GetShippingPackingIds caches
 * its result per carton number.
 */
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.RelatedData;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
	public class CacheShippingPackingRelatedData : ShippingPackingRelatedData, IShippingPackingFillData
	{
		//CachePackingRelatedData 中的数据, 防止重复读取
		private UnitOfWorkWrap<scmwmsContext> unitOfWork;
		private List<shipping_packing> allOrders;
		private Dictionary<string, List<shipping_packing_detail>> allDetails;
		private Dictionary<string, List<shipping_packing_detail_list>> allDetailList;
		private Dictionary<string, shipping_packing> orderPackings;
		private Expression<Func<shipping_packing_detail, bool>> detailFilter;

		protected override bool IsNoTrackingData
		{
			get
			{
				// With new tracking on, loaded rows are always read without change tracking,
				// whatever the base class decides.
				if (unitOfWork.IsUsingNewTracking) return true;
				return base.IsNoTrackingData;
			}
		}

		/// <summary>
		/// Only Fill calls made after this is set are narrowed; rows already loaded keep their old
		/// content.
		/// </summary>
		public void SetDetailFilter(Expression<Func<shipping_packing_detail, bool>> detailFilter)
		{
			this.detailFilter = detailFilter;
		}

		public CacheShippingPackingRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo)
		{
			this.unitOfWork = unitOfWork;
			this.orderPackings = new Dictionary<string, shipping_packing>();
			// This field is declared further down without an initializer, so it has to be created
			// here.
			this.cartonPackingIds = new Dictionary<string, List<string>>();
		}

		public override List<shipping_packing> GetPackings(List<string> shippingOrderIds)
		{
			//找到未缓存的出库单
			List<string> ids = new List<string>();
			foreach (string id in shippingOrderIds)
			{
				// An id cached with a null packing still counts as cached, so an order that has no
				// packing is not queried again.
				if (!this.orderPackings.ContainsKey(id)) ids.Add(id);
			}

			if (ids.Count > 0)
			{
				List<shipping_packing> packings = base.GetPackings(ids);
				this.RecordOrderPacking(ids, packings);
			}

			// Every requested id is in the map by now; orders without a packing map to null and
			// are dropped. For example, [A, B] where only A has a packing returns [packingA].
			return shippingOrderIds.Select(n => this.orderPackings[n]).Where(n => n != null).ToList();
		}

		/// <summary>记录出库单与出库装箱的对应关系</summary>
		private void RecordOrderPacking(List<string> shippingOrderIds, List<shipping_packing> packings)
		{
			foreach (string shippingOrderId in shippingOrderIds)
			{
				// If the base class returns several packings for one order, only the first is
				// kept; none gives null, which is still stored.
				shipping_packing packing = packings.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId);

				// Removing first lets a repeated id in the list overwrite its entry instead of
				// making Add throw.
				if (orderPackings.ContainsKey(shippingOrderId)) orderPackings.Remove(shippingOrderId);
				orderPackings.Add(shippingOrderId, packing);
			}
		}

		public void Fill(List<string> shippingPackingIds, List<shipping_packing> orders = null, List<shipping_packing_detail> details = null, List<shipping_packing_detail_list> detailList = null)
		{
			// Null or empty ids return at once, leaving the caller's lists and every cache
			// untouched.
			if (shippingPackingIds == null || shippingPackingIds.Count == 0) return;

			//补充出库装箱
			if (orders != null)
			{
				var query = repo.GetQueryableByQuery<shipping_packing>(n => shippingPackingIds.Contains(n.SHIPPING_PACKING_ID));
				if (IsNoTrackingData) query = query.AsNoTracking();
				orders.AddRange(query.ToList());
				// The cache becomes the caller's whole list, including rows that were already in
				// it before the call.
				this.allOrders = orders;
			}

			//补充出库装箱明细
			if (details != null)
			{
				var query = repo.GetQueryableByQuery<shipping_packing_detail>(n => shippingPackingIds.Contains(n.SHIPPING_PACKING_ID));
				if (this.detailFilter != null) query = query.Where(this.detailFilter);
				if (IsNoTrackingData) query = query.AsNoTracking();
				details.AddRange(query.ToList());
				// Each call replaces the grouped cache rather than merging into it, so an earlier
				// Fill's details are forgotten.
				this.allDetails = details.GroupBy(n => n.SHIPPING_PACKING_ID).ToDictionary(n => n.Key, n => n.ToList());
			}
			//补充出库装箱列表信息
			if (detailList != null)
			{
				var query = repo.GetQueryableByQuery<shipping_packing_detail_list>(n => shippingPackingIds.Contains(n.SHIPPING_PACKING_ID));
				if (IsNoTrackingData) query = query.AsNoTracking();
				detailList.AddRange(query.ToList());
				this.allDetailList = detailList.GroupBy(n => n.SHIPPING_PACKING_ID).ToDictionary(n => n.Key, n => n.ToList());
			}
		}

		public override void Register(string shippingPackingId)
		{
			base.Register(shippingPackingId);

			// Proceeds only for a registration the base class reports as new, so an id is given
			// its data once.
			if (!base.IsNewReister || string.IsNullOrEmpty(shippingPackingId)) return;

			var order = this.allOrders?.FirstOrDefault(n => n.SHIPPING_PACKING_ID == shippingPackingId);

			// A part that Fill did not load, or that has no rows for this id, is passed as null.
			base.SetData(order,
						this.allDetails == null || !this.allDetails.ContainsKey(shippingPackingId) ? null : this.allDetails[shippingPackingId],
						this.allDetailList == null || !this.allDetailList.ContainsKey(shippingPackingId) ? null : this.allDetailList[shippingPackingId]);
		}


		//缓存装箱id
		private Dictionary<string, List<string>> cartonPackingIds;

		public override List<string> GetShippingPackingIds(string cartonNo)
		{
			if (!this.cartonPackingIds.ContainsKey(cartonNo))
			{
				// The base result list is stored and returned to every caller, so changing it
				// changes later results.
				this.cartonPackingIds.Add(cartonNo, base.GetShippingPackingIds(cartonNo));
			}
			return this.cartonPackingIds[cartonNo];
		}
	}
}
