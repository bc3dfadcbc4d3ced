/*
 * Picks stocked-up shipping quantities for one order, SKU and location while holding a per-order
 * pick lock. It turns the stockup rows into pick details, which an allocation processor and then a
 * pick processor apply inside one ReadCommitted transaction. StockupPickCheck runs the same
 * validation and detail generation but writes nothing. GenerateStockupPickDetails spreads a
 * requested quantity over the stockup rows in order. When no quantity is given, it sizes each row
 * from the available inventory that AllLpnCaseInvQty totals per location, lot, SKU and LPN-or-case
 * key.
 */
using System;
using Quantum.FrameWorkCore;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using System.Linq.Expressions;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Dapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Validater.Shipping;
using Quantum.Contract.Common.Query.Page;
using SCM.WMS7.Service.Authorization;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.DataAccess.Bridge.Management;
using System.Data;
using Quantum.FrameWorkCore.Serializer;
using SCM.WMS7.Service.Common.DataAccess.Bridge.Shipping;
using SCM.WMS7.Service.Common.DataAccess.Bridge.Basic;
using Autofac.Core;
using SCM.WMS7.DTO.Myso.Response;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.StockupProcessor;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
	{

        public object StockupPick(string orderId, string loc, string lpnId, string caseId, string skuId, decimal pickQty, List<string> serials = null, string toCaseId = "")
        {
            CheckShippingDiseaseType(orderId);
            decimal pickTotalQty = 0;
            // The lock is keyed on the Pick function, the order and the SKU. Concurrent picks of
            // the same SKU on the same order are therefore serialized while the rows are read,
            // validated and written. RetryOneTimes lets a contended lock be tried once more.
            using (var lkm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionEnum.FunctionStatusMenu.Pick.ToString(), orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                lkm.SetWhId(CommonMethod.GetWhGid(_unity));
                lkm.Lock();
                var stockupDatas = SearchShippingDetailStockUp(orderId, skuId, loc);
               
                if (!string.IsNullOrEmpty(lpnId) && stockupDatas.Count > 0)
                {
                    // Remaining quantity still to pick across the rows, as STOCKUP_QTY minus
                    // PICKED_QTY.
                    var pickQtys = stockupDatas.Sum(c => c.STOCKUP_QTY - c.PICKED_QTY);
                    var lpnInvs = _repo.GetByQuery<vinventory>(c => c.LPN_ID == lpnId);
                    if (lpnInvs.Count > 0)
                    {
                        var InvSum = lpnInvs.Sum(c => c.INV_QTY);
                        // Sums inventory per case on the LPN and keeps only the case with the
                        // largest total.
                        var caseInvs = lpnInvs.GroupBy(c => c.CASE_ID).ToDictionary(x => x.Key, y => y.ToList().Sum(m => m.INV_QTY)).OrderByDescending(c => c.Value).FirstOrDefault();
                        // The ?? binds after the subtraction, so a null difference becomes 0.
                        decimal surplusQty = InvSum - pickQtys ?? 0;

                        // What the LPN would still hold after this pick may not exceed its biggest
                        // case. For example, cases of 10 and 6 with 4 left to pick leave a surplus
                        // of 12, which is more than 10, so the pick is rejected.
                        if (surplusQty > caseInvs.Value)
                        {
                            throw new BusinessException(C.R(C.SHIPPING_NO_STOCKUP_LPN_ERROR));
                        }
                    }
                }
                CheckData(stockupDatas, orderId, skuId, loc);

                // Owner is taken from the first row. This relies on CheckData having rejected an
                // empty result, since First throws on an empty list.
                var ownerId = stockupDatas.First().OWNER_ID;
                var skuRule = _repo.GetByID<sku_rule>(ownerId, skuId);
                if (skuRule == null)
                {
                    throw new BusinessException(string.Format( C.R(C.SKU_NOT_EXIST),ownerId,skuId));
                }
                bool isSerial = skuRule.IS_SERIAL == FunctionEnum.YesOrNoEnum.Y.ToString();

                //获取拣货明细
                var stockupDetails = GenerateStockupPickDetails(stockupDatas, pickQty, lpnId, caseId);
                // One cached data set for the order is shared by the allocation and pick
                // processors, so both work from the same order state.
                var cacheMgr = _unity.Resolve<CacheShippingOrderRelatedData>();
                cacheMgr.Register(orderId);

                var stockupProcessor = _unity.Resolve<StockupProcessor>();
                var allProcessor = _unity.Resolve<AllocationProcessor>();
                var pickProcessor = _unity.Resolve<PickProcessor>();

                allProcessor.SetRelatedData(cacheMgr);
                // Both processors skip their own Pick step, and the pick processor ignores order
                // status and does not reload details. The stockup rows prepared here drive the
                // pick instead.
                allProcessor.SkipStep = OrderOptionStep.Pick;
                allProcessor.IsUsedNewUpdateOrder = true;
                pickProcessor.SetRelatedData(cacheMgr);
                pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail =true});
                pickProcessor.SkipStep = OrderOptionStep.Pick;
                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.IsUsedNewUpdateOrder = true;
                // Pick details are produced per order line. Each group key must carry an order
                // line id, because its Value is read.
                var orderDetails = stockupDetails.GroupBy(n => n.ORDER_LINE_ID);
                List<ShippingPickDetailQueryDTO> details = new List<ShippingPickDetailQueryDTO>();
                
                foreach (var item in orderDetails)
                {
                    var orderLineId = item.Key;
                    stockupProcessor.SetProcessData(orderId, orderLineId.Value);
                    details.AddRange(stockupProcessor.GeneratePickDetail(item.ToList()));
                }
                // A target case, when given, overrides TO_CASE_ID on every generated detail.
                if (!string.IsNullOrEmpty(toCaseId))
                {
                    details.ForEach(f => { f.TO_CASE_ID = toCaseId; });
                }
                _nowPickDatas.AddRange(details);
                var transactions = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                
                try
                {
                    allProcessor.SetProcessData(details);

                    // Allocation must run before the pick, because the pick processor consumes
                    // allocProcessor.PickDetails.
                    allProcessor.Exceute(orderId);
                    List<decimal> lineIds = stockupDetails.Select(s => s.LINE_ID).ToList();
                    // The pick processor receives only the stockup rows whose LINE_ID appears
                    // among the generated details.
                    pickProcessor.SetStockups(stockupDetails, stockupDatas.Where(w => lineIds.Contains(w.LINE_ID)).ToList());
           
                    pickProcessor.SetProcessData(allProcessor.PickDetails);
                    pickProcessor.Exceute(orderId);
                    pickTotalQty = pickProcessor.TotalPickedQty;
                    //生成序列号的拣货历史数据
                    if (isSerial)
                    {
                        CreateShippingHistorySerial(orderId, lpnId, caseId, ownerId, skuId, stockupDetails, serials,toCaseId);
                    }
                    // The unit of work is committed first so its changes are flushed inside the
                    // open transaction. The database transaction is committed after that.
                    _unitofWork.Commit(true);
                    transactions.Commit();

                }
                catch (Exception ex)
                {
                    try
                    {
                        // Failures during reset or rollback are only logged at debug level, so the
                        // original exception is the one logged and rethrown.
                        _unitofWork.Reset();
                       
                        transactions.Rollback();
                    }
                    catch (Exception exc)
                    {
                        LogEx.LogDebug(exc.Message);
                    }
                    ex.LogError();
                    throw;
                }
                finally
                {
                    transactions?.Dispose();
                }
            }
            // Runs after the lock is released, using the total the pick processor reported. It
            // stays 0 if nothing was picked.
            return CheckIsNext(orderId, loc, skuId, pickTotalQty);
        }

        /// <summary>
        /// Runs the same lock, LPN surplus check, data check and SKU lookup as StockupPick. It then
        /// generates the details only to compare quantities, and nothing is saved.
        /// </summary>
        public void StockupPickCheck(string orderId, string loc, string lpnId, string caseId, string skuId, decimal pickQty)
        {
            CheckShippingDiseaseType(orderId);
            using (var lkm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FunctionEnum.FunctionStatusMenu.Pick.ToString(), orderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                lkm.SetWhId(CommonMethod.GetWhGid(_unity));
                lkm.Lock();
                var stockupDatas = SearchShippingDetailStockUp(orderId, skuId, loc);                
                if (!string.IsNullOrEmpty(lpnId) && stockupDatas.Count > 0)
                {
                    var pickQtys = stockupDatas.Sum(c => c.STOCKUP_QTY - c.PICKED_QTY);
                    var lpnInvs = _repo.GetByQuery<vinventory>(c => c.LPN_ID == lpnId);
                    if (lpnInvs.Count > 0)
                    {
                        var InvSum = lpnInvs.Sum(c => c.INV_QTY);
                        var caseInvs = lpnInvs.GroupBy(c => c.CASE_ID).ToDictionary(x => x.Key, y => y.ToList().Sum(m => m.INV_QTY)).OrderByDescending(c => c.Value).FirstOrDefault();
                        decimal surplusQty = InvSum - pickQtys ?? 0;

                        if (surplusQty > caseInvs.Value)
                        {
                            throw new BusinessException(C.R(C.SHIPPING_NO_STOCKUP_LPN_ERROR));
                        }
                    }
                }
                CheckData(stockupDatas, orderId, skuId, loc);

                var ownerId = stockupDatas.First().OWNER_ID;
                var skuRule = _repo.GetByID<sku_rule>(ownerId, skuId);
                if (skuRule == null)
                {
                    throw new BusinessException(string.Format( C.R(C.SKU_NOT_EXIST), ownerId, skuId));
                }
                bool isSerial = skuRule.IS_SERIAL == FunctionEnum.YesOrNoEnum.Y.ToString();

                var stockupDetails = GenerateStockupPickDetails(stockupDatas, pickQty, lpnId, caseId);
                var pickQty2 = stockupDatas.Sum(s => s.STOCKUP_QTY - s.PICKED_QTY);
                var stockupPickQty = stockupDetails.Sum(s => s.PICKED_QTY);
                // GenerateStockupPickDetails adds any excess to the last row, so an over-request
                // shows up here. For example, 8 remaining with pickQty 10 yields 10 picked, which
                // is more than 8, so the check throws.
                if (pickQty2 < stockupPickQty)
                {
                    throw new BusinessException(C.R(C.STOCK_NOT_FOUNT_ERROR), FunctionEnum.BusinessExceptionEnum.YES_OR_NO.ToString());
                }
            }
        }

        /// <summary>
        /// Builds one pick detail per stockup row, stamped with the given LPN and case, until the
        /// quantity or inventory runs out.
        /// </summary>
        public List<ShippingWaveStockupDTO> GenerateStockupPickDetails(List<shipping_stockup_detail> shippingDetailStocks, decimal pickQty, string lpnId, string caseId)
        {
            List<ShippingWaveStockupDTO> pickDetails = new List<ShippingWaveStockupDTO>();

            Dictionary<string, decimal> allInvs = new Dictionary<string, decimal>();

            int count = 0;
            // A positive pickQty means the caller chose the amount. Zero or less means "pick what
            // inventory allows", which needs the inventory totals.
            bool isCalculateVolume = pickQty > 0 ? true : false;
            if (!isCalculateVolume)
            {
                allInvs = AllLpnCaseInvQty(shippingDetailStocks, lpnId, caseId);
            }
            foreach (var item in shippingDetailStocks)
            {
                count++;
                decimal pickedQty = 0;
                ShippingWaveStockupDTO pickDetailDto = WmsAutoMapper.Mapper.Map(item, new ShippingWaveStockupDTO());
                pickDetailDto.LPN_ID = lpnId;
                pickDetailDto.CASE_ID = caseId;

                decimal currQty = item.STOCKUP_QTY - item.PICKED_QTY ?? 0;
                if (isCalculateVolume)
                {
                    // Rows are filled in order. With rows of 5 and 3 remaining, pickQty 7 gives 5
                    // then 2 and stops. pickQty 10 gives 5, then 3 plus the leftover 2 on the last
                    // row.
                    pickedQty = Math.Min(currQty, pickQty);
                    pickQty -= pickedQty;
                    pickDetailDto.PICKED_QTY = pickedQty;
                    if (pickQty > 0 && count == shippingDetailStocks.Count)
                    {
                        pickDetailDto.PICKED_QTY += pickQty;
                    }

                    pickDetails.Add(pickDetailDto);
                    if (pickQty > 0)
                    {
                        continue;
                    }
                    else { break; }
                }
                // Inventory mode starts from the row's full remaining quantity.
                pickDetailDto.PICKED_QTY = currQty;
                string lpnOrCase = string.Empty;
                // Case takes precedence over LPN in the key when both are given, matching the keys
                // built in AllLpnCaseInvQty.
                if (!CommonMethod.CheckIsNull(lpnId))
                {
                    lpnOrCase = lpnId;
                }
                if (!CommonMethod.CheckIsNull(caseId))
                {
                    lpnOrCase = caseId;
                }
                string Key = item.LOC + "|" + item.LOT_ATTR01 + "|" + item.SKU_ID + "|" + lpnOrCase;
                // Rows whose key has no positive inventory left are skipped and get no detail.
                if (allInvs.ContainsKey(Key) && allInvs[Key] > 0)
                {
                    // The row is capped at the inventory left, but the key is reduced by the row's
                    // full remaining quantity, so it can go negative. With inventory 2 and a row
                    // of 5, the row picks 2 and the key drops to -3.
                    if (currQty > allInvs[Key])
                    {
                        pickDetailDto.PICKED_QTY = allInvs[Key];
                    }
                    allInvs[Key] -= currQty;

                    // Inventory left on the last row is added to it. With inventory 10 and rows of
                    // 4 and 3, the second row picks 3 plus the leftover 3, which is 6.
                    if (allInvs[Key] > 0 && count == shippingDetailStocks.Count)
                    {

                        pickDetailDto.PICKED_QTY += allInvs[Key];
                    }
                    pickDetails.Add(pickDetailDto);
                }
                // Stops once inventory summed over all keys is used up.
                if (allInvs.Sum(s => s.Value) <= 0)
                {
                    break;
                }

            }
            return pickDetails;
        }
        public void ResetstockupPick() {
            // Zeroes _stockupPickQty, a field shared across the partial class.
            _stockupPickQty = 0;
        }

        /// <summary>
        /// 获取库存表的的库存
        /// </summary>
        private Dictionary<string, decimal> AllLpnCaseInvQty(List<shipping_stockup_detail> shippingDetailStocks, string lpnId, string caseId)
        {
            // Keys are "LOC|LOT_ATTR01|SKU_ID|case-or-LPN" and values are summed AVAILABLE_QTY. It
            // throws when no inventory exists at all, or when any single key has none.
            Dictionary<string, decimal> allInvs = new Dictionary<string, decimal>();
            var invs = GetInvQtyByLotLpnCase(shippingDetailStocks);
            if (invs == null || !invs.Any())
            {
                throw new BusinessException(C.R(C.STOCK_NOT_FOUNT_ERROR));
            }

            var groups = shippingDetailStocks.GroupBy(g => new {  g.LOT_ATTR01, g.SKU_ID, g.LOC });
            foreach (var itemDetail in groups)
            {
                // The group key has no owner, so inventory is matched on the owner of the group's
                // first row.
                var ownerId = itemDetail.FirstOrDefault().OWNER_ID;
                string caseOrLpn = string.Empty;
                var invDatas = invs.Where(v => v.OWNER_ID == ownerId
                                && v.SKU_ID == itemDetail.Key.SKU_ID
                                && v.LOC == itemDetail.Key.LOC);
                // A blank lot attribute means any lot at that location matches.
                if (!string.IsNullOrWhiteSpace(itemDetail.Key.LOT_ATTR01))
                {
                    invDatas = invDatas.Where(i => i.LOT_ATTR01 == itemDetail.Key.LOT_ATTR01);
                }

                if (!CommonMethod.CheckIsNull(lpnId))
                {
                    invDatas = invDatas.Where(w => w.LPN_ID == lpnId);
                    caseOrLpn = lpnId;
                }
                // When both are given, inventory must match both the LPN and the case, while the
                // key uses the case.
                if (!CommonMethod.CheckIsNull(caseId))
                {
                    invDatas = invDatas.Where(w => w.CASE_ID == caseId);
                    caseOrLpn = caseId;
                }
                string Key = itemDetail.Key.LOC + "|" + itemDetail.Key.LOT_ATTR01 + "|" + itemDetail.Key.SKU_ID + "|" + caseOrLpn;
                if (invDatas == null ||!invDatas.Any())
                {       
                    throw new BusinessException(C.R(C.STOCK_NOT_FOUNT_ERROR) + ":"+Key);
                }
                // Add throws if two groups produce the same key string.
                allInvs.Add(Key, invDatas.Sum(s => s.AVAILABLE_QTY).Value);

            }
            return allInvs;
        }



    }
}
