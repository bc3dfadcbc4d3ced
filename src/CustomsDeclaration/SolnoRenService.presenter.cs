/*
 * Picks stock for a VNA shipping order from the stock thumbnail view by spreading the requested
 * quantity over the current user's designated, still-open stockup rows for one location and SKU.
 * Rows with the scanned production date are used first, then, unless the SKU is strictly
 * controlled, the remaining rows. The resulting stockup entries become pick details per order
 * line, which an allocation processor and then a pick processor run through while sharing one
 * related-data cache. Container packing and serial scanning may follow, all inside one database
 * transaction, while a lock on the order is held for the whole call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Forms;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration.EFExtensions;
using SCM.WMS7.Service.CustomsDeclaration.Enums;
using SCM.WMS7.Service.CustomsDeclaration.Parser.Qo;
using SCM.WMS7.Service.CustomsDeclaration.Request;
using SCM.WMS7.Service.CustomsDeclaration.Response;
using System;
using System.Collections.Generic;
using System.Linq;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制服务
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 库存缩略图拣货
        /// </summary>
        /// <param name="shippingOrderId">VNA出库单号</param>
        /// <param name="isSkuStrictControl">是否SKU严格控制</param>
        /// <param name="stockDetail">VNA库存缩略图数据</param>
        /// <param name="produceDate">生产日期</param>
        /// <param name="pickedQty">拣货量</param>
        /// <param name="serials">序列号明细</param>
        /// <param name="lpnNo">容器号</param>
        /// <param name="lpnId">容器ID</param>
        /// <exception cref="BusinessException"></exception>
        public object StockupPick(string shippingOrderId, bool isSkuStrictControl, ShippingStockupDetailDTO stockDetail, DateTime produceDate, decimal pickedQty, List<string> serials,
            string lpnNo, string lpnId)
        {
            // A zero or negative quantity is rejected before any lock is taken or any row is read.
            if (pickedQty <= 0) throw new BusinessException(R("拣货量必须大于0"));
            var completedStatus = new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            // This lock on the order number with the NoWait condition encloses everything up to
            // the commit, so pick rows are read, split and written under the same lock.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLockManager.Lock();
            // Only rows still to pick are candidates: not stocked-up or closed, with open
            // quantity, matching the scanned location and SKU, and designated to the logged-in
            // user. Ordering by order line makes the split below fill lower lines first.
            var shippingOrderStockupDetail = repo.GetQueryableByQuery<shipping_stockup_detail>(o =>
                o.SHIPPING_ORDER_ID == shippingOrderId
                && !completedStatus.Contains(o.STOCKUP_STATUS_SC)
                && o.STOCKUP_QTY - o.PICKED_QTY > 0
                && o.LOC == stockDetail.LOC
                && o.SKU_ID == stockDetail.SKU_ID
                && o.DESIGNATE_BY == LoginUser.UserID
                && o.IS_DESIGNATE == "Y")
                .OrderBy(n => n.ORDER_LINE_ID)
                .ToList();
            CheckHasStockups(shippingOrderId, shippingOrderStockupDetail);
            // Open quantity is summed over all candidate rows regardless of production date. An
            // empty list sums to 0, so with pickedQty above 0 the check below throws, and the list
            // is non-empty past this point.
            var surplusQty = shippingOrderStockupDetail.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) ?? 0;
            if (surplusQty < pickedQty)
                throw new BusinessException(string.Format(R("拣货量[{0}]大于备货量[{1}]"), pickedQty,
                    shippingOrderStockupDetail.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)));
            // Under strict SKU control, the scanned production date must equal the date on the
            // thumbnail row being picked.
            if (produceDate != stockDetail.PRODUCE_DATE && isSkuStrictControl)
                throw new BusinessException(string.Format(R("货品备货规则使用了严格管控,生产日期[{0}]必须和备货的生产日期[{1}]一致"),
                    DateTimeExtensions.ToDate(produceDate, "-"), DateTimeExtensions.ToDate(stockDetail.PRODUCE_DATE.GetValueOrDefault(), "-")));

            var stockups = new List<ShippingWaveStockupDTO>();
            // exQty carries the quantity still unassigned after each pass of
            // GenerateStockupPickDetails.
            decimal exQty = pickedQty;
            //步骤1：先找产日期是自己的记录，拣货
            var findList = shippingOrderStockupDetail.Where(n => n.PRODUCE_DATE == produceDate).ToList();
            exQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, findList, stockups, exQty);
            //步骤2：没有找到的话就是没有备货或者设计剩余的
            if (exQty > 0 && isSkuStrictControl)
            {
                // In strict mode, quantity left after the same-date pass is never taken from rows
                // with other dates.
                throw new BusinessException(string.Format(R("拣货量[{0}]大于生产日期[{2}]的备货量[{1}]"), pickedQty,
                    shippingOrderStockupDetail.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY), DateTimeExtensions.ToDate(produceDate, "-")));
            }
            if (exQty > 0)
            {
                // The second pass takes rows whose production date differs. Each resulting entry
                // is still stamped with the scanned produceDate by GenerateStockupPickDetails.
                var findList2 = shippingOrderStockupDetail.Where(n => n.PRODUCE_DATE != produceDate).ToList();
                shipping_stockup_detail[] exists = findList2.Where(n => n.PRODUCE_DATE == produceDate).ToArray();
                if (exists.Length > 0)
                {
                    findList2.RemoveAll(exists);
                    findList2.InsertRange(0, exists);
                }
                exQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, findList2, stockups, exQty);
            }
            var ownerInfo = unity.Resolve<CacheOwnerInfo>();
            // The owner and SKU rule are taken from the first candidate row, which is the lowest
            // order line.
            var first = shippingOrderStockupDetail.First();
            var owner = first.OWNER_ID;
            // isF225 is true only when the owner's SKU rule has SKU_GROUP4 equal to the literal
            // "是". It selects the pick UDF setting below.
            var isF225 = ownerInfo.GetSkuRule(owner, first.SKU_ID)?.SKU_GROUP4 == "是";
                // A second lock is keyed on the container number, but Lock() is called only when
                // lpnNo is non-empty.
                using (var quantumLockManagerProxy =
                    FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", lpnNo, null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    quantumLockManagerProxy.SetWhId(CommonMethod.GetWhGid(unity));
                    var related = unity.Resolve<CacheShippingOrderRelatedData>();
                    // The order is registered in one related-data object that both processors
                    // receive, so they work on the same cached order data.
                    related.Register(shippingOrderId);
                    if (!string.IsNullOrEmpty(lpnNo))
                    {
                        quantumLockManagerProxy.Lock();
                    }
                    var stockupProcessor = unity.Resolve<StockupProcessor>();
                    var allocationProcessor = unity.Resolve<Common.Processor.OrderProcessor.AllocationProcessor>();
                    var pickProcessor = unity.Resolve<Common.Processor.OrderProcessor.PickProcessor>();
                    allocationProcessor.SetRelatedData(related);
                    allocationProcessor.SkipStep = OrderOptionStep.Pick;
                    allocationProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.SetRelatedData(related);
                    pickProcessor.SetOptions(new ShippingOrderOptions
                    {
                        IsNotReloadDetail=true,
                        PickUdfSetting = isF225 ? new UDFSettingDTO
                        {
                            UDF1 = "未灌程序"
                        } : null
                    });
                    pickProcessor.SkipStep = OrderOptionStep.Pick;
                    pickProcessor.SetIsProcessIgnoreStatus(true);
                    pickProcessor.IsUsedNewUpdateOrder = true;
                    var list = stockups.GroupBy(n => n.ORDER_LINE_ID);
                    List<ShippingPickDetailQueryDTO> shippingPickDetailQueryDTOs = new List<ShippingPickDetailQueryDTO>();
                    foreach (var item in list)
                    {
                        var lineID = item.Key;
                        stockupProcessor.SetProcessData(shippingOrderId, lineID.Value);
                        shippingPickDetailQueryDTOs.AddRange(stockupProcessor.GeneratePickDetail(item.ToList()));
                    }
                    // Allocation, pick, packing and serial scanning share this transaction, so a
                    // failure in any step leaves none of them applied.
                    using (IDbContextTransaction transaction = ((DbContext)unitofWork.DataContext).Database.BeginTransaction())
                    {
                        try
                        {
                            allocationProcessor.SetProcessData(shippingPickDetailQueryDTOs);
                            allocationProcessor.Exceute(shippingOrderId);
                            pickProcessor.SetStockups(stockups);
                            // The pick processor consumes the pick details produced by the
                            // allocation run, so allocation must execute first.
                            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                            pickProcessor.Exceute(shippingOrderId);
                            if (!string.IsNullOrEmpty(lpnNo))
                            { 
                                // The last argument tells packing whether the order reached Picked
                                // status after this pick.
                                AttachedPackingAndAutoReviewed(lpnNo, shippingOrderId, pickProcessor.PickDetails, pickProcessor.Order.ORDER_STATUS_SC== OrderStatus.Picked);
                            }
                            if (serials != null && serials.Count > 0)
                            {
                                var shippingSerialService = unity.Resolve<ShippingSerialService>();
                                shippingSerialService.SetProcessData(shippingOrderId, owner, stockDetail.SKU_ID, false,false);
                                shippingSerialService.ScanSerial(serials, isCheck: true);
                            }
                            // Unit-of-work changes are committed before the database transaction,
                            // so they are written inside it and only made permanent by
                            // transaction.Commit.
                            unitofWork.Commit(true);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                               // A failing rollback is only logged at debug level, so the original
                               // exception is still the one rethrown.
                               transaction.Rollback();
                            }
                            catch (Exception ex1)
                            {
                                LogEx.LogDebug(ex1.Message);
                            }
                            LogExExt.LogError(ex);
                           
                            throw;
                        }
                    }
                }

            }
            // The method returns null on success; failures surface only as exceptions.
            return null;
        }

        /// <summary>
        /// Greedily assigns surplusQty to the rows in list order and appends one stockup entry per
        /// row used to stockups. It returns what could not be assigned. For example, with 10
        /// requested and rows open 4 and 8, it adds entries of 4 and 6 and returns 0. lpnId fills
        /// LPN_ID and toLpnId fills TO_LPN_ID.
        /// </summary>
        private decimal GenerateStockupPickDetails(DateTime produceDate, string lpnId, string toLpnId, List<shipping_stockup_detail> stockupDetailList, List<ShippingWaveStockupDTO> stockups, decimal surplusQty)
        {
            foreach (var item in stockupDetailList)
            {
                ShippingWaveStockupDTO dto = new ShippingWaveStockupDTO()
                {
                    OWNER_ID = item.OWNER_ID,
                    LOC = item.LOC,
                    ORDER_LINE_ID = item.ORDER_LINE_ID ?? 0,
                    PICKED_QTY = Math.Min((item.STOCKUP_QTY - item.PICKED_QTY) ?? 0, surplusQty),
                    SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID,
                    LINE_ID = Convert.ToDecimal(item.LINE_ID),
                    SKU_ID = item.SKU_ID,
                    PRODUCE_DATE = produceDate,
                    LPN_ID = CommonMethod.GetRealString(lpnId),
                    TO_LPN_ID = CommonMethod.GetRealString(toLpnId)
                };
                // Each entry takes the smaller of the row's open quantity and the remainder, so
                // surplusQty never drops below zero.
                surplusQty -= dto.PICKED_QTY ?? 0;
                stockups.Add(dto);
                if (surplusQty == 0)
                {
                    // The loop stops once the request is covered, so later rows get no entries. If
                    // the rows run out first, the positive remainder is returned to the caller.
                    break;
                }
            }
            return surplusQty;
        }
    }
}
