/*
 * Answers customs-declaration result queries and drives the store-zone pick, review and carton
 * steps of the warehouse service. The two declaration queries log the request under a generated id
 * and walk the logged-in user's warehouses, optionally filtered by gid, opening a child container
 * per warehouse. In each one they find the order by external number and return its UDF12/UDF13 (or
 * R_UDF12/R_UDF13) pair as JSON. The zone methods pick one order whose pick details sit in the
 * zone, and the review variant assembles its task list from raw SQL through two private helpers.
 * Carton binding checks the container and rebinds pick details before committing the unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonServiceProxy;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.DateTimeEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.GlobalEx;
using Quantum.Framework.HostService;
using System.Xml.XPath;
using Quantum.FrameWorkCore.XmlEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.DQLService;
using SCM.WMS7.Service.Common.JoyConnect;
using SCM.Contract.Mobile.IService;
using SCM.Contract.Mobile.Proxy;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.WMS7.DTO.ResponseResult;
using SCM.WMS7.DTO.Record;
using Quantum.Applications;
using Quantum.Applications.Strings;
using NLog;
using SCM.WMS7.DTO.Transfer;
using System.Transactions;
using SCM.WMS7.Service.Common.ExternalInterface.DB2API;
using DbParameter = System.Data.Common.DbParameter;
using WebUI = Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service {
    /// <summary>
    /// 基础数据-服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
	{
		#region 外部入口方法

		#region 同步进度

		#region 进出口

		/// <summary>
		/// 出口报关单清单查询
		/// </summary>
		/// <param name="data">出库单外部单号</param>
		/// <returns></returns>
		public string QueryExitCIQDeclarationResult(string data, List<string> whgids)
		{
			string result = string.Empty;
			string LogId;
			try
			{
				// Log id is the 18-digit timestamp plus two digits from Next(0, 99), whose upper
				// bound is exclusive, so the suffix runs from "00" to "98".
				LogId = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
				Dictionary<int, List<string>> dicBody = new Dictionary<int, List<string>>();
				List<string> lstBody = new List<string>();
				int bodyIndex = 0;
				// The request is logged as a single body at index 0 before any lookup, so it is
				// recorded even when the query later throws.
				CommonMethod.InsertLog(lstBody, WebUI.C.R("CustomizationWebApiService_000129") + "：{0}", true, data);
				dicBody.Add(bodyIndex, lstBody);
				WriteLogBusiness2(LogId, dicBody);

				DTO_LOGIN_USER_INFO materUser = UserContext.GetLoginUser();

				// 根据条件选择调用不同的服务
				List<Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO> lstWH = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(materUser.UserID);
				// A null or empty gid list means every warehouse the user may access is searched.
				if (whgids != null && whgids.Count > 0)
				{
					lstWH = lstWH.Where(w => whgids.Contains(w.WH_GID)).ToList();
				}
				// The result carries across warehouses: a later warehouse with a match overwrites
				// it, and a later miss keeps an earlier match. If the user has no warehouses, an
				// empty string is returned rather than JSON.
				foreach (var item in lstWH)
				{
					using (var scope = UnityTool.GetCreateChildContainer(item))
					{
						var containService = scope.Resolve<CrudRepository<shipping_order>>();
						var containService1 = scope.Resolve<CrudRepository<shipping_udf>>();
						if (!string.IsNullOrEmpty(data))
						{
							// Only the first order with this external number is used, and only the
							// first UDF row for it.
							List<shipping_order> shippingOrderModelList = containService.GetByQuery(q => q.EXTERNAL_ORDER_ID == data).ToList();
							if (shippingOrderModelList != null && shippingOrderModelList.Count > 0)
							{
								var SHIPPING_ORDER_ID = shippingOrderModelList[0].SHIPPING_ORDER_ID;
								List<shipping_udf> objectList = containService1.GetByQuery(q => q.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID).ToList();
								if (objectList.Count > 0)
									result = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = objectList[0].SO_UDF12, rspMsg = objectList[0].SO_UDF13 });
							}
						}

						// The empty-code placeholder is set once, so a match in a later warehouse
						// can still replace it.
						if (string.IsNullOrEmpty(result))
						{
							result = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = "", rspMsg = "" });
						}
					}

				}
			}
			catch (Exception ex)
			{
				// Any failure, including in the log write, is rethrown as a plain Exception whose
				// message is the localized prefix followed by the original message.
				throw new Exception(WebUI.C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
			}
			return result;
		}

		/// <summary>
		/// 进口报关单清单查询
		/// </summary>
		/// <param name="data">入库单外部单号</param>
		/// <returns></returns>
		public string QueryEntryCIQDeclarationResult(string data, List<string> whgids)
		{
			string result = string.Empty;
			string LogId;
			try
			{
				LogId = DateTime.Now.ToString("yyyyMMddHHmmssffff") + new Random().Next(0, 99).ToString().PadLeft(2, '0');
				Dictionary<int, List<string>> dicBody = new Dictionary<int, List<string>>();
				List<string> lstBody = new List<string>();
				int bodyIndex = 0;
				CommonMethod.InsertLog(lstBody, WebUI.C.R("CustomizationWebApiService_000130") + "：{0}", true, data);
				dicBody.Add(bodyIndex, lstBody);
				WriteLogBusiness2(LogId, dicBody);

				DTO_LOGIN_USER_INFO materUser = UserContext.GetLoginUser();

				// 根据条件选择调用不同的服务
				List<Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO> lstWH = UserInfoServiceProxy.GetInstance().GetWmsWareHouses(materUser.UserID);
				if (whgids != null && whgids.Count > 0)
				{
					lstWH = lstWH.Where(w => whgids.Contains(w.WH_GID)).ToList();
				}
				foreach (var item in lstWH)
				{
					using (var scope = UnityTool.GetCreateChildContainer(item))
					{
						var containService = scope.Resolve<CrudRepository<receipt>>();
						var containService1 = scope.Resolve<CrudRepository<receipt_udf>>();
						if (!string.IsNullOrEmpty(data))
						{
							List<receipt> shippingOrderModelList = containService.GetByQuery(q => q.EXTERNAL_RECEIPT_ID == data).ToList();
							if (shippingOrderModelList != null && shippingOrderModelList.Count > 0)
							{
								var RECEIPT_ID = shippingOrderModelList[0].RECEIPT_ID;
								List<receipt_udf> objectList = containService1.GetByQuery(q => q.RECEIPT_ID == RECEIPT_ID).ToList();
								if (objectList.Count > 0)
									result = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = objectList[0].R_UDF12, rspMsg = objectList[0].R_UDF13 });
							}
						}

						if (string.IsNullOrEmpty(result))
						{
							result = JsonConvert.JsonSerializer(new Udc_InterfaceResult() { rspCode = "", rspMsg = "" });
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception(WebUI.C.R("CustomizationWebApiService_000108") + ex.Message.ToString());
			}
			return result;
		}
		#endregion
		#endregion

		#endregion

		#region 专卖店
		/// <summary>
		/// 通过库区Id获取拖盘分拣任务
		/// </summary>
		/// <param name="ZoneId"></param>
		/// <param name="wh"></param>
		/// <returns></returns>
		public ShippingOrderPickSimpleDTO GetShippingOrderPickByZoneId(string ZoneId, WHConfigQueryDTO wh)
		{
			var scope = UnityTool.GetUnityContainer(ref wh);

			var vShippingList = scope.Resolve<CrudRepository<v_shipping_list>>();
			var pickDetailService = scope.Resolve<CrudRepository<shipping_pick_detail>>();
			var locationService = scope.Resolve<CrudRepository<location>>();
			var result = new ShippingOrderPickSimpleDTO();

			#region 查询填充条件LocationIds

			// Only piece-pick locations of the zone are considered; with none, an empty DTO is
			// returned.
			var locList = locationService.GetByQuery(q => q.LOC_USAGE_SC == "PieceLoc" && q.ZONE_ID == ZoneId);

			if (locList != null && locList.Count > 0)
			{
				var locIds = locList.Select(q => q.LOC);

				// Candidate tasks are new and have no carton yet.
				var pickDetailList = pickDetailService.GetByQuery(q => q.ORDER_STATUS_SC == OrderStatus.New && string.IsNullOrEmpty(q.CARTON_BOX) && locIds.Contains(q.LOC));

				if (pickDetailList != null && pickDetailList.Count > 0)
				{
					var shippingOrderIds = pickDetailList.Select(q => q.SHIPPING_ORDER_ID).ToList();

					var shippingPickQueryable = vShippingList.GetByQuery(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID)).OrderBy(a => a.WAVE_ID);
					{
						// Orders that have a route win, highest ROUTE first. The sort is stable on
						// the list, so orders with equal routes keep their WAVE_ID order. Only
						// when no candidate has a route are orders taken by SHIPPING_ORDER_ID.
						var routedOrders = shippingPickQueryable.Where(q => !string.IsNullOrEmpty(q.ROUTE)).ToList();
						if (routedOrders.Count > 0)
						{
							shippingPickQueryable = routedOrders.OrderByDescending(q => q.ROUTE);
						}
						if (routedOrders.Count == 0)
						{
							shippingPickQueryable = shippingPickQueryable.OrderBy(q => q.SHIPPING_ORDER_ID);
						}
					}

					var shippingOrderModel = shippingPickQueryable.FirstOrDefault();
					result.SHIPPING_ORDER_ID = shippingOrderModel.SHIPPING_ORDER_ID;
					result.EXTERNAL_ORDER_ID = shippingOrderModel.EXTERNAL_ORDER_ID;
					result.LOC_CONVERGE = shippingOrderModel.LOC_CONVERGE;
					// PICK_IDS holds only the chosen order's open tasks in the zone, not every
					// task found above.
					result.PICK_IDS = pickDetailList.Where(q => q.SHIPPING_ORDER_ID == shippingOrderModel.SHIPPING_ORDER_ID).Select(a => a.PICK_ID).ToList();
				}
			}
			#endregion

			return result;
		}

		/// <summary>
		/// 通过库区Id获取复核+标签联合的【复核任务】
		/// </summary>
		/// <param name="zoneId"></param>
		/// <returns></returns>
		public ShippingOrderPickComplexDTO GetShippingOrderPickByZoneIdTwo(string zoneId)
		{
			// All lookups here use the class-level container, not a per-warehouse scope.
			var vShippingList = unity.Resolve<CrudRepositoryBase>();
			var pickDetailService = unity.Resolve<CrudRepository<shipping_pick_detail>>();
			var locationService = unity.Resolve<CrudRepository<location>>();
			var result = new ShippingOrderPickComplexDTO();

			#region 根据查询条件填充对应LocationIds

			// Unlike the method above, every location of the zone counts, not just piece-pick
			// ones; a zone with no locations is a business error.
			var locIds = locationService.GetQueryableByQuery(q => q.ZONE_ID == zoneId).Select(n => n.LOC).ToList();
			if (locIds.Count == 0)
			{
				throw new BusinessException(string.Format(WebUI.C.R("CustomizationWebApiService_000131"), zoneId));
			}
			// The zone is blocked while any task in it is below Picked with PICK_UDF10 "Y". The
			// error names the first such order found.
			var locIdWhereShippingOrderIds = vShippingList.GetQueryableByQuery<shipping_pick_detail>(q => locIds.Contains(q.LOC) && q.ORDER_STATUS_SC < OrderStatus.Picked && "Y" == q.PICK_UDF10, false).Select(n => n.SHIPPING_ORDER_ID).FirstOrDefault();

			if (!string.IsNullOrEmpty(locIdWhereShippingOrderIds))
			{
				throw new BusinessException(string.Format(WebUI.C.R("CustomizationWebApiService_000132"), zoneId, locIdWhereShippingOrderIds));
			}

			// Page 1 of size 1 gives SQL offset 0 and count 1, so only the first eligible order is
			// fetched.
			var page = new PageInfo { CurrentPage = 1, PageSize = 1 };

			List<v_shipping_list> vShippingLists = GetShippingOrdersToEleLabel(zoneId, page);

			if (vShippingLists == null || vShippingLists.Any() == false)
			{
				throw new BusinessException(string.Format(WebUI.C.R("CustomizationWebApiService_000133"), zoneId));
			}
			result.vshippinglist = vShippingLists.First();

			#endregion

			#region 查询填充拣货任务集合

			var pickDetailLists = new List<shipping_pick_detail>();

			var commonPickLists = GetPickDetailsToEleLabel(result.vshippinglist.SHIPPING_ORDER_ID, true);
			if (commonPickLists != null && commonPickLists.Any())
			{
				pickDetailLists.AddRange(commonPickLists);
			}

			// Split rows are matched to whole-goods rows below via PICK_UDF8.
			var allSplitPickLists = GetPickDetailsToEleLabel(result.vshippinglist.SHIPPING_ORDER_ID, true, true); //拆零
			var splitPickLists = GetPickDetailsToEleLabel(result.vshippinglist.SHIPPING_ORDER_ID, false); //整货

			if (splitPickLists != null && splitPickLists.Any())
			{
				foreach (var pickItem in splitPickLists)
				{
					// This flag is set only on the returned objects; this method commits nothing.
					pickItem.PICK_UDF3 = "Y";
					if (allSplitPickLists != null)
					{
						// A split row belongs to the whole-goods task whose PICK_ID equals its
						// PICK_UDF8; only the first such row is merged.
						var pickSpliceItem = allSplitPickLists.FirstOrDefault(p => p.PICK_UDF8.Equals(pickItem.PICK_ID));
						if (pickSpliceItem != null)
						{
							// A split row and its whole task must share a location, otherwise the
							// review task cannot be built.
							if (pickItem.LOC.Equals(pickSpliceItem.LOC) == false)
							{
								throw new BusinessException(string.Format(WebUI.C.R("CustomizationWebApiService_000134"), zoneId, result.vshippinglist.SHIPPING_ORDER_ID, pickItem.LOC, pickSpliceItem.LOC));
							}
							// Quantities add up, for example 10 whole plus 3 split gives
							// ALLOCATED_QTY 13. Split rows are merged only here; they are not
							// added as separate entries.
							pickItem.ALLOCATED_QTY = pickItem.ALLOCATED_QTY + pickSpliceItem.ALLOCATED_QTY;
						}
					}

					pickDetailLists.Add(pickItem);
				}
			}

			// The list is never null here, so this rejects the case where neither query returned
			// rows.
			if (pickDetailLists == null || pickDetailLists.Any() == false)
			{
				throw new BusinessException(string.Format(WebUI.C.R("CustomizationWebApiService_000133"), zoneId));
			}
			result.pickdetaillist = pickDetailLists;

			#endregion

			return result;
		}

		/// <summary>
		/// 根据订单号获取拣货信息用以贴标
		/// </summary>
		/// <param name="shippingOrderId">订单ID</param>
		/// <param name="IsPiecePick">是否零拣</param>
		/// <param name="IsSplit">是否拆分标志</param>
		/// <returns></returns>
		private List<shipping_pick_detail> GetPickDetailsToEleLabel(string shippingOrderId, bool IsPiecePick, bool IsSplit = false)
		{
			var commonService = unity.Resolve<CrudRepositoryBase>();
			var dbProvider = unity.Resolve<DbProviderFactory>();
			// The flags choose which SQL text is used; the order id is always bound as @pOrderId.
			var sql = DBSql.GetPickDetailToEleLabelSql(IsPiecePick, IsSplit);
			return commonService.SqlQuery<shipping_pick_detail>(sql, new DbParameter[] { dbProvider.CreateDbParameter("@pOrderId", shippingOrderId) });
		}

		/// <summary>
		/// 通过库区获取配货单集合用以贴标
		/// </summary>
		/// <param name="zoneId">库区Id</param>
		/// <param name="pageInfo">分页信息</param>
		/// <returns></returns>
		private List<v_shipping_list> GetShippingOrdersToEleLabel(string zoneId, PageInfo pageInfo)
		{
			var commonService = unity.Resolve<CrudRepositoryBase>();
			var dbProvider = unity.Resolve<DbProviderFactory>();

			var dbParameters = new DbParameter[] { dbProvider.CreateDbParameter("@pZoneId", zoneId) };
			// Paging is formatted into the SQL as offset and size. Page 1 of size 1 gives 0 and 1,
			// and page 3 of size 20 gives 40 and 20. The zone stays a bound parameter.
			var sql = string.Format(DBSql.GetShippingOrderToEleLabelSql, (pageInfo.CurrentPage - 1) * pageInfo.PageSize, pageInfo.PageSize);
			return commonService.SqlQuery<v_shipping_list>(sql, dbParameters);
		}

		/// <summary>
		/// 绑定箱号到拣货任务
		/// </summary>
		/// <param name="ShippingOrderId">订单Id</param>
		/// <param name="PickIds">拣货任务集合Id</param>
		/// <param name="ContainerId">容器Id或器具条码</param>
		/// <returns></returns>
		public WebApiResult BindCartonBoxToPickDetail(string ShippingOrderId, string[] PickIds, string ContainerId, WHConfigQueryDTO wh)
		{
			var scope = UnityTool.GetUnityContainer(ref wh);

			var uow = scope.Resolve<UnitOfWork<scmwmsContext>>();
			var shippingService = scope.Resolve<CrudRepository<shipping_order>>();
			var pickDetailService = scope.Resolve<CrudRepository<shipping_pick_detail>>();

			// The container is looked up through _containerCrud rather than the warehouse scope
			// resolved above.
			var containerModel = _containerCrud.GetContainerEditDTOById(ContainerId);
			if (containerModel == null)
			{
				return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = WebUI.C.R("CustomizationWebApiService_000135") };
			}
			// Only a CARTON-type container with use status "10" can be bound; anything else falls
			// through to the failure result at the end.
			if (containerModel.CONTAINER_TYPE == "CARTON" && containerModel.CONTAINER_USE_STATUS_SC == "10")
			{
				// A carton is reusable only when every order it is already bound to has reached
				// Reviewed or later. An unused carton yields no orders and passes this check.
				var pickModels = pickDetailService.GetByQuery(q => q.CARTON_BOX == ContainerId);

				var shippingOrderIdList = pickModels.Select(q => q.SHIPPING_ORDER_ID).ToList();
				var shippingOrderModels = shippingService.GetByQuery(q => shippingOrderIdList.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC < OrderStatus.Reviewed);
				if (shippingOrderModels != null && shippingOrderModels.Count > 0)
				{
					return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = WebUI.C.R("CustomizationWebApiService_000136") };
				}

				// Only tasks of the given order whose ids are listed get the carton; listed ids
				// from other orders are ignored, and unknown ids change nothing.
				pickDetailService.GetByQuery(q => q.SHIPPING_ORDER_ID == ShippingOrderId && PickIds.Contains(q.PICK_ID)).ForEach(q => q.CARTON_BOX = ContainerId);
				// The carton change reaches the database only through this commit; the failure
				// paths above return before any change.
				uow.Commit(true);

				return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = WebUI.C.R("CustomizationWebApiService_000137") };
			}
			return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = WebUI.C.R("CustomizationWebApiService_000138") };
		}

		#endregion
	}
}
