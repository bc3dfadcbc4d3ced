/*
 * Resolves a partner-defined URL for an order and stamps box-arrival markers on putaway and pick
 * records. The URL path branches on order type: receipts read the vendor id and shipping orders
 * the customer id from the order's trade-partner table, fetch that partner from the configuration
 * client, and pick one of five UDF fields by button text. The container-code methods turn a
 * location group into its locations, find open records on them that lack the arrival marker, and
 * write an HTML marker into a UDF field. Both call SetProhibitCommit before their edits and Commit
 * once at the end. The pick version also picks a single wave and sends one sowing-wall light-up
 * task per shipping order before that commit.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class FennozaService : BaseService
    {


        /// <summary>
        /// 获取供应商的udfurl地址
        /// </summary>
        public string GetVendorUdfUrl(string receipId, string buttonId)
        {
            // Only the first vendor id returned for the receipt is used, even if the receipt has
            // several trade-partner rows.
            string vendorId = repo.GetQueryableByQuery<receipt_trade_partner>(x => x.RECEIPT_ID == receipId, false).Select(x => x.VENDOR_ID)
                .FirstOrDefault();

            // A missing row and a blank vendor id both end here, before any call to the
            // configuration client.
            if (string.IsNullOrWhiteSpace(vendorId))
            {
                throw new BusinessException($"入库单[{receipId}]没有供应商信息");
            }

            SCMConfigrationClinet configrationClinet = SCMConfigrationClinet.GetInstance();
            SearchParameters parameters = new SearchParameters().AddQueryModel(x =>
            {
                x.Field = "VendorID";
                x.Method = QueryMethod.Eq;
                x.Value = vendorId;
            });

            // Only the first vendor matching the single VendorID equality filter is used.
            VendorQueryDTO vendorDTO = configrationClinet.GetQueryVendorModeList(ref parameters).FirstOrDefault();
            if (vendorDTO == null)
            {
                throw new BusinessException($"没有找到供应商[{vendorId}]数据");
            }

            // Tuple positions 1 to 5 carry the vendor's UDF1 to UDF5, which GetUdfUrl maps to the
            // five filing buttons.
            return GetUdfUrl(buttonId, (vendorDTO.VENDOR_UDF1, vendorDTO.VENDOR_UDF2, vendorDTO.VENDOR_UDF3, vendorDTO.VENDOR_UDF4, vendorDTO.VENDOR_UDF5.ToString()));
        }

        /// <summary>
        /// Chooses a tuple slot by substring match on the button text, testing cases top to bottom
        /// so the first match wins. Unmatched or null button text returns an empty string, because
        /// the string type pattern never matches null.
        /// </summary>
        private string GetUdfUrl(string buttonId, ValueTuple<string, string, string, string, string> udfInfo)
        {
            string result = string.Empty;
            // Example: a button text of "车辆备案查询" contains "车辆备案", so Item2 is returned.
            switch (buttonId)
            {
                case string item when item.Contains("企业备案"):
                    result = udfInfo.Item1;
                    break;

                case string item when item.Contains("车辆备案"):
                    result = udfInfo.Item2;
                    break;

                case string item when item.Contains("人员备案"):
                    result = udfInfo.Item3;
                    break;

                case string item when item.Contains("随货单证备案"):
                    result = udfInfo.Item4;
                    break;

                case string item when item.Contains("印章印模备案"):
                    result = udfInfo.Item5;
                    break;
            }

            return result;
        }

        public string GetUdfUrl(string orderId, string orderType, string buttonId)
        {
            // Lowercasing makes the match case-insensitive, so "ShippingOrder" goes to the
            // customer path. Any type other than these two returns an empty string.
            if(orderType.ToLower() == "shippingorder")
            {
                return GetCustomerUdfUrl(orderId, buttonId);
            }

            if(orderType.ToLower() == "receipt")
            {
                return GetVendorUdfUrl(orderId, buttonId);
            }

            return string.Empty;
        }
        public string GetCustomerUdfUrl(string orderId, string buttonId)
        {
            // Mirrors the vendor lookup, but reads the customer id from the shipping order's
            // trade-partner rows.
            string customerId = repo.GetQueryableByQuery<shipping_trade_partner>(x => x.SHIPPING_ORDER_ID == orderId, false).Select(x => x.CUSTOMER_ID)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(customerId))
            {
                throw new BusinessException($"出库单[{orderId}]没有客户信息");
            }

            SCMConfigrationClinet configrationClinet = SCMConfigrationClinet.GetInstance();
            SearchParameters parameters = new SearchParameters().AddQueryModel(x =>
            {
                x.Field = "CustomerID";
                x.Method = QueryMethod.Eq;
                x.Value = customerId;
            });

            CustomerQueryDTO CustomerDTO = configrationClinet.GetQueryCustomerModeList(ref parameters).FirstOrDefault();
            if (CustomerDTO == null)
            {
                throw new BusinessException($"没有找到客户[{customerId}]数据");
            }

            // The customer's five UDF fields fill the tuple in the same slot order as the
            // vendor's.
            return GetUdfUrl(buttonId, (CustomerDTO.CustomerUdf1, CustomerDTO.CustomerUdf2, CustomerDTO.CustomerUdf3, CustomerDTO.CustomerUdf4, CustomerDTO.CustomerUdf5)) ; 
        }

        /// <summary>
        /// 根据货位组更新上架任务
        /// </summary>
        public void UpdatePutawayTaskDetailByContainerCode(string containerCode)
        {
            // A location group code becomes its distinct location codes. An empty group throws
            // before any task is read.
            List<string> locList = repo.GetQueryableByQuery<location>(x => x.LOC_GROUP == containerCode, true).Select(x => x.LOC).Distinct().ToList();

            if (!locList.Any())
            {
                throw new BusinessException($"没有查询到货位组[{containerCode}]包含的货位");
            }

            // Only processing tasks whose PTD_UDF2 is blank or lacks the marker text qualify, so a
            // repeated call for the same group throws instead of re-marking. Result blocks on the
            // async query.
            List<putaway_task_detail> putawayTaskDetailList = repo.GetByQueryAsync<putaway_task_detail>(x =>
                locList.Contains(x.LOC) && x.PT_STATUS_SC == PutawayStatus.Processing && (string.IsNullOrWhiteSpace(x.PTD_UDF2) || !x.PTD_UDF2.Contains("Y-箱子到达"))
               , true, false).Result;

            if (!putawayTaskDetailList.Any())
            {
                throw new BusinessException($"没有查询到匹配货位组[{containerCode}]中货位含有的上架中的上架任务");
            }

            // Set before the edits so that they are saved together by the single Commit below.
            SetProhibitCommit();
            putawayTaskDetailList.ForEach(
                x =>
                {
                    // The marker is wrapped in HTML for red bold display. Later filters test for
                    // the inner text only, so the markup does not affect matching.
                    x.PTD_UDF2 = "<span style='color:red;font-weight:bold'>Y-箱子到达</span>";
                    AutoFillModelData(x);
                });
            Commit();
        }

        public void UpdateShippingPickDetailByContainerCode(string containerCode)
        {
            // Here the prohibit flag is set before any query, so everything this method changes
            // waits for the final Commit.
            SetProhibitCommit();
            List<string> locList = repo.GetQueryableByQuery<location>(x => x.LOC_GROUP == containerCode, true).Select(x => x.LOC).Distinct().ToList();
            if (!locList.Any())
            {
                throw new BusinessException($"没有查询到货位组[{containerCode}]包含的货位");
            }

            //查到任务池里的数据
            var v = repo.GetQueryableByQuery<v_shipping_pick_list>(x => x.ORDER_STATUS_SC == OrderStatus.New && !string.IsNullOrWhiteSpace(x.WAVE_ID) && locList.Contains(x.LOC) && (string.IsNullOrWhiteSpace(x.PICK_UDF1) || !x.PICK_UDF1.Contains("Y-箱子到达")), true);
            
            // The view rows come from new orders that are already in a wave, sit on the group's
            // locations and are not yet marked. Only pick id and wave id are loaded.
            var waveShippingPickList = v.Select(x => new { x.PICK_ID, x.WAVE_ID }).ToList();
            
            if (!waveShippingPickList.Any())
            {
                throw new BusinessException($"没有查询到货位组[{containerCode}]包含的分配明细");
            }

            List<string> waveIdList = waveShippingPickList.Select(x => x.WAVE_ID).Distinct().ToList();
            // Only waves whose WAVE_UDF1 is "Y" qualify.
            List<wave> waveList = repo.GetByQueryAsync<wave>(x => waveIdList.Contains(x.WAVE_ID) && x.WAVE_UDF1 == "Y", true, true).Result;

            if (!waveList.Any())
            {
                throw new BusinessException($"没有查询到分配明细匹配的波次单");
            }

            var waveOrder = waveList.FirstOrDefault();
            // With several waves, the one with the latest parseable WAVE_UDF2 date wins, and
            // newest CREATED_DATE breaks ties. An unparseable WAVE_UDF2 becomes null, which sorts
            // after every date in descending order. So a wave with a valid date beats one created
            // later whose UDF2 cannot be parsed.
            if (waveList.Count > 1)
            {
                Func<wave, DateTime?> DateTimeByUdf2 = wave =>
                {
                    if (DateTime.TryParse(wave.WAVE_UDF2, out DateTime result))
                    {
                        return result;
                    }

                    return null;
                };
                waveOrder = waveList.OrderByDescending(x => DateTimeByUdf2(x)).ThenByDescending(x => x.CREATED_DATE).FirstOrDefault();
            }

            // Picks on the same locations that belong to other waves are left untouched.
            List<string> waveShippingPickIdList = waveShippingPickList.Where(x => x.WAVE_ID == waveOrder.WAVE_ID).Select(x => x.PICK_ID).Distinct().ToList();
            List<shipping_pick_detail> waveShippingPickDetailList = repo.GetByQueryAsync<shipping_pick_detail>(x => waveShippingPickIdList.Contains(x.PICK_ID), true, false).Result;
            if (!waveShippingPickDetailList.Any())
            {
                throw new BusinessException($"波次单[{waveOrder.WAVE_ID}]没有匹配的分配明细");
            }

            List<string> shippingOrderIdList = waveShippingPickDetailList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            // SO_UDF35 is read only for the log snapshot below.
            var shippingOrderUdfList = repo.GetQueryableByQuery<shipping_udf>(x => shippingOrderIdList.Contains(x.SHIPPING_ORDER_ID), false).Select(x => new { x.SHIPPING_ORDER_ID, x.SO_UDF35 }).ToList();

            var wvl = new
            {
                waveOrder.WAVE_ID,
                waveOrder.WAVE_UDF2,
                waveOrder.CREATED_DATE,
                PickDetails = waveShippingPickDetailList.Select(x => new { x.PICK_ID, x.LOC, x.ALLOCATED_QTY, x.ORDER_STATUS_SC, x.SHIPPING_ORDER_ID }).ToList(),
                ShippingOrderUdfs = shippingOrderUdfList
            };
            // The snapshot is logged before any pick is modified.
            AddObjectLog(wvl);

            waveShippingPickDetailList.ForEach(x =>
            {
                x.PICK_UDF1 = "<span style='color:red;font-weight:bold'>Y-箱子到达</span>";
                AutoFillModelData(x);
            });

            // A single handler resolved for the sowing-wall module is reused for every shipping
            // order in the loop.
            DeviceInteractiveTaskBase interactiveTaskBase = unity.Resolve<DeviceInteractiveTaskBase>(Module.SowingWall.ToString());

            foreach (string shippingOrderId in shippingOrderIdList)
            {
                // The type "70" equipment is fetched and checked again on each iteration, before
                // it is used in the log and the task.
                equipment_management equipment = GetEquipmentManagement("70");
                CheckEquipmentManagement(equipment);
                AddLog($"查询到类型为[70]的设备类型[{equipment.EQUIPMENT_CODE}]UDF1[{equipment.VAS_UDF1}]");

                DeviceTaskDTO taskInfo = new DeviceTaskDTO()
                {
                    ORDER_ID = shippingOrderId
                };

                // Builds one detail per location for this order. QTY sums allocated quantities
                // with null counted as 0, and SKU and attribute come from the group's first row.
                // Example: two picks at one location allocated 3 and null give a QTY of 3.
                List<DeviceTaskDetailDTO> taskDetails = waveShippingPickDetailList.Where(x => x.SHIPPING_ORDER_ID == shippingOrderId).GroupBy(x => x.LOC).Select(
                   x =>
                   {
                       DeviceTaskDetailDTO detailInfo = new DeviceTaskDetailDTO();
                       detailInfo.LOC = x.Key;
                       detailInfo.SKU = x.FirstOrDefault().SKU_ID;
                       detailInfo.QTY = x.Sum(z => z.ALLOCATED_QTY.GetValueOrDefault());
                       detailInfo.SKU_ATTR = x.FirstOrDefault().ATTR_ID;
                       return detailInfo;
                   }).ToList();

                // Clears the reused handler before registering and sending this order's task.
                interactiveTaskBase.ResetToForNewTask();
                interactiveTaskBase.RegisterTaskInfo(SowingWallDeviceInteractiveTask.Operate.LightUp.ToString(), new DeviceInteractiveTaskOptions()
                {
                    IsMatchTaskId = true
                });
                interactiveTaskBase.SetDeviceInfo(string.Empty, equipment);
                interactiveTaskBase.SendTask(SowingWallDeviceInteractiveTask.Operate.LightUp.ToString(),
                    taskInfo,
                    taskDetails
                );

                // An empty task id after sending counts as failure. It throws before Commit, so
                // this method does not commit its marker edits.
                if (string.IsNullOrWhiteSpace(interactiveTaskBase.DeviceInteractiveTaskId))
                {
                    throw new BusinessException("发送设备任务失败");
                }

                AddLog("创建WCS任务完成");
                AddObjectLog(new { WCS = interactiveTaskBase.Task, WCSD = interactiveTaskBase.TaskDetails });
            }

            // One commit covers the pick markers after every order's device task has been sent.
            Commit();

        }
    }    
}
