/*
 * Turns one wave stock-up item's distribute quantity into new shipping_stockup_detail records by
 * walking the item's order lines and drawing from a list of inventory rows that a subclass picks
 * and orders. Build fills each order line's open quantity before moving to the next, while
 * avaBuild splits the quantity evenly across lines. Both reset a cursor over the filtered
 * inventory, take quantity from rows at that cursor, and build records through Geneate, which also
 * computes a composite key. Records with the same key are merged through the shared sameStockup
 * dictionary. The caller must call SetCurrentDetails first, because both builds append their
 * records to that list, and may share sameStockup and lineIdMap across calls so that keys and line
 * ids carry over.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    public abstract partial class ShippingWaveStockupAbstractProcessor
    {
        /// <summary>
        /// Supplies WAVE_STOCKUP_SCOPE for LocUsage and the CARTON_ID stamped on every new record.
        /// </summary>
        protected wave_template template;
        /// <summary>
        /// Order lines for the current build, narrowed to the item's pack and UOM when the item
        /// carries both.
        /// </summary>
        protected List<v_shipping_detail_list> details;
        /// <summary>
        /// The item being built; it must be set before the FliterInv overload runs, because that
        /// overload passes it to the subclass filter.
        /// </summary>
        protected WaveOrderStockupDetail item;
        /// <summary>
        /// Caller-owned list that collects the records of every build; it is null until
        /// SetCurrentDetails is called.
        /// </summary>
        protected List<shipping_stockup_detail> currentDetails;
        protected CrudRepositoryBase repo;
        /// <summary>
        /// Tracking field names as given, passed to AutoMapper.Extend in SpecailGenerate; it is an
        /// empty array when the constructor gets no names.
        /// </summary>
        protected readonly string[] trackFieldIds;
        /// <summary>
        /// Key of the record Geneate built last; GetSameStockupDetail reads it right after, so the
        /// two calls must stay in that order.
        /// </summary>
        protected string sameStockupKeys;
        private readonly PropertyInfo[] trackFields;
        /// <summary>
        /// Left null when no tracking names are given; Geneate reads it only inside the loop over
        /// trackFields, which is then empty.
        /// </summary>
        private readonly PropertyInfo[] trackInvFields;
        /// <summary>
        /// Maps each composite key to every record built with it, in creation order; the first
        /// entry is the one later records merge into.
        /// </summary>
        protected Dictionary<string, List<shipping_stockup_detail>> sameStockup;
        /// <summary>
        /// Unfiltered used stock-up info and inventory from the latest build, kept for subclasses.
        /// </summary>
        protected List<ShippingWaveStockupModeStrategy.StockupUsedInfo> allUsedStokups;
        protected List<vinventory> allInvs;
        /// <summary>
        /// Caller-supplied map holding the last stock-up line id handed out per order line, so ids
        /// keep rising across builds that share it.
        /// </summary>
        private readonly Dictionary<string, decimal> lineIdMap;
        /// <summary>
        /// Working inventory candidates in the order the subclass filter returned them, each with
        /// its remaining quantity.
        /// </summary>
        private List<InvAvailableQty> validInvs;
        /// <summary>
        /// Cursor into validInvs; it moves on when a row is used up or GetInvs reports a row as
        /// unavailable.
        /// </summary>
        private int index;
        /// <summary>
        /// Optional pack lookup; when null, Geneate queries pack_detail through the repository
        /// instead.
        /// </summary>
        private SCM.WMS7.Service.IService.ISkuPackService skuPackService;
        /// <summary>
        /// Subclass chooses and orders the inventory rows for the item; that order decides which
        /// rows are drained first.
        /// </summary>
        protected abstract List<vinventory> FliterInv(WaveOrderStockupDetail item, List<vinventory> invs);
        /// <summary>
        /// When this returns false, the build creates no records and leaves DISTRIBUTE_QTY
        /// unchanged.
        /// </summary>
        protected abstract bool IsValid(WaveOrderStockupDetail item);
        /// <summary>
        /// Splits the comma-separated stock-up scope, so "A,B" gives ["A","B"]; it gives null when
        /// the scope is empty.
        /// </summary>
        protected List<string> LocUsage
        {
            get
            {
                if (!string.IsNullOrEmpty(template.WAVE_STOCKUP_SCOPE))
                {
                    return template.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                }
                return null;
            }
        }

        /// <summary>
        /// SkuOwner
        /// </summary>
        public string SkuOwnerId { get; set; }

        /// <summary>
        /// Must be called before Build or avaBuild, since both append their new records to this
        /// list.
        /// </summary>
        public void SetCurrentDetails(List<shipping_stockup_detail> currentDetails)
        {
            this.currentDetails = currentDetails;
        }

        /// <summary>
        /// Resolves the tracking names to properties of both types once through cached reflection;
        /// names with no matching property are dropped from the property arrays but stay in
        /// trackFieldIds.
        /// </summary>
        public ShippingWaveStockupAbstractProcessor(CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap)
        {
            this.template = template;
            this.repo = repo;
            this.lineIdMap = lineIdMap;
            if (trackFields != null && trackFields.Count > 0)
            {
                trackFieldIds = trackFields.ToArray();
                this.trackFields = ReflectionTool.GetPropertyInfosFromCache(typeof(shipping_stockup_detail)).Where(n => trackFields.Contains(n.Name)).ToArray();
                this.trackInvFields = ReflectionTool.GetPropertyInfosFromCache(typeof(vinventory)).Where(n => trackFields.Contains(n.Name)).ToArray();
            }
            else
            {
                trackFieldIds = new string[0];
                this.trackFields = new PropertyInfo[0];
            }
        }

        /// <summary>
        /// When true, the FliterInv overload subtracts GetOtherUsedQty per location even when no
        /// used stock-up info is passed.
        /// </summary>
        public virtual bool HasOtherUsedQty
        {
            get { return false; }
        }

        /// <summary>
        /// 已创建的拣配单
        /// </summary>
        public List<shipping_stockup_detail> CurrentStockups { get; set; }
 
        /// <summary>
        /// 拣配调整的超量库存
        /// </summary>
        public List<ReplenishmentPreViewRequestDTO> Exceeds { get; internal set; }

        /// <summary>
        /// 是否忽略未完成的补货任务
        /// </summary>
        public bool IsIgnoreUncompltedReplenishment { get; internal set; }

        /// <summary>
        /// Sequential fill: each order line takes its whole open quantity before the next line gets
        /// any. For example, with 10 to distribute and lines open for 6 and 8, the first line gets
        /// 6, the second gets 4, and the loop stops.
        /// </summary>
        public void Build(WaveOrderStockupDetail item, List<v_shipping_detail_list> orderDetails, List<vinventory> invs, List<ShippingWaveStockupModeStrategy.StockupUsedInfo> usedStockupInfo)
        {
            this.Reset();
            this.item = item;
            details = orderDetails;
            // Lines for another pack or UOM are dropped so that only matching lines take this
            // item's quantity.
            if (this.IsIncludePack(item))
            {
                details = details.Where(n => n.PACK_ID == item.PACK_ID && n.UOM_ID == item.UOM_ID).ToList();
            }

            CurrentStockups = new List<shipping_stockup_detail>();

            if (item.DISTRIBUTE_QTY > 0 && this.IsValid(item))
            {
                // Without an injected dictionary, a fresh one is created on first use and then
                // kept, so later builds on this instance still merge into it.
                if (sameStockup == null)
                {
                    this.InitSameSku(new Dictionary<string, List<shipping_stockup_detail>>());
                }
                decimal distributeNoGenerateQty = this.GetVaildTotalDistributeQty(item);
                decimal generatedDistributeQty = 0;
                allUsedStokups = usedStockupInfo;
                allInvs = invs;
                List<ShippingWaveStockupModeStrategy.StockupUsedInfo> usedStockup = this.FilterUsedStockup(usedStockupInfo);
                // Resets the inventory cursor and subtracts quantities already claimed, so every
                // draw below starts from the first usable row.
                this.FliterInv(invs, usedStockup);
                bool isNotEnoughInv = false;
                foreach (var order in details)
                {
                    // If any of the three quantities is null, the lifted sum is null and counts as
                    // 0; the larger of that sum and STOCKUP_QTY is taken as already committed.
                    var currStokuped = (order.ALLOCATED_QTY + order.PICKED_QTY + order.SHIPPED_QTY).GetValueOrDefault();
                    currStokuped = order.STOCKUP_QTY.GetValueOrDefault() > currStokuped ? order.STOCKUP_QTY.GetValueOrDefault() : currStokuped;
                    var singleOrderWaitingGenerReplenishQty = order.ORDER_QTY.GetValueOrDefault() - currStokuped;
                    // Caps the line at what is left of the pool; the line that takes the last of
                    // it sets the pool to 0, which ends the outer loop.
                    if (singleOrderWaitingGenerReplenishQty <= distributeNoGenerateQty)
                    {
                        distributeNoGenerateQty -= singleOrderWaitingGenerReplenishQty;
                    }
                    else
                    {
                        singleOrderWaitingGenerReplenishQty = distributeNoGenerateQty;
                        distributeNoGenerateQty = 0;
                    }
                    while (singleOrderWaitingGenerReplenishQty > 0)
                    {
                        bool isInvAvail = false;
                        // The base GetInvs always reports the row as available; an override that
                        // reports false makes the loop skip that row and try the next.
                        InvAvailableQty canUseInv = GetInvs(ref isInvAvail);
                        if (!isInvAvail)
                        {
                            index++;
                            continue;
                        }
                        // A null row means the cursor has passed the last row; the flag also stops
                        // the outer loop, so no later line is tried.
                        if (canUseInv == null)
                        {
                            isNotEnoughInv = true;
                            break;
                        }

                        decimal thisLocNeedDistributeQty = 0;

                        // Takes the smaller of the row's remaining quantity and the line's need,
                        // e.g. a row with 4 against a need of 6 gives 4 and leaves 2 for the next
                        // row.
                        if (canUseInv.AvailableQty >= singleOrderWaitingGenerReplenishQty)
                        {
                            thisLocNeedDistributeQty = singleOrderWaitingGenerReplenishQty;
                        }
                        else
                        {
                            thisLocNeedDistributeQty = canUseInv.AvailableQty;
                        }
                        singleOrderWaitingGenerReplenishQty -= thisLocNeedDistributeQty;
                        generatedDistributeQty += thisLocNeedDistributeQty;
                        // The vinventory row itself is reduced as well as the wrapper, so anything
                        // else holding that row sees the lower figure.
                        canUseInv.Inv.AVAILABLE_QTY = canUseInv.Inv.AVAILABLE_QTY - thisLocNeedDistributeQty;
                        canUseInv.AvailableQty -= thisLocNeedDistributeQty;
                        // Only an exhausted row moves the cursor; a partly used row stays current
                        // for the next order line.
                        if (canUseInv.AvailableQty == 0)
                        {
                            index++;
                        }
                        shipping_stockup_detail stockupDeatil = Geneate(item, order, canUseInv, thisLocNeedDistributeQty);
                        this.GenerateExceed(item, canUseInv.Inv, stockupDeatil);

                        // If this key already has an earlier record, possibly from an earlier
                        // build through a shared dictionary, the quantity is folded into that
                        // record instead of adding a new one.
                        var stockupDetail = GetSameStockupDetail(stockupDeatil);
                        if(stockupDetail == null || stockupDeatil == stockupDetail)
                        {
                            CurrentStockups.Add(stockupDeatil);
                        }
                        else
                        {
                            stockupDetail.STOCKUP_QTY += stockupDeatil.STOCKUP_QTY;
                        }

                        // Updating the order line lets later items in the same wave see the
                        // reduced open quantity.
                        order.ALLOCATED_QTY += thisLocNeedDistributeQty;
                        order.STOCKUP_QTY += thisLocNeedDistributeQty;
                        if (singleOrderWaitingGenerReplenishQty == 0)
                        {
                            break;
                        }
                    }
                    if (distributeNoGenerateQty == 0 || isNotEnoughInv)
                    {
                        break;
                    }
                }
                // Only what was really placed is taken off the item, so any remainder shows the
                // quantity inventory could not cover.
                item.DISTRIBUTE_QTY -= generatedDistributeQty;
            }

            // Runs even when nothing was built, appending an empty batch.
            currentDetails.AddRange(CurrentStockups);
        }

        /// <summary>
        /// Same flow as Build, but the distribute quantity is spread across order lines, and only
        /// ALLOCATED_QTY is raised on each order line, not STOCKUP_QTY.
        /// </summary>
        public void avaBuild(WaveOrderStockupDetail item, List<v_shipping_detail_list> orderDetails, List<vinventory> invs, List<ShippingWaveStockupModeStrategy.StockupUsedInfo> usedStockupInfo)
        {
            this.Reset();
            this.item = item;
            details = orderDetails;
            if (this.IsIncludePack(item))
            {
                details = details.Where(n => n.PACK_ID == item.PACK_ID && n.UOM_ID == item.UOM_ID).ToList();
            }

            CurrentStockups = new List<shipping_stockup_detail>();

            if (item.DISTRIBUTE_QTY > 0 && this.IsValid(item))
            {
                if (sameStockup == null)
                {
                    this.InitSameSku(new Dictionary<string, List<shipping_stockup_detail>>());
                }
                decimal distributeNoGenerateQty = this.GetVaildTotalDistributeQty(item);
                decimal generatedDistributeQty = 0;
                allUsedStokups = usedStockupInfo;
                allInvs = invs;
                List<ShippingWaveStockupModeStrategy.StockupUsedInfo> usedStockup = this.FilterUsedStockup(usedStockupInfo);
                this.FliterInv(invs, usedStockup);
                bool isNotEnoughInv = false;
                foreach (var order in details)
                {
                    // Evenly split version: each order line gets the distribute quantity left over
                    // divided by the number of lines not yet reached, rounded up, and capped by
                    // the line's open quantity. E.g. 10 over 3 lines gives 4, then 3, then 3.
                    var singleOrderWaitingGenerReplenishQty = Math.Ceiling(distributeNoGenerateQty / (details.Count - details.IndexOf(order)));
                    var currStokuped = (order.ALLOCATED_QTY + order.PICKED_QTY + order.SHIPPED_QTY).GetValueOrDefault();
                    currStokuped = order.STOCKUP_QTY.GetValueOrDefault() > currStokuped ? order.STOCKUP_QTY.GetValueOrDefault() : currStokuped;
                    // The open quantity is clamped at 0, so an over-committed line takes nothing
                    // and its share stays in the pool for the later lines.
                    singleOrderWaitingGenerReplenishQty = Math.Min(singleOrderWaitingGenerReplenishQty, Math.Max(order.ORDER_QTY.GetValueOrDefault() - currStokuped, 0));
                    if (singleOrderWaitingGenerReplenishQty <= distributeNoGenerateQty)
                    {
                        distributeNoGenerateQty -= singleOrderWaitingGenerReplenishQty;
                    }
                    else
                    {
                        singleOrderWaitingGenerReplenishQty = distributeNoGenerateQty;
                        distributeNoGenerateQty = 0;
                    }
                    while (singleOrderWaitingGenerReplenishQty > 0)
                    {
                        bool isInvAvail = false;
                        InvAvailableQty canUseInv = GetInvs(ref isInvAvail);
                        if (!isInvAvail)
                        {
                            index++;
                            continue;
                        }
                        if (canUseInv == null)
                        {
                            isNotEnoughInv = true;
                            break;
                        }

                        decimal thisLocNeedDistributeQty = 0;

                        if (canUseInv.AvailableQty >= singleOrderWaitingGenerReplenishQty)
                        {
                            thisLocNeedDistributeQty = singleOrderWaitingGenerReplenishQty;
                        }
                        else
                        {
                            thisLocNeedDistributeQty = canUseInv.AvailableQty;
                        }
                        singleOrderWaitingGenerReplenishQty -= thisLocNeedDistributeQty;
                        generatedDistributeQty += thisLocNeedDistributeQty;
                        canUseInv.Inv.AVAILABLE_QTY = canUseInv.Inv.AVAILABLE_QTY - thisLocNeedDistributeQty;
                        canUseInv.AvailableQty -= thisLocNeedDistributeQty;
                        if (canUseInv.AvailableQty == 0)
                        {
                            index++;
                        }
                        shipping_stockup_detail stockupDeatil = Geneate(item, order, canUseInv, thisLocNeedDistributeQty);
                        this.GenerateExceed(item, canUseInv.Inv, stockupDeatil);

                        var stockupDetail = GetSameStockupDetail(stockupDeatil);
                        if (stockupDetail == null || stockupDeatil == stockupDetail)
                        {
                            CurrentStockups.Add(stockupDeatil);
                        }
                        else
                        {
                            stockupDetail.STOCKUP_QTY += stockupDeatil.STOCKUP_QTY;
                        }

                        order.ALLOCATED_QTY += thisLocNeedDistributeQty;
                        if (singleOrderWaitingGenerReplenishQty == 0)
                        {
                            break;
                        }
                    }
                    if (distributeNoGenerateQty == 0 || isNotEnoughInv)
                    {
                        break;
                    }
                }
                // Whatever is left after the loop, taken modulo the line count, is added to the
                // last record's STOCKUP_QTY only while the records' total stays within the
                // quantity really allocated.
                var avgRemain = distributeNoGenerateQty % details.Count;
                // For example, with 5 left over and 3 lines, avgRemain is 2 and is added only if
                // the records still total 2 below generatedDistributeQty; this extra is not taken
                // off the item below.
                if (avgRemain > 0 && CurrentStockups.Count > 0 && generatedDistributeQty >= CurrentStockups.Sum(n => n.STOCKUP_QTY) + avgRemain)
                {
                    CurrentStockups.Last().STOCKUP_QTY += avgRemain;
                    
                }
                item.DISTRIBUTE_QTY -= generatedDistributeQty;
            }

            currentDetails.AddRange(CurrentStockups);
        }

        /// <summary>
        /// 生成拣配预警
        /// </summary>
        /// <param name="item">波次拣配项</param>
        /// <param name="inv"></param>
        /// <param name="stockupDeatil"></param>
        protected virtual void GenerateExceed(WaveOrderStockupDetail item, vinventory inv, shipping_stockup_detail stockupDeatil)
        { 
        }

        /// <summary>
        /// Hook for the quantity the build may place; the base uses the item's whole
        /// DISTRIBUTE_QTY, with null counting as 0.
        /// </summary>
        protected virtual decimal GetVaildTotalDistributeQty(WaveOrderStockupDetail item)
        {
            return item.DISTRIBUTE_QTY.GetValueOrDefault();
        }

        /// <summary>
        /// Hook called at the start of every build; the base does nothing.
        /// </summary>
        protected virtual void Reset()
        { 
        }

        /// <summary>
        /// Lets a caller share one key dictionary across items or processors so that records with
        /// equal keys merge; a null dictionary throws.
        /// </summary>
        public void InitSameSku(Dictionary<string, List<shipping_stockup_detail>> sameStockup)
        {
            if (sameStockup == null) {
                throw new ArgumentNullException("sameStockup");
            }
            this.sameStockup = sameStockup;
        }

        /// <summary>
        /// Hook to narrow the used stock-up info before it is subtracted from inventory; the base
        /// passes it through.
        /// </summary>
        protected virtual List<StockupUsedInfo> FilterUsedStockup(List<StockupUsedInfo> usedStockupInfo)
        {
            return usedStockupInfo;
        }

        /// <summary>
        /// 如果物理层级相同，一个库位只匹配一个生成的stockup, 有些库位物理层级设置不合理的话会有害处
        /// </summary>
        /// <param name="stockupDetail"></param>
        /// <returns></returns>
        protected virtual shipping_stockup_detail GetSameStockupDetail(shipping_stockup_detail stockupDetail)
        {
            // Geneate has just added the new record under its key, so a count of one means the
            // record is the only one with that key and is returned itself; otherwise the earliest
            // record is returned for merging.
            if (!sameStockup.ContainsKey(sameStockupKeys) || sameStockup[sameStockupKeys].Count <= 1)
            {
                return stockupDetail;
            }

            return sameStockup[sameStockupKeys].First();
        }

        /// <summary>
        /// Builds one record from the order line, the item's pack and the inventory row, then
        /// computes its composite key and registers it in sameStockup.
        /// </summary>
        private shipping_stockup_detail Geneate(WaveOrderStockupDetail item, v_shipping_detail_list shippOrderDetail, InvAvailableQty inv, decimal stockupQty)
        {
            // Fallback pack quantity used when the repository gives a pack quantity of 0.
            int thisTimeMinPackQty = 1;
            shipping_stockup_detail stockup = new shipping_stockup_detail();
            stockup.OWNER_ID = shippOrderDetail.OWNER_ID;
            stockup.SKU_OWNER_ID = shippOrderDetail.SKU_OWNER_ID;
            stockup.SKU_ID = shippOrderDetail.SKU_ID;
            stockup.SKU_NAME = shippOrderDetail.SKU_NAME;
            stockup.WH_ID = shippOrderDetail.WH_ID;
            stockup.SHIPPING_ORDER_ID = shippOrderDetail.SHIPPING_ORDER_ID;
            stockup.ORDER_LINE_ID = shippOrderDetail.LINE_ID;
            stockup.STOCKUP_STATUS_SC = OrderStockupStatus.New;
            if (this.IsIncludePack(item))
            {
                stockup.PACK_ID = item.PACK_ID;
                stockup.UOM_ID = item.UOM_ID;
                if (!string.IsNullOrEmpty(item.PACK_ID))
                {
                    if (this.skuPackService != null)
                    {
                        this.skuPackService.Init(item.PACK_ID);
                        var packDetail = this.skuPackService.GetPackByUom(item.UOM_ID);
                        // A UOM with no pack detail gives a pack quantity of 1 and pack level "1".
                        stockup.PACK_QTY = packDetail == null ? 1 : packDetail.PACK_QTY.GetValueOrDefault();
                        stockup.EA_UOM_ID = this.skuPackService.EAPack.UOM_ID;
                        stockup.PACK_LEVEL = packDetail != null ? packDetail.PACK_LEVEL : "1";
                    }
                    else
                    {
                        var packs = repo.GetByQuery<pack_detail>(n => n.PACK_ID == item.PACK_ID);
                        // A UOM missing from the pack gives 1; PACK_LEVEL is set in this branch
                        // only when the quantity found is 0.
                        stockup.PACK_QTY = packs.FirstOrDefault(n => n.UOM_ID == item.UOM_ID)?.PACK_QTY ?? 1;
                        if (stockup.PACK_QTY == 0)
                        {
                            stockup.PACK_QTY = thisTimeMinPackQty;
                            stockup.PACK_LEVEL = "1";
                        }
                        stockup.EA_UOM_ID = packs.FirstOrDefault(n => n.PACK_LEVEL == "1")?.UOM_ID;
                    }
                }
            }
            else {
                // Without a pack on the item, all pack fields are copied from the order line.
                stockup.PACK_ID = shippOrderDetail.PACK_ID;
                stockup.UOM_ID = shippOrderDetail.UOM_ID;
                stockup.EA_UOM_ID = shippOrderDetail.EA_UOM_ID;
                stockup.PACK_QTY = shippOrderDetail.PACK_QTY;
            }
            

            stockup.PICKED_QTY = 0;
            stockup.STOCKUP_QTY = stockupQty;

            stockup.LINE_ID = GetLineId(shippOrderDetail.SHIPPING_ORDER_ID, shippOrderDetail.LINE_ID);

            //自动装箱
            stockup.CARTON_ID = template.CARTON_ID;
            stockup.RELEASE_STATUS = "10";
            stockup.CUSTOMER_ID = shippOrderDetail.CUSTOMER_ID;
            stockup.WAVE_ID = shippOrderDetail.WAVE_ID;
            //当库存生成的时候缺省为Y
            stockup.SSD_UDF10 = "Y";

            // Stays null when no stock-up rule has been set.
            stockup.IS_CREATE_DEVICE_TASK = StockupRule?.IS_GENERATE_DEVICE_TASK;

            // Tracking fields are copied from the inventory row before the key is built, so
            // special fields can be read back from the record below.
            SpecailGenerate(stockup, inv.Inv);
            List<string> uniqueKeyFields = new List<string> { stockup.SHIPPING_ORDER_ID, stockup.ORDER_LINE_ID.GetValueOrDefault().ToString("f0") };
            if (IsIncludePack(item))
            {
                uniqueKeyFields.Add(stockup.PACK_ID);
                uniqueKeyFields.Add(stockup.PACK_LEVEL);
            }

            var dict = new Dictionary<string, PropertyInfo>();
            // Each tracking field present on both types adds one key part in trackFields order;
            // fields missing on vinventory add nothing to the key.
            foreach (var trackField in trackFields)
            {
                var invFieldInfo = trackInvFields.FirstOrDefault(n => n.Name == trackField.Name);
                if (invFieldInfo == null) continue;

                object val = null;
                // Special fields take their key value from the record, which a SpecailGenerate
                // override may have set, instead of from the inventory row; their property lookups
                // are cached per call.
                if (IsSpecailField(trackField.Name))
                {
                    if (!dict.ContainsKey(trackField.Name))
                    {
                        dict.Add(trackField.Name, ReflectionTool.GetPropertyInfoFromCache(typeof(shipping_stockup_detail), trackField.Name));
                    }

                    var fieldInfo = dict[trackField.Name];
                    if (fieldInfo == null)
                    {
                        // A special field that cannot be resolved on shipping_stockup_detail stops
                        // the build with a resource message.
                        throw new ArgumentNullException(trackField.Name, C.R("ShippingWaveStockupProcessor_000001"));
                    }
                    val = fieldInfo.GetValue(stockup);
                }
                else
                {
                    // Ordinary fields are read from the inventory row and written back to the
                    // record, overwriting what SpecailGenerate copied.
                    val = invFieldInfo.GetValue(inv.Inv, null);
                    //保存去除前后空格
                    if (val != null && Utility.IsString(invFieldInfo.PropertyType))
                    {
                        val = CommonMethod.GetRealString(Convert.ToString(val));
                    }
                    //反射
                    trackField.SetValue(stockup, val);
                }
                string str = null;
                // Null becomes an empty part and dates keep only the day, so rows that differ only
                // by time of day share a key.
                if (val == null)
                {
                    str = string.Empty;
                }
                else if (trackField.PropertyType == typeof(DateTime?) || trackField.PropertyType == typeof(DateTime))
                {
                    str = Convert.ToDateTime(val).ToString("yyyy-MM-dd");
                }
                else
                {
                    str += Convert.ToString(val);
                }

                uniqueKeyFields.Add(str);
            }

            sameStockupKeys = string.Join("|,|", uniqueKeyFields);

            // The record is added to its key's list only after auto-fill, and it must be added
            // before GetSameStockupDetail counts the entries.
            if (!sameStockup.ContainsKey(sameStockupKeys))
            {
                sameStockup.Add(sameStockupKeys, new List<shipping_stockup_detail>());
            }
           
            new Quantum.FrameWorkCore.BaseClass.Service.BaseService().AutoFillModelData(stockup);
            sameStockup[sameStockupKeys].Add(stockup);
            return stockup;
        }

        /// <summary>
        /// Both the item's PACK_ID and UOM_ID must be non-empty for the pack-specific path.
        /// </summary>
        private bool IsIncludePack(WaveOrderStockupDetail item)
        {
            return !string.IsNullOrEmpty(item.PACK_ID) && !string.IsNullOrEmpty(item.UOM_ID);
        }

        /// <summary>
        /// Copies the named tracking fields from the inventory row onto the record; overrides can
        /// set other fields here before the key is built.
        /// </summary>
        protected virtual void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            if (trackFieldIds != null && trackFieldIds.Length > 0)
            {
                SCM.WMS7.DTO.AutoMapper.Extend(stockup, inv, null, false, null, trackFieldIds);
            }
        }

        /// <summary>
        /// The base treats no field as special, so every key part comes from the inventory row.
        /// </summary>
        protected virtual bool IsSpecailField(string field)
        {
            return false;
        }

        /// <summary>
        /// Returns the row at the cursor, or null once the cursor equals the row count.
        /// </summary>
        protected virtual InvAvailableQty GetInvs(ref bool isInvAvail)
        {
            isInvAvail = true;
            if (index != validInvs.Count)
            {
                return validInvs[index];
            }

            return null;
        }

        /// <summary>
        /// Resets the cursor, wraps each row with its AVAILABLE_QTY, then subtracts per location
        /// what is already claimed. For example, with rows of 5 and 8 at one location and 7
        /// claimed, the first row drops to 0 and is removed, and the second keeps 6.
        /// </summary>
        protected void FliterInv(List<vinventory> invs, List<StockupUsedInfo> usedStockup)
        {
            index = 0;
            validInvs = this.FliterInv(item, invs).Select(n => new InvAvailableQty() { Inv = n, AvailableQty = n.AVAILABLE_QTY.GetValueOrDefault() }).ToList();
            List<InvAvailableQty> allStockupedInvs = new List<InvAvailableQty>();
            if (validInvs.Count > 0)
            {
                if (usedStockup.Count > 0 || this.HasOtherUsedQty)
                {
                    foreach (var g in validInvs.GroupBy(n => n.Inv.LOC))
                    {
                        // Claimed quantity is the used stock-up quantity at this location plus the
                        // other-use hook.
                        decimal otherStockupQty = usedStockup.Where(n => n.LOC == g.Key).Sum(n => n.STOCKUP_QTY);
                        var otherUsedQty = GetOtherUsedQty(g.Key);
                        otherStockupQty += otherUsedQty;
                        if (otherStockupQty <= decimal.Zero)
                            continue;
                        foreach (var inv in g)
                        {
                            // A row that covers the rest of the claim absorbs it and ends this
                            // location's loop; it is removed if left at exactly 0.
                            if (inv.AvailableQty >= otherStockupQty)
                            {
                                //减掉已经用过的量在生成库存
                                inv.AvailableQty -= otherStockupQty;
                                if (inv.AvailableQty == decimal.Zero)
                                    allStockupedInvs.Add(inv);
                                break;
                            }
                            // A row smaller than the claim is zeroed and the rest of the claim
                            // moves on to the next row at that location.
                            otherStockupQty -= inv.AvailableQty;
                            inv.AvailableQty = decimal.Zero;

                            allStockupedInvs.Add(inv);
                        }
                    }
                }
            }

            // Zeroed rows are removed so the cursor never lands on an empty row; a claim larger
            // than all rows at a location just empties them.
            if (allStockupedInvs.Count > 0)
            {
                validInvs.RemoveAll(n => allStockupedInvs.Contains(n));
            }
        }

        /// <summary>
        /// Hook for extra quantity taken at a location outside the used stock-up info; the base
        /// returns 0.
        /// </summary>
        protected virtual decimal GetOtherUsedQty(string loc)
        {
            return decimal.Zero;
        }

        /// <summary>
        /// Hook for a total of other used quantity; the base returns 0.
        /// </summary>
        protected virtual decimal GetTotalOtherUsedQty()
        {
            return decimal.Zero;
        }

        /// <summary>
        /// Geneate reads its device-task flag for each record.
        /// </summary>
        public SCM.WMS7.Model.Models.stockup_rule StockupRule { get; set; }

        /// <summary>
        /// Once set, Geneate resolves pack quantity, EA UOM and pack level through this service
        /// instead of the repository.
        /// </summary>
        public void SetSkuPackService(SCM.WMS7.Service.IService.ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }

        /// <summary>
        /// Pairs an inventory row with the working quantity the builds draw from, which can be
        /// lower than the row's AVAILABLE_QTY after claimed quantity is subtracted.
        /// </summary>
        public class InvAvailableQty
        {
            public vinventory Inv { get; set; }
            public decimal AvailableQty { get; set; }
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
