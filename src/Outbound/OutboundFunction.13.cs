/*
 * Updates the status of a comma-separated set of shipping orders by running a per-order status
 * step in parallel batches, then refreshes the status of each wave that holds those orders. After
 * a shipping step, when a system setting is on, it also creates and submits an in-transit transfer
 * for each shipped order bound for another warehouse. Error texts from every stage are appended to
 * one returned string instead of being thrown.
 */
using Quantum.Applications.Runtime;
using Quantum.Framework;
using Quantum.Framework.Database;
using Quantum.Framework.Mapper;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Request;
using Quantum.FrameWorkCore.Conditions;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.Db.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Sql;
using Quantum.FrameWorkCore.EFEx.Sql.Query;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WebApi.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AutoGen.WMS7Svc;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools.Event;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Log;
using SCM.Contract.WebWork;
using System.Linq.Expressions;
using Quantum.Framework.Infrastructure.EventBus;
using SCM.WMS7.Service.FileProcess;
using Quantum.Framework.Core.Utils;
using Quantum.Framework.Collections;
using System.Collections.Concurrent;
using Microsoft.VisualBasic;
using System.Runtime.Caching;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Basic;
using Newtonsoft.Json;
using SCM.WMS7.Service.AutoGen.ConfigrationSvc;
using SCM.Contract.Configration.IService;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using PandaV2.AppFrameworkCore.Common;
using SCM.WMS7.DTO.Ext;
using Quantum.FrameWorkCore.Utils;
using Quantum.Framework.WmsCommon;

