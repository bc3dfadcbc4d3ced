using SCM.WMS7.DTO.Enum;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Helper;
using Dapper;
using SCM.WMS7.DTO.Query.XGreen;
using SCM.WMS7.DTO.Yzm;
using System.Net.Http;
using SCM.Contract.Common.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using FluentFTP;
using System.Security.Cryptography;
using SCM.WMS7.DTO.Yzm.Response;
using System.Security.Cryptography.X509Certificates;
using SCM.Contract.Configration.IService.Model;
using System.Xml.Serialization;
using SCM.Contract.Cloud;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.Mobile.IService.Interference;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.TariffDeclaration;
using SCM.WMS7.Service.Helper.QtyLimit;
using SCM.WMS7.Model.Extension;
using SCM.Contract.ConvertValue;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
		public async Task<string> ITsyAutoCreateProcessing(string orgToken, string date, string zoneId)
        {
			if(string.IsNullOrEmpty(date))throw new Exception("缺少集合单日期日期"); 
			//查询发货集合单（板集装箱）
            int[] status = { ContainerStatus.集货单打印.GetHashCode() };
			// Containers for one zone whose creation day equals the given date and whose status is
			// the printed collection-sheet status.
			var shippingContainers = await (from m in _container
                                 where status.Contains(m.STATUS) && m.CREATED_DATE.Value.Date == Convert.ToDateTime(date) && m.ZONE_ID == zoneId
                                 select m).ToListAsync();
			// Left join, so a container with no orders still yields one row, with a null order id
			// and quantity.
			var containerOrderQtys = await (from m in _container
                                 where status.Contains(m.STATUS) && m.CREATED_DATE.Value.Date == Convert.ToDateTime(date) && m.ZONE_ID == zoneId
                                 join sod in _order on m.SHIPPING_CONTAINER_ID equals sod.SHIPPING_CONTAINER_ID into t1
                                 from tz in t1.DefaultIfEmpty()
                                 select new { 
                m.SHIPPING_CONTAINER_ID,
                tz.SHIPPING_ORDER_ID,
                tz.SCONTAINER_QTY
            }).ToListAsync();
			
			// The id list is built in memory and sent to the database as a list of values.
			var vshippingOrders = await (from m in _vshippingOrder where containerOrderQtys.Select(o => o.SHIPPING_ORDER_ID).Contains(m.SHIPPING_ORDER_ID) select m) .ToListAsync();
			//查询明细到此套系级别
			var loadTransferDetailLines = await (from m in _loadTransferDetail where containerOrderQtys.Select(o => o.SHIPPING_CONTAINER_ID).Contains(m.SHIPPING_CONTAINER_ID) select new { m.SHIPPING_CONTAINER_ID, m.LINE_ID }).ToListAsync();
			
			var userName = "sample_user";
			
			// One entry per container; contact fields come from its first matching order, so they
			// stay null when it has none.
			var containers = shippingContainers.Select(n => 
			{
				var containerQtys = containerOrderQtys.Where(m => m.SHIPPING_CONTAINER_ID == n.SHIPPING_CONTAINER_ID).ToList();
				var orderIds = containerQtys.Select(m => m.SHIPPING_ORDER_ID).ToList();
				var orders = vshippingOrders.Where(m => orderIds.Contains(m.SHIPPING_ORDER_ID)).ToList();
				var order = orders.FirstOrDefault();
				// Only the first load line of the container is used; LINE_ID is 0 when there is
				// none.
				var line = loadTransferDetailLines.FirstOrDefault(m => m.SHIPPING_CONTAINER_ID == n.SHIPPING_CONTAINER_ID);
				return new { 
					SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID,
					LOAD_ID = n.LOAD_ID,
					CREATED_DATE = n.CREATED_DATE,
					SCONTAINER_UDF1 = n.SCONTAINER_UDF1,
					CUSTOMER_ADDRESS = order?.CUSTOMER_ADDRESS,
					CUSTOMER_CONTACT = order?.CUSTOMER_CONTACT,
					CUSTOMER_CITY = order?.CUSTOMER_CITY,
					CUSTOMER_COUNTRY = order?.CUSTOMER_COUNTRY,
					CUSTOMER_STATE = order?.CUSTOMER_STATE,
					CUSTOMER_PHONE = order?.CUSTOMER_PHONE,
					LINE_ID = line == null ? 0 : Convert.ToInt32(line.LINE_ID),
					UserName = userName,
					SCONTAINER_QTY = containerQtys.Sum(m => m.SCONTAINER_QTY),
					EXTERNAL_ORDER_IDS = orders.Where(m => !string.IsNullOrEmpty(m.EXTERNAL_ORDER_ID)).Select(m => m.EXTERNAL_ORDER_ID).Distinct().ToList()
				};
			});
			
			return null;
		}
#endif
		
