/*
 * Answers stock lookups and drives two warehouse operations for the customs declaration service.
 * The two inventory searches read stock per location: one covers a single product and adds totals,
 * and the other pages the caller's search with the user's default owner added. GetLastPickLocBySku
 * returns the newest pick record from the last 90 days. CancelAllocatedForQty registers two
 * prepared processes on the allocation service, cancels the order's allocation, then logs cancel
 * messages on a background task. PutawayDiifConfirm checks the target location, puts each line's
 * remaining received quantity there, confirms open tasks and refreshes receipt statuses, gathering
 * failures into one result.
 */
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Entities;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CustomsDeclaration.Brirario;
using SCM.WMS7.DTO.Query.CustomsDeclaration.Syravio;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Resource;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.Brirario;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Interface;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceReference1;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Contract.WMS7;
using Quantum.Application.WMS.AppInterface.AppDto;
using Quantum.Application.WMS.AppInterface;
using Quantum.Application.WMS.AppInterface.AppDto.Ysimp;
using Quantum.Applications;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关单服务
    /// </summary>
    public partial class BrirarioService : IBrirarioService
    {
        /// <summary>
        /// 获取所有货品及库存信息
        /// </summary>
        /// <returns></returns>
        public Tuple<object, List<VInvSkuLocQueryDTO>> SearchInventoryDataForSku(string SkuId, SearchParameters search)
        {
            //计算偏移量
            var skipCount = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize;
            //页面大小
            var pageSize = search.PageInfo.PageSize;

            var repo = _unity.Resolve<CrudRepositoryBase>();

            // Totals start at zero, so a product with no qualifying rows reports 0 rather than
            // null.
            decimal? INV_QTY = decimal.Zero;
            decimal? ALLOCATED_QTY = decimal.Zero;

            // The product row supplies the header fields of the returned object, and its SKU_ID is
            // the value bound into the query below.
            var sku = repo.Get<v_sku_list>(x => x.SKU_ID == SkuId, true);
            if (sku == null)
            {
                throw new Exception("货品不存在");
            }

            // All grouped rows are read and sorted in memory, and paging then runs on the sorted
            // rows, so each page holds a stable slice of the full list.
            var allRows = repo.SqlQuery<VInvSkuLocQueryDTO>(@"SELECT a.OWNER_ID,a.SKU_ID,a.LOC,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY,b.ZONE_ID 
                            FROM inv_lot_loc_lpn_case AS a JOIN location AS b ON a.LOC = b.LOC
                            WHERE a.INV_QTY > 0 AND a.SKU_ID = @SkuId AND b.ZONE_ID NOT IN ('9904','9906','9908','9910') AND b.LOC != 'PICKTO' GROUP BY a.OWNER_ID, a.SKU_ID, a.LOC, b.ZONE_ID", new { SkuId = sku.SKU_ID })
                 .OrderBy(a => a.ZONE_ID).ThenByDescending(t => t.INV_QTY).ThenBy(t => t.LOC).ToList();
            // Example: CurrentPage 2 and PageSize 20 give skipCount 20, so this page holds rows 21
            // to 40 of the sorted list.
            var result = allRows.Skip(skipCount).Take(pageSize).ToList();
            if (allRows != null && allRows.Any())
            {
                // These totals cover every location holding the product, not only the current page.
                INV_QTY = allRows.Sum(x => x.INV_QTY);
                ALLOCATED_QTY = allRows.Sum(x => x.ALLOCATED_QTY);
            }

            // The first tuple item is an anonymous header object. The second is the page re-sorted
            // by the same keys, which leaves its order unchanged because the page was already cut
            // from sorted rows.
            return new Tuple<object, List<VInvSkuLocQueryDTO>>(new
            {
                SKU_ID = sku.SKU_ID,
                SKU_NAME = sku.SKU_NAME,
                OWNER_ID = sku.OWNER_ID,
                SKU_UDF2 = sku.SKU_UDF2,
                SKU_UDF3 = sku.SKU_UDF3,
                SALE_PRICE = sku.SALE_PRICE,
                SKU_NAME2 =sku.SKU_NAME2,
                INV_QTY,
                ALLOCATED_QTY
            }, result.OrderBy(a => a.ZONE_ID).ThenByDescending(t => t.INV_QTY).ThenBy(t => t.LOC).ToList());
        }



        /// <summary>
        /// 获取所有货品及库存信息
        /// </summary>
        /// <returns></returns>
        public List<VInvSkuLocQueryDTO> SearchInventoryDataForLoc(SearchParameters search)
        {
            // Starts as an empty list, so an empty page returns an empty list and never null.
            var result = new List<VInvSkuLocQueryDTO>();

            var repo = _unity.Resolve<CrudRepository<vinv_sku_loc>>();
            // The owner condition is added to the caller's own QueryModel, so the passed search
            // object is changed, and reusing it adds another copy of the condition.
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = "OWNER_ID",
                Method = QueryMethod.Equal,
                Value = CommonMethod.GetDefaultOwnerIdByUser(LoginUser)
            });
            // The page is read using the caller's conditions together with the owner condition
            // added above.
            var list = repo.GetByPage(search).ToList();
            if (list != null && list.Any())
            {
                result = AutoMapperTool.Map<List<vinv_sku_loc>, List<VInvSkuLocQueryDTO>>(list);
            }

            return result;
        }

        /// <summary>
        /// 90天内出库商品最后拣货是拣码头信息
        /// </summary>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetLastPickLocBySku(string ownerid, string skuid)
        {
            var shippingPickDetail = new List<shipping_pick_detail>();

            DateTime dtNow = DateTime.Now;
            // Formatting the date and parsing it back drops the time of day. A call at 15:00 on
            // day D therefore counts rows created after 00:00 on D minus 90 days.
            dtNow = Convert.ToDateTime(dtNow.ToString("yyyy-MM-dd 00:00:00"));
            var Last90Day = dtNow.AddDays(-90);

            // Only rows with ORDER_STATUS_SC of 30 or more count. The newest PICKED_DATE comes
            // first and Take(1) keeps it, so the list holds zero or one entry.
            shippingPickDetail = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.OWNER_ID == ownerid && q.SKU_ID == skuid && q.ORDER_STATUS_SC >= 30 && q.CREATED_DATE > Last90Day, true)
                  .OrderByDescending(o => o.PICKED_DATE).Take(1).ToList();

            if (shippingPickDetail != null && shippingPickDetail.Any())
            {
                return WmsAutoMapper.Mapper.Map<List<shipping_pick_detail>, List<ShippingPickDetailQueryDTO>>(shippingPickDetail);
            }

            // Returns null rather than an empty list when nothing matches, so callers must check
            // for null.
            return null;
        }

        #region 新定制取消分配需求，分配数量

        /// <summary>
        /// 分配数量
        /// </summary>
        /// <param name="pickIds"></param>
        public void CancelAllocatedForQty(List<string> pickIds)
        {
            var allocationAppService = _unity.Resolve<AllocationAppService>();
            // The shipping order id is taken from the first pick id alone and then used for the
            // whole cancellation.
            string shippingOrderId = _repo.GetByID<shipping_pick_detail>(pickIds.FirstOrDefault()).SHIPPING_ORDER_ID;

            GenerateShippingPickDetailProcess generateProcess = _unity.Resolve<GenerateShippingPickDetailProcess>();
            // The generate process receives the order and the pick ids. Its DetailUdfs are read
            // later for the cancel messages.
            generateProcess.Init(shippingOrderId, pickIds);

            CancelAllocationAdditionProcess process = _unity.Resolve<CancelAllocationAdditionProcess>();
            process.Init(shippingOrderId);

            // Both processes are registered on the allocation service before CancelAllocate is
            // called.
            allocationAppService.SetCancelGenerateProcess(generateProcess);
            allocationAppService.SetCancelAdditionalProcess(process);

            allocationAppService.CancelAllocate(new List<string> { shippingOrderId, });

            //异步发送出库取消消息
            new TaskContextWithWh(_unity).RunAsync(taskUnity =>
            {
                //发送出库取消消息
                SendCancelAllocateMessage(taskUnity, generateProcess.DetailUdfs);
            });
        }


        private void SendCancelAllocateMessage(IWmsWorkContext unity, List<shipping_detail_udf> detailUdf)
        {
            string orderId = string.Join(",", detailUdf.Select(x => x.LINE_ID).ToList());
            var whGid = CommonMethod.GetWhGid(unity);
            // One message is built per shipping order group, as a JSON payload paired with the
            // group key. The payload's ShippingOrderId and OrderId come from the whole list, not
            // from the group.
            var messages = detailUdf.GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n =>
                {
                    return new Tuple<string, string>(
                        new
                        {
                            ShippingOrderId = detailUdf.FirstOrDefault()?.SHIPPING_ORDER_ID,
                            OrderId = orderId,
                            WhGid = whGid
                        }.JsonSerializer(), n.Key);
                })
            .ToList();

            var userSessionId = Utility.GetUserSessionID();
            // The events are logged under "WMS" with the current session id and this instance's
            // warehouse, while the payload's WhGid comes from the task context.
            MessageTool.SaveEventLogs("WMS", "出库取消分配", messages, LoginUser, userSessionId, null, null, _whModel.WH_GID, _whModel);
        }
        #endregion

   		public WebApiResult PutawayDiifConfirm(List<PutawayDiffConfirmDTO> PutawayDiffConfirmDTOs, string putloc, WHConfigQueryDTO wh)
   		{
   			// The result starts as success and changes only when a check or a line fails.
   			var result = new WebApiResult { EXEC_RESULT = "Y" };

               #region 注册服务
               // wh is passed by ref, so resolving the container may replace it; the later calls
               // use that value.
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

               // The target location is checked in order: it must exist, then IS_ACTIVE must be
               // "Y", then STATUS must be "OK". The first failure returns before any line is
               // processed.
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
   				// Each DTO runs in its own try, so an exception is recorded in resultList and the
   				// loop moves on.
   				try
   				{
   					var putawayTaskDetails = new List<putaway_task_detail>();
   					var receiptids = dto.Receiptids;
   					var skuid = dto.Skuid;
   					var diffqty = dto.DiffQty;
   					var putloc1 = putloc;
   					#region 未上架处理
   					var pudparam = new SearchParameters();
   					pudparam.PageInfo.PageSize = 99999;
   					pudparam.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuid });
   					pudparam.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.Include, Value = receiptids });
   					var pdList = pudparam.QueryModel.Items;
   					// Only putaway lines in Closed or Complete status for the given product and
   					// receipts are read.
   					pdList.Add(new ConditionItem() { Field = "PT_STATUS_SC", Method = QueryMethod.In, Value = new int[] { PutawayStatus.Closed, PutawayStatus.Complete } });

   					// Only lines with RECEIVED_QTY greater than PUTAWAY_QTY are kept, so fully
   					// put-away lines drop out.
   					var putawayDetails = uow.DataContext.putaway_detail.AsNoTracking().Where(pudparam.QueryModel).Where(w => w.RECEIVED_QTY > w.PUTAWAY_QTY).ToList();
   					if (putawayDetails != null && putawayDetails.Any())
   					{
   						// Example: lines received 10 with 6 put away and received 8 with 5 put
   						// away give 4 + 3 = 7, so DiffQty must be 7 or this DTO fails.
   						var sumgoods = putawayDetails.Sum(x => x.RECEIVED_QTY - x.PUTAWAY_QTY);
   						if (sumgoods != diffqty)
   						{
   							throw new Exception("货品:" + skuid + "未上架数量与差异量不相等");
   						}

   						foreach (var item in putawayDetails)
   						{
   							var ptTask = new putaway_task_detail();
   							// Each task copies its detail line, is pointed at putloc, and takes
   							// the remaining quantity, so 10 received with 6 put away gives 4.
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
   								// Tasks are matched to this detail by receipt, receipt line and
   								// putaway line id.
   								var partialPutawayTaskDetails = putawayTaskDetails.Where(w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && w.PT_LINE_ID == item.LINE_ID).ToList();
   								post.ExecutePutawayTask(item.RECEIPT_ID, item, partialPutawayTaskDetails, loginUser.UserID, wh);
   							}
   							catch (Exception e)
   							{
   								// An exception here returns a fresh failure at once. This ends the
   								// whole call, skips later DTOs and leaves out failures already in
   								// resultList.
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
   							if (item.TO_LOC != putloc1)
   							{
   								// A task aimed at another location is redirected to putloc through
   								// ManualPutawayTask, using its putaway detail line.
   								var partialPutawayTaskDetails = ser.ManualPutawayTask(putawayDetailRepo.GetByID(item.RECEIPT_ID, item.PT_LINE_ID), item, putloc1);
   								putawayTaskslist.Add(partialPutawayTaskDetails);
   							}
   							else
   							{
   								putawayTaskslist.Add(item);
   							}
   							// Serial inventory is updated only when checkSerailControl returns
   							// "Y". A blank LPN_ID passes an empty LPN list.
   							if ("Y".Equals(post.checkSerailControl(unity, item.OWNER_ID, item.SKU_ID)))
   							{//启用序列号管理的货品执行上架序列号管理
   								post.ExecutePutawayTaskUpdateInvSerial(unity, item.RECEIPT_ID, item.SKU_ID, string.IsNullOrEmpty(item.LPN_ID.GetRealString()) ? new List<string>() : new List<string> { item.LPN_ID }, item.CASE_ID, putloc1);
   							}
   						}
   					}
   					//执行上架确认
   					var syncResults = post.ExecutePutawayLineConfirm(putawayTaskslist, wh);

   					// Each receipt's putaway status and overall status are refreshed after
   					// confirmation, even when some confirmations failed.
   					foreach (string receiptid in receiptids)
   					{
   						post.UpdateReceiptPTStatus(receiptid, wh);
   						cm.UpdateReceiptStatusAsync(receiptid, ReceiptStep.Putaway, wh, false);
   					}
   					// Only the first failed sync result's message is recorded for this DTO.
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
   					result = new WebApiResult()
   					{
   						ID = "",
   						EXEC_RESULT = "N",
   						ERROR_MSG = e.Message,
   					};
   					resultList.Add(result);
   				}
   			}
   			// Any recorded failure yields one combined failure: IDs and messages are joined with
   			// ";". Since each ID is empty, two failures give ID ";" and messages "A;B".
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
   			return result;
   		}
    }
}
