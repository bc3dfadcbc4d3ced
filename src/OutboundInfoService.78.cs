/*
 * Creates in-transit records and then transfer receipts for shipped orders, but only when system
 * setting SYS-10043 is on. It loads shipped detail rows not yet marked in-transit, then their
 * orders that name a destination warehouse. For each order it saves the in-transit record,
 * commits, and submits it as a "Transfer" receipt. Only failures are returned, so orders that
 * succeed or are filtered out add nothing to the list.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 创建在途和入库单
        /// </summary>
        public List<ShippingResult> CreateIntransitAndReceipt(List<string> orderIds)
        {
            var outboundFun = _unity.Resolve<OutboundFunction>();
            var outboundInfoService = _unity.Resolve<OutboundInfoService>();
            var resultList = new List<ShippingResult>();
            var cacheSysSettingResult = _unity.Resolve<CacheSysSetting>();
            // Warehouse config for the current warehouse GID, passed on to every receipt
            // submission below.
            var queryDto = CommonMethod.GetWHConfigByWHGID(_unity.Resolve<WHConfigQueryDTO>().WH_GID);
            // The setting is registered with the cache before its switch is read.
            cacheSysSettingResult.Register("", new string[] { "SYS-10043" });
            if (!cacheSysSettingResult.IsSettingSwitchOn("SYS-10043", null))
            {
                //如果没有在途启动则返回
                return resultList;
            }

            // Only rows with IS_SHIPPING_INTRANSIT "N" are taken, so details already marked
            // in-transit are not picked up again.
            var shippingList = _repo.GetByQuery<shipping_detail_history>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && x.ORDER_STATUS_SC == OrderStatus.Shipped && x.IS_SHIPPING_INTRANSIT == "N", true, false);
            var shippingOrderIds = shippingList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            // Orders missing DEST_WH_ID or DEST_WH_GID are dropped here and produce no result
            // entry.
            var orderModels = _repo.GetByQuery<shipping_order>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(x.DEST_WH_ID) && !string.IsNullOrEmpty(x.DEST_WH_GID), true, false);
            foreach (var order in orderModels)
            {
                //创建在途
                var detailInfo = shippingList.Where(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                // On success, OTHER_INFO carries what the receipt step submits.
                var syncResult = outboundFun.SaveShippingIntransit(this._unity, this._unitofWork, order, detailInfo, null);
                if (syncResult.IS_OK == "Y")
                {
                    try
                    {
                        // The commit runs before the receipt step, so the in-transit record stays
                        // saved even if receipt creation fails.
                        this._unitofWork.Commit(true);
                        //生成入库单
                        syncResult = outboundInfoService.SubmitShippingIntransit(syncResult.OTHER_INFO, queryDto, "Transfer").FirstOrDefault();
                        // A null result means the submission returned an empty list.
                        if (syncResult == null || syncResult.IS_OK == "N")
                        {
                            resultList.Add(new ShippingResult() { SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = string.Format(C.R("Outbound_000241"), order.SHIPPING_ORDER_ID, syncResult == null ? string.Empty : syncResult.ERROR_MSG) });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Exceptions from the commit or the receipt step use the same message key
                        // as a failed save.
                        resultList.Add(new ShippingResult() { SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = string.Format(C.R("Outbound_000240"), order.SHIPPING_ORDER_ID, ex.Message) });
                    }
                }
                else
                {
                    resultList.Add(new ShippingResult() { SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = string.Format(C.R("Outbound_000240"), order.SHIPPING_ORDER_ID, syncResult.ERROR_MSG) });
                }
            }
            return resultList;
        }
    }
}
