/*
 * Implements two warehouse service operations and a private helper. Putaway confirmation first
 * checks the target location. For each SKU difference it creates and runs putaway tasks for the
 * unput quantity, moves open tasks to that location, confirms the lines and refreshes each
 * receipt's status. Errors are collected per entry and joined into one result. A lookup returns
 * the most recent pick of an owner's SKU within 90 days, and the helper logs allocation-cancel
 * messages grouped by shipping order.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UDFCoding;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ExceedModel.LPNOut;
using SCM.WMS7.DTO.ExceedModel.SO;
using SCM.WMS7.DTO.ExceedModel.Udf;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PostRequestModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.UDFEnum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.ExceedModel.LPN;
using SCM.WMS7.Service.Ship;
using SCM.WMS7.DTO.ExceedModel.InvSerialNo;
using SCM.WMS7.DTO.Inbound.Request;
using SCM.WMS7.DTO.ExceedModel.STOCK;
using SCM.WMS7.DTO.Integration;
using SCM.WMS7.MiddlewareModel.XMModel;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class BrirarioService : IBrirarioService
	{
		#region 覆盖上架确认API method		
		public WebApiResult PutawayDiifConfirm(List<PutawayDiffConfirmDTO> PutawayDiffConfirmDTOs, string putloc, WHConfigQueryDTO wh)
		{
			// The result starts as success and is replaced only when a check or an entry fails, so
			// a run without errors returns this object.
			var result = new WebApiResult { EXEC_RESULT = "Y" };

            #region 注册服务
            // wh is passed by ref, so the call can replace it, and the same wh is then used by
            // every later service call.
            var unity = UnityTool.GetUnityContainer(ref wh);
			var putawayTaskDetailRepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
			var putawayDetailRepo = unity.Resolve<CrudRepository<putaway_detail>>();
			var recRepo = unity.Resolve<CrudRepository<receipt>>();
			var repoBase = unity.Resolve<CrudRepositoryBase>();
			var post = unity.Resolve<InboundFunction>();
			var cm = unity.Resolve<InboundCommonMethod>();
			var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
			var ser = unity.Resolve<InboundInfoService>();
            #endregion

            var loginUser = UserContext.GetLoginUser();

            // The location is checked for existence, then IS_ACTIVE "Y", then STATUS "OK". Any
            // failure returns before a single entry is processed.
            location loc = repoBase.GetByID<location>(putloc);
			//验证目标库位状态
			if (loc == null)
			{
				result.ID = "";
				result.EXEC_RESULT = "N";
				result.ERROR_MSG = string.Format(C.R("WebApiService_000058"), putloc);
				return result;
			}
			if (loc.IS_ACTIVE != "Y")
			{
				result.ID = "";
				result.EXEC_RESULT = "N";
				result.ERROR_MSG = "目标货位" + putloc + "未启用";
				return result;
			}
			if (loc.STATUS != "OK")
			{
				result.ID = "";
				result.EXEC_RESULT = "N";
				result.ERROR_MSG = "目标货位" + putloc + "状态有误";
				return result;
			}

			var resultList = new List<WebApiResult>();
			foreach (var dto in PutawayDiffConfirmDTOs)
			{
				try
				{
					var putawayTaskDetails = new List<putaway_task_detail>();
					var receiptids = dto.Receiptids;
					var skuid = dto.Skuid;
					var diffqty = dto.DiffQty;
					// Every entry puts away to the one location given for the whole call.
					var putloc1 = putloc;
					#region 未上架处理
					var pudparam = new SearchParameters();
					pudparam.PageInfo.PageSize = 99999;
					pudparam.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuid });
					pudparam.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.Include, Value = receiptids });
					var pdList = pudparam.QueryModel.Items;
					// Only Closed or Complete putaway details are used here. Together with the
					// quantity filter below, these are lines that finished with goods still unput.
					pdList.Add(new ConditionItem() { Field = "PT_STATUS_SC", Method = QueryMethod.In, Value = new int[] { PutawayStatus.Closed, PutawayStatus.Complete } });

					// RECEIVED_QTY > PUTAWAY_QTY keeps only lines with a remainder, so a line with
					// 5 received and 5 put away is left out.
					var putawayDetails = uow.DataContext.putaway_detail.AsNoTracking().Where(pudparam.QueryModel).Where(w => w.RECEIVED_QTY > w.PUTAWAY_QTY).ToList();
					if (putawayDetails != null && putawayDetails.Any())
					{
						var sumgoods = putawayDetails.Sum(x => x.RECEIVED_QTY - x.PUTAWAY_QTY);
						// The remainders must add up to the reported difference exactly. With
						// lines of 10 received and 4 put, and 8 received and 6 put, the sum is 6,
						// so DiffQty must be 6 or the entry fails.
						if (sumgoods != diffqty)
						{
							throw new Exception("货品:" + skuid + "未上架数量与差异量不相等");
						}

						// Builds one task per detail that sends its full remainder to the target
						// location. The quantity is the GetDecReduce of received and put-away
						// quantities.
						foreach (var item in putawayDetails)
						{
							var ptTask = new putaway_task_detail();
							WmsAutoMapper.Mapper.Map(item, ptTask);
							ptTask.PT_LINE_ID = item.LINE_ID;
							ptTask.TO_LOC = putloc1;
							ptTask.SUGGEST_LOC = putloc1;
							ptTask.PUTAWAY_QTY = CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY);
							putawayTaskDetails.Add(ptTask);
						}
						//执行上架任务
						foreach (var item in putawayDetails)
						{
							try
							{
								// Tasks are matched back to their detail by receipt, receipt line
								// and PT_LINE_ID, which was set from the detail's LINE_ID above.
								var partialPutawayTaskDetails = putawayTaskDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && w.PT_LINE_ID == item.LINE_ID).ToList();
								post.ExecutePutawayTask(item.RECEIPT_ID, item, partialPutawayTaskDetails, loginUser.UserID, wh);
							}
							catch (Exception e)
							{
								// A failure here returns at once with only this message. Later
								// entries are not processed, and errors already in resultList are
								// not reported.
								result = new WebApiResult();
								result.EXEC_RESULT = "N";
								result.ERROR_MSG = e.Message;
								return result;
							}
						}
					}

					#endregion

					//获取上架任务
					var putawayTasks = putawayTaskDetailRepo.GetByQuery(w => receiptids.Contains(w.RECEIPT_ID) && w.SKU_ID == skuid && w.PT_STATUS_SC == PutawayStatus.Processing, true).ToList();
					var putawayTaskslist = new List<putaway_task_detail>();
					if (putawayTasks != null && putawayTasks.Any())
					{
						foreach (var item in putawayTasks)
						{
							// A Processing task aimed at another location is rerouted to the
							// target through ManualPutawayTask, using the putaway detail found by
							// receipt and PT_LINE_ID. The rerouted task is confirmed instead of
							// the original.
							if (item.TO_LOC != putloc1)
							{
								var partialPutawayTaskDetails = ser.ManualPutawayTask(putawayDetailRepo.GetByID(item.RECEIPT_ID, item.PT_LINE_ID), item, putloc1);
								putawayTaskslist.Add(partialPutawayTaskDetails);
							}
							else
							{
								putawayTaskslist.Add(item);
							}
							// The serial update runs only when checkSerailControl returns "Y". A
							// blank LPN_ID passes an empty LPN list, so only the case ID
							// identifies the goods.
							if ("Y".Equals(post.checkSerailControl(unity, item.OWNER_ID, item.SKU_ID)))
							{//启用序列号管理的货品执行上架序列号管理
								post.ExecutePutawayTaskUpdateInvSerial(unity, item.RECEIPT_ID, item.SKU_ID, string.IsNullOrEmpty(item.LPN_ID.GetRealString()) ? new List<string>() : new List<string> { item.LPN_ID }, item.CASE_ID, putloc1);
							}
						}
					}
					//执行上架确认
					var syncResults = post.ExecutePutawayLineConfirm(putawayTaskslist, wh);
					
					// Each receipt's putaway status and overall status are refreshed after line
					// confirmation, even when some lines failed to sync.
					foreach (string receiptid in receiptids)
					{
						post.UpdateReceiptPTStatus(receiptid, wh);
						cm.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Putaway, wh, false);
					}
					// Only the first failed sync result's message is recorded for this entry.
					if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
					{
						result = new WebApiResult()
						{
							ID = "",
							EXEC_RESULT = "N",
							ERROR_MSG = syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG,
						};
						resultList.Add(result);
					}
					
				}
				catch (Exception e)
				{
					// Any other exception becomes one failed entry, and the loop goes on to the
					// next DTO.
					result = new WebApiResult()
					{
						ID = "",
						EXEC_RESULT = "N",
						ERROR_MSG = e.Message,
					};
					resultList.Add(result);
				}
			}
			// Failed entries are joined with ";", so two failures give ERROR_MSG "A;B". Every ID
			// added here is empty.
			if (resultList.Count > 0)
			{
				result = new WebApiResult()
				{
					ID = string.Join(";", resultList.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray()),
					EXEC_RESULT = "N",
					ERROR_MSG = string.Join(";", resultList.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray()),
				};
				return result;
			}
			// No entry failed, so the initial "Y" result is returned.
			return result;
		}
		#endregion

		#region 获取指定SKU最近一次拣货任务的建议库位		

		/// <summary>
		/// 获取指定SKU最近一次拣货任务的建议库位
		/// </summary>
		/// <param name="ownerid"></param>
		/// <param name="skuid"></param>
		/// <returns></returns>
		public List<ShippingPickDetailQueryDTO> GetLastPickLocBySku(string ownerid, string skuid)
		{
			List<shipping_pick_detail> pickDetails;
			var currdata = DateTime.Now;
			// Cuts the current time to midnight, so a call at 15:30 measures its window from the
			// start of today.
			currdata = Convert.ToDateTime(currdata.ToString("yyyy-MM-dd 00:00:00"));
			var dt90 = currdata.AddDays(-90);
			// Only picks at order status 30 or higher, created after the 90-day cutoff, count.
			// Sorting by PICKED_DATE descending and taking one leaves at most one row.
			pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid &&q.ORDER_STATUS_SC>= 30 &&q.CREATED_DATE>dt90, true)
				.OrderByDescending(o=>o.PICKED_DATE).Take(1).ToList();
			if( pickDetails.Any())
			{
				return WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(pickDetails);
			}
			// With no matching pick the result is null, not an empty list, so callers must check
			// for null.
			return null;
		}

		#endregion

		#region 发送取消分配消息
		/// <summary>
		/// 发送取消分配消息
		/// </summary>
		/// <param name="unity"></param>
		/// <param name="detailUdf"></param>
		private void SendCancelAllocateMessage(IWmsWorkContext unity, List<shipping_detail_udf> detailUdf)
		{
			// All line IDs are joined into one comma-separated value.
			var orderId = string.Join(",", detailUdf.Select(x => x.LINE_ID).ToList());
			// The warehouse ID from the context goes into each message payload.
			var whId = CommonMethod.GetWhGid(unity);
			// One message is built per shipping order group, keyed by that order, and each
			// payload carries that order's ID and its own line IDs.
			var allocateCancelMessage = detailUdf.GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new Tuple<string, string>(new mx<string, string, string>(n.Key, string.Join(",", n.Select(x => x.LINE_ID)), whId).JsonSerializer(), n.Key)).ToList();
			// The session ID serves as the request number of the logged event.
			var reqNo = Utility.GetUserSessionID();
			// The list of (JSON payload, order ID) pairs is saved as one event-log call under
			// "WMS". It uses the service's own warehouse model rather than the passed context.
			MessageTool.SaveEventLogs("WMS", "出库取消分配", allocateCancelMessage, LoginUser, reqNo, null, null, _whModel.WH_GID, _whModel);
		}
		#endregion
	}
}