#if CANNOT_COMPILE // never called and in no interface; it is written on another product's data layer (WmsContext, OrderTypeConst/OrderStatusConst/TaskTypeConst, QueryRuleHelper, ApiAskHostRequest, SystemData, StockHelper) that is nowhere in the tree
		public async Task<string> IProcessForTsy(List<string> shippingContainerIds, List<ShippingStockupDetailDTO> stockDetails)
		{
            var containerIds = new Queue<string>();
            shippingContainerIds.ForEach(p => containerIds.Enqueue(p));

            // Containers are handled one at a time in the order given.
            while (containerIds.Any())
            {
                var containerId = containerIds.Dequeue();
                //修改装运容器单状态
                var shipCon = await _containerService.MarkShippingCon(containerId);

                var shippingOrderIds = _vshippingOrder.Where(o => o.SHIPPING_CONTAINER_ID == containerId).Select(o => o.SHIPPING_ORDER_ID).ToList();

                #region 硫酸 发货出库
                var persentDetail = _persentDetail.Where(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
                //获取配货和上架的数据量
                var totalPersentQty = persentDetail.Sum(o => o.PERSENT_QTY);

				//获取库存可用移库配置
                var noFlag = SystemData.ParamModels.Find(p => p.PARAM_NAME == "仪征明_硫酸不可移库");
                var emptyFlag = SystemData.ParamModels.Find(p => p.PARAM_NAME == "仪征明_硫酸使用空配置");

                int[] completedStatus = { StockUpStatus.待重算.GetHashCode(), StockUpStatus.部分分配.GetHashCode(), StockUpStatus.已分配.GetHashCode(), StockUpStatus.分配失败.GetHashCode() };
				
				//没有提计划情况
				if (totalPersentQty == 0) continue;
				
				var orderStockupDetails = _stockupDetail.Where(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
				
				foreach (var stockDetail in stockDetails)
				{
					//需要根据日期执行sql
					var sql = @"SELECT * FROM stock a WHERE a.QUANTITY > 0 
						AND NOT EXISTS( SELECT 1 FROM  shipping_stockup_detail b WHERE  a.`LPN_ID` = b.`LPN_ID`
						AND a.SKU = @sku)
						AND a.SKU = @sku";
						
					//不为空时
					sql += stockDetail.PRODUCE_DATE > new DateTime(1000,1,1) ? " AND DATE(a.PRODUCE_DATE) = @produceDate" : null;
					sql += " ORDER BY PRODUCE_DATE";
					
					// With no date, produceDate is passed as null and is not referenced by the
					// SQL.
					var availableStock = _stock.db.List<stock>(sql, new { sku = stockDetail.SKU, produceDate = stockDetail.PRODUCE_DATE?.Date });
					var lpnIds = availableStock.Select(o => o.LPN_ID).ToList();
					
					//有提计划的料号不能修改
					var empShippingStockups = _stockupDetail.Where(o => !shippingOrderIds.Contains(o.SHIPPING_ORDER_ID) && (o.SKU == stockDetail.SKU && lpnIds.Contains(o.LPN_ID)) && completedStatus.Contains(o.STATUS)).ToList();
					var stockQty = availableStock.Sum(o => o.QUANTITY);
					
					//当库存数大于等于出库单数并且条件较严时
					if (empShippingStockups.Count() == 0 && stockQty >= totalPersentQty && noFlag != null) continue; 
					
					//当库存数大于等于出库单数并且条件较松时(不遵循不能移库配置)
					if (empShippingStockups.Count() == 0 && stockQty >= totalPersentQty && emptyFlag != null) 
					{
						// Only stock-up lines of these orders with the same produce date as the
						// requested detail are candidates for reassignment; a null date on both
						// sides also matches.
						var stockupDetails = orderStockupDetails.Where(o => o.PRODUCE_DATE == stockDetail.PRODUCE_DATE).ToList();
						//其他stock
						var otherStockIds = _stock.Where(o => o.QTY_ALLOCATED == 0 && o.SKU == stockDetail.SKU && o.STOCKUP_DETAIL_ID == "").ToList();
						
						foreach (var stock in availableStock) 
						{
							var lpnId = stock.LPN_ID;
							var inStocks = stockupDetails.Where(n => n.LPN_ID == lpnId).FirstOrDefault();
							// Stock with no stock-up line of these orders for this produce date is
							// not reassigned.
							if (inStocks == null) continue;
							// newStock may be null even when otherStock exists; that case marks
							// the line as failed instead of moving it.
							var newStock = otherStockIds.Where(o => o.SKU == inStocks.SKU).FirstOrDefault();
							var otherStock = _stock.Where(o => o.QUANTITY > 0 && o.QTY_ALLOCATED == 0 && o.SKU == inStocks.SKU).FirstOrDefault();
							if (otherStock == null) continue;
							
							// The stock-up record is found by LPN alone; its allocation and LPN
							// are cleared first, so each path below starts from an unallocated
							// line.
							var stockupDetail = _stockup.Where(o =>  o.LPN_ID == lpnId).FirstOrDefault();
							if (stockupDetail == null) continue;
							stockupDetail.QTY_ALLOCATED = 0;
							stockupDetail.LPN_ID = null;
							
							if (newStock != null) 
							{
								stockupDetail.LPN_ID = newStock.LPN_ID;
								// The quantity allocated comes from comparing the other stock's
								// quantity with the stock-up line's quantity, done by the helper.
								stockupDetail.QTY_ALLOCATED = StockHelper.CompareQuantity(otherStock.QUANTITY, inStocks.QUANTITY);
							}
							else 
							{
								stockupDetail.STATUS = StockUpDetailStatus.分配失败.GetHashCode();
								stockupDetail.LPN_ID = null;
								stockupDetail.MEMO = $"{containerId}板的料{stockDetail.SKU}分配库存中";
							}
							
							stockupDetail.Update(opts => opts.Columns(col => new { col.QTY_ALLOCATED, col.LPN_ID, col.STATUS, col.MEMO })); //新硫酸更新空配
						}
						
						// After reassigning, the remaining conditions for this detail are not
						// checked.
						continue;
					}
				}
                #endregion
            }

            return null;
		}
#endif
	}
}
