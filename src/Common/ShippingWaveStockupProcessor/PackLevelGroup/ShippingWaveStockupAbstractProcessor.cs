/*
 * Turns one wave stock-up demand for a SKU into shipping_stockup_detail records. It walks the
 * wave's order lines and takes whole-pack quantities from a list of inventory rows. Build is the
 * entry point: subclasses decide through IsValid and GetValidInvs which demands and rows qualify,
 * GetPackDetail picks a pack level per row, and Geneate builds each record and files it under a
 * grouping key in the shared sameStockup dictionary, so records with the same order line, pack and
 * tracked inventory values are merged. InitSameSku and SetCurrentDetails must be called before
 * Build, which then updates inventory AVAILABLE_QTY, order-line STOCKUP_QTY and the demand's
 * DISTRIBUTE_QTY in place. Line ids come from the shared lineIdMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public abstract partial class ShippingWaveStockupAbstractProcessor
    {
        /// <summary>
        /// Wave template; only its CARTON_ID is copied onto each generated record.
        /// </summary>
        protected wave_template template;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Caller-owned list that Build appends each call's new records to; it must be supplied
        /// through SetCurrentDetails before Build runs.
        /// </summary>
        protected List<shipping_stockup_detail> currentDetails;

        /// <summary>
        /// Names of the fields that split stock-up records; the constructor always adds "LOC".
        /// </summary>
        protected readonly string[] trackFieldIds;
        /// <summary>
        /// Properties of shipping_stockup_detail and vinventory named in the tracking list; Geneate
        /// copies only names found on both types from the inventory row to the record and into the
        /// grouping key.
        /// </summary>
        private readonly PropertyInfo[] trackFields;
        private readonly PropertyInfo[] trackInvFields;

        /// <summary>
        /// Shared map from "|order|line|" to the last stock-up line id handed out, so numbering
        /// continues across every processor holding the same dictionary.
        /// </summary>
        private readonly Dictionary<string, decimal> lineIdMap;

        protected List<v_shipping_detail_list> details;
        /// <summary>
        /// Demand being processed; set by Build, so SkuOwnerId and SkuId return null before the
        /// first Build.
        /// </summary>
        private WaveOrderStockupDetail item;

        /// <summary>
        /// Grouping key of the record Geneate built last; GetSameStockupDetail reads it, so it must
        /// run right after Geneate.
        /// </summary>
        protected string sameStockupKeys;
        /// <summary>
        /// Shared key-to-records map supplied through InitSameSku; Build throws if it has not been
        /// set.
        /// </summary>
        protected Dictionary<string, List<shipping_stockup_detail>> sameStockup;
        protected CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;
        protected CacheLocationData locationData;

        protected abstract List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs);
        protected abstract bool IsValid(WaveOrderStockupDetail item);

        public string SkuOwnerId
        {
            get { return this.item?.SKU_OWNER_ID; }
        }

        public string SkuId
        {
            get { return this.item?.SKU_ID; }
        }

        public stockup_rule StockupRule { get; set; }

        public void SetCurrentDetails(List<shipping_stockup_detail> currentDetails) => this.currentDetails = currentDetails;

        public ShippingWaveStockupAbstractProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo,
            ISkuPackService skuPackService, CacheLocationData locationData, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap)
        {
            this.repo = repo;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
            this.locationData = locationData;
            this.template = template;
            this.lineIdMap = lineIdMap;

            // A null list is replaced, but a caller's non-null list gets "LOC" appended in place,
            // so the caller sees the change.
            if (trackFields == null) trackFields = new List<string>();
            foreach (var item in new[] { "LOC" })
            {
                if (!trackFields.Contains(item))
                {
                    trackFields.Add(item);
                }
            }
            this.trackFieldIds = trackFields.ToArray();

            // Names in the list that are not properties of the type are silently dropped.
            this.trackFields = ReflectionTool.GetPropertyInfosFromCache(typeof(shipping_stockup_detail))
                     .Where(n => trackFields.Contains(n.Name))
                     .ToArray();

            this.trackInvFields = ReflectionTool.GetPropertyInfosFromCache(typeof(vinventory))
                                  .Where(n => trackFields.Contains(n.Name))
                                  .ToArray();
        }

        /// <summary>
        /// 按照备货规则生成的备货记录
        /// </summary>
        public List<shipping_stockup_detail> CurrentStockups { get; set; }
        /// <summary>
        /// 库存不足
        /// </summary>
        public List<ReplenishmentPreViewRequestDTO> Exceeds { get; internal set; }

        protected ISkuPackService SkuPackService { get { return skuPackService; } }

        private bool IsIncludePack(WaveOrderStockupDetail item)
        {
            return !string.IsNullOrEmpty(item.PACK_ID);
        }

        /// <summary>
        /// Checks that the pack service and the group map are set, then allocates the demand line
        /// by line and appends the resulting records to currentDetails.
        /// </summary>
        public void Build(WaveOrderStockupDetail item, List<v_shipping_detail_list> orderDetails
            , List<vinventory> invs, List<shipping_stockup_detail> stockupeds)
        {
            if (skuPackService == null)
            {
                throw new ArgumentNullException("skuPackService");
            }

            if (sameStockup == null)
            {
                throw new ArgumentNullException("sameStockup");
            }

            // A demand without PACK_ID is skipped entirely, leaving CurrentStockups and the
            // previous item as they were.
            if (!IsIncludePack(item))
            {
                return;
            }

            // Runs before the new item is stored, so subclass state from the previous demand can
            // be cleared.
            Reset();

            this.item = item;
            this.details = orderDetails;

            skuPackService.Init(item.PACK_ID);

            pack_detail pack = null;
            var currentStockups = new List<shipping_stockup_detail>();
            this.CurrentStockups = currentStockups;

            // A non-positive DISTRIBUTE_QTY or a demand rejected by the subclass yields no
            // records, but the empty CurrentStockups is still set.
            if (item.DISTRIBUTE_QTY > 0 && IsValid(item))
            {
                decimal done = 0; //已完成分配数量
                decimal needStockupQty = item.DISTRIBUTE_QTY ?? 0;
                // tInvs is shared by all order lines of this demand; rows used up are removed from
                // it so later lines skip them.
                List<vinventory> tInvs = GetValidInvs(item, invs);

                foreach (var orderDetail in details)
                {
                    // Quantity already covered for the line is the larger of STOCKUP_QTY and
                    // allocated+picked+shipped, plus pending stockupeds records for the same order
                    // and line whose status is neither Stockup nor Closed; if any of allocated,
                    // picked or shipped is null, that sum counts as 0.
                    decimal orderDtlStockupedQty = Math.Max(orderDetail.STOCKUP_QTY ?? 0, ((orderDetail.ALLOCATED_QTY + orderDetail.PICKED_QTY + orderDetail.SHIPPED_QTY) ?? 0)) // 订单明细已备货数量
                     + (stockupeds.Where(n => n.SHIPPING_ORDER_ID == orderDetail.SHIPPING_ORDER_ID // stockupeds 已备货数量
                             && n.ORDER_LINE_ID == orderDetail.LINE_ID && n.STOCKUP_STATUS_SC.IsNotIn(OrderStockupStatus.Stockup, OrderStockupStatus.Closed))
                             .Sum(n => n.STOCKUP_QTY) ?? 0);
                    var outboundQty = (orderDetail.ORDER_QTY ?? 0) - orderDtlStockupedQty;
                    // Caps the line at the remaining demand; e.g. order 100, covered 30, demand
                    // left 50 gives outbound 50.
                    if (outboundQty > needStockupQty) outboundQty = needStockupQty;

                    decimal stockupQty = 0;
                    // Per-line copy: rows dropped here for pack reasons stay in tInvs, so the next
                    // order line can still try them.
                    var vinvs = new List<vinventory>(tInvs);
                    while (outboundQty > decimal.Zero)
                    {
                        var inv = vinvs.FirstOrDefault(n => n.AVAILABLE_QTY > 0);
                        if (inv == null) break; //库存消耗完了

                        // Without a UOM on the demand, the pack level is chosen per row from its
                        // location and quantity; otherwise the demand's UOM pack is used for every
                        // row.
                        if (string.IsNullOrEmpty(item.UOM_ID))
                        {
                            pack = GetPackDetail(item.PACK_ID, inv, outboundQty);
                        }
                        else
                        {
                            pack = GetPackDetail(item.PACK_ID, item.UOM_ID);
                        }

                        if (pack == null)
                        {
                            //库存不满足数量要求, 直接把这个库存从库存队列中移出
                            vinvs.Remove(inv);
                            continue;
                        }

                        var packQty = pack.PACK_QTY ?? 0; //包装件数


                        // Example: outbound 25 with pack 10 gives remainder 5 and whole-pack
                        // quantity 20; the remainder is not stocked up for this line.
                        var o = outboundQty % packQty;//订单数量对应的非整包装数量
                        var orderQty = outboundQty - o; //订单数量对应的整包装数量

                        // An outstanding quantity below one pack aborts the whole Build with an
                        // exception.
                        if (orderQty == decimal.Zero) throw new ArgumentException(string.Format(C.R("{0}[{1}]{2}[{3}]可备货量不是整包装数量"), C.R("SHIPPING_ORDER_ID"), orderDetail.SHIPPING_ORDER_ID, C.R("SKU_ID"), orderDetail.SKU_ID));


                        // Stock is rounded the same way: available 15 with pack 10 gives 10; the
                        // leftover 5 stays in the row, and on the next pass its whole-pack amount
                        // is 0, so the row is dropped from vinvs.
                        var i = (inv.AVAILABLE_QTY ?? 0) % packQty;
                        var availableQty = (inv.AVAILABLE_QTY ?? 0) - i; //可用数量对应的整包装数量
                        if (availableQty == decimal.Zero)
                        {
                            //库存可用数量不满足最小单位的数量(件/箱)
                            //库存不满足数量要求, 直接把这个库存从库存队列中移出
                            vinvs.Remove(inv);
                            continue;
                        }

                        decimal qty;
                        // Takes the smaller of the two whole-pack amounts, so qty is always a
                        // multiple of packQty.
                        if (availableQty >= orderQty)
                        {
                            qty = orderQty;
                        }
                        else
                        {
                            qty = availableQty;
                        }

                        outboundQty -= qty;
                        done += qty;
                        stockupQty += qty;

                        // The inventory object is changed in place, so later order lines and any
                        // other holder of the same rows see the reduced availability.
                        inv.AVAILABLE_QTY -= qty;
                        // Throws a BusinessException if the row's location is missing, after the
                        // quantity has already been taken from the row.
                        CheckLocExist(inv);
                        // Geneate also sets sameStockupKeys, which GetSameStockupDetail depends
                        // on.
                        var s = Geneate(item, orderDetail, inv, qty, pack);
                        GenerateExceed(item, inv, s);

                        var sameStockupDetail = this.GetSameStockupDetail(s);
                        // A record whose group holds only itself is new and kept; otherwise its
                        // quantity is folded into the group's first record.
                        if (sameStockupDetail == null || s == sameStockupDetail)
                        {
                            currentStockups.Add(s);
                        }
                        else
                        {
                            sameStockupDetail.STOCKUP_QTY += s.STOCKUP_QTY;
                        }
                        orderDetail.STOCKUP_QTY += qty;

                        //库存被使用完 把队列中的库存移除
                        if (inv.AVAILABLE_QTY == decimal.Zero)
                        {
                            vinvs.Remove(inv);
                            tInvs.Remove(inv);
                        }

                        //当前订单明细已经备货完或者没有可用库存则直接退出
                        if (outboundQty == decimal.Zero || tInvs.Count == 0) break;
                    }

                    // What is left of the demand carries over to the next order line; the outer
                    // loop stops once it reaches zero.
                    needStockupQty -= stockupQty;
                    if (needStockupQty == decimal.Zero) break; //消耗玩了
                }

                // Written back to the caller's demand, so only the uncovered quantity remains on
                // it.
                item.DISTRIBUTE_QTY -= done;
            }

            this.currentDetails.AddRange(currentStockups);
        }

        private void CheckLocExist(vinventory inv)
        {
            // Registering inv.LOC and then reading GetLocation is the lookup; a null result means
            // the location is not found.
            this.locationData.Register(inv.LOC);
            var loc = this.locationData.GetLocation();
            if (loc == null)
            {
                throw new BusinessException(string.Format(C.R("库存{0}[{1}]不存在或已删除"), C.R("LOC"), inv.LOC));
            }
        }

        /// <summary>
        /// This path checks neither quantity nor location; a null pack for an unknown UOM makes
        /// Build drop the row.
        /// </summary>
        private pack_detail GetPackDetail(string packId, string uomId)
        {
            skuPackService.Init(packId);
            return skuPackService.GetPackByUom(uomId);
        }

        /// <summary>
        /// 此方法一定在skuPackService.Init 方法被调用了
        /// </summary>
        /// <param name="packId"></param>
        /// <param name="inv"></param>
        /// <returns></returns>
        protected virtual pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {
            // A row whose location cannot be resolved gets no pack, so Build drops it instead of
            // failing.
            this.locationData.Register(inv.LOC);
            var location = this.locationData.GetLocation();
            if (location == null) return null;

            skuPackService.Init(packId);

            //待分配数量 --更新为订单需求量和可用库存二者的最小值
            //因为之前设计的时候默认只有整包装发货，此处可能会出现不传uom的情况,会出来库存不呢满足包装数量的问题
            var orderOrAvailableMinQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);

            // Picks the largest allowed level that fits within the smaller of outstanding and
            // available quantity. Example: case 24, inner 6, EA 1, outstanding 20, available 30
            // gives min 20; the case is too large, so inner is returned. CaseLoc allows only case,
            // PieceLoc inner or EA, and any other usage gets null.
            if (location.LOC_USAGE_SC.IsIn("StorageLoc", "CasePieceLoc"))
            {
                if (skuPackService.CasePack != null && skuPackService.CasePack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.CasePack;
                if (skuPackService.InnerPack != null && skuPackService.InnerPack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.InnerPack;
                if (skuPackService.EAPack != null && skuPackService.EAPack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.EAPack;
            }
            else if (location.LOC_USAGE_SC == "CaseLoc")
            {
                if (skuPackService.CasePack != null && skuPackService.CasePack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.CasePack;
            }
            else if (location.LOC_USAGE_SC == "PieceLoc")
            {
                if (skuPackService.InnerPack != null && skuPackService.InnerPack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.InnerPack;
                if (skuPackService.EAPack != null && skuPackService.EAPack.PACK_QTY <= orderOrAvailableMinQty) return skuPackService.EAPack;
            }

            return null;
        }

        protected virtual void GenerateExceed(WaveOrderStockupDetail item, vinventory inv, shipping_stockup_detail stockupDeatil) { }

        protected virtual void Reset()
        {
        }

        public void InitSameSku( Dictionary<string, List<shipping_stockup_detail>> sameStockup)
        {
            if (sameStockup == null)
            {
                throw new ArgumentNullException("sameStockup");
            }

            this.sameStockup = sameStockup;
        }

        /// <summary>
        /// 过滤满足条件的备货批次
        /// </summary>
        /// <param name="usedStockupInfo"></param>
        /// <returns></returns>
        protected virtual List<StockupUsedInfo> FilterUsedStockup(List<StockupUsedInfo> usedStockupInfo)
        {
            return usedStockupInfo;
        }

        /// <summary>
        /// 如果已经有生成的备货批次需要返回已经生成的备货批次
        /// </summary>
        /// <param name="stockupDetail"></param>
        /// <returns></returns>
        protected virtual shipping_stockup_detail GetSameStockupDetail(shipping_stockup_detail stockupDetail)
        {
            // A group holding just this record, which Geneate has already added, returns the
            // record itself, and Build treats it as new.
            if (!this.sameStockup.ContainsKey(this.sameStockupKeys) || this.sameStockup[this.sameStockupKeys].Count <= 1)
            {
                return stockupDetail;
            }

            return this.sameStockup[this.sameStockupKeys].First();
        }

        private shipping_stockup_detail Geneate(WaveOrderStockupDetail item, v_shipping_detail_list shippOrderDetail, vinventory inv, decimal stockupQty, pack_detail packDetail)
        {
            var stockup = new shipping_stockup_detail();

            stockup.OWNER_ID = shippOrderDetail.OWNER_ID;
            stockup.SKU_OWNER_ID = shippOrderDetail.SKU_OWNER_ID;
            stockup.SKU_ID = shippOrderDetail.SKU_ID;
            stockup.SKU_NAME = shippOrderDetail.SKU_NAME;
            stockup.WH_ID = shippOrderDetail.WH_ID;
            stockup.SHIPPING_ORDER_ID = shippOrderDetail.SHIPPING_ORDER_ID;
            stockup.ORDER_LINE_ID = shippOrderDetail.LINE_ID;
            stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            stockup.PICKED_QTY = 0;
            stockup.STOCKUP_QTY = stockupQty;
            // Next line id for this order line, taken from the shared lineIdMap.
            stockup.LINE_ID = GetLineId(shippOrderDetail.SHIPPING_ORDER_ID, shippOrderDetail.LINE_ID);
            stockup.CARTON_ID = this.template.CARTON_ID;
            stockup.RELEASE_STATUS = "10";
            stockup.CUSTOMER_ID = shippOrderDetail.CUSTOMER_ID;
            stockup.WAVE_ID = shippOrderDetail.WAVE_ID;
            stockup.SSD_UDF10 = "Y";//FBA标
            stockup.IS_CREATE_DEVICE_TASK = this.StockupRule?.IS_GENERATE_DEVICE_TASK;

            // Must run before the key is built, because the key uses PACK_ID and PACK_LEVEL.
            SetPackInfo(item, stockup, packDetail);

            this.SpecailGenerate(stockup, inv);

            // The key starts with order id, order line id without decimals, pack id and pack
            // level; tracked values follow in trackFields order.
            List<string> sameKeyFields = new List<string>() { stockup.SHIPPING_ORDER_ID, stockup.ORDER_LINE_ID.GetValueOrDefault().ToString("f0"), stockup.PACK_ID, stockup.PACK_LEVEL };
            Dictionary<string, PropertyInfo> trackProps = new Dictionary<string, PropertyInfo>();
            foreach (var trackField in this.trackFields)
            {
                // Each tracked field takes the inventory row's value of the same name; string
                // values go through CommonMethod.GetRealString first.
                var pi = this.trackInvFields.FirstOrDefault(n => n.Name == trackField.Name);
                if (pi != null)
                {
                    var v = pi.GetValue(inv, null);
                    if (v != null && Utility.IsString(pi.PropertyType))
                    {
                        v = CommonMethod.GetRealString(Convert.ToString(v));
                    }
                    // Subclasses may replace the value; the field must exist on
                    // shipping_stockup_detail, or an ArgumentNullException is thrown.
                    if (this.IsSpecailField(trackField.Name))
                    {
                        if (!trackProps.ContainsKey(trackField.Name))
                        {
                            trackProps.Add(trackField.Name, ReflectionTool.GetPropertyInfoFromCache(typeof(shipping_stockup_detail), trackField.Name));
                        }
                        if (trackProps[trackField.Name] == null)
                        {
                            throw new ArgumentNullException(trackField.Name, C.R("ShippingWaveStockupProcessor_000001"));
                        }

                        v = this.GetSpecialFieldValue(stockup, inv, v);
                    }
                    // The value is set on the record before it goes into the key, so record and
                    // key agree.
                    trackField.SetValue(stockup, v);

                    string value = null;
                    if (v == null)
                    {
                        value = String.Empty;
                    }
                    else
                    {
                        // Dates are keyed by day only, so rows differing only in time of day share
                        // a group; a null value adds an empty segment.
                        if (trackField.PropertyType == typeof(DateTime?) || trackField.PropertyType == typeof(DateTime))
                        {
                            value = Convert.ToDateTime(v).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            value += Convert.ToString(v);
                        }
                    }
                    sameKeyFields.Add(value);
                }
            }

            //在这个里边只能根据库存和库存记录生成备货批次关系
            this.sameStockupKeys = string.Join("|,|", sameKeyFields);
            // The group is created on first use; the new record is appended after
            // AutoFillModelData fills it.
            if (!this.sameStockup.ContainsKey(this.sameStockupKeys))
            {
                this.sameStockup.Add(this.sameStockupKeys, new List<shipping_stockup_detail>());
            }

            new BaseService().AutoFillModelData(stockup);

            this.sameStockup[this.sameStockupKeys].Add(stockup);

            return stockup;
        }


        /// <summary>
        /// Without a pack, the record falls back to the EA unit, pack quantity 1 and level "1";
        /// EAPack is read for EA_UOM_ID in every case, so the pack service must be initialised for
        /// this pack.
        /// </summary>
        private void SetPackInfo(WaveOrderStockupDetail item, shipping_stockup_detail stockup, pack_detail packDetail)
        {
            //如果SKU有包装ID，UOM不为空且packId不为SKU包装单位，这里就是错的。

            stockup.PACK_ID = item.PACK_ID;
            stockup.UOM_ID = packDetail != null ? packDetail.UOM_ID : skuPackService.EAPack.UOM_ID;
            stockup.PACK_QTY = packDetail != null ? packDetail.PACK_QTY ?? 0 : 1;
            stockup.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
            stockup.PACK_LEVEL = packDetail != null ? packDetail.PACK_LEVEL : "1";
        }

        protected virtual void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
        }

        protected virtual object GetSpecialFieldValue(shipping_stockup_detail stockup, vinventory inv, object currVal)
        {
            return currVal;
        }

        protected virtual bool IsSpecailField(string field)
        {
            return false;
        }

        protected bool IsStorgLoc(string loc)
        {
            return this.HasLoc(loc, "StorageLoc");
        }

        /// <summary>
        /// True only when the location resolves and its usage equals the given value exactly.
        /// </summary>
        protected bool HasLoc(string loc, string storageLoc)
        {
            this.locationData.Register(loc);
            return this.locationData.GetLocation() != null && this.locationData.GetLocation().LOC_USAGE_SC == storageLoc;
        }

        /// <summary>
        /// True when the owner cache holds at least one replenishment rule for the current demand's
        /// owner and SKU, so it depends on Build having set the item.
        /// </summary>
        protected bool HasSkuRep
        {
            get
            {
                var rps = this.ownerInfo.GetSkuReplenishment(this.SkuOwnerId, this.SkuId);
                return rps != null && rps.Count > 0;
            }
        }

        /// <summary>
        /// The next stock-up line id of the order line: one past the highest so far (kept in
        /// lineIdMap under "|order|line|"), starting at order line id * 10000 + 1.
        /// </summary>
        private decimal GetLineId(string shippingOrderId, decimal orderLineId)
        {
            var key = $"|{shippingOrderId}|{orderLineId}|";
            lineIdMap.TryGetValue(key, out var lineId);
            if (lineId == 0)
            {
                lineId = orderLineId * 10000;
            }
            lineId++;
            lineIdMap[key] = lineId;
            return lineId;
        }
    }
}
