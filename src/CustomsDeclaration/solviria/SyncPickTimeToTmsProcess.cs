/*
 * Reports pick start and pick completion for each pick area to an external appointment endpoint.
 * Init loads the triggering order and its waybill's orders together with their stock-up and pick
 * lines. Execute then walks each pick area of the triggering order. It posts Picking unless the
 * session already holds that status, then posts Picked once every stock-up line in the area is
 * stocked up or closed. The status last recorded for each waybill and area is kept in session, so
 * a later run skips it; errors in one area are logged and the next area still runs.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.CustomsDeclaration.solviria.Extension;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// Payload posted by SyncPickTime, with the waybill, area, status code and pick date range.
    /// </summary>
    public class SyncPickTimeData
    {
        public string extOrderId { get; set; }

        public string ppointmentDetailStatus { get; set; }

        public string amsAoUdf2 { get; set; }

        public DateTime? unloadDate { get; set; }

        public DateTime? completeDate { get; set; }
    }

    public class SyncPickTimeToTmsProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private List<shipping_order> orders;
        private string waybillNo;
        private string currentOrderId;
        private List<string> orderIds;
        /// <summary>
        /// The non-blank, distinct pick areas of the triggering order's stock-up lines; Execute
        /// makes one pass per area.
        /// </summary>
        private List<string> currentOrderAreaIds;
        private string currentAreaId;

        private CacheShippingOrderRelatedData relatedData;
        private IEnumerable<shipping_pick_detail> pickDetails;
        private ILocationAreaFillData areaData;
        /// <summary>
        /// The status set by the current area pass; it stays Nothing when both sync steps return
        /// early.
        /// </summary>
        private AppointmentStatus currentStatus;

        public SyncPickTimeToTmsProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// Sets the triggering order and the waybill's orders: loads their stock-up lines and picks into
        /// the order cache, takes the waybill from the triggering order and the pick areas of its stock-up
        /// lines as the areas to sync.
        /// </summary>
        public void Init(string currentOrderId, List<string> orderIds)
        {
            this.currentOrderId = currentOrderId;
            this.orderIds = orderIds;
            // Union adds the triggering order when it is not in the list and removes duplicates.
            var ids = orderIds.Union(new[] { currentOrderId }).ToList();
            relatedData.Fill(ids, orders: new List<shipping_order>(), stockupDetails: new List<shipping_stockup_detail>(), picks: new List<shipping_pick_detail>());
            orders = relatedData.Orders;
            // A missing order or waybill leaves this null. CheckRequired then throws for each
            // area, and Execute logs the error.
            waybillNo = orders.FirstOrDefault(o => o.SHIPPING_ORDER_ID == currentOrderId)?.WAYBILL_NO;
            currentOrderAreaIds = relatedData.Stocks.Where(c => c.SHIPPING_ORDER_ID == currentOrderId)
                .Select(c => c.PICK_AREA).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
        }

        public void Execute()
        {
            foreach (var item in currentOrderAreaIds)
            {
                try
                {
                    // The finally block clears the area and the status after each pass, so a
                    // failed area cannot carry its state into the next one.
                    currentAreaId = item;
                    //判断Session是不是已经更新了 
                    SyncStartTime();
                    // This runs only after a successful post. If SyncPickTime throws, nothing is
                    // stored in session, and a later run tries again.
                    SetAppointmentStatus();
                    SyncCompleteTime();
                    SetAppointmentStatus();
                }
                catch (Exception e)
                {
                    LogEx.LogInfo("同步拣货时间出现异常:" + e.Message);
                }
                finally
                {
                    this.currentAreaId = string.Empty;
                    this.currentStatus = AppointmentStatus.Nothing;
                }
            }
        }

        private void SyncStartTime()
        {
            if (IsPickStart())
            {
                return;
            }
            currentStatus = AppointmentStatus.Picking;
            SyncPickTime(currentStatus);
        }

        /// <summary>
        /// Picked is posted only when the session does not already hold Picked and no stock-up line
        /// in the area is still open.
        /// </summary>
        private void SyncCompleteTime()
        {
            if (IsStatusComplete())
            {
                return;
            }
            if (IsPicking())
            {
                return;
            }
            currentStatus = AppointmentStatus.Picked;
            SyncPickTime(currentStatus);
        }
        private string GetStatusKey()
        {
            // The session key is the waybill and area joined with nothing between them, for
            // example "WB1" plus "A2" gives "WB1A2".
            return waybillNo + currentAreaId;
        }
        private AppointmentStatus? GetAppointmentStatus()
        {
            return SessionEx.NewInstanceEachCall.GetSession<AppointmentStatus?>(SessionEx.NewInstanceEachCall.SessionID, GetStatusKey());
        }

        private void SetAppointmentStatus()
        {
            // The session is written only when a post happened in this pass and its status differs
            // from the stored one.
            if (currentStatus != AppointmentStatus.Nothing && currentStatus != GetAppointmentStatus())
            {
                SessionEx.NewInstanceEachCall.SetSession(GetStatusKey(), currentStatus);
            }
        }

        /// <summary>
        /// The unload date uses the earliest picked date and the complete date the latest; with no
        /// dated picks Min gives null and CheckRequired rejects the data.
        /// </summary>
        private SyncPickTimeData BuildData(AppointmentStatus status)
        {
            FilterPickDetails();
            return new SyncPickTimeData
            {
                extOrderId = waybillNo,
                amsAoUdf2 = currentAreaId,
                ppointmentDetailStatus = status.OrdinalCode(),
                unloadDate = pickDetails.Min(c => c.PICKED_DATE),
                completeDate = pickDetails.Max(c => c.PICKED_DATE),
            };
        }

        /// <summary>
        /// completeDate is not checked: a non-null unloadDate means at least one dated pick was
        /// found, so Max is non-null too.
        /// </summary>
        private void CheckRequired(SyncPickTimeData data)
        {
            if (string.IsNullOrEmpty(data.extOrderId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("外部订单号不能为空");
            }
            if (string.IsNullOrEmpty(data.ppointmentDetailStatus))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("预约状态不能为空");
            }
            if (string.IsNullOrEmpty(data.amsAoUdf2))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("自定义2不能为空");
            }
            if (!data.unloadDate.HasValue)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("装车时间不能为空");
            }
        }
        private void SyncPickTime(AppointmentStatus status)
        {
            var postData = BuildData(status);
            CheckRequired(postData);
            var client = new IxvitraDecClient();
            var api = "Pro/api/UpdateAppointmentOrderStatus/";
            client.Post<object, SyncPickTimeData>(api, postData);
        }

        private bool IsStatusComplete()
        {
            return GetAppointmentStatus() == AppointmentStatus.Picked;
        }
        private bool IsPickStart()
        {
            return GetAppointmentStatus() == AppointmentStatus.Picking;
        }

        private bool IsPicking()
        {
            // An area counts as still picking while any of its stock-up lines has a status other
            // than Stockup or Closed.
            return relatedData.Stocks.Any(c => c.PICK_AREA == currentAreaId && c.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup && c.STOCKUP_STATUS_SC != OrderStockupStatus.Closed);
        }


        private void FilterPickDetails()
        {
            // Filters by the current area only, so the dates cover that area's locations.
            var locs = relatedData.Stocks.Where(c => c.PICK_AREA == currentAreaId).Select(n => n.LOC);
            // The query is deferred and runs when BuildData takes Min and Max. It matches any
            // cached pick at the area's locations, whichever cached order the pick belongs to.
            pickDetails = relatedData.Picks.Where(c => locs.Contains(c.LOC) && c.PICKED_DATE.HasValue);
        }
    }
}
