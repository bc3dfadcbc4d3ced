/*
 * Lets a wave allocate outbound demand against stock that still has to be replenished, by matching
 * replenishable source stock to the SKU's replenishment plans and turning the result into
 * replenishment tasks. Callers hand in the stock processor with SetInvProcess and then call Init,
 * which validates, configures the replenishment task service and builds the replenishable stock
 * map; SetInvProcess has to come first because Init needs that processor. Allocate then runs each
 * distribute info through the plans in order, lowering stock availability in place and collecting
 * previews. CreateReplenishment turns those previews into tasks, after which GetReplenshmentId and
 * GetAllocateInvDatas read the results. Separately, AddExceedAllocateUnCompletedInvs records
 * placeholder stock per SKU and target location, merging entries by a unique key, and
 * GetExceedAllocateUnCompletedInvs hands that stock back for further allocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.Framework.Filter;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate
{
    public abstract partial class WaveExceedAllocateBaseProcess : IWaveExceedAllocateProcess
    {
        protected IWmsWorkContext unity;
        private CacheOwnerInfo ownerInfo;
        private CacheLocationData locData;
        protected CacheWaveTemplateData waveTemplateData;
        private IWaveRelatedData relatedData;
        /// <summary>
        /// Stock processor given by SetInvProcess; Init uses it to recalculate available
        /// quantities, so it must be set before Init.
        /// </summary>
        private AllocateInvProcessor allocateInvProcess;
        /// <summary>
        /// Replenishment task service holding the template, options and excess stock-up status;
        /// Init configures it and CreateReplenishment submits through it.
        /// </summary>
        private IReplenishmentTaskService repTaskService;
        /// <summary>
        /// GetAllocateInvDatas returns this same instance for every distribute info that Allocate
        /// did not record, so anything added to it shows up for all of them.
        /// </summary>
        private readonly List<AllocateInvData> emptyData = new List<AllocateInvData>();
        /// <summary>
        /// Stock already taken per replenishment target, keyed by the plan's LOC or, when LOC is
        /// null, by its TO_LOC_USAGE; rebuilt at the start of each Allocate.
        /// </summary>
        private Dictionary<string, HashSet<vinventory>> skuRepUsedInvs;
        /// <summary>
        /// Allocations per distribute info from the last Allocate run; null until Allocate has run.
        /// </summary>
        private Dictionary<WaveOrderDistributeInfo, List<AllocateInvData>> allocateInvData;
        /// <summary>
        /// Replenishment previews keyed by source stock, filled by AddRepView and turned into tasks
        /// by CreateReplenishment; SetExceedAllocates swaps in the caller's dictionary, which later
        /// previews are then added to.
        /// </summary>
        private Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> exceedAllocates;
        /// <summary>
        /// Replenishments of the wave matched to each preview's source stock by
        /// CreateReplenishment, read by GetReplenshmentId.
        /// </summary>
        private Dictionary<vinventory, List<replenishment>> replenishments;
        /// <summary>
        /// 超量分配补货方案
        /// </summary>
        protected List<IExceedAllocateSkuRep> exceedSkuReps;
        /// <summary>
        /// Supplies the SKU's plans and filters placeholder stock; Init calls its Init before
        /// GetSkuReps.
        /// </summary>
        private ExceedAllocateSkuRepManager exceedSkuRepManager;

        /// <summary>
        /// 超量分配的原库存
        /// </summary>
        protected Dictionary<vinventory, List<vinventory>> allInvs;

        /// <summary>
        /// 可用于超分的库存
        /// </summary>
        private Dictionary<vinventory, List<vinventory>> invs;

        /// <summary>
        /// 超量分配未完成的库存
        /// </summary>
        private Dictionary<string, Dictionary<string, List<vinventory>>> exceedAllocateUnCompletedInvs;

        /// <summary>
        ///  库存的唯一标识对应的库存（正常情况必定只有一个，特殊情况适用）
        /// </summary>
        private Dictionary<string, List<vinventory>> invUniqueKeyInvs;

        /// <summary>
        /// Unique-key fields Init was given; may be null.
        /// </summary>
        protected string[] uniqueKeyFields;

        /// <summary>
        /// Only services and the preview, replenishment and placeholder dictionaries are set up
        /// here; the stock maps and plans stay null until Init runs with over-allocation enabled.
        /// </summary>
        protected WaveExceedAllocateBaseProcess(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, CacheWaveTemplateData waveTemplateData, IWaveRelatedData relatedData)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.waveTemplateData = waveTemplateData;
            this.relatedData = relatedData;
            this.locData = unity.Resolve<CacheLocationData>();
            this.repTaskService = unity.Resolve<IReplenishmentTaskService>();
            this.exceedSkuRepManager = unity.Resolve<ExceedAllocateSkuRepManager>();
            this.exceedAllocates = new Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>>();
            this.replenishments = new Dictionary<vinventory, List<replenishment>>();
            this.exceedAllocateUnCompletedInvs = new Dictionary<string, Dictionary<string, List<vinventory>>>();
            this.invUniqueKeyInvs = new Dictionary<string, List<vinventory>>();
            this.dataSnapshotService = new DataSnapshotService();
        }
        /// <summary>
        /// Tracking lot fields Init was given; the same array goes to GetDiffFields and ToRepInvs.
        /// </summary>
        protected string[] trackingLotFields;

        protected GroupDataRelation<vinventory> invDataRelations;
        /// <summary>
        /// Result of GetDiffFields, which is null in the base class; it is stamped on every
        /// AllocateInvData and passed to GeneratePre.
        /// </summary>
        protected List<string> diffFields;

        private IBusinessFunctionStepDataCollect collect;
        private DataSnapshotService dataSnapshotService;

        protected abstract void Validation();
        protected abstract ReplenishmentPreViewRequestDTO FillRepView(vinventory inv, ReplenishmentPreViewRequestDTO replenishmentPreViewRequestDTO);

        public bool IsAllowPartReplenishment { get; set; }
        /// <summary>
        /// Mirrors IsAllowPartReplenishment; there is no separate setting behind it.
        /// </summary>
        public bool IsCheckReplenishmentSetting => IsAllowPartReplenishment;

        /// <summary>
        /// Looks in the accumulated original-stock map and falls back to a new empty list when Init
        /// never built that map or the key is unknown.
        /// </summary>
        public List<vinventory> GetOrginalInvs(vinventory inv)
        {
            if (allInvs != null && allInvs.ContainsKey(inv))
            {
                return allInvs[inv];
            }

            return new List<vinventory>();
        }

        public Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> GetExceedAllocates()
        {
            return exceedAllocates;
        }

        public void SetExceedAllocates(Dictionary<vinventory, List<ReplenishmentPreViewRequestDTO>> exceedAllocates)
        {
            this.exceedAllocates = exceedAllocates;
        }

        /// <summary>
        /// Returns the replenishable stock from the most recent Init, not the accumulated allInvs
        /// map.
        /// </summary>
        public Dictionary<vinventory, List<vinventory>> GetAllInvs()
        {
            return invs;
        }

        /// <summary>
        /// Both collections are assigned only by an Init that passed the over-allocation check, so
        /// this must not be read before such an Init.
        /// </summary>
        public bool IsValid => exceedSkuReps.Count>0 && invs.Count>0;

        public string GetNotAllowExceedAllocatedReason()
        {
            // Message naming the three settings the wave template needs before over-allocation is
            // allowed.
            return string.Format(C.R("超量分配需要启用{0}设置{1}和{2}"), C.R("IS_REPLENISHMENT"), C.R("REPLENISHMENT_ALLOCATE_MODE"), C.R("REPLENISHMENT_TEMPLATE_ID"));
        }

        public List<sku_replenishment> GetValidSkuReps(string skuOwnerId, List<string> skuIds)
        {
            if (!IsAllowExceedAllocated())
            {
                return new List<sku_replenishment>();
            }

            // A SKU's plan list is kept whole when any of its plans draws from StorageLoc or
            // CaseLoc, so plans with other source usages in that list are returned too; a SKU with
            // no such plan is dropped entirely.
            return ownerInfo.GetSkuReplenishments(skuOwnerId, skuIds.ToArray()).Where(n => n.Value.Any(a => a.FROM_LOC_USAGE == "StorageLoc" || a.FROM_LOC_USAGE == "CaseLoc")).SelectMany(n => n.Value).ToList();
        }

        public bool IsAllowExceedAllocated()
        {
            return waveTemplateData.GetWaveTemplate().IsExceedAllocate();
        }

        /// <summary>
        /// 补货方案
        /// </summary>
        protected replenishment_template ReplenishmentTemplate
        {
            get
            {
                // Lazily loads the wave template's replenishment template the first time this is
                // read while the service has none.
                if (repTaskService.Template == null)
                {
                    InitRepTaskService();
                }

                return repTaskService.Template;
            }
        }

        public void SetInvProcess(AllocateInvProcessor allocateInvProcess)
        {
            this.allocateInvProcess = allocateInvProcess;
        }

        /// <summary>
        /// The stock allocation logic SetInvProcess handed in.
        /// </summary>
        public AllocateInvProcessor AllocateInvProcess => allocateInvProcess;

        /// <summary>
        /// Points the replenishment task service at the wave template's replenishment template
        /// (REPLENISHMENT_TEMPLATE_ID, the setting GetNotAllowExceedAllocatedReason names).
        /// </summary>
        private void InitRepTaskService()
        {
            repTaskService.Init(waveTemplateData.GetWaveTemplate().REPLENISHMENT_TEMPLATE_ID);
        }

        /// <summary>
        /// Creates the replenishment tasks of the previews Allocate collected (GeneratePre then DisposeInv, as
        /// the stock-up strategies do) with the given excess stock-up status, and keeps the wave's
        /// replenishments out of each source stock for GetReplenshmentId.
        /// </summary>
        public void CreateReplenishment(string excessStockupStatus)
        {
            // With no previews, no tasks are created and the replenishments map is left as it was.
            if (exceedAllocates == null || exceedAllocates.Count == 0)
            {
                return;
            }

            repTaskService.ExcessStockupStatus = excessStockupStatus;
            // The previews of all source stock are flattened into one request list and passed to
            // GeneratePre together with diffFields.
            repTaskService.DisposeInv(repTaskService.GeneratePre(exceedAllocates.SelectMany(n => n.Value).ToList(), diffFields));

            var waveId = relatedData.WaveId;
            // Reads every replenishment carrying this wave id, without limiting it to the ones
            // just generated.
            var waveReps = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<replenishment>(n => n.WAVE_ID == waveId);

            foreach (var inv in exceedAllocates.Keys)
            {
                // Matching is by source location, lot, LPN and case; a source stock with no
                // matching task gets an empty list, which GetReplenshmentId treats as not found.
                replenishments[inv] = waveReps.Where(n => n.FROM_LOC == inv.LOC && n.FROM_LOT == inv.LOT
                    && n.FROM_LPN_ID == inv.LPN_ID && n.FROM_CASE_ID == inv.CASE_ID).ToList();
            }
        }

        public void Init(string skuOwnerId, string skuId, List<allocate_rule_detail> rules, List<vinventory> invs, LotAttributeDTO trackingLot = null,string[] trackingLotFields = null, string[] uniqueKeyFields = null, ReplenishmentTaskOptions options=null)
        {
            // With over-allocation off nothing is set up, so exceedSkuReps and invs keep their
            // previous values (null on a fresh instance).
            if (!IsAllowExceedAllocated())
            {
                return;
            }

            this.uniqueKeyFields = uniqueKeyFields;
            this.trackingLotFields = trackingLotFields;
            exceedSkuRepManager.Init(skuOwnerId, skuId);
            // The manager is initialised for this owner and SKU before GetSkuReps builds the plan
            // objects from it and from this processor.
            exceedSkuReps = exceedSkuRepManager.GetSkuReps(rules,this);

            // Runs after the plans exist so subclass checks can see them, and before the service
            // is configured.
            Validation();

            // Caller options take precedence; the default ties tasks to this wave and asks for
            // every dispose result to be recorded.
            repTaskService.SetOptions(options??new ReplenishmentTaskOptions
            {
                WaveId = relatedData.WaveId,
                IsRecordAllDisposeResult = true
            });

            InitRepTaskService();

            diffFields = GetDiffFields(trackingLotFields);

            // Runs last because it needs the stock processor and the configured service.
            ConvertToRepInvs(invs, trackingLot, trackingLotFields);
        }

        private void ConvertToRepInvs(List<vinventory> invs,LotAttributeDTO trackingLot, string[] trackingLotFields = null)
        {
            //重新计算原库存可用
            foreach (var inv in invs)
            {
                // Available quantity is recomputed in place on the caller's stock objects, before
                // any filtering, so the caller sees the new values too.
                inv.AVAILABLE_QTY = allocateInvProcess.RecalcInvAvailableQty(inv);
            }

            this.invs = ToRepInvs(invs,trackingLot,trackingLotFields);

            //保留原库存
            if (allInvs == null)
            {
                allInvs = new Dictionary<vinventory, List<vinventory>>();
            }

            // allInvs is never cleared, so it accumulates across Init calls, and a key already
            // present keeps the originals from its first Init.
            foreach (var inv in this.invs)
            {
                if (!allInvs.ContainsKey(inv.Key))
                {
                    allInvs.Add(inv.Key, inv.Value);
                }
            }
        }

        protected Dictionary<vinventory, List<vinventory>> ToRepInvs(List<vinventory> invs, LotAttributeDTO trackingLot, string[] trackingLotFields)
        {
            var ret = InnerToRepInvs(invs, trackingLot, trackingLotFields);
            
            // Reset drops the earlier snapshot so that only the keys built here are recorded; the
            // AVAILABLE_QTY taken now is the snapshot that the Recovery call at the end of
            // Allocate works on.
            dataSnapshotService.Reset();
            dataSnapshotService.Snapshot(ret.Keys,nameof(vinventory.AVAILABLE_QTY));

            return ret;
        }

        protected virtual Dictionary<vinventory, List<vinventory>> InnerToRepInvs(List<vinventory> invs, LotAttributeDTO trackingLot, string[] trackingLotFields)
        {
            // Stock with zero, negative or null available quantity is left out before conversion.
            return repTaskService.ToStorageRepInvs(invs.Where(n => n.AVAILABLE_QTY > 0).ToList(), trackingLot, trackingLotFields);
        }

        /// <summary>
        /// The base class has no diff fields; subclasses override this to supply them.
        /// </summary>
        protected virtual List<string> GetDiffFields(string[] trackingLotFields)
        {
            return null;
        }

        /// <summary>
        /// 纳入补货方案后可以被补货的库存
        /// </summary>
        /// <param name="skuRep">补货方案</param>
        /// <returns></returns>
        public List<vinventory> GetInvs(sku_replenishment skuRep)
        {
            //这些库存可能还被其它方案使用,确保先被排除后再做替换
            var tmpSkuRepInvs = invs.Keys.Where(n =>
            {
                // GetLocation takes no argument, so the Register call just before it is what ties
                // the lookup to this stock's location; a location that yields null drops the
                // stock.
                locData.Register(n.LOC);

                return locData.GetLocation()?.LOC_USAGE_SC == skuRep.FROM_LOC_USAGE;
            }).ToList();

            List<vinventory> usedInvs = new List<vinventory>();

            // Stock held under every other target key is gathered for exclusion, while stock held
            // under this plan's own key stays available to it.
            foreach (var key in skuRepUsedInvs.Keys)
            {
                if ((skuRep.LOC ?? skuRep.TO_LOC_USAGE) != key )
                {
                    usedInvs.AddRange(skuRepUsedInvs[key]);
                }
            }

            if (usedInvs.Count>0)
            {
                // When other replenishment targets already hold stock, the candidate list is
                // copied from the location-usage match, and then their stock is removed from it.
                tmpSkuRepInvs = new List<vinventory>(tmpSkuRepInvs);
                tmpSkuRepInvs.RemoveAll(n => usedInvs.Contains(n));
            }

            // The service applies the plan's own selection rules to the remaining candidates.
            var skuRepInvs = repTaskService.GetInvs(skuRep, tmpSkuRepInvs);

            //相同位置强制放在前面补
            AddSameLocInvs(skuRepInvs, skuRepUsedInvs, skuRep);

            return skuRepInvs;
        }

        private void AddSameLocInvs(List<vinventory> skuRepInvs,Dictionary<string, HashSet<vinventory>> skuRepUsedInvs, sku_replenishment skuRep)
        {
            // Same key as AddSkuRepInvUsed, so this sees the stock that earlier plans with the
            // same target already took.
            var key = skuRep.LOC ?? skuRep.TO_LOC_USAGE;

            if (!skuRepUsedInvs.ContainsKey(key))
            {
                return;
            }

            // Only stock that has quantity left, is of the plan's SKU and is not already in the
            // list gets prepended; for example, if target A01 already took stock X and X still has
            // 4 available, X is placed ahead of the service's picks.
            var addInvs = skuRepUsedInvs[key]
                .Where(n => n.AVAILABLE_QTY > 0 && !skuRepInvs.Contains(n) && n.SKU_ID == skuRep.SKU_ID);

            skuRepInvs.InsertRange(0, addInvs);
        }

        public virtual void Allocate(List<WaveOrderDistributeInfo> distributeInfos)
        {
            // Per-run state is rebuilt here, so the results of an earlier Allocate are discarded.
            skuRepUsedInvs = new Dictionary<string, HashSet<vinventory>>();
            allocateInvData = new Dictionary<WaveOrderDistributeInfo, List<AllocateInvData>>();
            // Allocations are collected per plan across all distribute infos and become previews
            // only after every distribute info is done.
            Dictionary<sku_replenishment, List<AllocateInvData>> repData = new Dictionary<sku_replenishment, List<AllocateInvData>>();

            foreach (var d in distributeInfos)
            {
                var data = new List<AllocateInvData>();

                // Plans are tried in the order GetSkuReps returned them.
                foreach (var s in exceedSkuReps)
                {
                    var dt = Allocate(d,  s);

                    if (dt.Count == 0)
                    {
                        continue;
                    }

                    var allocateQty = dt.Sum(n => n.AllocatedQty);

                    // Example: a distribute info waiting 10 gets 6 from the first plan, leaving
                    // WAIT_DISTRIBUTED_QTY at 4 and raising DISTRIBUTED_QTY by 6; if a second plan
                    // gives 4, the distribute info is complete and the loop stops.
                    d.WAIT_DISTRIBUTE_QTY -= allocateQty;
                    d.DISTRIBUTED_QTY += allocateQty;

                    data.AddRange(dt);

                    if (!repData.ContainsKey(s.SkuRep))
                    {
                        repData.Add(s.SkuRep, new List<AllocateInvData>());
                    }
                    repData[s.SkuRep].AddRange(dt);

                    var toLocPlaceHolder=GetToLocPlaceHolder(s.SkuRep);

                    foreach (var item in dt)
                    {
                        item.SkuRep = s.SkuRep;
                        item.ToLocPlaceHolder = toLocPlaceHolder;
                        item.DiffFields = diffFields;
                    }

                    // Recorded after each plan so that the next plan's GetInvs already excludes or
                    // prefers this stock.
                    AddSkuRepInvUsed(s, dt);

                    //已完成分配
                    if (d.IsDistributedCompleted())
                    {
                        break;
                    }
                }

                // Every distribute info gets an entry, empty if no plan allocated; the same
                // distribute info appearing twice makes Dictionary.Add throw.
                allocateInvData.Add(d, data);
            }

            foreach (var item in repData)
            {
                AddRepView(item.Key, item.Value);
            }

            // Last step, taken after every distribute info and preview is done, on the snapshot
            // ToRepInvs recorded.
            dataSnapshotService.Recovery();
        }

        protected virtual List<AllocateInvData> Allocate(WaveOrderDistributeInfo d, IExceedAllocateSkuRep s)
        {
            //根据补货方案分配库存
            var data = s.Allocate(d);

            // Availability is lowered immediately, so the next plan or distribute info sees less
            // stock.
            ReduceAvailableInvs(data);

            return data;
        }

        private void ReduceAvailableInvs(List<AllocateInvData> data)
        {
            foreach (var item in data)
            {
                // The cut is capped at the available quantity: with 5 available and 8 allocated,
                // the quantity drops by 5 to 0; a null available quantity stays null, because
                // nullable subtraction yields null.
                item.Inv.AVAILABLE_QTY = item.Inv.AVAILABLE_QTY - Math.Min(item.Inv.AVAILABLE_QTY ?? 0m, item.AllocatedQty);
            }
        }

        private string GetToLocPlaceHolder(sku_replenishment skuRep)
        {
            // CaseLoc and PieceLoc each get their own placeholder; CasePieceLoc and every other
            // usage share the generic one.
            switch (skuRep.TO_LOC_USAGE)
            {
                case "CasePieceLoc":
                    return "@LocPlaceHolder@";
                case "CaseLoc":
                    return "@CaseLocPlaceHolder@";
                case "PieceLoc":
                    return "@PieceLocPlaceHolder@";
                default:
                    return "@LocPlaceHolder@";
            }
        }

        private void AddSkuRepInvUsed(IExceedAllocateSkuRep s, List<AllocateInvData> data)
        {
            //不按托补货就没必要再考虑已经使用的货位
            if (ReplenishmentTemplate != null && !repTaskService.IsReplenishmentByLpn(s.SkuRep, ReplenishmentTemplate))
            {
                // Reached when a template exists and the plan does not replenish by LPN, so its
                // stock is not recorded and GetInvs neither excludes nor prefers it; without a
                // template the stock is always recorded.
                return;
            }

            var key = s.SkuRep.LOC ?? s.SkuRep.TO_LOC_USAGE;


            if (!skuRepUsedInvs.ContainsKey(key)) 
            {
                skuRepUsedInvs.Add(key, new HashSet<vinventory>());
            }

            var invs = skuRepUsedInvs[key];

            foreach (var item in data)
            {
                if (!invs.Contains(item.Inv))
                {
                    invs.Add(item.Inv);
                }
            }
        }

        /// <summary>
        /// 从库存到方案的映射，用于回显
        /// </summary>
        private List<AllocateInvData> AddRepView(sku_replenishment skuRep, List<AllocateInvData> data)
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();

            // Allocations are grouped and summed per source stock, so each stock gets one preview
            // per plan per run: two distribute infos taking 3 and 2 from the same stock under one
            // plan become a single preview of 5.
            foreach (var item in data.GroupBy(n=>n.Inv))
            {
                // Stock flagged as unconfirmed replenishment gets no preview, so
                // CreateReplenishment makes no task for it.
                if (item.Key.IsUncomfirmRepInv())
                {
                    continue;
                }

                var repQty = item.Sum(n => n.AllocatedQty);

                if (!exceedAllocates.ContainsKey(item.Key))
                {
                    exceedAllocates.Add(item.Key, new List<ReplenishmentPreViewRequestDTO>());
                }

                // FillRepView lets subclasses complete the preview; the target placeholder is set
                // only when the wave template gives replenishment priority.
                exceedAllocates[item.Key].Add(FillRepView(item.Key, new ReplenishmentPreViewRequestDTO
                {
                    SkuRep = skuRep,
                    ToLocPlaceHolder = waveTemplate.IsExceedAllocateRepPriority()?GetToLocPlaceHolder(skuRep):null,
                    RepTaskQty = repQty
                }));
            }

            // The input list is returned unchanged.
            return data;
        }

        /// <summary>
        /// 获取补货信息
        /// </summary>
        /// <param name="distributeInfo"></param>
        /// <returns></returns>
        public List<AllocateInvData> GetAllocateInvDatas(WaveOrderDistributeInfo distributeInfo)
        {
            // Only meaningful after Allocate, because the map is null before that.
            return allocateInvData.ContainsKey(distributeInfo) ? allocateInvData[distributeInfo] : emptyData;
        }

        /// <summary>
        /// 获取库存存整进整出的补货库存
        /// </summary>
        /// <param name="inv">库存记录</param>
        /// <returns></returns>
        protected virtual List<vinventory> GetMovePickInv(vinventory inv)
        {
            // Unlike GetOrginalInvs, an unknown stock throws KeyNotFoundException here instead of
            // returning an empty list.
            return allInvs[inv];
        }

        /// <summary>
        /// A fixed target type requires LOC on the plan, and a rule target type requires a
        /// replenishment putaway rule on the SKU rule; any other target type passes unchecked.
        /// </summary>
        private void CheckSkuRepToLocType(sku_replenishment skuRep)
        {
            //方案目标货位类型
            //固定库位
            if (skuRep.TO_LOC_TYPE == SkuReplenishmentToLocType.Fixed.OrdinalCode())
            {
                if (string.IsNullOrEmpty(skuRep.LOC))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]固定补货时{2}不能为空"), C.R("SKU_ID"), skuRep.SKU_ID, C.R("LOC")));
                }
            }
            //上架规则分配
            else if (skuRep.TO_LOC_TYPE == SkuReplenishmentToLocType.Rule.OrdinalCode())
            {
                var skuRule = ownerInfo.GetSkuRule(skuRep.OWNER_ID, skuRep.SKU_ID);

                if (string.IsNullOrEmpty(skuRule?.REP_PUTAWAY_RULE_ID))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]动态补货时{2}不能为空"), C.R("SKU_ID"), skuRep.SKU_ID, C.R("REP_PUTAWAY_RULE_ID")));
                }
            }
        }

        private void CheckRepTemplateTrackingLpn(sku_replenishment skuRep)
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();

            // Only in wave-execution distribution mode, with whole-pallet or loose-pallet
            // replenishment levels, must the template's comma-separated TRACKING list name LPN_ID.
            if (waveTemplate.DISTRIBUTION_MODE == ExcuteMode.WaveExcute.Code()
                    && skuRep.REPLENISHMEN_LEVEL.IsIn(new[]{ SkuReplenishmenLevel.LofPcOrCase.OrdinalCode(), SkuReplenishmenLevel.Lpn.OrdinalCode() }))
            {
                if (string.IsNullOrEmpty(ReplenishmentTemplate.TRACKING)
                    || !ReplenishmentTemplate.TRACKING.Split(",").Contains("LPN_ID"))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]补货设置整托或散托时,{2}[{3}]{4}必须包含{5}"), C.R("SKU_ID"), skuRep.SKU_ID, C.R("REPLENISHMENT_TEMPLATE_ID"), ReplenishmentTemplate.REPLENISHMENT_TEMPLATE_ID, C.R("TRACKING"), C.R("LPN_ID")));
                }
            }
        }

        public void SetDataCollect(IBusinessFunctionStepDataCollect collect)
        {
            this.collect = collect;
        }

        public string GetReplenshmentId(vinventory inv,string loc)
        {
            // The lookup compares field values rather than references, so a different object with
            // the same lot, location, LPN and case still finds its replenishments.
            inv = replenishments.Keys.FirstOrDefault(n =>
                n.LOT == inv.LOT && n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID);

            // Takes the first replenishment of that stock whose TO_LOC equals loc, or null when
            // CreateReplenishment matched nothing.
            return inv == null || !replenishments.ContainsKey(inv) ? null : replenishments[inv].FirstOrDefault(n => n.TO_LOC == loc)?.REPLENISHMENT_ID;
        }

        public void AddExceedAllocateUnCompletedInvs(replenishment replenishment, decimal invQty, InvKeyDTO lotId, bool isTrackingLpn = true)
        {
            // The bucket key is the placeholder target when one is set, otherwise the real TO_LOC.
            var loc = string.IsNullOrEmpty(replenishment.TO_LOC_PLACEHOLDER)
                        ? replenishment.TO_LOC : replenishment.TO_LOC_PLACEHOLDER;

            // Replenishments whose SKU has no plan for that target are ignored.
            if (!exceedSkuRepManager.HasSkuRep(replenishment.SKU_OWNER_ID, replenishment.SKU_ID, loc))
            {
                return;
            }

            if (!string.IsNullOrEmpty(replenishment.STOCKUP_DIFFERENT_FIELD))
            {
                // A non-empty STOCKUP_DIFFERENT_FIELD overrides the caller's flag through a plain
                // substring test on that string.
                isTrackingLpn = replenishment.STOCKUP_DIFFERENT_FIELD.Contains("LPN_ID");
            }

            var existInv = GetExistInv(replenishment, lotId, loc, isTrackingLpn);

            if (existInv != null)
            {
                // Merging adds to both quantities: an existing placeholder of 4 that receives 3
                // ends with INV_QTY and AVAILABLE_QTY of 7 (AVAILABLE_QTY stays null if it was
                // null).
                existInv.INV_QTY += invQty;
                existInv.AVAILABLE_QTY = existInv.AVAILABLE_QTY + invQty;
            }
            else
            {
                foreach (var item in GenerateExceedAllocateUnCompletedInv(replenishment, lotId, invQty, isTrackingLpn))
                {
                    // Registered under the unique key so that a later replenishment with the same
                    // key can merge into this entry.
                    AddInvUniqueKeyInv(replenishment, item);

                    if (!exceedAllocateUnCompletedInvs.ContainsKey(replenishment.SKU_ID))
                    {
                        // Buckets are keyed by SKU_ID alone and then by target location.
                        exceedAllocateUnCompletedInvs[replenishment.SKU_ID] = new Dictionary<string, List<vinventory>>();
                    }

                    if (!exceedAllocateUnCompletedInvs[replenishment.SKU_ID].ContainsKey(loc))
                    {
                        exceedAllocateUnCompletedInvs[replenishment.SKU_ID].Add(loc, new List<vinventory>());
                    }

                    exceedAllocateUnCompletedInvs[replenishment.SKU_ID][loc].Add(item);
                }
            }
        }

        private string GetUniqueKey(replenishment replenishment)
        {
            // With no differentiating fields there is no key, which turns off merging.
            if (string.IsNullOrEmpty(replenishment.STOCKUP_DIFFERENT_FIELD))
            {
                return null;
            }

            // Fields named in STOCKUP_DIFFERENT_FIELD are left out of the key, so replenishments
            // that differ only in those fields share one key.
            var excludeFields = replenishment.STOCKUP_DIFFERENT_FIELD.Split(',').ToList();

            var lotAttFields = CommonMethod.GetValueFields(replenishment,
                false, typeof(LotAttributeEditDTO).GetProperties()
                    .Where(n => !excludeFields.Contains(n.Name)).Select(n => n.Name).ToArray());

            // FROM_LPN_ID is always part of the key, so different source LPNs never merge.
            lotAttFields.Add(nameof(replenishment.FROM_LPN_ID));

            return CommonMethod.GenerateUniqueKey(replenishment, lotAttFields.ToArray());
        }

        private void AddInvUniqueKeyInv(replenishment replenishment, vinventory inv)
        {
            var uniqueKey = GetUniqueKey(replenishment);

            if (uniqueKey==null)
            {
                return;
            }

            if (!invUniqueKeyInvs.ContainsKey(uniqueKey))
            {
                invUniqueKeyInvs.Add(uniqueKey, new List<vinventory>());
            }

            invUniqueKeyInvs[uniqueKey].Add(inv);
        }

        private vinventory GetExistInv(replenishment replenishment, InvKeyDTO lotId, string toloc, bool isTrackingLpn)
        {
            //含有物理库存时不去重
            if (lotId != null && !string.IsNullOrEmpty(lotId.LOT))
            {
                return null;
            }

            // Every null returned below makes the caller create a new placeholder instead of
            // merging.
            if (!exceedAllocateUnCompletedInvs.ContainsKey(replenishment.SKU_ID))
            {
                return null;
            }

            if (!exceedAllocateUnCompletedInvs[replenishment.SKU_ID].ContainsKey(toloc)
                || exceedAllocateUnCompletedInvs[replenishment.SKU_ID][toloc].Count == 0)
            {
                return null;
            }

            var uniqueKey = GetUniqueKey(replenishment);

            if (uniqueKey==null)
            {
                return null;
            }

            if (!invUniqueKeyInvs.ContainsKey(uniqueKey))
            {
                return null;
            }

            // The first placeholder in this SKU and target bucket that was registered under the
            // same key is used.
            return exceedAllocateUnCompletedInvs[replenishment.SKU_ID][toloc].FirstOrDefault(n=>invUniqueKeyInvs[uniqueKey].Contains(n));
        }

        private List<vinventory> GenerateExceedAllocateUnCompletedInv(replenishment replenishment, InvKeyDTO lotId, decimal invQty, bool isTrackingLpn)
        {
            var invs = GenerateExceedInv(replenishment, lotId, invQty, isTrackingLpn);

            foreach (var item in invs)
            {
                // Each entry is flagged with the replenishment id and its real TO_LOC, even when
                // its LOC holds a placeholder.
                item.FlagExceedAllocate(replenishment.REPLENISHMENT_ID, replenishment.TO_LOC);
            }

            return invs;
        }

        protected virtual List<vinventory> GenerateExceedInv(replenishment replenishment, InvKeyDTO lotId, decimal invQty, bool isTrackingLpn)
        {
            var waveTemplate = waveTemplateData.GetWaveTemplate();

            // LOC takes the placeholder only when replenishment priority is on, whereas
            // AddExceedAllocateUnCompletedInvs buckets by the placeholder whenever one is set.
            var inv = new vinventory
            {
                INV_QTY = invQty,
                AVAILABLE_QTY = invQty,
                LOT = lotId?.LOT,
                KEY_LOT = lotId?.KEY_LOT,
                LOC = !string.IsNullOrEmpty(replenishment.TO_LOC_PLACEHOLDER) && waveTemplate.IsExceedAllocateRepPriority() ? replenishment.TO_LOC_PLACEHOLDER : replenishment.TO_LOC,
                LPN_ID = isTrackingLpn ? replenishment.FROM_LPN_ID : null
            };

            SCM.WMS7.DTO.AutoMapper.Extend(inv, replenishment);

            if (!string.IsNullOrEmpty(replenishment.STOCKUP_DIFFERENT_FIELD))
            {
                // The same comma-separated fields that GetUniqueKey drops from the key are passed
                // to ClearNew after Extend.
                SCM.WMS7.DTO.AutoMapper.ClearNew(inv, replenishment.STOCKUP_DIFFERENT_FIELD.Split(','));
            }

            // The base class makes one entry per call; the list return type lets overrides produce
            // more.
            return new List<vinventory>{inv};
        }

        /// <summary>
        /// 获取超量分配未完成并且满足分配条件的库存
        /// </summary>
        /// <param name="detail">为空时返回全部</param>
        /// <param name="skuIds"></param>
        /// <param name="lot"></param>
        /// <param name="trackingLotFields"></param>
        /// <returns></returns>
        public List<vinventory> GetExceedAllocateUnCompletedInvs(allocate_rule_detail detail, List<string> skuIds, LotAttributeDTO lot = null,string[] trackingLotFields = null)
        {
            var invs = new List<vinventory>();

            // SKUs with no recorded placeholders add nothing, so an empty skuIds gives an empty
            // list.
            foreach (var item in skuIds)
            {
                if (exceedAllocateUnCompletedInvs.ContainsKey(item))
                {
                    if (detail == null)
                    {
                        // Without a rule detail, every placeholder of the SKU is returned across
                        // all targets.
                        invs.AddRange(exceedAllocateUnCompletedInvs[item].SelectMany(n=>n.Value));
                    }
                    else
                    {
                        foreach (var exceedInv in exceedAllocateUnCompletedInvs[item])
                        {
                            // Empty buckets are skipped because the owner and SKU are read from
                            // the bucket's first entry.
                            if (exceedInv.Value.Count == 0 )
                            {
                                continue;
                            }

                            // The manager filters each target's placeholders against the rule
                            // detail, lot and tracking fields.
                            var skuRepInvs = exceedSkuRepManager.GetInvs(exceedInv.Value[0].SKU_OWNER_ID, exceedInv.Value[0].SKU_ID, detail,
                                exceedInv.Key, exceedInv.Value, lot, trackingLotFields);
                            
                            invs.AddRange(skuRepInvs);
                        }
                    }
                }
            }

            return invs;
        }
    }
}
