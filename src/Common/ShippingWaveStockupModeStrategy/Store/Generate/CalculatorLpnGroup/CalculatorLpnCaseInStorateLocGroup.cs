/*
 * Groups stockup details into LPN case-picking batches by customer, SKU owner, SKU and location,
 * and builds each batch's pallet arrangement. Init must run before GroupData, which needs
 * non-empty customer and customer-to-order maps. IsCurrentGroup admits only details in CASE (or
 * unset) mode, marked LPN, at storage-usage locations. Pallet quantity comes from the LPN pack
 * once SetPackLpnPackQty has been called, otherwise from the SKU rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
	/// <summary>
	/// 按 整箱-储区 来拣选
	/// </summary>
	public class CalculatorLpnCaseInStorateLocGroup : CalculatorLpnGroupByDataGroupAbstrator
	{
		/// <summary>
		/// Filled by Init; the order of this list sets the order in which customer groups are
		/// added.
		/// </summary>
		private List<customer> customers;
		private Dictionary<string, List<string>> customOrderIdMap;
		private bool isPackLpnPackQty;

		public CalculatorLpnCaseInStorateLocGroup(IWmsWorkContext unity) : base(unity)
		{
		}

		public override void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
		{
			base.Init(calculatorLpnDecorator);
			customers = calculatorLpnDecorator.Customers;
			customOrderIdMap = calculatorLpnDecorator.CustomerOrderIdMap;
		}

		protected override Dictionary<object, List<shipping_stockup_detail>> GroupData(List<shipping_stockup_detail> processDetails)
		{
			// Empty lists are rejected like null, so calling GroupData before Init always throws.
			if (customers == null || customers.Count == 0)
			{
				throw new ArgumentNullException("Customers", C.R("ShippingWaveStockupModeStrategy_Store_000005"));
			}

			if (customOrderIdMap == null || customOrderIdMap.Count == 0)
			{
				throw new ArgumentNullException("customOrderIdMap", C.R("ShippingWaveStockupModeStrategy_Store_000006"));
			}

			var res = new Dictionary<object, List<shipping_stockup_detail>>();
			foreach (var customer in customers)
			{
				// Details whose order maps to no listed customer end up in no group.
				if (customOrderIdMap.ContainsKey(customer.CUSTOMER_ID) == false)
				{
					continue;
				}

				var shippingOrderIds = customOrderIdMap[customer.CUSTOMER_ID];
				var customerProcessDatail = processDetails.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
				if (customerProcessDatail.Count > 0)
				{
					// Details sharing owner, SKU and LOC but with different PACK_ID form one
					// group; the key's PackId is taken from the first of them.
					foreach (var group in customerProcessDatail.GroupBy(n => new { n.SKU_OWNER_ID, n.SKU_ID, n.LOC }))
					{
						res.Add(
							new
							{
								Customer = customer,
								SkuOwnerId = group.Key.SKU_OWNER_ID,
								SkuId = group.Key.SKU_ID,
								group.Key.LOC,
								PackId = group.First().PACK_ID
							},
							group.ToList()
						);
					}
				}
			}

			return res;
		}

		protected override bool IsCurrentGroup(shipping_stockup_detail detail)
		{
			// Registering first makes GetLocation return this detail's LOC.
			LocData.Register(detail.LOC);
			var currLoc = LocData.GetLocation();
			//1. 没有配置 STOCKUP_MODE 的 或 STOCKUP_MODE为 CASE 的 运用多个LPN拣选策略
			if (string.IsNullOrEmpty(detail.STOCKUP_MODE) || detail.STOCKUP_MODE == "CASE")
			{
				if (detail.SSD_UDF1 == "LPN" && currLoc.LOC_USAGE_SC == "StorageLoc")
				{
					return true;
				}
			}

			return false;
		}

		protected override PalletArrange GeneratePalletArrange(string pkLogical)
		{
			var order = base.GeneratePalletArrange(pkLogical);
			//设置板托数
			order.TotalPalletQty = GetPalletQty();
			// A capacity generator overrides the customer's weight and volume limits, which are
			// only the fallback.
			if (TotalCapacityGenerate != null)
			{
				order.TotalCapacity = TotalCapacityGenerate.Generate(DateGroupKey.Customer.CUSTOMER_ID, pkLogical);
			}
			else
			{
				order.TotalCapacity.Weight = DateGroupKey.Customer.PALLET_WEIGHT_LIMIT;
				order.TotalCapacity.Volume = DateGroupKey.Customer.PALLET_VOLUME_LIMIT;
				ContainerSetPalletArrange(order);
			}

			return order;
		}

		private decimal GetPalletQty()
		{
			if (isPackLpnPackQty)
			{
				skuPackService.Init(DateGroupKey.PackId);
				// With no LPN pack, the pallet quantity is 0.
				return skuPackService.LpnPack?.PACK_QTY ?? 0;
			}

			// Throws if the SKU rule has no PALLET_QTY value.
			return ((sku_rule)OwnerData.GetSkuRule(DateGroupKey.SkuOwnerId, DateGroupKey.SkuId)).PALLET_QTY.Value;
		}

		/// <summary>
		/// 仅获取LPN包装QTY
		/// </summary>
		public void SetPackLpnPackQty()
		{
			// Only GetPalletQty reads this, and nothing sets it back to false.
			isPackLpnPackQty = true;
		}
	}
}
