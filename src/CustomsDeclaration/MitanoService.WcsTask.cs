/*
 * Sends outbound pallet tasks and move tasks to the WCS as event messages, and builds
 * allocated-pick summaries for a wave. PushTaskToWCS first checks the outlets. It then gets
 * candidate pallets from GetTaskLpnIds and keeps those with no location or the original pallet
 * location. For those it updates the wave or shipping order counters, may flag pick details for
 * auto outlets, and commits. Only after the commit does it send the message. GetWaveDetailInfo
 * reads the wave template's distribution mode and groups allocated pick lines accordingly. For
 * mode "10" it first orders the lines by wave line through SortByShippingOrder.
 */
using Quantum.Framework.WebApp;
using SCM.CarrierParts;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Cloud;
using SCM.WMS7.Model.Extensions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.BaseClass;
using SCM.WMS7.DTO.Commons;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {
        /// <summary>
        /// 推送WCS任务
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <param name="shippingOrderId">订单ID</param>
        /// <param name="Locs">出库口列表</param>
        /// <param name="dock">月台</param>
        /// <param name="priority">优先级</param>
        /// <param name="destination">目的地</param>
        /// <returns>推送结果</returns>
        public List<SyncResult> PushTaskToWCS(string waveId, string shippingOrderId, List<string> Locs, string dock, string priority, string destination)
        {
            // Outlet codes with no matching location record simply don't appear in LocInfo.
            List<location> LocInfo = _repo.GetByIDs<location>(x => x.LOC, Locs);

            if (LocInfo.Any(x => x.LOC_USAGE_SC == "AutoCKK"))
            {
                // Once an AutoCKK outlet is present, every outlet must share one usage. For
                // example, one AutoCKK outlet plus one other outlet gives two groups and throws.
                // Mixed non-auto usages are not checked because this test only runs when AutoCKK
                // is present.
                if (LocInfo.GroupBy(x => x.LOC_USAGE_SC).Count() > 1)
                {
                    throw new BusinessException("常规出库口与自动出库口不能同时设置");
                }
            }

            // When waveId is set, shippingOrderId is not used to find pallets.
            List<string> LpnIds = GetTaskLpnIds(waveId, shippingOrderId);
            if (!LpnIds.Any())
            {
                throw new BusinessException("没有可以下发的托盘");
            }

            List<SyncResult> records = new List<SyncResult>();
            // The location filter runs in memory after loading. Pallets that are dropped here, or
            // that have no lpn row, end up in the failure record below.
            var lpns = _repo.GetQueryableByQuery<lpn>(x => LpnIds.Contains(x.LPN_ID))
                .Select(x => new { x.LPN_ID, x.LPN_LOCATION }).ToList()
                .Where(x => string.IsNullOrEmpty(x.LPN_LOCATION) || x.LPN_LOCATION == LpnLocation.Pallet_original.Code()).Select(x => x.LPN_ID).ToList();

            // If no pallet qualifies, nothing is saved or sent and only the failure entry is
            // returned.
            if (lpns.Any())
            {
                // A wave takes precedence over a shipping order when both IDs are given.
                if (!string.IsNullOrWhiteSpace(waveId))
                {
                    wave waves = _repo.GetByID<wave>(waveId);
                    if (waves != null)
                    {
                        // UDF2 works as a push counter that goes up by one on each successful
                        // push, for example "2" becomes "3".
                        waves.WAVE_UDF2 = Convert.ToString(waves.WAVE_UDF2.ToDecimal() + 1);
                        // Overwrites any earlier value with this push's outlets, for example
                        // "A,B".
                        waves.WAVE_UDF1 = string.Join(",", Locs);
                        _repo.Update(waves);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(shippingOrderId))
                {
                    shipping_udf shippings = _repo.GetByID<shipping_udf>(shippingOrderId);
                    if (shippings != null)
                    {
                        shippings.SO_UDF2 = Convert.ToString(shippings.SO_UDF2.ToDecimal() + 1);
                        shippings.SO_UDF1 = string.Join(",", Locs);
                        _repo.Update(shippings);
                    }
                }

                // Because of the check above, this branch means all outlets are auto outlets.
                if (LocInfo.Any(x => x.LOC_USAGE_SC == "AutoCKK"))
                {
                    //更改详细拣货任务为非自动出库
                    List<shipping_pick_detail> details = new List<shipping_pick_detail>();
                    if (!string.IsNullOrWhiteSpace(waveId))
                    {
                        // Pick IDs for a wave come through the pick-list view, filtered by wave.
                        List<string> pickIds = _repo.GetQueryableByQuery<v_shipping_pick_list>(x => x.WAVE_ID == waveId).Select(x => x.PICK_ID).ToList();
                        if (pickIds.Any())
                        {
                            details = _repo.GetByIDs<shipping_pick_detail>(x => x.PICK_ID, pickIds);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(shippingOrderId))
                    {
                        details = _repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId);
                    }

                    // If no details were found, nothing is changed here.
                    foreach (var item in details)
                    {
                        item.PICK_UDF2 = "N";
                        _repo.Update(item);
                    }
                }
                // Commits before the message is sent, so the saved counters and flags stay even if
                // sending then throws.
                _unitOfWork.Commit();

                // The payload carries only the qualifying pallets, comma-joined, plus the
                // warehouse GID.
                _unity.Resolve<MessageTool>().SendEventMessage("WCS任务下发", new
                {
                    waveId,
                    shippingOrderId,
                    priority,
                    dock,
                    destination,
                    lpns = string.Join(",", lpns),
                    warehouse = _whModel.WH_GID
                }, null);

                //下发成功的托盘数据
                records.Add(new SyncResult
                {
                    IS_OK = "Y",
                    DATA_ID = string.Join(",", lpns)
                });
            }

            //下发不成功的托盘数据
            var records_ = LpnIds.Except(lpns);
            // Lists pallets that were found by GetTaskLpnIds but not pushed. The error text names
            // them as not in stock.
            if (records_.Any())
            {
                records.Add(new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = string.Join(",", records_),
                    ERROR_MSG = string.Join(",", records_) + "不在库内"
                });
            }

            // Holds one or two entries, because LpnIds is non-empty and each ID is either pushed
            // or left over.
            return records;
        }

        private List<string> GetTaskLpnIds(string waveId, string orderId)
        {

            // A null orderId still gives a one-element list, so the empty check below passes and
            // the query then matches on a null order.
            List<string> orderIds = new List<string> { orderId };
            if (!string.IsNullOrEmpty(waveId))
            {
                // For a wave, the orders come from its wave_detail rows instead.
                orderIds = _repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
            }

            if (!orderIds.Any())
            {
                return new List<string>();
            }
            // Only task details with Received status count. Distinct removes a pallet that appears
            // under several orders.
            return _repo.GetQueryableByQuery<device_interactive_task_detail>(x => orderIds.Contains(x.ORDER_ID) && x.EXECUTE_STATUS == DeviceExcuteStatus.Received.Ordinal()).Select(x => x.LPN_ID).Distinct().ToList();
        }

        /// <summary>
        /// 下发移位任务到WCS
        /// </summary>
        /// <param name="moveId">移位ID</param>
        /// <param name="moveType">移位类型</param>
        /// <param name="priority">优先级</param>
        /// <param name="pushCount">下发数量</param>
        public void PushMoveTaskToWCS(string moveId, string moveType, string priority, string pushCount)
        {
            // Nothing is validated or saved; the parameters are forwarded as they are with the
            // warehouse GID.
            _unity.Resolve<MessageTool>().SendEventMessage("WCS任务下发", new
            {
                moveId,
                moveType,
                priority,
                pushCount,
                warehouse = _whModel.WH_GID
            }, null);
        }

        /// <summary>
        /// Returns an empty list when the wave or template is missing, when the mode is not "10" or
        /// "20", or when no allocated line matches.
        /// </summary>
        public List<object> GetWaveDetailInfo(string waveId, string fromLpnId, string skuId)
        {
            var wave = _repo.GetByID<wave>(waveId);
            if (wave == null)
            {
                return new List<object>();
            }
            var template = _repo.GetByID<wave_template>(wave.WAVE_TEMPLATE_ID);
            if (template == null || string.IsNullOrWhiteSpace(template.DISTRIBUTION_MODE))
            {
                return new List<object>();
            }
            if (template.DISTRIBUTION_MODE.IsNotIn(new string[] { "10", "20" }))
            {
                return new List<object>();
            }

            // Only lines with a positive allocated quantity are considered.
            List<v_shipping_pick_list> vPickList = _repo.GetByQuery<v_shipping_pick_list>(p => p.WAVE_ID == waveId && p.ALLOCATED_QTY > 0);

            // The optional pallet and SKU filters are applied in memory and combine when both are
            // given.
            if (!string.IsNullOrWhiteSpace(fromLpnId))
            {
                vPickList = vPickList.Where(p => p.LPN_ID == fromLpnId).ToList();
            }
            if (!string.IsNullOrWhiteSpace(skuId))
            {
                vPickList = vPickList.Where(p => p.SKU_ID == skuId).ToList();
            }

            if (vPickList == null || !vPickList.Any())
            {
                return new List<object>();
            }

            // Mode "20" groups by customer. Mode "10" falls through and groups by shipping order.
            if (template.DISTRIBUTION_MODE == "20")
            {
                // Lines that share a pallet, location, customer and SKU are merged, and their
                // quantities are summed. For example, lines of 3 and 5 give ALLOCATED_QTY 8.
                return vPickList.GroupBy(p => CommonMethod.GenerateUniqueKey(p.LPN_ID, p.LOC, p.CUSTOMER_ID, p.SKU_ID)).Select(s =>
       {
           var first = s.FirstOrDefault();
           return new
           {
               first?.LPN_ID,
               first?.CUSTOMER_ID,
               first?.CUSTOMER_NAME,
               first?.LOC,
               first?.SKU_ID,
               first?.SKU_NAME,
               ALLOCATED_QTY = s.Sum(p => p.ALLOCATED_QTY),
               DISTRIBUTION_MODE = template.DISTRIBUTION_MODE
           };
       }).Cast<object>().ToList();
            }

            // Sorting before GroupBy matters because GroupBy keeps first-occurrence order, so the
            // grouped rows follow the sorted order.
            vPickList = SortByShippingOrder(wave.WAVE_ID, vPickList);

            return vPickList.GroupBy(p => CommonMethod.GenerateUniqueKey(p.LPN_ID, p.LOC, p.SHIPPING_ORDER_ID, p.SKU_ID)).Select(s =>
          {
              var first = s.FirstOrDefault();
              return new
              {
                  first?.LPN_ID,
                  first?.CUSTOMER_ID,
                  first?.CUSTOMER_NAME,
                  first?.SHIPPING_ORDER_ID,
                  first?.LOC,
                  first?.SKU_ID,
                  first?.SKU_NAME,
                  ALLOCATED_QTY = s.Sum(p => p.ALLOCATED_QTY),
                  DISTRIBUTION_MODE = template.DISTRIBUTION_MODE
              };
          }).Cast<object>().ToList();
        }

        private List<v_shipping_pick_list> SortByShippingOrder(string waveId, List<v_shipping_pick_list> vPickDetailList)
        {
            // Maps each shipping order to its wave line number. ToDictionary needs each order to
            // appear once in the wave, and every LINE_ID must have a value.
            Dictionary<string, int> dictionary = _repo.GetQueryableByQuery<wave_detail>(p => p.WAVE_ID == waveId)
                .OrderBy(o => o.LINE_ID).ToDictionary(k => k.SHIPPING_ORDER_ID, v => Convert.ToInt32(v.LINE_ID.Value));

            // The map is passed to Sort as the ranking for SHIPPING_ORDER_ID.
            vPickDetailList = vPickDetailList.Sort("SHIPPING_ORDER_ID", dictionary).ToList();
            return vPickDetailList;
        }
    }
}
