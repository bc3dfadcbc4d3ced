using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.CustomsDeclaration;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class JALROTORService : BaseService, Common.ApplicationService.IAppService
    {
#if CANNOT_COMPILE // never called; the PutawayTaskStatus values it compares STATUS_SC with have no codes anywhere in the tree
        public object CheckLpnPutawayDollyInfo(string receiptType, SearchParameters searchParameters)
        {
            // A null Value throws here, not the business error below.
            var lpnId = searchParameters.QueryModel.Items.FirstOrDefault(e => e.Name == "LPN_ID")?.Value.ToString();
            if (lpnId == null)
            {
                throw new BusinessException("参数有误,查询参数LPN_ID必输");
            }
            var receiptDetailHistories = new List<receipt_detail_history>();
            while (true)
            {
                var receiptDetailHistoryList = _repo.GetByPage<receipt_detail_history>(searchParameters).ToList();
                receiptDetailHistories.AddRange(receiptDetailHistoryList);
                // A short page ends the loop; an exact multiple of PageSize costs one extra query
                // that returns nothing. This advances CurrentPage on the caller's
                // SearchParameters.
                if (receiptDetailHistoryList.Count < searchParameters.PageInfo.PageSize)
                {
                    break;
                }
                else
                {
                    searchParameters.PageInfo.CurrentPage++;
                }
            }
            var receiptIds = receiptDetailHistories?.Select(m => m.RECEIPT_ID).Distinct().ToList();
            // The receipt type and the LPN's receipt history together pick the newest receipt by
            // CREATED_DATE. With no history rows, receiptIds is empty and the pick fallback runs.
            var lastReceipt = _repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_TYPE_SC == receiptType && receiptIds.Contains(n.RECEIPT_ID),true)
                .OrderByDescending(n => n.CREATED_DATE)
                .FirstOrDefault();
            if (lastReceipt == null)
            {
                // If CHECK_DATE is missing or unparsable, date stays DateTime.MinValue and the
                // CREATED_DATE filters below drop no rows.
                DateTime.TryParse(searchParameters.QueryModel.Items.Find(e => e.Name == "CHECK_DATE")?.Value.ToString(), out DateTime date);
                // 获取所有的配送任务
                var vaildStatus = new int[] { OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped };
                // 向wms_sys_setting表写配送任务的单号类型数据，默认停用。
                var cofs = CacheSysSetting.GetSettingValue(_unity, "SYS-jalrotor-10004");
                var checkItem = new DefaultLambdaExpression<shipping_pick_detail>(n => vaildStatus.Contains(n.ORDER_STATUS_SC) && n.TO_LPN_ID == lpnId && n.PICKED_QTY > 0 && n.CREATED_DATE >= date);
                if (!string.IsNullOrEmpty(cofs))
                {
                    // The setting is split on commas as is, so a value like "A, B" keeps the
                    // leading space on " B" and that type never matches.
                    var types = cofs.Split(',').ToList();
                    var o = _repo.GetQueryableByQuery<shipping_order>(n => types.Contains(n.ORDER_TYPE_SC) && vaildStatus.Contains(n.ORDER_STATUS_SC) && n.TOTAL_PICKED_QTY > 0 && n.CREATED_DATE >= date, false);
                    var orderIds = o.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                    // When the setting is present but no order matches, orderIds is empty and the
                    // pick query can find nothing, so the pallet is rejected.
                    checkItem.Contains("SHIPPING_ORDER_ID", orderIds);
                }
                var lastShippingPickDetail = _repo.GetQueryableByQuery<shipping_pick_detail>(checkItem.GetExpression(),false).OrderByDescending(n => n.CREATED_DATE).FirstOrDefault();
                if (lastShippingPickDetail == null)
                {
                    throw new BusinessException($"该托盘{lpnId}近72小时暂无任务，请放回仓库！");
                }
                else
                {
                    return new
                    {
                        receiptId = string.Empty,
                        orderId = lastShippingPickDetail.SHIPPING_ORDER_ID,
                        ownerId = lastShippingPickDetail.OWNER_ID,
                        type = "OT",
                    };
                }
            }
            // Putaway details are matched only against the newest receipt, so tasks left on older
            // receipts for the same LPN do not block the pallet.
            var putawayTaskDetails = _repo.GetByQuery<putaway_task_detail>(n => n.RECEIPT_ID == lastReceipt.RECEIPT_ID && n.LPN_ID == lpnId.ToString());
            // Loading, Loaded and Putawayed count as a running Dolly task and are checked before
            // Complete, so a pallet with both kinds of rows gets the running-task message.
            if (putawayTaskDetails.Any(n => n.STATUS_SC.In(PutawayTaskStatus.Loading, PutawayTaskStatus.Loaded, PutawayTaskStatus.Putawayed)))
            {
                throw new BusinessException($"该托盘{lpnId}正在执行Dolly任务！");
            }
            if (putawayTaskDetails.Any(n => n.STATUS_SC == PutawayTaskStatus.Complete))
            {
                throw new BusinessException($"该托盘{lpnId}上架任务已执行完成！");
            }
            return new
            {
                receiptId = lastReceipt.RECEIPT_ID,
                orderId = string.Empty,
                ownerId = lastReceipt.OWNER_ID,
                type = "IN",
            };

        }
#endif


        /// <summary>
        /// 处理默认搜索条件为空时，条件为空，导致返回总量数据表导致系统异常的问题：
        /// </summary>
        /// <param name="search"></param>
        private void ProcessSearch(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }
        }
    }
}