namespace SCM.WMS7.Service.Outbound
{
	public partial class OutboundFunction : BaseService
	{
		/// <summary>
		/// 订单状态更新
		/// </summary>
		/// <param name="shippingorderids">订单号字符串</param>
		/// <param name="ExecStep">执行步骤</param>
		/// <param name="IsForward">是否正向执行</param>
		/// <param name="ResList">执行结果</param>
		/// <param name="wh">执行仓库</param>
		/// <param name="shippingDate">发货时间</param>
		/// <param name="options">业务执行条件</param>
		/// <returns></returns>
		public string UpdateOrderStatus(string shippingorderids, int ExecStep, bool IsForward, List<SyncResult> ResList ,SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, DateTime? shippingDate = null, ShippingOrderOptions options = null)
		{
			// A caller passing null gets a fresh list shared by all status tasks, so anything
			// written to it never reaches that caller.
			if (ResList == null)
			{
				ResList = new List<SyncResult>();
			}
			if (options == null)
			{
				options = new ShippingOrderOptions();
			}
			string res = string.Empty;

			ICacheProvider cache = CacheManager.GetCache();
			var CurWH = CommonHelper.GetWarehouseFromSession();

			var user = UserContext.GetLoginUser();
			var userssid = UserContext.GetUserSessionID();

			// The services below come from a child container for the warehouse; wh is passed by
			// ref, and whatever it holds after this call is what every later step uses.
			using (var scope = UnityTool.GetCreateChildContainer(ref wh))
			{
				var workContext = scope.WorkContext as IWmsWorkContext;
				var outboundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
				CrudRepositoryBase baseSvc = null;
				OutboundInfoService sOutboundInfoService = null;
				UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> uow = null;

				// Empty entries are dropped, so "A,,B," yields A and B; the same list is reused to
				// find the waves and the shipped orders.
				List<string> listKey = shippingorderids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
				
				try
				{
					List<SaveDelegate> lsSaveDelegate = new List<SaveDelegate>();
					List<string> lsKeys = new List<string>();
					List<IAsyncResult> arList = new List<IAsyncResult>();

					foreach (var item in listKey)
					{
						SaveDelegate sd = new SaveDelegate(UpdateStatusPross);
						lsKeys.Add(item);
						lsSaveDelegate.Add(sd);
					}

					// ThreadExecLimit splits the keys into groups; each group arrives as a
					// List<string> and is rejoined with commas because UpdateStatusPross takes the
					// same comma-separated form as this method.
					var results = MultiTaskFactory.GetResult<object, string>(CommonMethod.ThreadExecLimit<string>(lsKeys.ToList<object>(), false), (item, index) =>
					{
						return new string[] { UpdateStatusPross(string.Join(",", item as List<string>), ExecStep, IsForward, ResList,  user, userssid, wh, shippingDate, options) };
					}, null);

					
					// Blank task messages are dropped before joining, so only reported problems
					// reach the result. Waves are refreshed only after all tasks finish, once per
					// wave, using the first of its orders.
					res = res + string.Join(",", results.Where(w => !string.IsNullOrEmpty(w)).ToArray());

					//结束后修改WAVE
					foreach (var wgs in outboundCommonMethod.Resolve<CrudRepository<wave_detail>>()
						.GetByQuery(q => listKey.Contains(q.SHIPPING_ORDER_ID), true).GroupBy(n => n.WAVE_ID))
					{
						//找到第一个出库单,修改WAVE状态
						outboundCommonMethod.UpdateWaveStatus(wgs.First().SHIPPING_ORDER_ID, "", wh, null, true);
					}
				}
				catch (Exception ex)
				{
					// A failure here skips the rest of the parallel update and the wave refresh,
					// but the in-transit stage below still runs.
					res = res + ex.Message;
					LogEx.LogError(C.R("多线程更新订单状态异常"));
					LogEx.LogError(ex);
				}

				#region 转店内运输

				if (ExecStep == OrderOptionStep.Shipping)
				{ 
					// The in-transit transfer runs only when this setting's value is exactly "Y".
					var arg = CacheMethod.GetSysSetting("SYS-10043", workContext);
					if ("Y".Equals(arg.VALUE))
					{
						try
						{
							baseSvc = workContext.Resolve<CrudRepositoryBase>();
							sOutboundInfoService = workContext.Resolve<OutboundInfoService>();
							uow = workContext.Resolve<UnitOfWork<scmwmsContext>>();
							var nextNumSvc = workContext.Resolve<NextNumGenService>();
							// Only orders that are shipped and carry both destination warehouse
							// ids qualify.
							var shippingOrders = baseSvc.GetByQuery<shipping_order>(n => listKey.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_STATUS_SC == OrderStatus.Shipped && !string.IsNullOrEmpty(n.DEST_WH_ID) && !string.IsNullOrEmpty(n.DEST_WH_GID), true);
							if (shippingOrders.Count>0)
							{
								var shippingOrderIds = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).ToArray();
								//存在行表没有写入的情况
								var detailHistories = baseSvc.GetByQuery<shipping_detail_history>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.ORDER_STATUS_SC == OrderStatus.Shipped && n.IS_SHIPPING_INTRANSIT == "N", true).GroupBy(n => n.SHIPPING_ORDER_ID);
								// One number is reserved per qualifying order, e.g. 3 orders give
								// 3 numbers; orders with no pending history rows form no group and
								// leave their number unused.
								var nextNums = nextNumSvc.GenNextNumStr("SHIPPING_INTRANSIT", shippingOrders.Count(), workContext, wh);
								foreach (var detailHistory in detailHistories)
								{
									var shippingOrder = shippingOrders.First(n => n.SHIPPING_ORDER_ID == detailHistory.Key);
									// Each group takes the head of the list and removes it, so
									// numbers are handed out in list order, one per order.
									var result = SaveShippingIntransit(workContext, uow, shippingOrder, detailHistory.ToList(), nextNums[0]);
									nextNums.Remove(nextNums[0]);
									if (result.IS_OK == "Y")
									{
										try
										{
											// The saved in-transit record is committed before it
											// is submitted; a failed or missing submit result only
											// appends a message and does not undo the commit.
											uow.Commit(true);
											result = sOutboundInfoService.SubmitShippingIntransit(result.OTHER_INFO, wh, "Transfer").FirstOrDefault();
											//create an intransit and need to intransit to remote warehouse
											if (result == null || result.IS_OK == "N")
											{
												// A null submit result is reported with an empty
												// error text.
												res += string.Format(C.R("Outbound_000241"), shippingOrder.SHIPPING_ORDER_ID, result == null ? string.Empty : result.ERROR_MSG);
											}
										}
										catch (Exception ex)
										{
											res += string.Format(C.R("Outbound_000240"), shippingOrder.SHIPPING_ORDER_ID, ex.Message);
										}
									}
									else
									{
										res += string.Format(C.R("Outbound_000242"), shippingOrder.SHIPPING_ORDER_ID, result.ERROR_MSG);
									}
								}
							}
						}
						catch (Exception ex)
						{
							// Any failure outside the per-order submit stops the remaining orders
							// and appends one combined message.
							res = res + C.R("Outbound_000243") + ex.Message;
						}
					}
				}
				#endregion
			}
			return res;
		}
	}
}
