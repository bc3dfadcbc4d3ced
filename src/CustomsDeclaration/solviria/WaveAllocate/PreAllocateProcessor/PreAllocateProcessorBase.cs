/*
 * Performs the pre-checks and area selection that come before a SKU's stock is allocated to wave
 * orders; concrete subclasses implement Allocate on top of these helpers. Callers supply context
 * through the Set methods before allocating: owner, wave, rotation rule, distribution generator
 * and inventory preparation processor. Per-SKU inventory is accumulated by AddSkuInvs and then
 * filtered per lot group by GetInvs. Validation helpers throw BusinessException with readable
 * order and location details. AreaAllocate tries each area on its own and records the results in
 * the manager; CrossAreaAllocate merges areas until their stock covers the demand.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    /// <summary>
    /// 分配前置条件处理
    /// </summary>
    public abstract class PreAllocateProcessorBase : IPreAllocateProcessor
    {
        #region 属性参数

        /// <summary>
        /// Work context used to resolve services and read module settings.
        /// </summary>
        protected readonly IWmsWorkContext unity;

        /// <summary>
        /// Set by SetOwner; GetAllocationInvProvide and GetSalePromptionSkuIds dereference it, so
        /// SetOwner must run before them.
        /// </summary>
        protected owner Owner { get; private set; }

        /// <summary>
        /// Optional; null or empty means the inventory provider is given no rotation rule.
        /// </summary>
        protected string RotationRuleId { get; private set; }

        /// <summary>
        /// Collects per-area trial results: AreaAllocate calls Init for the SKU, then
        /// AddAreaAlloate once per area.
        /// </summary>
        protected AreaProcessManager manager;

        /// <summary>
        /// Register-then-read cache: Register(loc) selects a location, and GetArea then reads that
        /// location's area.
        /// </summary>
        private CacheLocationData locationData;

        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// Same Register/GetOrder pattern, used to put external order IDs into error messages.
        /// </summary>
        protected CacheShippingOrderRelatedData orderRelatedData;

        /// <summary>
        /// 未分配SKU ID列表
        /// </summary>
        public List<string> UnAllocatedSkuIds { get; protected set; }

        /// <summary>
        /// Set by SetWaveGenerateProcessData; GenerateWaveDistributeInfos needs it to be set first.
        /// </summary>
        private IWaveGenerateProcessData waveGenerateProcessData;

        private AllocateProcessorFactory allocateProcessorFactory;

        /// <summary>
        /// Merges the inventory of several areas into one set for CrossAreaAllocate.
        /// </summary>
        protected AreaInvDataProcessor areaInvGenerateData;

        protected SettingProvider setting;

        /// <summary>
        /// 波次下的库存预处理数据
        /// </summary>
        protected IWaveDataProcessor WaveInvPrepareDataProcessor { get; private set; }

        private wave wave;

        protected PreAllocateProcessorBase(IWmsWorkContext unity, AreaProcessManager manager, CacheLocationData locationData, CacheOwnerInfo ownerInfo, CacheShippingOrderRelatedData orderRelatedData, AreaInvDataProcessor areaInvGenerateData)
        {
            this.unity = unity;
            this.manager = manager;
            this.locationData = locationData;
            this.ownerInfo = ownerInfo;
            this.orderRelatedData = orderRelatedData;
            this.areaInvGenerateData = areaInvGenerateData;
            // The setting provider is built from the same work context and caches this instance
            // holds, so both read the same cached owner and order data.
            this.setting = new SettingProvider(unity, ownerInfo, orderRelatedData);
        }
        #endregion

        #region 库存数据

        /// <summary>
        /// 所有sku的库存数据
        /// </summary>
        private Dictionary<string, List<vinventory>> allSkuInvs;

        /// <summary>
        /// 是否有库存
        /// </summary>
        public virtual bool HasInv => !allSkuInvs.IsEmpty();

        #endregion

        /// <summary>
        /// Zero means the setting has not been loaded yet.
        /// </summary>
        private int batchProcessSkuIdCount;

        protected int BatchProcessSkuIdCount
        {
            get
            {
                // Zero doubles as the "not loaded" marker, so a setting that resolves to 0 is
                // looked up again on every access; 500 is the fallback argument passed with the
                // setting code.
                if (this.batchProcessSkuIdCount == 0)
                {
                    this.batchProcessSkuIdCount = CommonMethod.GetSubModuleThreadsCount(unity, this.BatchProcessSkuIdCountSettingCode, 500);
                }
                return this.batchProcessSkuIdCount;
            }
        }

        /// <summary>
        /// Subclasses override this to read the batch size from a different setting code.
        /// </summary>
        protected virtual string BatchProcessSkuIdCountSettingCode
        {
            get { return "ProcessSkuCount"; }
        }

        public abstract List<AllocateProcessResult> Allocate(List<GroupLotVOrderDetailList> groups);

        protected abstract List<string> TrackingInvFields { get; }

        /// <summary>
        /// Wraps the generator set by SetWaveGenerateProcessData, which must be called first.
        /// </summary>
        protected List<WaveOrderDistributeInfo> GenerateWaveDistributeInfos(List<v_shipping_detail_list> vdetails)
        {
            return waveGenerateProcessData.Generate(vdetails);
        }

        protected void CheckSkuInvExist(List<string> orderIds, string skuId, List<vinventory> skuInvs)
        {
            // An empty or missing stock list fails every listed order. Each order is registered in
            // the cache before GetOrder reads it, a missing order leaves its ID blank, and the
            // messages are joined with ';'.
            if (skuInvs.IsEmpty())
            {
                throw new BusinessException(orderIds.Select(n =>
                {
                    this.orderRelatedData.Register(n);
                    return $"{C.R(nameof(shipping_order.EXTERNAL_ORDER_ID))}[{this.orderRelatedData.GetOrder()?.EXTERNAL_ORDER_ID}]{C.R(nameof(vinventory.SKU_ID))}[{skuId}]没有可用库存";
                }).Plain(";"));
            }
        }

        /// <summary>
        /// 效期商品需校验库存是否存在日期
        /// </summary>
        protected void CheckProductDateEmpty(LotAttributeDTO lot, List<vinventory> invs)
        {
            // Runs only when the lot carries no produce date, and reports the first inventory row
            // without one.
            if (!lot.PRODUCE_DATE.HasValue)
            {
                var first = invs.FirstOrDefault(n => !n.PRODUCE_DATE.HasValue);
                if (first != null)
                {
                    throw new BusinessException(string.Format(C.R("库存{0}[{1}]{2}[{3}]{4}[{5}]{6}[{7}]没有{8}"), C.R(nameof(vinventory.LOC)), first.LOC, C.R(nameof(vinventory.LOT)), first.LOT, C.R(nameof(vinventory.LPN_ID)), first.LPN_ID, C.R(nameof(vinventory.CASE_ID)), first.CASE_ID, C.R(nameof(vinventory.PRODUCE_DATE))));
                }
            }
        }

        protected void CheckProductDateDayFormat(LotAttributeDTO lot, List<vinventory> invs)
        {
            // Reads PRODUCE_DATE.Value unguarded, so every row must have a date. A date carrying a
            // time, for example 08:30, differs from its midnight .Date and is rejected.
            var first = invs.FirstOrDefault(n => n.PRODUCE_DATE.Value != n.PRODUCE_DATE.Value.Date);
            if (first != null)
            {
                throw new BusinessException(string.Format(C.R("库存{0}[{1}]{2}[{3}]{4}[{5}]{6}[{7}]{8}有误{9},只支持到天"), C.R(nameof(vinventory.LOC)), first.LOC, C.R(nameof(vinventory.LOT)), first.LOT, C.R(nameof(vinventory.LPN_ID)), first.LPN_ID, C.R(nameof(vinventory.CASE_ID)), first.CASE_ID, C.R(nameof(vinventory.PRODUCE_DATE)), first.PRODUCE_DATE.Value.ToDateTime()));
            }
        }

        protected void CheckHasArea(List<vinventory> invs)
        {
            foreach (var inv in invs)
            {
                // Stops at the first location with no area, so a single unmapped location fails
                // the whole list.
                this.locationData.Register(inv.LOC);
                if (this.locationData.GetArea() == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]没有设置区域"), C.R(nameof(inv.LOC)), inv.LOC));
                }
            }
        }

        protected void CheckAreaCount(int areaCount)
        {
            // 30 areas are accepted; 31 or more are rejected.
            if (areaCount > 30)
            {
                throw new BusinessException(string.Format(C.R("{0}数目前最大支持30"), C.R(nameof(area.AREA_ID))));
            }
        }

        protected void CheckAllocatedOver(List<string> unAllodatedSkuIds, List<GroupLotVOrderDetailList> groups)
        {
            // An empty list passes. Otherwise affected detail lines are grouped by shipping order,
            // listing each order's distinct unallocated SKUs: if order A lacks SKU1 and SKU2, its
            // message reads "…[SKU1,SKU2]无法完全分配".
            if (unAllodatedSkuIds.Count > 0)
            {
                throw new BusinessException(groups.SelectMany(n => n.Items)
                        .Where(n => unAllodatedSkuIds.Contains(n.SKU_ID))
                        .ToList().GroupBy(n => n.SHIPPING_ORDER_ID).ToList()
                        .Select(n =>
                        {
                            this.orderRelatedData.Register(n.Key);
                            return $@"{C.R(nameof(shipping_order.EXTERNAL_ORDER_ID))}[{this.orderRelatedData.GetOrder()?.EXTERNAL_ORDER_ID}]{C.R(nameof(ShippingOrderDetailDTO.SKU_ID))}[{n.Select(m => m.SKU_ID).Distinct().Plain(",")}]无法完全分配";
                        })
                        .Plain(";"))
                    ;
            }
        }

        protected void DistributeByOrderQty(List<WaveOrderDistributeInfo> distributeInfos)
        {
            foreach (var distributeInfo in distributeInfos)
            {
                // The remaining demand is ordered minus already distributed: 10 ordered with 4
                // distributed leaves 6 waiting.
                distributeInfo.WAIT_DISTRIBUTE_QTY = distributeInfo.ORDER_QTY - distributeInfo.DISTRIBUTED_QTY;
            }
        }

        public void SetOwner(owner owner)
        {
            this.Owner = owner;
        }

        public void SetWave(wave wave)
        {
            this.wave = wave;
        }

        public void SetRotationRuleId(string rotationRuleId)
        {
            this.RotationRuleId = rotationRuleId;
        }

        public void SetWaveGenerateProcessData(IWaveGenerateProcessData waveGenerateProcessData)
        {
            this.waveGenerateProcessData = waveGenerateProcessData;
        }

        /// <summary>
        /// Resolved lazily on the first read; the setter allows another factory to be supplied.
        /// </summary>
        protected AllocateProcessorFactory AllocateProcessorFactory { get => this.allocateProcessorFactory ?? (this.allocateProcessorFactory = unity.Resolve<AllocateProcessorFactory>()); set => this.allocateProcessorFactory = value; }

        public void SetWaveDataInvPrepareData(IWaveDataProcessor waveDataProcessor)
        {
            this.WaveInvPrepareDataProcessor = waveDataProcessor;
        }

        /// <summary>
        /// The owner's stock for the pre-allocation: the allocation inventory provider bound to the
        /// owner, filtered by the lot condition and ordered by the rotation rule when one is set.
        /// </summary>
        protected SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide GetAllocationInvProvide(QueryModel lotCondition)
        {
            var provide = unity.Resolve<SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide>();
            // The provider is initialised with the owner before the lot condition and rotation
            // rule are applied.
            provide.Init(Owner.OWNER_ID);
            provide.SetLotCondition(lotCondition);
            // Without a rotation rule, the provider keeps whatever ordering it uses by default.
            if (!string.IsNullOrEmpty(RotationRuleId))
            {
                provide.SetRotationRuleId(RotationRuleId);
            }
            return provide;
        }

        protected List<string> GetSalePromptionSkuIds(List<string> allSkuIds)
        {
            // Promotion status is checked against the SKU owner when one is set, otherwise against
            // the owner itself.
            return allSkuIds.Where(n => this.setting.IsSalePromptionSku((Owner.SKU_OWNER_ID ?? Owner.OWNER_ID), n)).ToList();
        }

        /// <summary>
        /// 添加多批次的sku数据
        /// </summary>
        /// <param name="invs"></param>
        protected void AddSkuInvs(List<vinventory> invs)
        {
            // Rows are grouped by SKU. The first call adopts the dictionary, and later calls Add
            // each key, so a SKU already loaded by an earlier batch makes Dictionary.Add throw
            // ArgumentException.
            var dict = invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            if (this.allSkuInvs == null)
            {
                this.allSkuInvs = dict;
            }
            else
            {
                foreach (var kv in dict)
                {
                    this.allSkuInvs.Add(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>
        /// 获取指定批次的sku库存数据
        /// </summary>
        /// <param name="g"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        protected List<vinventory> GetInvs(GroupLotVOrderDetailList g, string skuId)
        {
            // An unknown SKU yields an empty list, which CheckSkuInvExist then reports as having
            // no stock.
            if (!this.allSkuInvs.ContainsKey(skuId))
            {
                return new List<vinventory>();
            }
            var invs = this.allSkuInvs[skuId];
            // Builds the filter with CommonMethod directly, not through the virtual
            // BuildGroupLotConditions, so overrides of that method do not change this filter.
            var queryModel = CommonMethod.BuildConditionItems(g.Lot);
            return invs.AsQueryable().Where(queryModel, "").ToList();
        }

        /// <summary>
        /// 构造批次条件 可被重写
        /// </summary>
        /// <param name="groupLot"></param>
        /// <returns></returns>
        protected virtual QueryModel BuildGroupLotConditions(LotAttributeDTO groupLot)
        {
            return CommonMethod.BuildConditionItems(groupLot);
        }

        protected bool IsAllocateAll(List<WaveOrderDistributeInfo> data)
        {
            // True when no line still waits for a positive quantity; an empty list counts as fully
            // allocated.
            return !data.Any(n => n.WAIT_DISTRIBUTE_QTY > 0);
        }

        protected void AreaAllocate(IAllocateProcessor allocateProcessor, DataSnapshotService dataSnapshotService, string skuId, List<WaveOrderDistributeInfo> skuProcessData, AreaInvData areaInvDatas)
        {
            // Takes a snapshot of the wait quantities so that every area's trial starts from the
            // same demand.
            dataSnapshotService.Snapshot(skuProcessData, nameof(WaveOrderDistributeInfo.WAIT_DISTRIBUTE_QTY));

            this.manager.Init(skuId);
            // Lists the distinct product dates across all areas in ascending order; every area's
            // result is recorded against this list.
            var productDates = areaInvDatas.AreaData.SelectMany(n => n.Value.ProductDates).Distinct().Select(n => n).OrderBy(n => n).ToList();
            foreach (var invData in areaInvDatas.AreaData)
            {
                // Each area takes its own snapshot of available quantities. Recovery runs after
                // every trial, paired with these snapshots.
                dataSnapshotService.Reset(nameof(vinventory.AVAILABLE_QTY));
                dataSnapshotService.Snapshot(invData.Value.ProductDataInvs.SelectMany(n => n.Value), nameof(vinventory.AVAILABLE_QTY));
                //库存不进行排序，由每个分配器按照规则排序
                var data = allocateProcessor.CalcAllocateDatas(skuId, invData.Value, skuProcessData);
                // An area's result is recorded only if that area alone covered all demand;
                // otherwise null is recorded against the area's first product date.
                this.manager.AddAreaAlloate(invData.Key, IsAllocateAll(skuProcessData) ? data : null, invData.Value.ProductDates.First(), productDates);
                dataSnapshotService.Recovery();
            }

        }

        protected List<AllocateProcessResult> CrossAreaAllocate(IAllocateProcessor allocateProcessor, DataSnapshotService dataSnapshotService, List<string> selectedAreaIds, string skuId, AreaInvData areaInvData, List<WaveOrderDistributeInfo> skuProcessData)
        {
            dataSnapshotService.Snapshot(skuProcessData, nameof(WaveOrderDistributeInfo.WAIT_DISTRIBUTE_QTY));
            // Areas are ordered with selected areas first, then by their first product date, then
            // by area ID.
            var areaKeys = areaInvData.AreaData.OrderBy(n => selectedAreaIds.Contains(n.Key) ? 0 : 1).ThenBy(n => n.Value.ProductDates.First()).ThenBy(n => n.Key).Select(n => n.Key).ToList();
            var totalQty = skuProcessData.Sum(n => n.WAIT_DISTRIBUTE_QTY);
            var avaialbleQty = 0m;
            var j = 0;
            var merge = new List<ProductDateInvData>();
            while (j < areaKeys.Count)
            {
                var k = areaKeys[j];
                var invDataItem = areaInvData.AreaData[k];
                avaialbleQty += invDataItem.ProductDataInvs.Sum(m => m.Value.Sum(n => n.AVAILABLE_QTY) ?? 0);
                merge.Add(invDataItem);
                j++;
                // At least two areas are merged before the first trial, when two exist, and more
                // are added while stock falls short. With areas A=5, B=3, C=10 and demand 12, a
                // trial runs after A+B+C have 18 available.
                if (j < areaKeys.Count && (j <= 1 || avaialbleQty < totalQty))
                {
                    continue;
                }
                // When the last area is reached and stock is still short, no trial runs and the
                // loop ends.
                if (avaialbleQty >= totalQty)
                {
                    var selected = merge.SelectMany(n => n.ProductDataInvs).SelectMany(n => n.Value);
                    dataSnapshotService.Reset(nameof(vinventory.AVAILABLE_QTY));
                    dataSnapshotService.Snapshot(selected, nameof(vinventory.AVAILABLE_QTY));
                    // The merged areas become one inventory set for the allocator.
                    var invData = this.areaInvGenerateData.MergeInvData(merge);
                    var map = allocateProcessor.CalcAllocateDatas(skuId, invData, skuProcessData);
                    var all = IsAllocateAll(skuProcessData);
                    dataSnapshotService.Recovery();
                    // A failed trial with areas left continues the loop, adding the next area and
                    // trying again.
                    if (all)
                    {
                        return map.Values.ToList();
                    }
                }
            }
            // Null means no merged run of areas could allocate all the demand.
            return null;
        }
    }
}
