/*
 * Handles picking of stockup rows (shipping_stockup_detail) into a target container identified by
 * TO_LPN_ID. A row counts as open when its status is New or PartStockup, and its remaining
 * quantity is STOCKUP_QTY minus PICKED_QTY. The VLM pick validates the request, orders the
 * matching rows by numeric logical pick location and hands them to StockupPickBySku. Shortage
 * picks close the selected rows as Stockup, then edit the container inside the same database
 * transaction, marking it picked when those rows held all of the container's remaining quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using Quantum.Applications;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Outbound;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.TransferDatas;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Filters;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.DTO;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.SelectService;
using Quantum.FrameWorkCore.Log;
using AutoMapper;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        public bool IsPickCarryOut(ShippingStockupPickInfo pickInfo)
        {
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Sums remaining quantity over open rows for this container, SKU and location.
            var res = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == pickInfo.TO_LPN_ID && n.SKU_ID == pickInfo.SKU_ID && n.LOC == pickInfo.LOC && stockupStatus.Contains(n.STOCKUP_STATUS_SC))
                .Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);

            // With no matching rows the sum is 0, so the pick counts as carried out.
            if (res > 0)
                return false;
            return true;
        }
        public bool StockupVLMPick(ShippingStockupPickInfo pickInfo, decimal pickedQty)
        {
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Unlike the check above, this does not filter by LOC, so quantity can be drawn from
            // several locations of the same SKU and pack.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == pickInfo.OWNER_ID && n.SKU_ID == pickInfo.SKU_ID && n.TO_LPN_ID == pickInfo.TO_LPN_ID
                                                      && n.PACK_ID == pickInfo.PACK_ID && n.UOM_ID == pickInfo.UOM_ID && stockupStatus.Contains(n.STOCKUP_STATUS_SC)
                                                      && n.STOCKUP_QTY > n.PICKED_QTY, true, false);
            //校验出库数量必须大于0
            CheckStockupQty(pickedQty);
            //校验可拣数量
            CheckCanStockupQty(stockups, pickedQty, pickInfo);
            //检验该容器是否为VLM模式
            CheckVLMPickMode(pickInfo.TO_LPN_ID);
            // Orders the rows so the picked quantity is consumed location by location.
            stockups = SortByPKLoc(stockups);
            // True only when the picked quantity equals everything still open in the container
            // across all SKUs. For example, with 5 left of one SKU and 3 of another, picking 5
            // gives false.
            var canCompletePick = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == pickInfo.TO_LPN_ID
                         && stockupStatus.Contains(n.STOCKUP_STATUS_SC)).Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) == pickedQty;
            // The flag lets the pick mark the whole container as completed.
            StockupPickBySku(stockups, pickedQty, null, shippingContainerId: pickInfo.TO_LPN_ID, isContainerPickCompleted: canCompletePick);
            return canCompletePick;
        }
        private List<shipping_stockup_detail> SortByPKLoc(List<shipping_stockup_detail> stockups)
        {
            var cacheLocation = _unity.Resolve<CacheLocationData>();
            var locList = cacheLocation.Getlocationlist(stockups.Select(n => n.LOC).Distinct().ToList());
            // Maps each location to its PK_LOGICAL_LOC as a number. A non-numeric value maps to
            // int.MaxValue, so "12" gives 12 and such locations go after all numeric ones.
            var locCompare = locList.ToDictionary(n => n.LOC, n =>
            {
                int res = 0;
                if (!int.TryParse(n.PK_LOGICAL_LOC, out res))
                    return int.MaxValue;
                else
                    return res;
            });
            // Sort takes the LOC field and this map. Ties are then ordered by LOC, and larger
            // PACK_QTY comes first.
            stockups = stockups.Sort("LOC", locCompare).ThenBy(n => n.LOC).ThenByDescending(n => n.PACK_QTY).ToList();
            return stockups;
        }
        /// <summary>
        /// 整个箱子是否拣货出完
        /// </summary>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        public bool IsToLpnPickCompleted(string toLpnId)
        {
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // True when no New or PartStockup row remains for the container, including when it has
            // no rows at all.
            return !_repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == toLpnId
                         && stockupStatus.Contains(n.STOCKUP_STATUS_SC)).Any();
        }
        public void StockupWholeLpnShortagePick(String toLpnId, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos)
        {
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Takes every open row of the container regardless of SKU or location. The completion
            // flag is passed as true because all of them are being closed.
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == toLpnId&& stockupStatus.Contains(n.STOCKUP_STATUS_SC), true, false);
            StockupShortagePick(stockups, toLpnId, true, skuLpnSettingUsedInfos);
        }
        public void StockupShortagePick(ShippingStockupPickInfo pickInfo)
        {
            // The lock key plus container id makes concurrent shortage picks on the same container
            // wait on each other. The using declaration releases the lock when the method returns.
            var lockkey = "ShortagePick";
            var lockValue = pickInfo.TO_LPN_ID;
            using FunctionStatusProxyService.QuantumLockManagerProxy qLock = FunctionStatusProxyService.QuantumLockManagerProxy
             .GetQuantumLockManager(lockkey,
                                    lockValue,
                                    lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            // The warehouse id must be set before Lock is called.
            qLock.SetWhId(CommonMethod.GetWhGid(_unity));
            qLock.Lock();
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            var stockups = _repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == pickInfo.OWNER_ID && n.SKU_ID == pickInfo.SKU_ID && n.LOC == pickInfo.LOC && n.TO_LPN_ID == pickInfo.TO_LPN_ID
                          && n.PACK_ID == pickInfo.PACK_ID && n.UOM_ID == pickInfo.UOM_ID && stockupStatus.Contains(n.STOCKUP_STATUS_SC), true, false);
            var stockupQty = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == pickInfo.TO_LPN_ID && stockupStatus.Contains(n.STOCKUP_STATUS_SC))
                 .Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
            // Compares the container's total open quantity with what the selected rows hold. For
            // example, 8 open in the container and 8 in these rows gives true, so the container is
            // marked picked.
            var isContainerPickCompleted = stockupQty == stockups.Sum(x => x.STOCKUP_QTY - x.PICKED_QTY);
            StockupShortagePick(stockups, pickInfo.TO_LPN_ID, isContainerPickCompleted);
        }
        private void StockupShortagePick(List<shipping_stockup_detail> stockups, string shippingContainerId, bool isContainerPickCompleted, List<SkuLpnSettingUsedInfoDTO> skuLpnSettingUsedInfos = null)
        {
            CheckHasStockup(stockups);

            var cBaseService = new BaseService();
            using (var trans = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var item in stockups)
                    {
                        // A shortage pick closes the row without changing PICKED_QTY, leaving the
                        // unpicked remainder unfilled.
                        item.STOCKUP_STATUS_SC = OrderStockupStatus.Stockup;
                        cBaseService.AutoFillModelData(item);
                    }
                    //保存修改
                    _unitOfWork.Commit();
                    //更新容器
                    var containerService = _unity.Resolve<ShippingContainerService>();
                    // Init must come first so that SetExtendInfo and Edit act on this container.
                    // The shared _containerInfo is applied on every call.
                    containerService.Init(shippingContainerId);
                    containerService.SetExtendInfo(_containerInfo);
                    containerService.Edit();
                    if (isContainerPickCompleted)
                        containerService.Picked();
                    // Only the whole-container shortage path passes settings, so only that path
                    // refreshes the container type.
                    if (skuLpnSettingUsedInfos != null)
                        containerService.RefreshContainerType(skuLpnSettingUsedInfos, false);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failure while rolling back is logged only at debug level, so the original
                    // exception is still logged and rethrown.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception ext)
                    {
                        LogEx.LogDebug(ext.Message);
                    }
                    LogExExt.LogError(ex);
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
            }
        }
    }
}
