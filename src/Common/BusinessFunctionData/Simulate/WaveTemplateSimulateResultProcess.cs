/*
 * Gathers the data a wave-template simulation records while it runs, groups it by wave, and then
 * turns it into saved results and statistics. Calculate runs in two phases, switched by
 * CollectComplete. Before that call, each Calculate copies step data from DataCollectFactory.Data
 * into this object. The CreateWave data comes first, because its split step supplies the wave ids
 * that key dataCollects. The other function data is stored under the wave chosen by SetWaveId.
 * After CollectComplete, Calculate runs DoCalculate, which saves the create-wave summary, per-wave
 * allocation step outputs and per-wave pick and replenishment statistics through the three result
 * repositories. The waveId field is shared state: recording, the calculation loops and the
 * allocation result texts all read or overwrite it.
 */
using Panda.DynamicWebApi;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    /// <summary>
    /// Keeps one create-wave data collect for the whole run and, for each wave id, the first data
    /// collect seen for each per-wave function. The lazily loaded working-hours tables supply the
    /// per-task minutes used to estimate picking time.
    /// </summary>
    public class WaveTemplateSimulateResultProcess : SimulateResultProcessBase, IWaveTemplateSimulateResultProcess
    {
        /// <summary>
        /// Set by SetWaveId while recording, and overwritten with each wave's key in the
        /// DoCalculate loops. GenerateResults reads it into the allocation messages, so it must
        /// hold the wave being saved when those texts are built.
        /// </summary>
        private string waveId = null;

        /// <summary>
        /// The three repositories receive, in turn, the create-wave summary, the per-wave
        /// allocation step outputs and the per-wave statistics. The last two are given the wave id
        /// before each save.
        /// </summary>
        private CreateWaveSimulateResultRespository createWaveRespository;
        private WaveAllocateSimulateResultRespository waveAllocateRespository;
        private WaveAllocateAndTaskSimulateResultRespository waveAllocateAndTaskRespository;

        /// <summary>
        /// Flips Calculate from recording to computing. Nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool isCollectCompleted = false;

        //创建波次
        private IBusinessFunctionDataCollect createWaveDataCollect;
        //波次Id下的调用过程
        private Dictionary<string, Dictionary<FunctionName, IBusinessFunctionDataCollect>> dataCollects;

        /// <summary>
        /// Filled together with standardWorkingDetails by LoadStandardWorkings on first access of
        /// either property, then reused for every later lookup.
        /// </summary>
        private List<SCM.WMS7.Model.Models.standard_working_hours> standardWorkings = null;
        private List<SCM.WMS7.Model.Models.standard_working_hours_detail> standardWorkingDetails = null;

        /// <summary>
        /// Only rows whose step matches the PK code are searched in this class, keyed by task type
        /// in WSWH_TYPE.
        /// </summary>
        public List<SCM.WMS7.Model.Models.standard_working_hours> StandardWorkings
        {
            get
            {
                // LoadStandardWorkings assigns both lists, so whichever property is read first
                // also loads the other one.
                if (standardWorkings == null) LoadStandardWorkings();
                return standardWorkings;
            }
        }

        public List<SCM.WMS7.Model.Models.standard_working_hours_detail> StandardWorkingDetails
        {
            get
            {
                // Reading this property first also fills StandardWorkings, so the two lists always
                // come from the same load.
                if (standardWorkingDetails == null) LoadStandardWorkings();
                return standardWorkingDetails;
            }
        }

        /// <summary>
        /// Used only to query the working-hours header and detail tables.
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// dataCollects starts empty. Wave keys appear only once RecordCreateWaveResult has read
        /// the CreateWave split output.
        /// </summary>
        public WaveTemplateSimulateResultProcess(IWmsWorkContext iocCotainer,
            CreateWaveSimulateResultRespository createWaveRespository,
            WaveAllocateSimulateResultRespository waveAllocateRespository,
            WaveAllocateAndTaskSimulateResultRespository waveAllocateAndTaskRespository,
            CrudRepositoryBase repo) : base(iocCotainer)
        {
            this.createWaveRespository = createWaveRespository;
            this.waveAllocateRespository = waveAllocateRespository;
            this.waveAllocateAndTaskRespository = waveAllocateAndTaskRespository;
            dataCollects = new Dictionary<string, Dictionary<FunctionName, IBusinessFunctionDataCollect>>();

            this.repo = repo;
        }

        private WaveTemplateSimulateResultOptions options = null;
        /// <summary>
        /// When no options were set, a default options object is created on first read and kept. A
        /// later SetOptions(null) makes the next read create fresh defaults.
        /// </summary>
        public WaveTemplateSimulateResultOptions Options => options = options ?? new WaveTemplateSimulateResultOptions();

        public void SetOptions(WaveTemplateSimulateResultOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Accepts only wave ids already registered from the CreateWave output. An unknown id
        /// clears waveId, so later recordings are dropped until a known wave is set again. For
        /// example, calling this with "W9" before CreateWave data is recorded leaves waveId null.
        /// </summary>
        public void SetWaveId(string waveId)
        {
            if (!dataCollects.ContainsKey(waveId)) { this.waveId = null; return; };
            this.waveId = waveId;
        }

        /// <summary>
        /// Call after the simulated run has finished. From then on, Calculate computes and saves
        /// results instead of recording.
        /// </summary>
        public void CollectComplete()
        {
            this.isCollectCompleted = true;
        }

        /// <summary>
        /// The ordinal codes of these members are matched against WSWH_STEP in the working-hours
        /// table. Both are loaded, but the minute estimate in this class searches only PK.
        /// </summary>
        private enum StandardWorkingType
        {
            PK = 10,
            REP = 20,
        }

        /// <summary>
        /// Loads the headers for the two step codes first. It then loads only the active ("Y")
        /// detail rows that belong to those headers, so a detail row is found only when its header
        /// was loaded.
        /// </summary>
        private void LoadStandardWorkings()
        {
            var worTypes = new string[] { StandardWorkingType.PK.OrdinalCode(), StandardWorkingType.REP.OrdinalCode() };
            standardWorkings = repo.GetByQuery<standard_working_hours>(n => worTypes.Contains(n.WSWH_STEP), true, false);

            var ids = standardWorkings.Select(n => n.WSWH_ID).ToList();

            standardWorkingDetails = repo.GetByQuery<standard_working_hours_detail>(n => ids.Contains(n.WSWH_ID) && n.IS_ACTIVE == "Y", true, false);
        }

        /// <summary>
        /// May be called many times while the simulation runs. Each recording step is guarded so
        /// that repeated calls keep the first data they captured. CreateWave is recorded first so
        /// that the wave keys exist before per-wave functions are stored in the same call.
        /// </summary>
        public override void Calculate()
        {
            if (!isCollectCompleted)
            {
                RecordCreateWaveResult();
                RecordSearchWaveOrderDataResult();
                RecordWaveAllocateResult();
                RecordCreateWavePickTaskResult();
                RecordAssignWaveLocConvergeResult();
            }
            else
            {
                DoCalculate();
            }
        }

        private void RecordCreateWaveResult()
        {
            // Records CreateWave at most once, and only after the factory holds data for it. Later
            // CreateWave data in the factory is ignored.
            if (createWaveDataCollect != null || !DataCollectFactory.Data.Contains(FunctionName.CreateWave)) return;

            createWaveDataCollect = DataCollectFactory.Data.Get(FunctionName.CreateWave);

            // The split step's output lists the waves that were created. Each wave id becomes a
            // dataCollects key, which is what SetWaveId checks against.
            var stepDetailCollect = createWaveDataCollect.Get(CreateWaveStep.SplitWaveAndSaveWaveData.Code());

            if (stepDetailCollect != null && stepDetailCollect.Output is SplitAndCreateWaveOutputDTO)
            {
                // Dictionary.Add throws if the split output repeats a wave id.
                foreach (var waveId in (stepDetailCollect.Output as SplitAndCreateWaveOutputDTO).Waves.Select(n => n.WaveId))
                {
                    dataCollects.Add(waveId, new Dictionary<FunctionName, IBusinessFunctionDataCollect>());
                }
            }
        }

        /// <summary>
        /// The four per-wave recorders share RecordWaveIdResult. They differ only in the function
        /// whose data they take from the factory.
        /// </summary>
        private void RecordSearchWaveOrderDataResult()
        {
            RecordWaveIdResult(FunctionName.SearchWaveOrderData);
        }

        private void RecordWaveAllocateResult()
        {
            RecordWaveIdResult(FunctionName.WaveAllocate);
        }

        private void RecordCreateWavePickTaskResult()
        {
            RecordWaveIdResult(FunctionName.CreateWavePickTask);
        }

        private void RecordAssignWaveLocConvergeResult()
        {
            RecordWaveIdResult(FunctionName.AssignWaveLocConverge);
        }

        /// <summary>
        /// Stores the factory's data collect for this function under the current wave, but only
        /// when a registered wave is set and the factory has data for the function. If the wave
        /// already has an entry for the function, the first one is kept.
        /// </summary>
        private void RecordWaveIdResult(FunctionName functionName)
        {
            if (!IsHasWaveId()
                || !DataCollectFactory.Data.Contains(functionName))
            { return; }

            if (!this.dataCollects[this.waveId].ContainsKey(functionName))
            {
                this.dataCollects[this.waveId].Add(functionName, DataCollectFactory.Data.Get(functionName));
            }
        }

        /// <summary>
        /// Checks both that a wave is set and that it is still a key. SetWaveId already refuses
        /// unknown ids, so the key check guards against waveId being left from elsewhere.
        /// </summary>
        private bool IsHasWaveId()
        {
            return !string.IsNullOrEmpty(this.waveId) && this.dataCollects.ContainsKey(this.waveId);
        }

        /// <summary>
        /// Saves the create-wave summary before the per-wave results. Both per-wave methods assign
        /// this.waveId as they loop, so afterwards it holds the last wave processed.
        /// </summary>
        private void DoCalculate()
        {
            CalculateCreateWaveResult();
            CalculateWaveAllocateResult();
            CalculateWaveAllocateAndTask();
        }

        /// <summary>
        /// Does nothing when no CreateWave data was recorded. Otherwise it saves the summary lines
        /// of the two create-wave steps, then the split output as a whole, but only the count of
        /// returned orders.
        /// </summary>
        private void CalculateCreateWaveResult()
        {
            if (createWaveDataCollect != null)
            {
                this.createWaveRespository.SaveResult(this.UniqueId, this.GenerateResult(createWaveDataCollect, new string[] { CreateWaveStep.GetCreateWaveData.Code(), CreateWaveStep.SplitWaveAndSaveWaveData.Code() }));

                var splitAndCreateWaveStep = createWaveDataCollect.Get(CreateWaveStep.SplitWaveAndSaveWaveData.Code());

                if (splitAndCreateWaveStep != null && splitAndCreateWaveStep.Output is SplitAndCreateWaveOutputDTO)
                {
                    this.createWaveRespository.SaveStepOutput(this.UniqueId, splitAndCreateWaveStep.StepName, splitAndCreateWaveStep.Output);
                }

                var getOutboundOrderStep = createWaveDataCollect.Get(CreateWaveStep.GetCreateWaveData.Code());

                if (getOutboundOrderStep != null && getOutboundOrderStep.Output is List<WaveRenturn>)
                {
                    this.createWaveRespository.SaveStepOutput(this.UniqueId, getOutboundOrderStep.StepName, (getOutboundOrderStep.Output as List<WaveRenturn>).Count);
                }
            }
        }

        /// <summary>
        /// For each wave with WaveAllocate data, it saves the step summary lines and up to five
        /// step outputs: inventory, over-quantity inventory, allocation, over-quantity allocation
        /// and replenishment. Waves without WaveAllocate data are skipped here.
        /// </summary>
        private void CalculateWaveAllocateResult()
        {
            var locData = iocCotainer.Resolve<CacheLocationData>();
            foreach (var dataCollect in dataCollects)
            {
                if (dataCollect.Value.ContainsKey(FunctionName.WaveAllocate))
                {
                    // Set before GenerateResult, because the AllocateInv and ExceedAllocateInv
                    // texts print this.waveId.
                    this.waveId = dataCollect.Key;
                    this.waveAllocateRespository.SetWaveId(this.waveId);
                    var waveAllocateStepCollect = dataCollect.Value[FunctionName.WaveAllocate];
                    this.waveAllocateRespository.SaveResult(this.UniqueId, this.GenerateResult(waveAllocateStepCollect, new string[] { WaveAllocateStep.SearchInv.Code(), WaveAllocateStep.AllocateInv.Code(), WaveAllocateStep.SearchExceedInv.Code(), WaveAllocateStep.ExceedAllocateInv.Code(), WaveAllocateStep.TrigerReplenishment.Code() }));

                    // Stays null when this wave recorded no SearchWaveOrderData. Its order lines
                    // are the base for the per-SKU allocation figures below.
                    SearchWaveOrderDataOutputDTO waveOrderData = null;

                    if (dataCollect.Value.ContainsKey(FunctionName.SearchWaveOrderData))
                    {
                        waveOrderData = dataCollect.Value[FunctionName.SearchWaveOrderData].Get(SearchWaveOrderDataStep.Search.Code()).Output as SearchWaveOrderDataOutputDTO;
                    }

                    //获取库存
                    var searchInvStepCollect = waveAllocateStepCollect.Get(WaveAllocateStep.SearchInv.Code());

                    if (searchInvStepCollect != null && searchInvStepCollect.Output is List<vinventory>)
                    {
                        // Rows with the same location and SKU are merged into the first row of the
                        // group, with quantities added, then sorted by location. For example, rows
                        // (A, X, 3) and (A, X, 5) become one row (A, X, 8). GetLocation takes no
                        // argument, so it is read right after Register for the same row, and the
                        // pair must stay together.
                        var output = new WaveSearchInvOutputDTO
                        {
                            Invs = (searchInvStepCollect.Output as List<vinventory>)
                            .Select(n =>
                            {
                                locData.Register(n.LOC);
                                return new SkuLocInvDTO
                                {
                                    SkuId = n.SKU_ID,
                                    LocId = n.LOC,
                                    LocUsage = locData.GetLocation()?.LOC_USAGE_SC,
                                    AvailableQty = n.AVAILABLE_QTY.GetValueOrDefault(),
                                };
                            })
                            .GroupBy(n => new { n.LocId, n.SkuId })
                            .Select(n =>
                            {
                                var i = n.First();
                                i.AvailableQty = n.Sum(m => m.AvailableQty);
                                return i;
                            })
                            .OrderBy(n => n.LocId)
                            .ToList(),
                        };

                        // Saved under the step's own name, so each step output can be found by the
                        // step that produced it.
                        this.waveAllocateRespository.SaveStepOutput(this.UniqueId, searchInvStepCollect.StepName, output);
                    }

                    //获取异常库存
                    var searchExceedInvStepCollect = waveAllocateStepCollect.Get(WaveAllocateStep.SearchExceedInv.Code());
                    // Keeps the SKUs chosen for over-quantity stock-up. These decide which SKUs
                    // appear in the over-quantity allocation output further down.
                    List<string> exceedSkuIds = null;
                    if (searchExceedInvStepCollect != null && searchExceedInvStepCollect.Output is SearchExceedInvOutputDTO)
                    {
                        var output = (searchExceedInvStepCollect.Output as SearchExceedInvOutputDTO);
                        exceedSkuIds = output.SkuIds;
                        // Built the same way as the inventory output above, with SkuCount added
                        // from the number of SKU ids in the step output.
                        var dto = new WaveSearchExceedInvOutputDTO()
                        {
                            SkuCount = output.SkuIds.Count,
                            Invs = (output.Invs)
                            .Select(n =>
                            {
                                locData.Register(n.LOC);
                                return new SkuLocInvDTO
                                {
                                    SkuId = n.SKU_ID,
                                    LocId = n.LOC,
                                    LocUsage = locData.GetLocation()?.LOC_USAGE_SC,
                                    AvailableQty = n.AVAILABLE_QTY.GetValueOrDefault(),
                                };
                            })
                            .GroupBy(n => new { n.LocId, n.SkuId })
                            .Select(n =>
                            {
                                var i = n.First();
                                i.AvailableQty = n.Sum(m => m.AvailableQty);
                                return i;
                            })
                            .OrderBy(n => n.LocId)
                            .ToList(),
                        };

                        this.waveAllocateRespository.SaveStepOutput(this.UniqueId, searchExceedInvStepCollect.StepName, dto);
                    }
                    // Replaced with an empty list so the over-quantity block can select from it
                    // even when no over-quantity search step ran.
                    if (exceedSkuIds == null) exceedSkuIds = new List<string>();

                    //波次分配
                    var allocateInvStepCollect = waveAllocateStepCollect.Get(WaveAllocateStep.AllocateInv.Code());
                    List<shipping_stockup_detail> stockups = null;
                    WaveAllocateResultDTO allocateInvOutput = null;

                    // The allocation output is either stock-up detail rows or pick detail rows.
                    // The two casts below choose the formula, and when neither matches, Details
                    // stays unset.
                    if (allocateInvStepCollect != null && allocateInvStepCollect.Output is IList)
                    {
                        var allocateOutput = new WaveAllocateResultDTO();

                        stockups = allocateInvStepCollect.Output as List<shipping_stockup_detail>;

                        if (stockups != null)
                        {
                            // Groups the wave's order lines by SKU. Allocated quantity is this
                            // step's new stock-up quantity plus the STOCKUP_QTY already on the
                            // order lines. For example, ORDER_QTY 10 and 5, existing stock-up 2,
                            // new stock-up 8 gives allocated 10 and unallocated 5. Unallocated
                            // never goes below 0.
                            allocateOutput.Details = waveOrderData.Details.GroupBy(n => n.SKU_ID).Select(n =>
                            {
                                var orderQty = n.Sum(m => m.ORDER_QTY).GetValueOrDefault();
                                var allocateQty = stockups.Where(m => m.SKU_ID == n.Key).Sum(m => m.STOCKUP_QTY).GetValueOrDefault() + n.Sum(m => m.STOCKUP_QTY).GetValueOrDefault();
                                return new WaveAllocateResultDetailDTO
                                {
                                    SkuId = n.Key,
                                    OrderQty = orderQty,
                                    AllocatedQty = allocateQty,
                                    UnallocatedQty = (orderQty - allocateQty) < 0 ? 0 : (orderQty - allocateQty),
                                };
                            }).ToList();
                        }
                        else
                        {
                            var pickDtos = allocateInvStepCollect.Output as List<ShippingPickDetailQueryDTO>;

                            if (pickDtos != null)
                            {
                                allocateOutput.Details = waveOrderData.Details.GroupBy(n => n.SKU_ID).Select(n =>
                                {
                                    var orderQty = n.Sum(m => m.ORDER_QTY).GetValueOrDefault();
                                    // The pick variant counts this step's new ALLOCATED_QTY plus
                                    // what the order lines already have allocated, picked and
                                    // shipped. A line where any of the three is null adds nothing,
                                    // because nullable addition gives null and Sum skips nulls.
                                    var allocateQty = pickDtos.Where(m => m.SKU_ID == n.Key).Sum(m => m.ALLOCATED_QTY).GetValueOrDefault() + n.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY).GetValueOrDefault();
                                    return new WaveAllocateResultDetailDTO
                                    {
                                        SkuId = n.Key,
                                        OrderQty = orderQty,
                                        AllocatedQty = allocateQty,
                                        UnallocatedQty = (orderQty - allocateQty) < 0 ? 0 : (orderQty - allocateQty),
                                    };
                                }).ToList();
                            }
                        }

                        // The SKU count comes from the order data and not from Details, and is 0
                        // when there is no order data.
                        allocateOutput.SkuCount = waveOrderData?.SkuCount ?? 0;

                        // Totals are the sums of the per-SKU rows. When no Details were built,
                        // they keep their default values.
                        if (allocateOutput.Details != null)
                        {
                            allocateOutput.OrderQty = allocateOutput.Details.Sum(n => n.OrderQty);
                            allocateOutput.AllocatedQty = allocateOutput.Details.Sum(n => n.AllocatedQty);
                            allocateOutput.UnallocatedQty = allocateOutput.Details.Sum(n => n.UnallocatedQty);
                        }

                        // Kept as the baseline for the over-quantity step, which reads each SKU's
                        // order and normally allocated quantity from it.
                        allocateInvOutput = allocateOutput;
                        this.waveAllocateRespository.SaveStepOutput(this.UniqueId, allocateInvStepCollect.StepName, allocateOutput);
                    }

                    //超量波次分配
                    var exceedAllocateInvStepCollect = waveAllocateStepCollect.Get(WaveAllocateStep.ExceedAllocateInv.Code());

                    // Reports only the SKUs chosen for over-quantity stock-up. Their order and
                    // normally allocated quantities come from the allocation output above.
                    if (exceedAllocateInvStepCollect != null && exceedAllocateInvStepCollect.Output is IList)
                    {
                        var allocateOutput = new WaveAllocateResultDTO();

                        stockups = exceedAllocateInvStepCollect.Output as List<shipping_stockup_detail>;

                        if (stockups != null)
                        {
                            // AllocatedQty here is only the over-quantity stock-up for the SKU.
                            // Unallocated subtracts both allocations from the order quantity. For
                            // example, order 20, normal 12 and over-quantity 5 gives AllocatedQty
                            // 5 and UnallocatedQty 3.
                            allocateOutput.Details = exceedSkuIds.Select(n =>
                            {
                                var orderQty = allocateInvOutput.Details == null ? 0 : allocateInvOutput.Details.Where(m => m.SkuId == n).Sum(m => m.OrderQty);
                                var allocatedQty = allocateInvOutput.Details == null ? 0 : allocateInvOutput.Details.Where(m => m.SkuId == n).Sum(m => m.AllocatedQty);
                                var allocateQty = stockups.Where(m => m.SKU_ID == n).Sum(m => m.STOCKUP_QTY).GetValueOrDefault();
                                return new WaveAllocateResultDetailDTO
                                {
                                    SkuId = n,                       
                                    OrderQty = orderQty,
                                    AllocatedQty = allocateQty,
                                    UnallocatedQty = (orderQty - allocatedQty - allocateQty) < 0 ? 0 : (orderQty - allocatedQty - allocateQty),
                                };
                            }).ToList();
                        }
                        else
                        {
                            var pickDtos = exceedAllocateInvStepCollect.Output as List<ShippingPickDetailQueryDTO>;
                            if (pickDtos != null)
                            {
                                // Same per-SKU rule as the stock-up case, with the over-quantity
                                // amount taken as allocated plus picked plus shipped from the pick
                                // rows.
                                allocateOutput.Details = exceedSkuIds.Select(n =>
                                {
                                    var orderQty = allocateInvOutput.Details == null ? 0 : allocateInvOutput.Details.Where(m => m.SkuId == n).Sum(m => m.OrderQty);
                                    var allocatedQty = allocateInvOutput.Details == null ? 0 : allocateInvOutput.Details.Where(m => m.SkuId == n).Sum(m => m.AllocatedQty);

                                    // 这边不需区分标箱订单与超量订单已分配的情况，统一取订单已分配的即可
                                    var allocateQty = pickDtos.Where(m => m.SKU_ID == n).Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY).GetValueOrDefault();

                                    return new WaveAllocateResultDetailDTO
                                    {
                                        SkuId = n,
                                        OrderQty = orderQty,
                                        AllocatedQty = allocateQty,
                                        UnallocatedQty = (orderQty - allocatedQty - allocateQty) < 0 ? 0 : (orderQty - allocatedQty - allocateQty),
                                    };
                                }).ToList();
                            }
                        }

                        // Counts every over-quantity SKU, including those that received no
                        // over-quantity allocation.
                        allocateOutput.SkuCount = exceedSkuIds?.Count ?? 0;

                        if (allocateOutput.Details != null)
                        {
                            allocateOutput.OrderQty = allocateOutput.Details.Sum(n => n.OrderQty);
                            allocateOutput.AllocatedQty = allocateOutput.Details.Sum(n => n.AllocatedQty);
                            allocateOutput.UnallocatedQty = allocateOutput.Details.Sum(n => n.UnallocatedQty);
                        }

                        this.waveAllocateRespository.SaveStepOutput(this.UniqueId, exceedAllocateInvStepCollect.StepName, allocateOutput);
                    }

                    var trigerReplenishmentStepCollect = waveAllocateStepCollect.Get(WaveAllocateStep.TrigerReplenishment.Code());

                    // Replenishment figures come from the step's input requests, not its output.
                    // Failures are matched back to those requests through the step's part errors.
                    if (trigerReplenishmentStepCollect != null && trigerReplenishmentStepCollect.Input is List<ReplenishmentPreViewRequestDTO>)
                    {
                        var inputs = (trigerReplenishmentStepCollect.Input as List<ReplenishmentPreViewRequestDTO>);
                        // Part errors of any other type are treated as no errors.
                        var errors = trigerReplenishmentStepCollect.GetPartErrors() as List<Tuple<object, Exception>> ?? new List<Tuple<object, Exception>>();
                        var partErrorData = new List<TrigerReplenishmentPartErrorDTO>();

                        var errs = new Dictionary<ReplenishmentPreViewRequestDTO, string>();

                        if (errors != null)
                        {
                            foreach (var errItem in errors)
                            {
                                // Each error entry carries a batch of requests. The first request
                                // names the SKU in the part-error record, and every request in the
                                // batch is marked with the entry's message. An entry is used only
                                // when IsEmpty reports the batch as non-empty and its first
                                // request has a SkuRep.
                                var item = errItem.Item1 as List<ReplenishmentPreViewRequestDTO>;

                                if (!item.IsEmpty())
                                {
                                    var listItem = item.First();

                                    if (listItem.SkuRep != null)
                                    {
                                        partErrorData.Add(new TrigerReplenishmentPartErrorDTO { SkuId = listItem.SkuRep.SKU_ID, ErrorMsg = errItem.Item2.Message });

                                        foreach (var it in item)
                                        {
                                            // Dictionary.Add throws if the same request is listed
                                            // in two error entries.
                                            errs.Add(it, errItem.Item2.Message);
                                        }
                                    }
                                }
                            }
                        }

                        // Part errors are saved only when at least one entry could be matched to a
                        // SKU.
                        if (partErrorData.Count > 0)
                        {
                            this.waveAllocateRespository.SaveStepPartError(this.UniqueId, trigerReplenishmentStepCollect.StepName, partErrorData);
                        }

                        var output = new TrigerReplenishmentResultDTO();

                        // Splits each SKU's requests into succeeded and failed ones. For example,
                        // three requests of 10, 20 and 30 with the 20 failed give Count 2, RepQty
                        // 40, ErrorCount 1, ErrorRepQty 20, and the failure's distinct messages.
                        output.Details = inputs.GroupBy(n => n.SkuRep.SKU_ID).Select(n =>
                        {
                            return new TrigerReplenishmentResultDetailDTO
                            {
                                SkuId = n.Key,
                                ReplenishmentCount = n.Where(m => !errs.ContainsKey(m)).ToList().Count,
                                RepQty = n.Where(m => !errs.ContainsKey(m)).ToList().Sum(m => m.RepTaskQty),
                                ErrorReplenishmentCount = n.Where(errs.ContainsKey).ToList().Count,
                                ErrorRepQty = n.Where(errs.ContainsKey).ToList().Sum(m => m.RepTaskQty),
                                ErrorMsgs = n.Where(errs.ContainsKey).Select(m => errs[m]).Distinct().ToList()
                            };
                        }).ToList();

                        // SkuCount includes SKUs whose requests all failed, while
                        // ReplenishmentCount adds up only the successful requests.
                        output.SkuCount = output.Details.Count;
                        output.ReplenishmentCount = output.Details.Sum(n => n.ReplenishmentCount);

                        this.waveAllocateRespository.SaveStepOutput(this.UniqueId, trigerReplenishmentStepCollect.StepName, output);
                    }
                }
            }
        }

        /// <summary>
        /// Saves one statistics record for every registered wave. A wave without
        /// SearchWaveOrderData still gets an empty record, with no pick or replenishment
        /// statistics.
        /// </summary>
        private void CalculateWaveAllocateAndTask()
        {
            foreach (var (key,value) in this.dataCollects)
            {
                this.waveId = key;
                this.waveAllocateAndTaskRespository.SetWaveId(this.waveId);
                var dto = new WaveAllocateAndTaskStatisticalResultDTO();

                if (value.ContainsKey(FunctionName.SearchWaveOrderData))
                {
                    var waveOrderData = value[FunctionName.SearchWaveOrderData].Get(SearchWaveOrderDataStep.Search.Code()).Output as SearchWaveOrderDataOutputDTO;

                    if (waveOrderData != null)
                    {
                        // The DTO starts from the order data through Extend. Location-converge,
                        // pick and replenishment figures are then added on top.
                        dto.Extend(waveOrderData);

                        if (value.ContainsKey(FunctionName.AssignWaveLocConverge))
                        {
                            var assignWaveLoc = value[FunctionName.AssignWaveLocConverge].Get(AssignWaveLocConvergeStep.Get.Code());

                            if (assignWaveLoc != null && assignWaveLoc.Output is List<wave_pick_task_customer_loc_cg>)
                            {
                                var locConverges = assignWaveLoc.Output as List<wave_pick_task_customer_loc_cg>;

                                // Counts distinct converge locations, so several tasks sharing one
                                // converge location count once.
                                dto.LocConvergeCount = locConverges.Select(n => n.LOC_CONVERGE).Distinct().Count();
                            }
                        }
                        dto.PickStatistical = CalcPickStatistical(waveOrderData, value);
                        dto.ReplenishmentStatistical = CalcReplenishmentStatistical(value);
                    }
                }

                this.waveAllocateAndTaskRespository.SaveStatisticalResult(this.UniqueId, dto);
            }
        }

        /// <summary>
        /// Replenishment totals of the simulated wave from the replenishment requests its allocation triggered (the TrigerReplenishment
        /// step's input): their number, by pack level (the SKU replenishment's REPLENISHMEN_LEVEL) and by area of the location replenished.
        /// </summary>
        private WaveReplenishmentStatisticalResultDTO CalcReplenishmentStatistical(Dictionary<FunctionName, IBusinessFunctionDataCollect> d)
        {
            // Both lists start empty, so a wave with no replenishment step returns empty lists
            // rather than nulls.
            var rdto = new WaveReplenishmentStatisticalResultDTO { TypeStatisticals = new List<WaveReplenishmentTypeStatisticalDTO>(), AreaStatisticals = new List<WaveReplenishmentAreaStatisticalDTO>() };
            var reps = d.ContainsKey(FunctionName.WaveAllocate) ? d[FunctionName.WaveAllocate].Get(WaveAllocateStep.TrigerReplenishment.Code())?.Input as List<ReplenishmentPreViewRequestDTO> : null;
            if (reps == null)
            {
                return rdto;
            }
            // Requests without a SkuRep are dropped before anything is counted, so they affect
            // neither the total nor the groupings.
            reps = reps.Where(n => n.SkuRep != null).ToList();
            var locData = iocCotainer.Resolve<CacheLocationData>();
            rdto.Count = reps.Count;
            rdto.TypeStatisticals = reps.GroupBy(n => n.SkuRep.REPLENISHMEN_LEVEL)
                .Select(n => new WaveReplenishmentTypeStatisticalDTO { PackLevel = n.Key, Count = n.Count() }).ToList();
            // Requests whose location has no area are left out of the area figures, but they still
            // count in Count and TypeStatisticals. Each area also splits its RepTaskQty by pack
            // level.
            rdto.AreaStatisticals = reps.GroupBy(n =>
            {
                locData.Register(n.SkuRep.LOC);
                return locData.GetArea()?.AREA_ID;
            }).Where(n => !string.IsNullOrEmpty(n.Key)).Select(n => new WaveReplenishmentAreaStatisticalDTO
            {
                Area = n.Key,
                RepQty = n.Sum(m => m.RepTaskQty),
                Types = n.GroupBy(m => m.SkuRep.REPLENISHMEN_LEVEL)
                    .Select(m => new WaveReplenishmentAreaTypeStatisticalDTO { PackLevel = m.Key, RepQty = m.Sum(k => k.RepTaskQty) }).ToList()
            }).ToList();
            return rdto;
        }

        /// <summary>
        /// Works in one of two modes, chosen by DistributionMode. Pick mode uses pick detail lines,
        /// and any other mode uses stock-up detail lines. Each mode adds its allocation and
        /// over-quantity results to the wave's existing lines and drops removed orders. It then
        /// builds area statistics, type counts and an optional working-minute estimate.
        /// </summary>
        private WavePickStatisticalResultDTO CalcPickStatistical(SearchWaveOrderDataOutputDTO waveOrderData, Dictionary<FunctionName, IBusinessFunctionDataCollect> d)
        {
            var skuPackService = iocCotainer.Resolve<ISkuPackService>();
            var locData = iocCotainer.Resolve<CacheLocationData>();

            var wdto = new WavePickStatisticalResultDTO();
            List<shipping_pick_detail> pickDetails = null;
            List<shipping_stockup_detail> stockupDetails = null;

            if (waveOrderData.DistributionMode == ExcuteMode.Pick.Code())
            {
                // When Picks is non-null, AddRange and RemoveAll below change that same list held
                // by waveOrderData.
                pickDetails = waveOrderData.Picks ?? new List<Model.Models.shipping_pick_detail>();

                if (d.ContainsKey(FunctionName.WaveAllocate))
                {
                    //拣货作业分配结果
                    var pickWaveAllocateInv = d[FunctionName.WaveAllocate].Get(WaveAllocateStep.AllocateInv.Code());
                    if (pickWaveAllocateInv != null && pickWaveAllocateInv.Output is List<ShippingPickDetailQueryDTO>)
                    {
                        // Mapped to shipping_pick_detail so that existing lines and newly
                        // allocated lines can be grouped with one code path.
                        pickDetails.AddRange(AutoMapperTool.Map<List<ShippingPickDetailQueryDTO>, List<shipping_pick_detail>>(pickWaveAllocateInv.Output as List<ShippingPickDetailQueryDTO>));
                    }

                    //超量拣货作业分配结果
                    var pickExceedWaveAllocateInv = d[FunctionName.WaveAllocate].Get(WaveAllocateStep.ExceedAllocateInv.Code());
                    if (pickExceedWaveAllocateInv != null && pickExceedWaveAllocateInv.Output is List<ShippingPickDetailQueryDTO>)
                    {
                        pickDetails.AddRange(AutoMapperTool.Map<List<ShippingPickDetailQueryDTO>, List<shipping_pick_detail>>(pickExceedWaveAllocateInv.Output as List<ShippingPickDetailQueryDTO>));
                    }
                }

                if (!waveOrderData.RemoveOrderIds.IsEmpty())
                {
                    //可能分配时出现库存不足情况，所以会移除订单id，移除订单id后剩余的发货单数存在减少的情况
                    pickDetails.RemoveAll(n => waveOrderData.RemoveOrderIds.Contains(n.SHIPPING_ORDER_ID));
                }
            }
            else
            {
                // Same as the pick branch, but the allocation outputs are already stock-up rows,
                // so they are added without mapping.
                stockupDetails = waveOrderData.Stockups ?? new List<shipping_stockup_detail>();

                if (d.ContainsKey(FunctionName.WaveAllocate))
                {
                    //补货作业分配结果
                    var stockupWaveAllocateInv = d[FunctionName.WaveAllocate].Get(WaveAllocateStep.AllocateInv.Code());
                    if (stockupWaveAllocateInv != null && stockupWaveAllocateInv.Output is List<shipping_stockup_detail>)
                    {
                        stockupDetails.AddRange((stockupWaveAllocateInv.Output as List<shipping_stockup_detail>));
                    }

                    //超量补货作业分配结果
                    var stockupExceedWaveAllocateInv = d[FunctionName.WaveAllocate].Get(WaveAllocateStep.ExceedAllocateInv.Code());
                    if (stockupExceedWaveAllocateInv != null && stockupExceedWaveAllocateInv.Output is List<shipping_stockup_detail>)
                    {
                        stockupDetails.AddRange((stockupExceedWaveAllocateInv.Output as List<shipping_stockup_detail>));
                    }
                }

                if (!waveOrderData.RemoveOrderIds.IsEmpty())
                {
                    //可能分配时出现库存不足情况，所以会移除订单id，移除订单id后剩余的发货单数存在减少的情况
                    stockupDetails.RemoveAll(n => waveOrderData.RemoveOrderIds.Contains(n.SHIPPING_ORDER_ID));
                }
            }

            // pickDetails is non-null only in pick mode, so this test selects the mode again.
            // Quantities here are the ALLOCATED_QTY sums, and rows without an area or location
            // usage are left out.
            if (pickDetails != null)
            {
                wdto.AreaStatisticals = pickDetails.GroupBy(n =>
                {
                    locData.Register(n.LOC);
                    var area = locData.GetArea();
                    return area?.AREA_ID;
                }).Where(n => !string.IsNullOrEmpty(n.Key)).Select(n =>
                {
                    return new WavePickAreaStatisticalDTO
                    {
                        Area = n.Key,
                        PickedQty = n.Sum(m => m.ALLOCATED_QTY).GetValueOrDefault(),
                        LocUsages = n.GroupBy(m =>
                        {
                            locData.Register(m.LOC);
                            var loc = locData.GetLocation();
                            return loc?.LOC_USAGE_SC;
                        }).Where(n => !string.IsNullOrEmpty(n.Key)).Select(m =>
                        {
                            return new WavePickAreaLocUsageStatisticalDTO
                            {
                                LocUsage = m.Key,
                                LocCount = m.Select(k => k.LOC).Distinct().Count(),
                                PickedQty = m.Sum(k => k.ALLOCATED_QTY).GetValueOrDefault(),
                            };
                        }).ToList(),
                    };
                }).ToList();
            }
            else
            {
                // In stock-up mode, the quantity is what is still to be picked. For example,
                // STOCKUP_QTY 10 with PICKED_QTY 4 counts as 6, and a row with either value null
                // adds nothing.
                wdto.AreaStatisticals = stockupDetails.GroupBy(n =>
                {
                    locData.Register(n.LOC);
                    var area = locData.GetArea();
                    return area?.AREA_ID;
                }).Where(n => !string.IsNullOrEmpty(n.Key)).Select(n =>
                {
                    return new WavePickAreaStatisticalDTO
                    {
                        Area = n.Key,
                        PickedQty = n.Sum(m => m.STOCKUP_QTY - m.PICKED_QTY).GetValueOrDefault(),
                        LocUsages = n.GroupBy(m =>
                        {
                            locData.Register(m.LOC);
                            var loc = locData.GetLocation();
                            return loc?.LOC_USAGE_SC;
                        }).Where(dl => !string.IsNullOrEmpty(dl.Key)).Select(m =>
                        {
                            return new WavePickAreaLocUsageStatisticalDTO
                            {
                                LocUsage = m.Key,
                                LocCount = m.Select(k => k.LOC).Distinct().Count(),
                                PickedQty = m.Sum(k => k.STOCKUP_QTY - k.PICKED_QTY).GetValueOrDefault(),
                            };
                        }).ToList(),
                    };
                }).ToList();
            }

            // Falls back to the stock-up line count when no allocated lines are reported. Both are
            // replaced by the task count when pick tasks were created.
            wdto.Count = waveOrderData.AllocatedLineCount > 0 ? waveOrderData.AllocatedLineCount : waveOrderData.StockupLineCount;

            // minutes adds up type count times standard minutes. isMinutes becomes false as soon
            // as a type has no usable working-hours entry, and then WorkingMinutes is left unset.
            var minutes = 0;
            var isMinutes = true;

            wdto.TypeStatisticals = new List<WavePickTypeStatisticalDTO>();
            // With real pick tasks, counts come from the created tasks. Count is reset to 0 first,
            // so missing task data reports 0 instead of the line count.
            if (waveOrderData.IsCreatePickTask)
            {
                wdto.Count = 0;

                if (d.ContainsKey(FunctionName.CreateWavePickTask))
                {
                    var pickTasks = d[FunctionName.CreateWavePickTask].Get(CreateWavePickTaskStep.WaveAllocateAndCreateTask.Code()).Output as List<wave_pick_task>;

                    if (pickTasks != null)
                    {
                        wdto.Count = pickTasks.Count;

                        // Tasks are counted by container type. Tasks of any other container type
                        // appear in neither count but still appear in the type statistics.
                        wdto.LPNTaskCount = pickTasks.Where(n => n.CONTAINER_TYPE == ContainersType.Box.Code()).Count();

                        wdto.CartonTaskCount = pickTasks.Where(n => n.CONTAINER_TYPE == ContainersType.Carton.Code()).Count();

                        foreach (var g in pickTasks.GroupBy(n => n.PICK_TASK_TYPE))
                        {
                            wdto.TypeStatisticals.Add(new WavePickTypeStatisticalDTO
                            {
                                PickTaskType = g.Key,
                                Count = g.Count(),
                                PickedQty = g.Sum(n => n.TOTAL_CASE_QTY).GetValueOrDefault(),
                            });

                            // Standard minutes are looked up only when a pick headcount is set and
                            // no earlier type has failed the lookup. The continue skips only the
                            // minute step, because the type statistic has already been added.
                            if (Options.PickPersonNumber > 0 && isMinutes)
                            {
                                var standardWorking = StandardWorkings.FirstOrDefault(n => n.WSWH_STEP == StandardWorkingType.PK.OrdinalCode() && n.WSWH_TYPE == g.Key);

                                if (standardWorking == null) { isMinutes = false; continue; }

                                var standardWorkDetail = StandardWorkingDetails.FirstOrDefault(n => n.WSWH_ID == standardWorking.WSWH_ID);

                                if (standardWorkDetail == null || standardWorkDetail.WORKING_HOURS.GetValueOrDefault() <= 0) { isMinutes = false; continue; }

                                // Uses the first active detail row of the matching header. For
                                // example, 4 tasks at WORKING_HOURS 3 add 12.
                                minutes += g.Count() * Convert.ToInt32(standardWorkDetail.WORKING_HOURS);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without created tasks, task counts are estimated from the allocated lines, one
                // group per pack level.
                if (waveOrderData.DistributionMode == ExcuteMode.Pick.Code())
                {
                    //根据分配生成类型
                    if (pickDetails.Count > 0)
                    {
                        foreach (var g in pickDetails.GroupBy(n => n.PACK_LEVEL))
                        {
                            // Pack levels that have no task type mapping are skipped entirely,
                            // with no type statistic and no minutes.
                            var type = ConvertPickWaveType(g.Key);

                            if (string.IsNullOrEmpty(type)) continue;

                            var qty = 0;

                            if (type ==  WavePickTaskMode.LPN.OrdinalCode())
                            {
                                // An LPN task counts each distinct LPN once, plus whole packs for
                                // lines without an LPN. For example, LPNs L1, L1, L2 and loose
                                // lines of pack 12 totalling 36 give 2 + 3 = 5.
                                var lpnCount = g.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).Select(n => n.LPN_ID).Distinct().Count();
                                var otherCount = g.Where(n => string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).GroupBy(n => n.PACK_QTY).Sum(n => Convert.ToInt32(n.Sum(m => m.ALLOCATED_QTY) / n.Key));
                                qty = lpnCount + otherCount;
                            }
                            else
                            {
                                // The other types count packs for each pack size, dividing each
                                // size's allocated total by that size.
                                qty = g.GroupBy(n => n.PACK_QTY).Sum(n => Convert.ToInt32(n.Sum(m => m.ALLOCATED_QTY) / n.Key));
                            }

                            wdto.TypeStatisticals.Add(new WavePickTypeStatisticalDTO
                            {
                                PickTaskType = type,
                                Count = qty,
                                PickedQty = g.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault(),
                            });

                            // Same lookup rule as for created tasks, but it multiplies the
                            // estimated count qty by the standard minutes.
                            if (Options.PickPersonNumber > 0 && isMinutes)
                            {
                                var standardWorking = StandardWorkings.FirstOrDefault(n => n.WSWH_STEP == StandardWorkingType.PK.OrdinalCode() && n.WSWH_TYPE == type);

                                if (standardWorking == null) { isMinutes = false; continue; }

                                var standardWorkDetail = StandardWorkingDetails.FirstOrDefault(n => n.WSWH_ID == standardWorking.WSWH_ID);

                                if (standardWorkDetail == null || standardWorkDetail.WORKING_HOURS.GetValueOrDefault() <= 0) { isMinutes = false; continue; }

                                minutes += qty * Convert.ToInt32(standardWorkDetail.WORKING_HOURS);
                            }
                        }
                    }
                }
                else
                {
                    //根据分配生成类型
                    if (stockupDetails.Count > 0)
                    {
                        //老的尝试发现补货作业无法利用已经分配详情整箱拆零统计整箱拆零，令超量信息不准确，其他都是准确的。
                        if (!stockupDetails.Any(n => string.IsNullOrEmpty(n.PACK_LEVEL)))
                        {
                            // Runs only when every stock-up line has a PACK_LEVEL. Otherwise
                            // TypeStatisticals stays empty and minutes stays 0 while isMinutes
                            // stays true.
                            foreach (var g in stockupDetails.GroupBy(n => n.PACK_LEVEL))
                            {
                                var type = ConvertPickWaveType(g.Key);

                                if (string.IsNullOrEmpty(type)) continue;

                                var qty = 0;

                                if (type == WavePickTaskMode.LPN.OrdinalCode())
                                {
                                    var lpnCount = g.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).Select(n => n.LPN_ID).Distinct().Count();
                                    // Counts use the quantity still to pick, STOCKUP_QTY minus
                                    // PICKED_QTY, while PickedQty below sums the full STOCKUP_QTY.
                                    var otherCount = g.Where(n => string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).GroupBy(n => n.PACK_QTY).Sum(n => Convert.ToInt32(n.Sum(m => m.STOCKUP_QTY - m.PICKED_QTY) / n.Key));
                                    qty = lpnCount + otherCount;
                                }
                                else
                                {
                                    qty = g.GroupBy(n => n.PACK_QTY).Sum(n => Convert.ToInt32(n.Sum(m => m.STOCKUP_QTY - m.PICKED_QTY) / n.Key));
                                }

                                wdto.TypeStatisticals.Add(new WavePickTypeStatisticalDTO
                                {
                                    PickTaskType = type,
                                    Count = qty,
                                    PickedQty = g.Sum(n => n.STOCKUP_QTY).GetValueOrDefault(),
                                });

                                if (Options.PickPersonNumber > 0 && isMinutes)
                                {
                                    var standardWorking = StandardWorkings.FirstOrDefault(n => n.WSWH_STEP == StandardWorkingType.PK.OrdinalCode() && n.WSWH_TYPE == type);

                                    if (standardWorking == null) { isMinutes = false; continue; }

                                    var standardWorkDetail = StandardWorkingDetails.FirstOrDefault(n => n.WSWH_ID == standardWorking.WSWH_ID);

                                    if (standardWorkDetail == null || standardWorkDetail.WORKING_HOURS.GetValueOrDefault() <= 0) { isMinutes = false; continue; }

                                    minutes += qty * Convert.ToInt32(standardWorkDetail.WORKING_HOURS);
                                }
                            }
                        }
                    }
                }
            }

            // isMinutes also stays true when PickPersonNumber isn't positive, because every lookup
            // is then skipped. In that case minutes is 0 when it is passed with PickPersonNumber
            // to ToCeiling.
            if (isMinutes)
            {
                wdto.WorkingMinutes = minutes.ToCeiling(Options.PickPersonNumber);
            }

            return wdto;
        }

        /// <summary>
        /// Maps pack levels "1", "3" and "4" to task types. Any other value, including null, gives
        /// null, and callers skip those groups.
        /// </summary>
        private string ConvertPickWaveType(string packLevel)
        {
            switch (packLevel)
            {
                case "1":return WavePickTaskMode.Box.OrdinalCode();
                case "3": return WavePickTaskMode.PACK.OrdinalCode();
                case "4": return WavePickTaskMode.LPN.OrdinalCode();
                default: return null;
            }
        }

        /// <summary>
        /// Builds the summary lines for the create-wave and wave-allocate steps. Any other function
        /// or step falls through to the base implementation. Null inputs and outputs are replaced
        /// with empty objects, so the counts show 0.
        /// </summary>
        protected override List<string> GenerateResults(FunctionName functionName, IBusinessFunctionStepDataCollect step)
        {
            if (functionName == FunctionName.CreateWave)
            {
                if (step.StepName == CreateWaveStep.GetCreateWaveData.Code())
                {
                    var input = step.Input as List<WaveTemplateRotationDTO>;
                    input = input ?? new List<WaveTemplateRotationDTO>();
                    var output = step.Output as List<WaveRenturn>;
                    output = output ?? new List<WaveRenturn>();
                    // The sort line lists each field with its direction. Only "DESC", in any
                    // letter case, counts as descending, and an empty sort list gets its own text
                    // instead of an empty join.
                    return new List<string>
                {
                   string.Format(C.R("筛选出满足波次查询条件的出库订单: {0};{1}"), output.Count, BuildStepDetailResult(step)),
                   string.Format(C.R("按波次排序条件排序出库订单: {0};"), input.Count == 0 ? C.R("未设置") : string.Join(", ", input.Select(n => $"{C.R(n.FIELD_NAME)}{("DESC".Equals(n.SORT_DIRECTION, StringComparison.OrdinalIgnoreCase) ? C.R("降序") : C.R("升序"))}"))),
                };
                }
                else if (step.StepName == CreateWaveStep.SplitWaveAndSaveWaveData.Code())
                {
                    var output = (step.Output as SplitAndCreateWaveOutputDTO)?.Waves?.Select(n => n.WaveId).ToList();
                    output = output ?? new List<string>();
                    return new List<string>
                {
                    string.Format(C.R("根据波次生成条件生成波次单: {0}个;"), output.Count),
                };
                }
            }
            else if (functionName == FunctionName.WaveAllocate)
            {
                if (step.StepName == WaveAllocateStep.SearchInv.Code())
                {
                    var input = step.Input as SearchInvInputDTO;
                    // The default input carries an empty rule-detail list, so Count works. RuleId
                    // keeps its default value.
                    input = input ?? new SearchInvInputDTO { RuleDetials = new List<allocate_rule_detail>() };
                    var output = step.Output as List<vinventory>;
                    output = output ?? new List<vinventory>();
                    return new List<string>
                {
                   string.Format(C.R("获取波次模板中分配规则: {0};规则明细: {1}"), input.RuleId, input.RuleDetials.Count),
                   string.Format(C.R("波次订单明细分组, 并获取可用库存:{0} {1}"), GetNewLine(), GenerateInvResults(step, output)),
                };
                }
                else if (step.StepName == WaveAllocateStep.SearchExceedInv.Code())
                {
                    var output = step.Output as SearchExceedInvOutputDTO;
                    output = output ?? new SearchExceedInvOutputDTO { SkuIds = new List<string>(), Invs = new List<vinventory>() };
                    return new List<string>
                    {
                       string.Format(C.R("执行超量备货货品: {0}个;"), output.SkuIds.Count),
                       string.Format(C.R("获取超量库存:{0} {1}"), GetNewLine(), GenerateInvResults(step, output.Invs)),
                    };
                }
                else if (step.StepName == WaveAllocateStep.AllocateInv.Code())
                {
                    var input = step.Input as AllocateInvInputDTO;
                    input = input ?? new AllocateInvInputDTO { DistributeInfos = new List<WaveOrderDistributeInfo>() };
                    var output = step.Output as List<ShippingPickDetailQueryDTO>;
                    output = output ?? new List<ShippingPickDetailQueryDTO>();
                    var list = new List<string>();
                    list.Add(string.Format(C.R("获取波次模板中分配方式: {0};"), input.Template.ALLOCATED_LEVEL));
                    // An empty DISTRIBUTE_RULE_ID is reported as the default rule, ordered by wave
                    // detail line. Otherwise the rule id itself is shown.
                    list.Add(string.Format(C.R("获取波次模板中分货规则: {0};"), string.IsNullOrEmpty(input.Template.DISTRIBUTE_RULE_ID) ? C.R("默认") + string.Format(C.R("({0})"), C.R("按波次明细行号")) : input.Template.DISTRIBUTE_RULE_ID));
                    // Prints this.waveId, so the text names whichever wave the calculation loop
                    // last set.
                    list.Add(string.Format(C.R("SKU: {0}, 订单量:{1}, 分配量:{2}, 波次单{3}剩余待分配量:{4};"), output.Select(n => n.SKU_ID).Distinct().Count(), input.DistributeInfos.Sum(n => n.ORDER_QTY), output.Sum(n => n.ALLOCATED_QTY), waveId, input.DistributeInfos.Sum(n => n.WAIT_DISTRIBUTE_QTY)));
                    return list;
                }
                else if (step.StepName == WaveAllocateStep.ExceedAllocateInv.Code())
                {
                    var input = step.Input as ExceedAllocateInvInputDTO;
                    input = input ?? new ExceedAllocateInvInputDTO { DistributeInfos = new List<WaveOrderDistributeInfo>() };
                    var output = step.Output as List<ShippingPickDetailQueryDTO>;
                    output = output ?? new List<ShippingPickDetailQueryDTO>();
                    var list = new List<string>();
                    list.Add(string.Format(C.R("获取波次模板中分配方式: {0};"), input.Template.ALLOCATED_LEVEL));
                    // The over-quantity step always reports a fixed rule based on the remaining
                    // quantity, not the template's distribution rule.
                    list.Add(string.Format(C.R("获取波次模板中分货规则: {0};"), C.R("内置") + string.Format(C.R("({0})"), C.R("按剩余量"))));
                    list.Add(string.Format(C.R("SKU: {0}, 订单量:{1}, 超量分配:{2}, 波次单{3}剩余待分配量:{4};"), output.Select(n => n.SKU_ID).Distinct().Count(), input.DistributeInfos.Sum(n => n.ORDER_QTY), output.Sum(n => n.ALLOCATED_QTY), waveId, input.DistributeInfos.Sum(n => n.WAIT_DISTRIBUTE_QTY)));
                    return list;
                }
                else if (step.StepName == WaveAllocateStep.TrigerReplenishment.Code())
                {
                    // Counts distinct SKUs among the replenishment requests, and the replenishment
                    // records the step produced.
                    var inputs = step.Input as List<ReplenishmentPreViewRequestDTO>;
                    inputs = inputs ?? new List<ReplenishmentPreViewRequestDTO>();
                    var outputs = step.Output as List<replenishment>;
                    outputs = outputs ?? new List<replenishment>();
                    return new List<string>
                {
                    string.Format(C.R("触发生成补货任务的Sku: {0}个;"),inputs.Select(n=>n.SkuRep.SKU_ID).Distinct().Count()),
                    string.Format(C.R("生成补货任务   :{0}条;"),outputs.Count),
                };
                }
            }

            // Steps not handled above still get the base class's summary lines.
            return base.GenerateResults(functionName, step);
        }

        /// <summary>
        /// Fills the inventory text template with the line separator, the inventory row count and
        /// the step's detail result.
        /// </summary>
        private string GenerateInvResults(IBusinessFunctionStepDataCollect step, List<vinventory> invs)
        {
            return string.Format("存储货位: {1};{2}{0}箱拣货位: {1};{2}{0}存储货位: {1};{2}{0}", GetNewLine(), invs.Count, BuildStepDetailResult(step));
        }

        /// <summary>
        /// Line separator inserted into the summary texts between a heading and its inventory
        /// details.
        /// </summary>
        protected string GetNewLine()
        {
            return "\n";
        }
    }
}
