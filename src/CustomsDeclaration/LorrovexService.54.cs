/*
 * Handles serial numbers and stock-up for shipping orders. It sums available inventory per
 * location, lot and SKU, binds scanned inventory serials to order lines and writes shipping serial
 * history, and checks serial scans before a stock-up pick. Inventory is read through one dynamic
 * filter, built from the first detail row's owner, LPN and case and from the distinct lot, SKU and
 * location values. Both CreateShippingHistorySerial overloads run the same sequence: load and
 * check the order, load the serials already on it, fetch and check inventory serials, expand
 * picked quantities into one order line per unit, then mark, update and batch insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Model;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.ShippingOrder;
using SCM.WMS7.Service.IService.CommonWms;
using SCM.WMS7.Service.IService.OutBound;
using SCM.WMS7.Service.Merge;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp.Caching;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Returns available quantity keyed as "LOC|LOT|SKU|id", for example "A1|L1|S1|C9" when
        /// caseId is C9. Inventory is fetched once for all rows and then narrowed for each group in
        /// memory. Any group with no matching stock aborts the whole call.
        /// </summary>
        private Dictionary<string, decimal> AllLpnCaseInvQty(List<shipping_stockup_detail> shippingDetailStocks, string lpnId, string caseId)
        {
            var result = new Dictionary<string, decimal>();
            var availableInvs = GetInvQtyByLotLpnCase(shippingDetailStocks);

            // Fails early when the combined query returns nothing, before any grouping.
            if (availableInvs == null || !availableInvs.Any())
                throw new BusinessException(C.R("|指定未分配|仓库中没有符合条件的库存"));

            // Grouping on lot, SKU and location keeps each key distinct, because the LPN or case
            // part is the same for every group, so Add cannot collide.
            foreach (var itemDetail in shippingDetailStocks.GroupBy(g => new { g.LOT_ATTR01, g.SKU_ID, g.LOC }))
            {
                // The owner comes from the group's first row, so rows in one group are taken to
                // share it.
                var ownerId = itemDetail.FirstOrDefault().OWNER_ID;
                var lpnCaseId = string.Empty;
                var tempInvs = availableInvs.Where(v => v.OWNER_ID == ownerId && v.SKU_ID == itemDetail.Key.SKU_ID 
                    && v.LOC == itemDetail.Key.LOC);

                // A blank lot on the detail row matches inventory of any lot.
                if (!string.IsNullOrWhiteSpace(itemDetail.Key.LOT_ATTR01))
                    tempInvs = tempInvs.Where(i => i.LOT_ATTR01 == itemDetail.Key.LOT_ATTR01);

                if(!CommonMethod.CheckIsNull(lpnId))
                {
                    tempInvs = tempInvs.Where(w => w.LPN_ID == lpnId);
                    lpnCaseId = lpnId;
                }

                // When both ids are given, both filters apply and the case id replaces the LPN id
                // in the key.
                if (!CommonMethod.CheckIsNull(caseId))
                {
                    tempInvs = tempInvs.Where(w => w.CASE_ID == caseId);
                    lpnCaseId = caseId;
                }

                var key = itemDetail.Key.LOC + "|" + itemDetail.Key.LOT_ATTR01 + "|" + itemDetail.Key.SKU_ID 
                    + "|" + lpnCaseId;

                // The key names the location, lot and SKU of the group that lacks stock.
                if (tempInvs == null || !tempInvs.Any())
                    throw new BusinessException(C.R("|指定未分配|仓库中没有符合条件的库存") + ":" + key);

                result.Add(key, tempInvs.Sum(s => s.AVAILABLE_QTY).Value);
            }

            return result;
        }

        /// <summary>
        /// Returns only rows with positive available quantity. Owner, LPN and case are taken from
        /// the first detail row alone. With an empty input list every value is null or empty, so
        /// only the quantity filter remains.
        /// </summary>
        private List<vinventory> GetInvQtyByLotLpnCase(List<shipping_stockup_detail> shippingDetailStocks)
        {
            var lambda = new DefaultLambdaExpression<vinventory>(n => n.AVAILABLE_QTY > (decimal?)0);
            var lotList = shippingDetailStocks.Select(s => s.LOT_ATTR01).Distinct().ToList();
            var skuList = shippingDetailStocks.Select(s => s.SKU_ID).Distinct().ToList();
            var locList = shippingDetailStocks.Select(s => s.LOC).Distinct().ToList();
            var ownerId = shippingDetailStocks.FirstOrDefault()?.OWNER_ID;
            var lpnId = shippingDetailStocks.FirstOrDefault()?.LPN_ID;
            var caseId = shippingDetailStocks.FirstOrDefault()?.CASE_ID;

            if (!CommonMethod.CheckIsNull(lpnId))
                lambda.Append("LPN_ID", lpnId);

            if (!string.IsNullOrWhiteSpace(ownerId))
                lambda.Append("OWNER_ID", ownerId);

            if (!CommonMethod.CheckIsNull(caseId))
                lambda.Append("CASE_ID", caseId);

            // A list is applied only when it holds a non-blank value, so all-blank lots put no lot
            // restriction on the query.
            if (lotList != null && lotList.Any(l => !string.IsNullOrWhiteSpace(l)))
                lambda.Contains("LOT_ATTR01", lotList); //批次
            if (skuList != null && skuList.Any(s => !string.IsNullOrWhiteSpace(s)))
                lambda.Contains("SKU_ID", skuList); // 商品
            if (locList != null && locList.Any(s => !string.IsNullOrWhiteSpace(s)))
                lambda.Contains("LOC", locList);

            return _repo.GetQueryableByQuery(lambda.GetExpression()).ToList();
        }

        /// <summary>
        /// SKU and owner are read from the first pick detail only. The owner is the SKU owner when
        /// that is set, and otherwise the detail owner.
        /// </summary>
        public void CreateShippingHistorySerial(CacheShippingOrderRelatedData orderRelatedData,
         InvKeyDTO invKey, List<shipping_pick_detail> pickDetails,
              List<string> serials = null)
        {
            var skuId = pickDetails.First().SKU_ID;
            var ownerId = string.IsNullOrEmpty(pickDetails.First().SKU_OWNER_ID) ? pickDetails.First().OWNER_ID : pickDetails.First().SKU_OWNER_ID;

            var shippingEx = orderRelatedData.GetOrder();
            var orderId = shippingEx.SHIPPING_ORDER_ID;
            CheckShippingOrder(shippingEx, orderId);
            var shippingSerials = GetShippingSerials(orderId);
            var invSerialList = GetInvSerial(skuId, ownerId, serials, invKey);
            // The order, history and quantity checks run before this method updates or inserts
            // anything.
            CheckInvSerialHistory(invSerialList, ownerId, skuId, serials, invKey.LPN_ID, invKey.CASE_ID);
            CheckInvSerialQty(pickDetails, invSerialList);

            var tempList = SplitShippingOrderByPickQty(pickDetails.OrderBy(s => s.ORDER_LINE_ID).ToList());
            var shippingSerialsHistorys = new List<shipping_serial_detail_history>();
            int i = 0;

            foreach (var invSerial in invSerialList)
            {
                // Serials already recorded on this order are skipped and use no line slot, so a
                // re-scan adds no duplicate history.
                if (shippingSerials.FirstOrDefault(n => n.SERIAL_NO == invSerial.SERIAL_NO) == null)
                {
                    var shippingSerial = new shipping_serial_detail_history();
                    shippingSerial = WmsAutoMapper.Mapper.Map(invSerial, shippingSerial);
                    shippingSerial.WH_ID = CommonMethod.GetWhGid(_unity);
                    shippingSerial.SHIPPING_ORDER_ID = orderId;
                    shippingSerial.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    shippingSerial.ORIGINAL_SERIAL_NO = shippingSerial.SERIAL_NO;
                    shippingSerial.SHIPPING_SERIAL_STATUS = (int)ShippingSerialStatus.WaitingShipping;
                    // Each history row takes the target case of the first pick detail.
                    shippingSerial.SSHD_UDF2 = pickDetails.First().TO_CASE_ID;

                    invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                    invSerial.SHIPPING_ORDER_ID = orderId;
                    invSerial.ORDER_LINE_ID = tempList[i];
                    shippingSerial.ORDER_LINE_ID = tempList[i];

                    _baseService.AutoFillModelData(shippingSerial);
                    shippingSerialsHistorys.Add(shippingSerial);
                    // i counts assigned serials. The loop stops once every picked unit has a
                    // serial, so surplus serials are left unchanged.
                    i++;

                    _repo.Update(invSerial);
                    if (i == tempList.Count) break;
                }
            }
            // History rows are inserted in one batch after all serial updates.
            _repo.BatchInsert(shippingSerialsHistorys.ToArray());
        }

        /// <summary>
        /// linq NuLL 转int
        /// </summary>
        /// <param name="pickDetails"></param>
        /// <param name="invSerialList"></param>
        private void CheckInvSerialQty(List<shipping_pick_detail> pickDetails, List<inv_serial> invSerialList)
        {
            // At least this many inventory serials are required; more are allowed.
            int count = (int)pickDetails.Sum(s => s.PICKED_QTY);

            if (invSerialList.Count < count)
                throw new BusinessException(C.R("|扫描数量少于拣货数量|"));
        }

        /// <summary>
        /// The order id is registered with the resolved cache object before GetOrder reads the
        /// order from it.
        /// </summary>
        public void CreateShippingHistorySerial(string orderId, string lpnId, string caseId, string ownerId, string skuId, List<ShippingWaveStockupDTO> pickDetails, List<string> serials = null, string toCaseId = "")
        {
            var lambda = new DefaultLambdaExpression<inv_serial>();
            var orderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            orderRelatedData.Register(orderId);
            var shippingEx = orderRelatedData.GetOrder();
            CheckShippingOrder(shippingEx, orderId);
            var shippingSerials = GetShippingSerials(orderId);

            var processor = _unity.Resolve<CheckShippingSerialService>();
            // Without serials, stock is found by LPN, case, owner and SKU. With serials, it is
            // found by owner, SKU and the listed serial numbers, and LPN and case are ignored.
            var result = GetInvSerial(serials == null
                 ? BuliderInvHistoryDefaultLambda(lpnId, caseId, ownerId, skuId, null)
                 : BuliderInvHistoryDefaultLambda("", "", ownerId, skuId, serials));

            CheckInvSerialHistory(result, ownerId, skuId, serials, lpnId, caseId);

            var pickQty = (int)pickDetails.Sum(s => s.PICKED_QTY);
            if (result.Count < pickQty)
                throw new BusinessException(C.R("|扫描数量少于拣货数量|"));


            var tempList = SplitShippingOrderByPickQty(pickDetails.OrderBy(s => s.ORDER_LINE_ID).ToList());

            // The serial check gets owner, SKU, order, the found serial numbers and the order
            // type, and runs before any serial is changed.
            processor.SetProcessData(ownerId, skuId, orderId);
            processor.SetSerialData(result.Select(n => n.SERIAL_NO).ToList(), shippingEx.ORDER_TYPE_SC);
            processor.CheckSerial();

            var shippingSerialsHistorys = new List<shipping_serial_detail_history>();
            int i = 0;

            foreach (var invSerial in result)
            {
                if (shippingSerials.FirstOrDefault(n => n.SERIAL_NO == invSerial.SERIAL_NO) == null)
                {
                    var shippingSerial = new shipping_serial_detail_history();
                    shippingSerial = WmsAutoMapper.Mapper.Map(invSerial, shippingSerial);
                    shippingSerial.WH_ID = CommonMethod.GetWhGid(_unity);
                    shippingSerial.SHIPPING_ORDER_ID = orderId;
                    shippingSerial.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    shippingSerial.ORIGINAL_SERIAL_NO = shippingSerial.SERIAL_NO;
                    shippingSerial.SHIPPING_SERIAL_STATUS = (int)ShippingSerialStatus.WaitingShipping;
                    // The target case falls back to the source case when toCaseId is empty.
                    shippingSerial.SSHD_UDF2 = string.IsNullOrEmpty(toCaseId) ? caseId : toCaseId;

                    invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                    invSerial.SHIPPING_ORDER_ID = orderId;
                    invSerial.ORDER_LINE_ID = tempList[i];
                    shippingSerial.ORDER_LINE_ID = tempList[i];

                    _baseService.AutoFillModelData(shippingSerial);
                    shippingSerialsHistorys.Add(shippingSerial);
                    i++;

                    _repo.Update(invSerial);
                    if (i == tempList.Count) break;
                }
            }
            _repo.BatchInsert(shippingSerialsHistorys.ToArray());
        }

        /// <summary>
        /// Repeats each line id once per picked unit, in input order. A quantity of zero or less
        /// adds nothing, and a fractional quantity counts up to the next whole unit, for example
        /// 2.5 gives three entries.
        /// </summary>
        private List<decimal> SplitShippingOrderByPickQty(List<ShippingWaveStockupDTO> shippings)
        {
            var lines = new List<decimal>();

            foreach (var item in shippings)
            {
                for (int i = 0; i < item.PICKED_QTY; i++)
                {
                    lines.Add(item.ORDER_LINE_ID);
                }
            }

            return lines;
        }

        /// <summary>
        /// Same expansion for pick detail rows, with the line id converted to decimal.
        /// </summary>
        private List<decimal> SplitShippingOrderByPickQty(List<shipping_pick_detail> shippings)
        {
            var lines = new List<decimal>();

            foreach (var item in shippings)
            {
                for (int i = 0; i < item.PICKED_QTY; i++)
                {
                    lines.Add((decimal)item.ORDER_LINE_ID);
                }
            }

            return lines;
        }

        /// <summary>
        /// Checks scanned serials for one order, SKU and location, then stock-up picks one unit per
        /// serial through StockupPick, with no LPN or case.
        /// </summary>
        public object ScanSerialStockupPick(string orderId, string skuId, string loc, List<string> serials)
        {
            CheckSerialCount(serials);
            var shippingDetailStocks = SearchShippingDetailStockUp(orderId, skuId, loc);

            CheckData(shippingDetailStocks, orderId, skuId, loc);
            // The owner is taken from the first stock-up row, and serials are looked up by owner,
            // SKU and serial number only.
            string ownerId = shippingDetailStocks.First().OWNER_ID;
            var invSerialList = GetInvSerial(BuliderInvHistoryDefaultLambda("", "", ownerId, skuId, serials));

            CheckInvSerialHistory(invSerialList, ownerId, skuId, serials, "", "");
            CheckExistSkuInOrder(invSerialList, shippingDetailStocks);
            // The pick quantity equals the number of scanned serials, so 5 serials pick 5 units.
            var stockupPickQty = (decimal)serials.Count;

            return StockupPick(orderId, loc, "", "", skuId, stockupPickQty, serials, "");
        }

        /// <summary>
        /// Runs the same checks as ScanSerialStockupPick plus CheckShippingDiseaseType, but picks
        /// nothing. Instead it feeds the serials to GenerateShippingStockupDetailByInvSerial and
        /// compares planned with picked quantities.
        /// </summary>
        public void ScanSerialStockupPickNewCheck(string orderId, string skuId, string loc, List<string> serials)
        {
            CheckShippingDiseaseType(orderId);
            CheckSerialCount(serials);
            var shippingDetailStocks = SearchShippingDetailStockUp(orderId, skuId, loc);
            CheckData(shippingDetailStocks, orderId, skuId, loc);
            string ownerId = shippingDetailStocks.First().OWNER_ID;
            var invSerialList = GetInvSerial(BuliderInvHistoryDefaultLambda("", "", ownerId, skuId, serials));

            CheckInvSerialHistory(invSerialList, ownerId, skuId, serials, "", "");
            CheckExistSkuInOrder(invSerialList, shippingDetailStocks);

            var serialStockupHandler = _unity.Resolve<GenerateShippingStockupDetailByInvSerial>();
            // The inventory key carries only the location; its other parts are null.
            var invKey = new InvKeyDTO(null, loc, null, null);
            serialStockupHandler.Init(invKey, serials.Count, skuId);
            serialStockupHandler.SetLorrovexService(this);
            serialStockupHandler.SetInvSerialsData(invSerialList);

            // The order is registered in the cache before the handler's process data is read.
            _unity.Resolve<CacheShippingOrderRelatedData>().Register(orderId);

            // 判断拣货是否完全扫描
            if (serialStockupHandler.GetProcessData().Any(a => (a.Key.STOCKUP_QTY - a.Key.PICKED_QTY) > 0))
            {
                // Raised when any entry has stock-up quantity above picked quantity. The message
                // asks whether to continue picking and is passed with "YES_OR_NO".
                throw new BusinessException(C.R("|已拣数量少于计划拣货数量|将继续拣货？"), "YES_OR_NO");
            }
        }
    }
}
