/*
 * Validates scanned serial numbers for stock-up picking of a shipping order and records those
 * serials against the order. The scan paths reject duplicate scans and load the order's stock-up
 * rows, taking the owner from the first one. They then fetch the matching inv_serial rows and
 * check that every serial was found and that its SKU belongs to the order, before picking or
 * pre-checking. The two CreateShippingHistorySerial overloads expand picked quantities into one
 * order line id per unit. Each serial not yet in the order's history gets a
 * shipping_serial_detail_history row, and its inv_serial is marked waiting for shipping with that
 * line id. GetNextNewShipping builds flags, dates and lot attributes for the next pick at a
 * location, and it depends on whatever the _nowPickDatas and _stockupPickQty members hold when it
 * runs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extends;
using Quantum.FrameWorkCore.EntityEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extentions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utils.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DynamicSearch.SearchDTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService.CoreStockup;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Inventory;
using SCM.WMS7.Service.IService.Masterdata;
using SCM.WMS7.Service.IService.WorkFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Records serials against an order taken from cached order data; pick details must not be
        /// empty, because the SKU, the owner and the target case all come from the first row.
        /// </summary>
        public void CreateShippingHistorySerial(CacheShippingOrderRelatedData orderRelatedData, InvKeyDTO invKey, List<shipping_pick_detail> pickDetails, List<string> serials = null)
        {
            
            string skuId = pickDetails.First().SKU_ID;
            // The owner falls back from SKU_OWNER_ID to OWNER_ID when SKU_OWNER_ID is null or
            // empty.
            string ownerId = string.IsNullOrEmpty(pickDetails.First().SKU_OWNER_ID) ? pickDetails.First().OWNER_ID : pickDetails.First().SKU_OWNER_ID;


            shipping_order order = orderRelatedData.GetOrder();
            string orderId = order.SHIPPING_ORDER_ID;
            CheckShippingOrder(order, orderId);


            // These are the history rows already stored for the order; serials found here are
            // skipped below, so a repeated call inserts no duplicate rows.
            List<shipping_serial_detail_history> shippingDetailSerialsHis = GetShippingSerials(orderId);



            List<inv_serial> invSerials = GetInvSerial(skuId,ownerId,serials, invKey); 
            // Throws when no serial was found, and when serials are supplied, throws if the number
            // found differs from the number scanned.
            CheckInvSerialHistory(invSerials,ownerId,skuId,serials,invKey.LPN_ID,invKey.CASE_ID);



            // Fewer serials than picked units throws; extra serials are allowed and are left over
            // when the loop stops.
            CheckInvSerialQty(pickDetails, invSerials);


            var orderLineIds = SplitShippingOrderByPickQty(pickDetails.OrderBy(s => s.ORDER_LINE_ID).ToList()); ;



            List<shipping_serial_detail_history> list = new List<shipping_serial_detail_history>();
            int j = 0;
            // j counts only newly recorded serials, so a serial already in the history does not
            // use up a line slot.
            foreach (var invSerial in invSerials)
            {
                //已存在的序列号
                if (shippingDetailSerialsHis.FirstOrDefault(n => n.SERIAL_NO == invSerial.SERIAL_NO) != null)
                    continue;


                var model = new shipping_serial_detail_history();
                model = WmsAutoMapper.Mapper.Map(invSerial, model);
                model.WH_ID = CommonMethod.GetWhGid(_unity);
                model.SHIPPING_ORDER_ID = orderId;
                model.SERIAL_GUID = Guid.NewGuid().ToString("N");
                model.ORIGINAL_SERIAL_NO = model.SERIAL_NO;
                model.SHIPPING_SERIAL_STATUS = 10;
                // Every serial in this call gets the target case of the first pick detail.
                model.SSHD_UDF2= pickDetails.First().TO_CASE_ID;

                invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                invSerial.SHIPPING_ORDER_ID = orderId;
                // The same line id goes on the inventory serial and on its history row, which
                // keeps the two records matched.
                invSerial.ORDER_LINE_ID= orderLineIds[j];



                model.ORDER_LINE_ID = orderLineIds[j];

 
                _baseService.AutoFillModelData(model);
                list.Add(model);
                j++;

                // Inventory updates are issued one serial at a time, while the history rows are
                // collected and inserted in one batch after the loop.
                _repo.Update(invSerial);


                // Stops once every picked unit has a serial, so this call writes at most
                // orderLineIds.Count history rows.
                if (j==orderLineIds.Count)
                    break;
            }

            _repo.BatchInsert(list.ToArray());
        }

        private void CheckInvSerialQty(List<shipping_pick_detail> pickDetails, List<inv_serial> invSerialList)
        {
            // The summed picked quantity is cast to int before comparing, e.g. 2 + 1 gives 3, so
            // three serials are needed.
            int qty =(int) pickDetails.Sum(s => s.PICKED_QTY).Value;

            if (invSerialList.Count < qty)
            {
                throw new BusinessException(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N2"));
            }
        }

        /// <summary>
        /// Repeats each row's line id once per picked unit, and a null line id becomes 0. The loop
        /// runs while i is below PICKED_QTY, so a quantity of 1.5 yields 2 entries.
        /// </summary>
        private List<decimal> SplitShippingOrderByPickQty(List<ShippingWaveStockupDTO> shippings)
        {
            List<decimal> list = new List<decimal>();

            foreach (var item in shippings)
            {
                for (int i = 0; i < item.PICKED_QTY; i++)
                {
                    list.Add(item.ORDER_LINE_ID ?? 0);
                }
            }

            return list;
        }

        /// <summary>
        /// Does the same expansion for pick detail entities, but here ORDER_LINE_ID is read with
        /// .Value.
        /// </summary>
        private List<decimal> SplitShippingOrderByPickQty(List<shipping_pick_detail> shippings)
        {
            List<decimal> list = new List<decimal>();

            foreach (var item in shippings)
            {
                for (int i = 0; i < item.PICKED_QTY; i++)
                {
                    list.Add(item.ORDER_LINE_ID.Value);
                }
            }

            return list;
        }


        /// <summary>
        /// Scan entry for picking serials at a location: it validates the scan, then calls
        /// StockupPick with the quantity set to the number of scanned serials.
        /// </summary>
        public object ScanSerialStockupPick(string orderId, string skuId,string loc,List<string> serials)
        {
            CheckSerialCount(serials);


            //备货明细
            List<shipping_stockup_detail> shippingStocks = SearchShippingDetailStockUp(orderId, skuId,loc);


            CheckData(shippingStocks, orderId, skuId,loc);

            var ownerId = shippingStocks.First().OWNER_ID;

            // Passes empty LPN and case values, so the match is by owner, SKU and the scanned
            // serial numbers.
            var invSerials= GetInvSerial(BuliderInvHistoryDefaultLambda("", "", ownerId, skuId, serials));


            CheckInvSerialHistory(invSerials, ownerId,skuId, serials);

            
            CheckExistSkuInOrder(invSerials, shippingStocks);




            // Each scanned serial counts as one unit.
            decimal pickQty=serials.Count;

         
           return StockupPick(orderId, loc,"","",skuId, pickQty, serials,"");
        }

        private void CheckSerialCount(List<string> serials)
        {
            // Example: ["A","B","A"] has 2 distinct values against a count of 3, so the error
            // lists A.
            if (serials.Distinct().Count() != serials.Count)
            {
                var repateSerials = serials.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
                throw new BusinessException(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N1") + ":" + string.Join(",", repateSerials));
            }
        }

        /// <summary>
        /// Passes straight through to GetNextNewShipping with an explicit quantity.
        /// </summary>
        private object CheckIsNext(string orderId,string loc,string skuId,decimal pickQty)
        {
            
            return GetNextNewShipping(orderId, loc, skuId, pickQty);
        }


        public object GetNextNewShipping(string orderId,string loc,string skuId,decimal pickQty=0)
        {
            //查当前订单
            var parameter = new SearchParameters();
            // These parameters are used only by GetShippingOrderStockupInfo below, which looks up
            // the order restricted to status codes 10, 25 or 55.
            parameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Equal, Value = orderId });
            parameter.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "ORDER_STATUS_SC", Method = QueryMethod.In, Value = new string[] { "10", "25", "55" } });
            var stockupPickDetailList = SearchShippingDetailStockByLoc(orderId, loc);



            var currShipping = _repo.Get<shipping_order>(q => q.SHIPPING_ORDER_ID == orderId, true);

            // LPN, case and lot values come from the _nowPickDatas member, so they must be set
            // before this call; blank LPN and case ids are dropped.
            var lpnIds = _nowPickDatas.Select(s => s.TO_LPN_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToList();
            var caseIds = _nowPickDatas.Select(s => s.TO_CASE_ID).Where(w => !CommonMethod.CheckIsNull(w)).Distinct().ToList();
            var lotIds = _nowPickDatas.Select(s => s.LOT).Distinct().ToList();
            // Inventory is searched in both the given location and the PICKTO location.
            var locs = new List<string>() { "PICKTO", loc };

            var inventorys = _repo.GetByQuery<vinventory>(q => locs.Contains(q.LOC) && q.SKU_ID == skuId && lotIds.Contains(q.LOT), true, true);


            // This narrowing applies only when there are LPN ids to match; an empty id list leaves
            // the inventory unfiltered.
            if (lpnIds.Any() && inventorys.Any())
            {
                inventorys = inventorys.Where(w => lpnIds.Contains(w.LPN_ID)).ToList();
            }


            if (caseIds.Any() && inventorys.Any())
            {
                inventorys = inventorys.Where(w => caseIds.Contains(w.CASE_ID)).ToList();
            }

            // The owner comes from the first inventory row; when no inventory is found it is null,
            // and the rule lookup runs with a null owner.
            var ownerId = inventorys.FirstOrDefault()?.OWNER_ID;


            var skuRule = _repo.Get<sku_rule>(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId, true);
            DateTime dataTime = DateTime.MinValue;

            // Gives the earliest non-null expiry date, or null when no row has one; the production
            // date below is derived the same way.
            var emlife = inventorys.Where(w => w.EXPIRE_DATE != null).Any() == false ? (DateTime?)null : inventorys.Where(w => w.EXPIRE_DATE != null).Min(m => m.EXPIRE_DATE);

            var produceDate = inventorys.Where(w => w.PRODUCE_DATE != null).Any() == false ? (DateTime?)null : inventorys.Where(w => w.PRODUCE_DATE != null).Min(m => m.PRODUCE_DATE);




            // LOT_ATTR10 values that fail to parse become MinValue and are then filtered out;
            // dataTime is a single out variable reused for every row.
            var minDates = inventorys.Where(w => !string.IsNullOrEmpty(w.LOT_ATTR10)).Select(s => { return DateTime.TryParse(s.LOT_ATTR10, out dataTime) ? dataTime : DateTime.MinValue; }).Where(w => w != DateTime.MinValue).ToList();

            var minDate = !minDates.Any() ? (DateTime?)null : minDates.Min();


            // All lot attributes in the result come from this first row only, and they are null
            // when no inventory was found.
            var inventory = inventorys.FirstOrDefault();


            //paData
            var pa_bPrePickLocNotFindStock = !GetShippingOrderStockupInfo(parameter).Any();
            // Flag 2 is true when the order has no stock-up detail at the location, and flag 3 is
            // true when none of those details is for this SKU.
            var pa_bPrePickLocNotFindStock2 = !stockupPickDetailList.Any();
            var pa_bPrePickLocNotFindStock3 = !stockupPickDetailList.Any(a => a.SKU_ID == skuId);
            // A pickQty of zero or less falls back to the _stockupPickQty member.
            dynamic pa_nStockupPickQty = pickQty > 0 ? pickQty : _stockupPickQty;
            dynamic pa_nSHELF_LIFE = skuRule?.SHELF_LIFE_DAYS;
            dynamic pa_dtEffectDate = emlife;
            dynamic pa_dtproduceDate = produceDate;
            // The earliest parsed LOT_ATTR10 date is formatted as yyyy-MM-dd, e.g. 2024-03-05.
            dynamic pa_EXPIRE_CODE = minDate == null ? null : minDate.Value.ToString("yyyy-MM-dd");
            dynamic pa_PO_ID = currShipping?.EXTERNAL_ORDER_ID;
            dynamic pa_ATTR06 = inventory?.LOT_ATTR06;
            dynamic pa_ATTR01 = inventory?.LOT_ATTR01;
            dynamic pa_ATTR02 = inventory?.LOT_ATTR02;
            dynamic pa_ATTR03 = inventory?.LOT_ATTR03;
            dynamic pa_ATTR04 = inventory?.LOT_ATTR04;
            dynamic pa_ATTR05 = inventory?.LOT_ATTR05;
            dynamic pa_ATTR07 = inventory?.LOT_ATTR07;
            dynamic pa_ATTR08 = inventory?.LOT_ATTR08;
            dynamic pa_ATTR09 = inventory?.LOT_ATTR09;
            dynamic pa_ATTR11 = inventory?.LOT_ATTR11;
            dynamic pa_ATTR12 = inventory?.LOT_ATTR12;
            dynamic pa_ATTR13 = inventory?.LOT_ATTR13;
            dynamic pa_ATTR14 = inventory?.LOT_ATTR14;
            dynamic pa_ATTR15 = inventory?.LOT_ATTR15;
            dynamic pa_FACTORY_CODE = inventory?.FACTORY_CODE;
            dynamic pa_STORAGE_LOCATION = inventory?.STORAGE_LOCATION;
            dynamic pa_ATTR16 = inventory?.LOT_ATTR16;
            dynamic pa_ATTR17 = inventory?.LOT_ATTR17;
            dynamic pa_ATTR18 = inventory?.LOT_ATTR18;
            dynamic pa_ATTR19 = inventory?.LOT_ATTR19;
            dynamic pa_ATTR20 = inventory?.LOT_ATTR20;
            dynamic pa_ATTR21 = inventory?.LOT_ATTR21;
            dynamic pa_ATTR22 = inventory?.LOT_ATTR22;
            dynamic pa_ATTR23 = inventory?.LOT_ATTR23;
            dynamic pa_ATTR24 = inventory?.LOT_ATTR24;
            dynamic pa_ATTR25 = inventory?.LOT_ATTR25;
            dynamic pa_ATTR26 = inventory?.LOT_ATTR26;
            dynamic pa_ATTR27 = inventory?.LOT_ATTR27;
            dynamic pa_ATTR28 = inventory?.LOT_ATTR28;
            dynamic pa_ATTR29 = inventory?.LOT_ATTR29;
            dynamic pa_ATTR30 = inventory?.LOT_ATTR30;

            return new
            {
                         bPrePickLocNotFindStock = pa_bPrePickLocNotFindStock    //是否有订单中任何SKU
                         , bPrePickLocNotFindStock2 = pa_bPrePickLocNotFindStock2  //loc是否在订单中
                        , bPrePickLocNotFindStock3 = pa_bPrePickLocNotFindStock3    //sku是否在订单中
                        , nStockupPickQty = pa_nStockupPickQty,     //jie扫描的数量
                        nSHELF_LIFE = pa_nSHELF_LIFE,
                        dtEffectDate = pa_dtEffectDate, //库存中最早到期日
                        dtproduceDate = pa_dtproduceDate,//库存中最早生产日
                     EXPIRE_CODE = pa_EXPIRE_CODE, //批次的到期日
                     PO_ID = pa_PO_ID,  //订单的外部订单号
                     ATTR06 = pa_ATTR06, //库存的
                     ATTR01 = pa_ATTR01,
                     ATTR02 = pa_ATTR02,
                     ATTR03 = pa_ATTR03,
                     ATTR04 = pa_ATTR04,
                     ATTR05 = pa_ATTR05,
                     ATTR07 = pa_ATTR07,
                     ATTR08 = pa_ATTR08,
                     ATTR09 = pa_ATTR09,
                     ATTR11 = pa_ATTR11,
                     ATTR12 = pa_ATTR12,
                     ATTR13 = pa_ATTR13,
                     ATTR14 = pa_ATTR14,
                     ATTR15 = pa_ATTR15,
                     FACTORY_CODE = pa_FACTORY_CODE,
                     STORAGE_LOCATION = pa_STORAGE_LOCATION,
                     ATTR16 = pa_ATTR16,
                     ATTR17 = pa_ATTR17,
                     ATTR18 = pa_ATTR18,
                     ATTR19 = pa_ATTR19,
                     ATTR20 = pa_ATTR20,
                     ATTR21 = pa_ATTR21,
                     ATTR22 = pa_ATTR22,
                     ATTR23 = pa_ATTR23,
                     ATTR24 = pa_ATTR24,
                     ATTR25 = pa_ATTR25,
                     ATTR26 = pa_ATTR26,
                     ATTR27 = pa_ATTR27,
                     ATTR28 = pa_ATTR28,
                     ATTR29 = pa_ATTR29,
                     ATTR30 = pa_ATTR30
            };

        }

        /// <summary>
        /// Uses a set difference: serial SKUs {S1, S2} against order SKUs {S1} leaves S2, which the
        /// error names together with the order id of the first stock-up row.
        /// </summary>
        private void CheckExistSkuInOrder(List<inv_serial> invSerials,List<shipping_stockup_detail> shippingDetailStocks)
        {
            var serialSkuIds = invSerials.Select(n => n.SKU_ID).Distinct();
            var orderSkuIds = shippingDetailStocks.Select(n => n.SKU_ID).Distinct();
            var notFound = serialSkuIds.Except(orderSkuIds);
            if(notFound.Any())
            {
                throw new BusinessException(string.Format(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N4"), string.Join(",", notFound), shippingDetailStocks.First().SHIPPING_ORDER_ID));
            }
        }

        private List<shipping_serial_detail_history> GetShippingSerials(string orderId)
        {
            // Loads every history row for the order in one query.
            var shippingDetailSerialsHis = _repo.GetQueryableByQuery<shipping_serial_detail_history>(g => g.SHIPPING_ORDER_ID == orderId).ToList();
            return shippingDetailSerialsHis;
        }

        private void CheckShippingOrder(shipping_order order, string orderId)
        {
            if (order == null)
                throw new BusinessException(string.Format(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N5"), orderId));          
        }

        /// <summary>
        /// An empty result throws with the owner, SKU, LPN and case in the message; when scanned
        /// serials are given, the result count must equal the scan count.
        /// </summary>
        private void CheckInvSerialHistory(List<inv_serial> invSerialList,string ownerId, string skuId, List<string> serials = null, string lpnId = "", string caseId = "")
        {
            if (invSerialList.Any() == false)
                throw new BusinessException(string.Format(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N6"), ownerId, skuId,lpnId,caseId));

            if (serials!= null && invSerialList.Count != serials.Count)
            {
               // Lists the scanned serials that do not appear among the found rows.
               var notFoundSerials = serials.Except(invSerialList.Select(s => s.SERIAL_NO));

                throw new BusinessException(string.Format(C.R("SCM.Service.Service.CustomsDeclaration.LorrovexService.N7"),ownerId,skuId, string.Join(",", notFoundSerials)));
            }
        }


        private List<inv_serial>  GetInvSerial(Expression<Func<inv_serial, bool>> expression)
        {
            // Runs the predicate and materializes the matching rows.
            return _repo.GetQueryableByQuery(expression).ToList();
        }

        private List<vinventory> GetInvQtyByLotLpnCase(List<shipping_stockup_detail> shippingDetailStocks)
        {
            // Only inventory with available quantity above zero is considered.
            var lambda = new DefaultLambdaExpression<vinventory>(n => n.AVAILABLE_QTY > (decimal?)0);
            var lotList = shippingDetailStocks.Select(s => s.LOT_ATTR01).Distinct().ToList();
            var skuList = shippingDetailStocks.Select(s => s.SKU_ID).Distinct().ToList();
            var locList = shippingDetailStocks.Select(s => s.LOC).Distinct().ToList();
            var ownerId = shippingDetailStocks.FirstOrDefault()?.OWNER_ID;
            var lpnId = shippingDetailStocks.FirstOrDefault()?.LPN_ID;
            var caseId = shippingDetailStocks.FirstOrDefault()?.CASE_ID;

            // LPN, owner and case come from the first stock-up row only, and each one adds an
            // equality filter only when it is set.
            if (!CommonMethod.CheckIsNull(lpnId))
                lambda.Append("LPN_ID", lpnId);

            if (!string.IsNullOrWhiteSpace(ownerId))
                lambda.Append("OWNER_ID", ownerId);

            if (!CommonMethod.CheckIsNull(caseId))
                lambda.Append("CASE_ID", caseId);

            // Each list filter is added only when at least one of its entries is non-blank.
            if (lotList != null && lotList.Any(l => !string.IsNullOrWhiteSpace(l)))
                lambda.Contains("LOT_ATTR01", lotList); //批次
            if (skuList != null && skuList.Any(s => !string.IsNullOrWhiteSpace(s)))
                lambda.Contains("SKU_ID", skuList); // 商品
            if (locList != null && locList.Any(s => !string.IsNullOrWhiteSpace(s)))
                lambda.Contains("LOC", locList);

            return _repo.GetQueryableByQuery(lambda.GetExpression()).ToList();
        }

        /// <summary>
        /// Overload for wave stock-up DTOs: it registers the order in the cache itself, and it
        /// writes toCaseId, or caseId as a fallback, into every history row.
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
            // Without serials, every serial under the given LPN and case for the owner and SKU is
            // taken; with serials, the lookup passes empty LPN and case values.
            var result = GetInvSerial(serials == null
                 ? BuliderInvHistoryDefaultLambda(lpnId, caseId, ownerId, skuId, null)
                 : BuliderInvHistoryDefaultLambda("", "", ownerId, skuId, serials));

            CheckInvSerialHistory(result, ownerId, skuId, serials, lpnId, caseId);

            // The summed picked quantity is cast to int and must not exceed the number of serials
            // found.
            var pickQty = (int)pickDetails.Sum(s => s.PICKED_QTY);
            if (result.Count < pickQty)
                throw new BusinessException(C.R("|扫描数量少于拣货数量|"));


            var tempList = SplitShippingOrderByPickQty(pickDetails.OrderBy(s => s.ORDER_LINE_ID).ToList());

            // The serial processor runs before the loop, so any exception it raises leaves the
            // inventory serials and the history unchanged.
            processor.SetProcessData(ownerId, skuId, orderId);
            processor.SetSerialData(result.Select(n => n.SERIAL_NO).ToList(), shippingEx.ORDER_TYPE_SC);
            processor.CheckSerial();

            var shippingSerialsHistorys = new List<shipping_serial_detail_history>();
            int i = 0;

            foreach (var invSerial in result)
            {
                // As in the other overload, serials already in the history are skipped and do not
                // advance i.
                if (shippingSerials.FirstOrDefault(n => n.SERIAL_NO == invSerial.SERIAL_NO) == null)
                {
                    var shippingSerial = new shipping_serial_detail_history();
                    shippingSerial = WmsAutoMapper.Mapper.Map(invSerial, shippingSerial);
                    shippingSerial.WH_ID = CommonMethod.GetWhGid(_unity);
                    shippingSerial.SHIPPING_ORDER_ID = orderId;
                    shippingSerial.SERIAL_GUID = Guid.NewGuid().ToString("N");
                    shippingSerial.ORIGINAL_SERIAL_NO = shippingSerial.SERIAL_NO;
                    shippingSerial.SHIPPING_SERIAL_STATUS = (int)ShippingSerialStatus.WaitingShipping;
                    shippingSerial.SSHD_UDF2 = string.IsNullOrEmpty(toCaseId) ? caseId : toCaseId;

                    invSerial.SERIAL_STATUS = InvSerialStatus.WaitingShipping;
                    invSerial.SHIPPING_ORDER_ID = orderId;
                    invSerial.ORDER_LINE_ID = tempList[i];
                    shippingSerial.ORDER_LINE_ID = tempList[i];

                    _baseService.AutoFillModelData(shippingSerial);
                    shippingSerialsHistorys.Add(shippingSerial);
                    i++;

                    _repo.Update(invSerial);
                    // Stops once every picked unit has been assigned a serial.
                    if (i == tempList.Count) break;
                }
            }
            _repo.BatchInsert(shippingSerialsHistorys.ToArray());
        }

        /// <summary>
        /// Pre-check for scanned serial picking: it runs the same validations as
        /// ScanSerialStockupPick plus CheckShippingDiseaseType, but it writes no pick and only
        /// throws on failure.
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
            // The inventory key carries only the location.
            var invKey = new InvKeyDTO(null, loc, null, null);
            // The handler is initialized with the scan count and SKU, and is given this service
            // and the serial rows found.
            serialStockupHandler.Init(invKey, serials.Count, skuId);
            serialStockupHandler.SetLorrovexService(this);
            serialStockupHandler.SetInvSerialsData(invSerialList);

            // The order is registered in a resolved cache instance before the handler's process
            // data is read.
            _unity.Resolve<CacheShippingOrderRelatedData>().Register(orderId);

            // 判断拣货是否完全扫描
            if (serialStockupHandler.GetProcessData().Any(a => (a.Key.STOCKUP_QTY - a.Key.PICKED_QTY) > 0))
            {
                // Raised when any process-data key still has STOCKUP_QTY above PICKED_QTY, e.g. 5
                // planned and 3 picked; the message is passed with "YES_OR_NO" as the second
                // argument.
                throw new BusinessException(C.R("|已拣数量少于计划拣货数量|将继续拣货？"), "YES_OR_NO");
            }
        }
    }
}
