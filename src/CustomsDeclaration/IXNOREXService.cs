/*
 * Handles manual picking of one SKU for one or several shipping orders, grouped pick lists with
 * suggested storage and piece locations, SKU lookup by scanned code, and small updates to
 * locations and order-detail UDFs. The pick methods follow one sequence: take a warehouse-scoped
 * lock, suspend the unit of work's commit, load order data into a CacheShippingOrderRelatedData,
 * and then either reallocate from chosen stock and pick, or pick the existing allocations. They
 * then commit once and refresh each wave they touched. The query side needs SetSearchParam to be
 * called first. GetPicks reads its zone and area lists, and GetMergeInfo and GetWaveInfo group the
 * rows, run named extensions and preload stock and SKU pack data before BuildPickInfo chooses
 * locations for each row.
 */
using AutoMapper;
using Quantum.Framework.WebApp.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO.Params;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.Ixnorex;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SystemParameter.StoragePlanParameter;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Cache.Interface;
using System.Data;
using Quantum.Framework;
using System.Linq.Expressions;
using Quantum.Applications.Const;
using Quantum.Applications.Service;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Applications.Const.Internals;
using Quantum.Applications.Processor;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.Utility;
using Quantum.Applications.Service.Utility;
using Quantum.Applications.Const.Inventory;
using FunctionStatusProxyService;
using SCM.WMS7.DTO.QueryParam.VPackDetail;

using Quantum.Framework.WebApp;
using SCM.WMS7.Model.Models.Mongo;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IXNOREXService : BaseService, IJZQService, IAppService
    {
        public Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> UnitOfWork
        {
            get
            {
                return _unitofWork;
            }
        }
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public IXNOREXService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
            // BaseInfoService is used by AddExtension. ISkuPackService is used by InitSkuInfo and
            // calculateStorageLoc. Both are resolved once here from the work context.
            this._baseInfoService = unity.Resolve<BaseInfoService>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
        }
        private WHConfigQueryDTO _whModel;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap = null;
        /// <summary>
        /// The wrap is resolved on first access and kept in _unitOfWorkWrap, which stays null until
        /// then.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        private BaseInfoService _baseInfoService;
        private Inbound.InboundFunction _inboundFunction;
        private OutboundInfoService _outboundInfoService;
        private InvInfoService _invInfoService;
        private IBaseDataServiceEx _baseDataEx;

        /// <summary>
        /// Returns the LOC codes of all locations in the given zones. A null or empty zone list
        /// returns an empty list without querying, so an empty filter means no locations rather
        /// than all of them.
        /// </summary>
        public List<string> GetLocationList(List<string> FilterZoneIDs)
        {
            if (FilterZoneIDs == null || FilterZoneIDs.Count == 0)
            {
                return new List<string>();
            }
            var locations = _repo.GetByQuery<Model.Models.location>(d => FilterZoneIDs.Contains(d.ZONE_ID));
            if (locations == null || locations.Count == 0)
            {
                return new List<string>();
            }
            return locations.Select(d => d.LOC).ToList();
        }

        /// <summary>
        /// Collects the RECEIVABLE_ID of every receivable with status New, reading 1000 rows per
        /// page and advancing CurrentPage until a page comes back empty. For example, 2,350
        /// matching rows are read in pages 1 to 3, followed by a fourth, empty read that ends the
        /// loop.
        /// </summary>
        private List<string> GetReceivableIds()
        {
            SearchParameters search = new SearchParameters();
            search.PageInfo.PageSize = 1000;
            search.QueryModel.Items.Add(new ConditionItem
            {
                Field = "STATUS",
                Method = QueryMethod.EqualTo,
                Value = CommonStatus.New
            });
            List<string> receivableIds = new List<string>();
            while (true)
            {
                var ids = _repo.GetByPage<billing_receivable>(search).Select(c => c.RECEIVABLE_ID).ToList();
                if (ids.Count == 0)
                {
                    break;
                }
                receivableIds.AddRange(ids);
                search.PageInfo.CurrentPage++;
            }
            return receivableIds;
        }

        /// <summary>
        /// Stops the pick with a BusinessException when the generated pick data is empty. This runs
        /// after the pick lock is taken but before the manual-processing counter is incremented.
        /// </summary>
        private void CheckHasPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            if (!picks.Any())
            {
                throw new BusinessException("没有需要拣货的分配数据");
            }
        }

        /// <summary>
        /// Manually picks one SKU on one order, and pickQty must have a value because pickQty.Value
        /// is read. When isSavePickInfo is false, the allocations behind the selected picks are
        /// cancelled, reallocated from the stock that invFilter selects, and then picked. When it
        /// is true, the selected existing pick details are picked as they are. pickFilter only
        /// narrows the pick-view rows and is then replaced by a PICK_ID list.
        /// </summary>
        public void PickBySku(string orderId, string skuId, decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo, QueryModel invFilter, ShippingOrderOptions orderOptions = null)
        {
            // 准备数据服务
            var relatedDataService = _unity.Resolve<CacheShippingOrderRelatedData>();
            // The lock key includes both the order and the SKU, and the warehouse id must be set
            // before Lock() is called.
            using (QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", orderId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuId: skuId))
            {
                // 上全局锁
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // Commit is suspended so that the cancel, allocation and pick steps below are
                // saved together at the single AppServiceCommon.Commit.
                quantumLockManager.Lock();
                // 挂起订单批量提交
                UnitOfWorkWrap.ProhibitCommit();
                // 加载订单数据
                relatedDataService.Register(orderId);
                _unity.Resolve<PickAppService>();
                // 分配
                AllocationProcessor allocProcess = _unity.Resolve<AllocationProcessor>();
                // 拣货
                PickProcessor pickProcess = _unity.Resolve<PickProcessor>();
                // 生成拣货数据
                DefaultPickGenerateDataProcess pickGenerateData = _unity.Resolve<DefaultPickGenerateDataProcess>();
                // 使用定制后的拣货信息生成拣货数据
                var pickInfos = _repo.GetQueryableByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == orderId && n.SKU_ID == skuId);
                // pickFilter is applied to a query that has not yet run, so it narrows the view
                // rows in the database. Only the resulting PICK_IDs reach the generator.
                if (pickFilter != null)
                {
                    pickInfos = pickInfos.Where(pickFilter);
                }
                var pickIds = pickInfos.Select(n => n.PICK_ID).ToArray();

                // The caller's filter is rebuilt as a PICK_ID "contained in" condition, because
                // the generator selects pick details rather than view rows.
                pickFilter = new QueryModel();
                pickFilter.Items.Add(new ConditionItem("PICK_ID", QueryMethod.InclusiveContainedIn, pickIds));
                pickGenerateData.Init(orderId, skuId, pickQty.Value, pickFilter);
                var pickData = pickGenerateData.GetProcessData();
                CheckHasPicks(pickData);
                // 获取需要生成分配明细的orderLineIds
                var orderLineIds = pickData.Select(p => p.Key.ORDER_LINE_ID).Distinct().ToList();
                // Increments a warehouse-scoped atomic cache counter for manual processing of this
                // order. The counter is held by this using block while the allocation and pick
                // steps run.
                using (QuantumAtomicCacheManagerProxy lockTask = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", orderId))
                {
                    lockTask.SetWhId(CommonMethod.GetWhGid(_unity));
                    lockTask.Init(orderId);
                    lockTask.Increment();
                    // 初始化related数据 为了获取AllocationProccess可以处理的orderdetail
                    var details = new List<shipping_order_detail>();
                    // Cancelled and closed lines are excluded from the fill. If every picked line
                    // is cancelled or closed, details stays empty and the check below throws.
                    int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    relatedDataService.Fill(
                        new List<string>() { orderId },
                        new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(),
                        details,
                        detailFilter: n => orderLineIds.Contains(n.LINE_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC)
                        );
                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }
                    // 构建分配和拣货的处理配置项
                    var execOptions = orderOptions ?? InitOptions();
                    execOptions.IsExecuteDetailTimestamp = false;
                    execOptions.ProhibitUpdateOrder = false;
                    InitProcess(pickProcess, execOptions);
                    // 注册对象到数据服务对象
                    relatedDataService.Register(orderId, n=> orderLineIds.Contains(n.LINE_ID));
                    // 执行分配处理
                    var ownerId = relatedDataService.GetOrder().OWNER_ID;
                    if (!isSavePickInfo)
                    {
                        InitProcess(allocProcess, execOptions);
                        allocProcess.SetRelatedData(relatedDataService);
                        allocProcess.SetProcessData(pickData);
                        // 执行取消分配
                        allocProcess.Cancel(orderId);
                        // 根据拣货任务生成分配的模板数据
                        var vinvs = GetAssignVinventory(ownerId, skuId, invFilter, isSavePickInfo);
                        allocProcess.SetProcessData(allocProcess.GenerateShippingPickDetails(details, vinvs, pickQty.Value, false));
                        allocProcess.Exceute(orderId);
                        pickProcess.SetRelatedData(relatedDataService);
                        // The pick step consumes the details that the allocation has just created,
                        // not the original pick data.
                        pickProcess.SetProcessData(allocProcess.PickDetails);
                        pickProcess.Exceute(orderId);
                    }
                    else
                    {
                        pickProcess.SetRelatedData(relatedDataService);
                        // With saved pick info, no cancellation or allocation happens, and the
                        // generated pick data is picked directly.
                        pickProcess.SetProcessData(pickData);
                        pickProcess.Exceute(orderId);
                    }
                    // This is the single commit point for everything this order's processors
                    // changed.
                    AppServiceCommon.Commit(this);
                }
                // 更新波次
                UpdateWave(pickProcess.Order?.WAVE_ID);
            }
        }

        /// <summary>
        /// Prepares a processor to run inside the caller's transaction. Auto-commit is disabled so
        /// that AppServiceCommon.Commit writes its changes, and the processor receives related
        /// data, the shared options and the newer order-update path. The pick methods call
        /// SetRelatedData again afterwards with their own resolved instance.
        /// </summary>
        private void InitProcess(OutboundFlowAbstratorProcessor processor, ShippingOrderOptions options)
        {
            var cacheOrderData = _unity.Resolve<CacheShippingOrderRelatedData>();
            processor.DisabledAutoCommit();
            processor.SetRelatedData(cacheOrderData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }

        /// <summary>
        /// These are the default options used when the caller passes none. The pick methods then
        /// override IsExecuteDetailTimestamp and ProhibitUpdateOrder, so only the other three
        /// values stay as set here.
        /// </summary>
        private ShippingOrderOptions InitOptions()
        {
            return new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
                ProhibitUpdateOrder = true,
                IsExecuteDetailTimestamp = true,
                IsAutoCalcHasStockup = true,
                IsNoUsingSqlUpdatePick = true
            };
        }

        /// <summary>
        /// Performs the same manual pick as PickBySku for one SKU across several orders. Every
        /// order is locked before any work starts, and pick data for all orders is generated up
        /// front. Stock is read once for one owner. Each order is then either cancelled,
        /// reallocated and picked, or picked as saved, and everything commits together before each
        /// distinct wave is refreshed. pickQty is passed to the generator as it is, without reading
        /// .Value.
        /// </summary>
        public void MuliOrderManualPick(List<string> shippingOrderIds, string skuId,
            decimal? pickQty, QueryModel pickFilter, bool isSavePickInfo,
            QueryModel invFilter, ShippingOrderOptions orderOptions = null)
        {
            var relatedDataService = _unity.Resolve<CacheShippingOrderRelatedData>();
            // The manager is created without an order key, because each order's key is set by Init
            // in the loop below.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", null, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // 设置仓库
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // 先执行加锁避免重复处理
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    // One manager is re-initialised for each order, with the SKU in the key and
                    // NoWait, and locked in list order before any pick data is read.
                    quantumLockManager.Init(shippingOrderId, skuId: skuId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait);
                    quantumLockManager.Lock();
                }
                //先缓存拣货配置
                Dictionary<string, Dictionary<shipping_pick_detail, decimal>> mulOrderPickData = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
                AllocationProcessor allocProcess = _unity.Resolve<AllocationProcessor>();       // 分配器
                PickProcessor pickProcess = _unity.Resolve<PickProcessor>();                    // 拣货执行器
                MuliOrderPickGenerateDataProcess pickGenerateData = _unity.Resolve<MuliOrderPickGenerateDataProcess>(); // 生成拣货数据器
                // 从自定义拣货视图查拣货任务行
                var pickInfos = _repo.GetQueryableByQuery<v_shipping_pick_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
                if (pickFilter != null)
                {
                    pickInfos = pickInfos.Where(pickFilter);
                }
                var pickIds = pickInfos.Select(n => n.PICK_ID).ToArray();
                pickFilter = new QueryModel();
                pickFilter.Items.Add(new ConditionItem("PICK_ID", QueryMethod.InclusiveContainedIn, pickIds));
                pickGenerateData.Init(shippingOrderIds, skuId, pickQty, pickFilter);
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    // 生成初步拣货数据
                    mulOrderPickData.Add(shippingOrderId, pickGenerateData.GetProcessData(shippingOrderId));
                }
                // 构建分配和拣货的处理配置项
                var execOptions = orderOptions ?? InitOptions();
                execOptions.IsExecuteDetailTimestamp = false;
                execOptions.ProhibitUpdateOrder = false;
                InitProcess(pickProcess, execOptions);

                // 挂起订单批量提交
                UnitOfWorkWrap.ProhibitCommit();
                var waveIds = new List<string>();
                var waveId = string.Empty;
                // The owner is taken from the first pick row of the first order with pick data and
                // used for all orders. If no order has pick data, First() throws
                // InvalidOperationException.
                var owner = mulOrderPickData.Values.First(n => n.Any()).Keys.First().OWNER_ID;
                // Stock is loaded once for that owner and SKU and shared by all orders. Each
                // allocation call receives a new list of the same rows through vinvs.ToList().
                var vinvs = GetAssignVinventory(owner, skuId, invFilter, isSavePickInfo);
                int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                // The details of all orders, excluding cancelled and closed lines, are filled once
                // before the loop. Register then narrows them per order.
                relatedDataService.Fill(
                    shippingOrderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(),
                    new List<shipping_order_detail>(),
                    detailFilter: n => !invalidStatus.Contains(n.ORDER_STATUS_SC)
                    );
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    // Every id was added to mulOrderPickData above, so the lookup always finds the
                    // order's entry, even when that entry is empty.
                    mulOrderPickData.TryGetValue(shippingOrderId, out var pickData);
                    if (pickData.Any())
                    {
                        var orderLineIds = pickData.Select(p => p.Key.ORDER_LINE_ID).Distinct().ToList();
                        using (QuantumAtomicCacheManagerProxy lockTask = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                        {
                            lockTask.SetWhId(CommonMethod.GetWhGid(_unity));
                            lockTask.Init(shippingOrderId);
                            lockTask.Increment();
                            // Narrows the registered data to this order's picked lines.
                            // GetDetails() is then passed as the details to allocate over.
                            relatedDataService.Register(shippingOrderId, n => orderLineIds.Contains(n.LINE_ID));
                            if (!isSavePickInfo)
                            {
                                InitProcess(allocProcess, execOptions);
                                allocProcess.SetRelatedData(relatedDataService);
                                allocProcess.SetProcessData(pickData);
                                allocProcess.Cancel(shippingOrderId);
                                // 根据拣货任务生成分配的模板数据
                                allocProcess.SetProcessData(allocProcess.GenerateShippingPickDetails(relatedDataService.GetDetails(), vinvs.ToList(), pickData.Sum(n => n.Value), true));
                                allocProcess.Exceute(shippingOrderId);
                                pickProcess.SetRelatedData(relatedDataService);
                                pickProcess.SetProcessData(allocProcess.PickDetails);
                                pickProcess.Exceute(shippingOrderId);
                            }
                            else
                            {
                                pickProcess.SetRelatedData(relatedDataService);
                                pickProcess.SetProcessData(pickData);
                                pickProcess.Exceute(shippingOrderId);
                            }
                            // Collects distinct, non-empty wave ids. For example, orders in waves
                            // W1, W1 and W2 give [W1, W2], and each of those waves is refreshed
                            // once after the commit.
                            waveId = pickProcess.Order?.WAVE_ID;
                            if (!string.IsNullOrEmpty(waveId) && !waveIds.Contains(waveId))
                            {
                                waveIds.Add(waveId);
                            }
                        }
                    }
                }
                // 批量提交
                AppServiceCommon.Commit(this);
                foreach (var id in waveIds)
                {
                    UpdateWave(id);
                }
            }
        }

        private List<string> _areaIds;
        private List<string> _rows;
        private List<string> _zoneIds;
        private string _extension;

        /// <summary>
        /// Must be called before GetMergeInfo or GetWaveInfo. GetPicks reads _zoneIds and _areaIds,
        /// and AddExtension reads _extension.
        /// </summary>
        public void SetSearchParam(List<string> areaIds, List<string> rows, List<string> zoneIds, string extension)
        {
            _areaIds = areaIds;
            _rows = rows;
            _zoneIds = zoneIds;
            _extension = extension;
        }

        #region 查询拣货信息
        private List<vinventory_std> invs = null;
        /// <summary>
        /// Filled by InitSkuInfo and read by calculateStorageLoc to look up the SKU's PACK_ID.
        /// </summary>
        private CacheOwnerInfo cacheOwnerInfo = null;
        private string defaultOwnerId;
        private readonly Quantum.FrameWorkCore.Cache.Interface.ICache cache;
        /// <summary>
        /// Resolved in the constructor. InitSkuInfo registers the pack ids with it, and
        /// calculateStorageLoc then calls Init for each SKU.
        /// </summary>
        private ISkuPackService skuPackService;

        /// <summary>
        /// Reads one page of pick-view rows and sums the five quantity columns per owner, SKU,
        /// location and external lot. It then runs the named extensions and attaches a storage
        /// location and a piece location to each group.
        /// </summary>
        public List<PickInfoWithLocInfo> GetMergeInfo(SearchParameters Search)
        {
            var pickInfo = GetPicks(Search);
            var groups = new List<string>() { "OWNER_ID", "SKU_ID", "LOC", "EXTERNAL_LOT" };
            var computes = new List<string>() { "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" };
            var others = new List<string>()
            {
                "PICK_ID", "SHIPPING_ORDER_ID", "CASE_ID"
            };
            var others1 = new List<string>()
            {
                "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "PACK_ID", "PACK_QTY",
                "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "PK_LOGICAL_LOC", "VENDOR_ID", "VENDOR_NAME"
            };
            // Removes the grouping columns from the descriptive columns. OWNER_ID, SKU_ID and LOC
            // drop out, while SKU_OWNER_ID, SKU_NAME, UOM_ID and the rest remain.
            var others2 = others1.Except(groups).ToList();
            var dm = new Common.DynamicMultiGroup<v_shipping_pick_list, WavePickDetailSumQueryDTO>(groups, others2, computes, others);
            var result = dm.GroupTo(pickInfo);
            AddExtension<WavePickDetailSumQueryDTO>(_extension, result);
            // PreData must run before BuildPickInfo, because BuildPickInfo reads the _vinentories,
            // cacheOwnerInfo and skuPackService data that PreData loads.
            PreData(result);
            return BuildPickInfo(result);
        }

        /// <summary>
        /// Loads the available stock in StorageLoc-usage locations, plus SKU and pack data, for the
        /// grouped rows' owners and SKUs. skuInfo maps each owner to its SKU ids without Distinct.
        /// For example, rows (O1,S1), (O1,S2), (O2,S1) give O1→[S1,S2] and O2→[S1].
        /// </summary>
        private void PreData(List<WavePickDetailSumQueryDTO> tempPickInfo)
        {
            var skuids = tempPickInfo.Select(n => n.SKU_ID).Distinct().ToList();
            var ownerIds = tempPickInfo.Select(n => n.OWNER_ID).Distinct().ToList();
            var skuInfo = tempPickInfo.GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList().Select(p => p.SKU_ID).ToArray());
            BuildInv(ownerIds, skuids, "StorageLoc");
            InitSkuInfo(skuInfo);
        }

        private Dictionary<receipt_detail_history, Dictionary<vinventory, decimal>> _dicWriteOfffData;

        /// <summary>
        /// Adds each owner's SKUs to cacheOwnerInfo, collects their pack ids, and registers all of
        /// them with skuPackService in one call. The ids are distinct within each owner but may
        /// repeat across owners.
        /// </summary>
        private void InitSkuInfo(Dictionary<string, string[]> skuInfo)
        {
            var skuPacks = new List<string>();
            foreach (var item in skuInfo)
            {
                cacheOwnerInfo.AddSkus(item.Key, item.Value);

                skuPacks.AddRange(cacheOwnerInfo.GetSkus(item.Key, item.Value).Select(n => n.PACK_ID).Distinct().ToList());
            }
            skuPackService.Register2(skuPacks);
        }

        /// <summary>
        /// Pages by wave rather than by pick row. It reads up to 100 times the page size of pick
        /// rows from page 1, takes the requested page of waves found among them, and keeps only
        /// those waves' picks. For example, page size 20 and page 3 read 2,000 rows, skip 40 waves
        /// and take 20. Search.PageInfo is left changed afterwards.
        /// </summary>
        public List<WavePickInfo> GetWaveInfo(SearchParameters Search)
        {
            var waveData = new List<WavePickInfo>();
            int first = Search.PageInfo.PageSize;
            var page = Search.PageInfo.CurrentPage;
            Search.PageInfo.PageSize *= 100;
            Search.PageInfo.CurrentPage = 1;
            var pickInfo = GetPicks(Search);
            var waveIds = pickInfo.Select(n => n.WAVE_ID).Distinct().ToList();
            // Only waves that appear in the enlarged first page of pick rows can be returned.
            var waveInfo = _repo.GetQueryableByQuery<wave>(n => waveIds.Contains(n.WAVE_ID)).Skip(first * (page - 1)).Take(first).ToList();
            waveIds = waveInfo.Select(n => n.WAVE_ID).ToList();
            pickInfo = pickInfo.Where(n => waveIds.Contains(n.WAVE_ID)).ToList();
            // WAVE_ID is added to the grouping keys so that no group ever spans two waves.
            var groups = new List<string>() { "OWNER_ID", "SKU_ID", "LOC", "EXTERNAL_LOT", "WAVE_ID" };

            var computes = new List<string>() { "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" };
            var others = new List<string>()
            {
                "PICK_ID", "SHIPPING_ORDER_ID", "CASE_ID"
            };
            var others1 = new List<string>()
            {
                "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "PACK_ID", "PACK_QTY",
                "LOT", "KEY_LOT", "LPN_ID", "CASE_ID", "PK_LOGICAL_LOC", "VENDOR_ID", "VENDOR_NAME"
            };
            var others2 = others1.Except(groups).ToList();
            var dm = new Common.DynamicMultiGroup<v_shipping_pick_list, WavePickDetailSumQueryDTO>(groups, others2, computes, others);
            var result = dm.GroupTo(pickInfo);
            AddExtension<WavePickDetailSumQueryDTO>(_extension, result);
            PreData(result);
            foreach (var item in waveInfo)
            {
                waveData.Add(new WavePickInfo()
                {
                    waveInfo = Mapper.Map<wave, WaveQueryDTO>(item, new WaveQueryDTO()),
                    pickInfo = BuildPickInfo(result.Where(n => n.WAVE_ID == item.WAVE_ID).ToList())
                });
            }
            // Status descriptions come from the active WaveStatus system codes. A status code with
            // no match leaves WAVE_STATUS_SC_DESC null.
            var status = _repo.GetByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "WaveStatus" && n.IS_ACTIVE == "Y");
            foreach (var item in waveData)
            {
                item.waveInfo.WAVE_STATUS_SC_DESC = status.FirstOrDefault(n => n.SYS_CODE == item.waveInfo.WAVE_STATUS_SC)?.SYS_CODE_DESCR_CH;
                // The wave totals are the sums of the picked and allocated quantities of its
                // groups.
                item.WavePickedQty = item.pickInfo.Sum(n => n.pickDetail.PICKED_QTY);
                item.WaveAllocatedQty = item.pickInfo.Sum(n => n.pickDetail.ALLOCATED_QTY);
            }
            return waveData;
        }

        /// <summary>
        /// Replaced on each BuildInv call and read by calculateStorageLoc.
        /// </summary>
        private List<vinv_lot_loc_lpn_case> _vinentories = null;
        /// <summary>
        /// Suggests a storage location for one grouped row from the stock loaded by BuildInv. The
        /// lowest EXTERNAL_LOT for the owner and SKU is used first. If that lot sits in a single
        /// stock row, that row's location is returned. Otherwise the location with the smallest
        /// fill ratio is returned. The result is empty when no such stock exists.
        /// </summary>
        private string calculateStorageLoc(WavePickDetailSumQueryDTO pickinfo)
        {
            var invs = _vinentories.Where(n => n.OWNER_ID == pickinfo.OWNER_ID && n.SKU_ID == pickinfo.SKU_ID).OrderBy(n => n.EXTERNAL_LOT).ToList();
            if (invs == null || !invs.Any())
            {
                return string.Empty;
            }
            // 先按先进先出
            var firstInv = invs.First();
            // 是否只有一个库位
            var invForLot = invs.Where(n => n.EXTERNAL_LOT == firstInv.EXTERNAL_LOT).ToList();
            // This counts stock rows, not locations. One location holding the lot in two rows
            // therefore still goes through the comparison below.
            if (invForLot.Count == 1)
            {
                return firstInv.LOC;
            }

            // The SKU's pack must be initialised before CasePack and GetPackDetailData are read.
            var packId = cacheOwnerInfo.GetSku(pickinfo.OWNER_ID, pickinfo.SKU_ID).PACK_ID;
            skuPackService.Init(packId);

            decimal min = decimal.MaxValue;
            var locIds = invForLot.Select(n => n.LOC).Distinct().ToList();
            var locs = _repo.GetQueryableByQuery<location>(n => locIds.Contains(n.LOC)).ToList();
            string MultipleInv_rackedLoc = string.Empty;
            foreach (var item in invForLot.GroupBy(n => n.LOC))
            {
                var loc = locs.FirstOrDefault(n => n.LOC == item.Key);
                if (loc == null)
                {
                    // Stock in a LOC that has no location row is skipped. If every LOC is skipped,
                    // the result is empty.
                    continue;
                }
                var caseDetail = skuPackService.GetPackDetailData("4");
                // The ratio is (available qty ÷ (case PACK_QTY × TI × HI)) ÷ MAX_LPN_QTY. For
                // example, 240 units with case 12, TI 5 and HI 2 give 2 pallets, and MAX_LPN_QTY 4
                // gives 0.5. The lowest ratio wins, and on a tie the first location keeps it.
                var loc_lefttInvCount = CommonMethod.GetDecDivide(
                    CommonMethod.GetDecDivide(item.Sum(n => n.AVAILABLE_QTY),
                        CommonMethod.GetDecMultiply(skuPackService.CasePack?.PACK_QTY, caseDetail?.PALLET_TI, caseDetail?.PALLET_HI)),
                    loc.MAX_LPN_QTY
                    );
                // 库位可以摆放箱数越多,优先级越高
                if (loc_lefttInvCount < min)
                {
                    min = loc_lefttInvCount;
                    MultipleInv_rackedLoc = item.Key;
                }
            }
            return MultipleInv_rackedLoc;
        }

        private string calculatePieceLoc(WavePickDetailSumQueryDTO pickinfo)
        {
            // The piece location is looked up under SKU_OWNER_ID, not OWNER_ID.
            return GetSkuCasePieceLoc(pickinfo.SKU_ID, pickinfo.SKU_OWNER_ID, pickinfo.LOC);
        }

        /// <summary>
        /// Runs the DTO extensions named in SetSearchParam over the grouped rows (as PELRIRELService does).
        /// </summary>
        private void AddExtension<T>(string extension, List<T> data)
        {
            if (!string.IsNullOrEmpty(extension))
            {
                foreach (var soe in _baseInfoService.GetExtensionFactory().CreateInstance<T>(extension))
                {
                    soe.Extend(_repo, data);
                }
            }
        }

        /// <summary>
        /// Loads the available stock of these owners' SKUs held in locations of the given usage,
        /// which calculateStorageLoc chooses from.
        /// </summary>
        private void BuildInv(List<string> ownerIds, List<string> skuIds, string locUsage)
        {
            // Loads every LOC with that usage into memory. The stock is then filtered by that
            // list, by the owners and SKUs, and by AVAILABLE_QTY above zero.
            var locIds = _repo.GetQueryableByQuery<location>(n => n.LOC_USAGE_SC == locUsage).Select(n => n.LOC).ToList();
            _vinentories = _repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0 && locIds.Contains(n.LOC)).ToList();
        }

        /// <summary>
        /// The owner's stock of the SKU that the caller's inventory filter selects, to allocate the
        /// manual pick from; with saved pick info the stock is already allocated, so it need not be available.
        /// </summary>
        private List<vinventory> GetAssignVinventory(string ownerId, string skuId, QueryModel invFilter, bool isSavePickInfo)
        {
            // When isSavePickInfo is true, the positive-quantity condition is dropped. The
            // optional invFilter is added before the query runs.
            var query = _repo.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId && (isSavePickInfo || n.AVAILABLE_QTY > 0));
            if (invFilter != null)
            {
                query = query.Where(invFilter);
            }
            return query.ToList();
        }

        /// <summary>
        /// The SKU's piece pick face: the location of its active replenishment settings towards a
        /// CasePieceLoc/PieceLoc usage, the given location first when it is one of them; empty when none.
        /// </summary>
        public string GetSkuCasePieceLoc(string skuId, string ownerId, string locId)
        {
            var usages = new[] { SkuReplenishmentToLocUsage.CasePieceLoc, SkuReplenishmentToLocUsage.PieceLoc };
            var locs = _repo.GetQueryableByQuery<sku_replenishment>(n => n.SKU_ID == skuId && n.OWNER_ID == ownerId && n.IS_ACTIVE == "Y" && usages.Contains(n.TO_LOC_USAGE))
                .OrderBy(n => n.SEQ_NO).Select(n => n.LOC).ToList();
            // For example, with active settings ordered L7 then L2, a locId of L2 returns L2, a
            // locId of L9 returns L7, and no settings at all returns an empty string.
            return locs.Contains(locId) ? locId : locs.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Builds one output row per group. calculateStorageLoc may run a location query for each
        /// row whose first lot spans several stock rows.
        /// </summary>
        private List<PickInfoWithLocInfo> BuildPickInfo(List<WavePickDetailSumQueryDTO> pickInfo)
        {
            var pickInfos = new List<PickInfoWithLocInfo>();
            pickInfo.ForEach(n =>
            {
                pickInfos.Add(new PickInfoWithLocInfo() { pickDetail = n, storageLoc = calculateStorageLoc(n), pieceLoc = calculatePieceLoc(n) });
            });
            return pickInfos;
        }

        /// <summary>
        /// Adds the zone conditions to the caller's own QueryModel. Zones from SetSearchParam and
        /// the zones of the chosen areas become two separate ZONE_ID conditions.
        /// </summary>
        private List<v_shipping_pick_list> GetPicks(SearchParameters search)
        {
            if (!_zoneIds.IsEmpty())
            {
                search.QueryModel.Items.Add(new ConditionItem("ZONE_ID", QueryMethod.InclusiveContainedIn, _zoneIds.ToArray()));
            }
            var areaZoneIds = new List<string>();
            if (!_areaIds.IsEmpty())
            {
                areaZoneIds = _repo.GetQueryableByQuery<area_detail>(n => _areaIds.Contains(n.AREA_ID)).Select(n => n.ZONE_ID).Distinct().ToList();
            }
            if (!areaZoneIds.IsEmpty())
            {
                search.QueryModel.Items.Add(new ConditionItem("ZONE_ID", QueryMethod.InclusiveContainedIn, areaZoneIds.ToArray()));
            }
            var pickInfo = _repo.GetByPage<v_shipping_pick_list>(search, "", true).ToList();
            return pickInfo;
        }
        #endregion

        #region 入库相关
        /// <summary>
        /// Increments a count kept as text in the location's LOCATION_UDF1, stores receiptId in
        /// LOCATION_UDF2, and commits. A null or non-numeric UDF1 counts as 0, while "3" becomes
        /// "4".
        /// </summary>
        public void AddLocationLpnCount(string loc, string receiptId)
        {
            var location = _repo.GetByID<location>(loc);
            decimal.TryParse(location.LOCATION_UDF1, out decimal ret);
            location.LOCATION_UDF1 = (ret + decimal.One).ToString();
            location.LOCATION_UDF2 = receiptId;
            _unitOfWorkWrap.Commit();
        }
        #endregion

        /// <summary>
        /// Resolves a scanned code to one SKU without knowing the owner. A barcode match must point
        /// to a single owner and a single SKU, or a BusinessException is thrown. With no barcode
        /// match, the code itself is used as the SKU id. The method returns null when no v_sku_list
        /// row exists and throws when more than one exists.
        /// </summary>
        public VSkuListQueryDTO SearchSkuInfoNoOwnerId(string skuid, string isgetlottemplate, string isgetpacldetail)
        {
            //条码记录数
            var skuBarcode = _repo.GetQueryableByQuery<sku_barcode_list>(n => n.BARCODE == skuid).ToList();
            var releaSkuId = string.Empty;
            if (skuBarcode != null && skuBarcode.Any())
            {
                if (skuBarcode.Select(n => n.OWNER_ID).Distinct().ToList().Count() > 1)
                {
                    throw new BusinessException(skuid + ",存在多货主");
                }
                var skuIds = skuBarcode.Select(n => n.SKU_ID).Distinct().ToList();
                if (skuIds.Count() > 1)
                {
                    throw new BusinessException(skuid + ",存在多货品");
                }
                releaSkuId = skuIds.First();
            }
            releaSkuId = string.IsNullOrEmpty(releaSkuId) ? skuid : releaSkuId;
            var queryList = _repo.GetByQuery<v_sku_list>(s => releaSkuId == s.SKU_ID);
            if (queryList == null || !queryList.Any()) { return null; }

            if (queryList.Count > 1)
            {
                throw new BusinessException(skuid + ",存在多货品");
            }

            var skudto = new VSkuListQueryDTO();
            WmsAutoMapper.Mapper.Map(queryList[0], skudto);

            skudto = skudto.ToConvertValue<VSkuListQueryDTO>();
            if ("Y" == isgetlottemplate)
            {
                // The lot template fields are returned in LOT_ATTR_SEQNO order, without
                // RECEIPT_ID, RECEIPT_LINE_ID and SKU_PACK.
                var lotTemplateDetailList = _repo.GetByQuery<lot_template_detail>(s => s.LOT_TEMPLATE_ID == skudto.LOT_TEMPLATE_ID)
                    .FindAll(s => s.LOT_ATTR_FIELD != "RECEIPT_ID" && s.LOT_ATTR_FIELD != "RECEIPT_LINE_ID" && s.LOT_ATTR_FIELD != "SKU_PACK").OrderBy(n => n.LOT_ATTR_SEQNO).ToList();
                var lotTemplateDetailListQueryDTO = new List<LotTemplateDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map(lotTemplateDetailList, lotTemplateDetailListQueryDTO);
                skudto.LotTemplateDetailList = lotTemplateDetailListQueryDTO;
            }
            if ("Y" == isgetpacldetail)
            {
                string packid = skudto.PACK_ID;
                var pack = _repo.GetByID<pack>(packid);
                var packDetails = _repo.GetByQuery<pack_detail>(s => s.PACK_ID == skudto.PACK_ID);
                var pag_det_list = new List<PackDetailQueryDTO>();
                WmsAutoMapper.Mapper.Map(packDetails, pag_det_list);
                foreach (var item in pag_det_list)
                {
                    item.PACK_NAME = pack.PACK_NAME;
                    // A level-4 pack detail whose PACK_QTY is zero takes the SKU row's PALLET_QTY
                    // when that is positive, and its UOM_ID is replaced as well.
                    if (item.PACK_LEVEL == "4")
                    {
                        if (item.PACK_QTY == 0)
                        {
                            if (queryList[0].PALLET_QTY > 0)
                            {
                                item.PACK_QTY = queryList[0].PALLET_QTY;
                                item.UOM_ID = C.R("PALLET_QTY");
                            }
                        }
                    }
                }
                skudto.PackDetailList = pag_det_list;
            }
            return skudto;
        }

        /// <summary>
        /// For each UDF row of the order, writes the matching line's level-3 pack UOM to SOD_UDF27
        /// and the line's ORDER_QTY in those packs, rounded up, to SOD_UDF28. A missing or zero
        /// pack quantity counts as 1. For example, ORDER_QTY 25 with PACK_QTY 12 gives 3.
        /// </summary>
        public void UpdateShippingOrderDetailUdf(string shippingOrderId)
        {
            var shippingDetails = _repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true,true);
            var shippingDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            var packIds = shippingDetails.Select(n => n.PACK_ID).Distinct().ToList();
            var caseDetails = _repo.GetQueryableByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID) && n.PACK_LEVEL == "3").ToList();
            shipping_order_detail detail = null;
            foreach (var detailUdf in shippingDetailUdfs)
            {
                detail = shippingDetails.FirstOrDefault(n => n.LINE_ID == detailUdf.LINE_ID);
                var caseDetailOne = caseDetails.FirstOrDefault(n => n.PACK_ID == detail?.PACK_ID);
                var caseQty = caseDetailOne?.PACK_QTY ?? 1;
                caseQty = caseQty == 0 ? 1 : caseQty;
                detailUdf.SOD_UDF27 = caseDetailOne?.UOM_ID;
                detailUdf.SOD_UDF28 = System.Math.Ceiling(CommonMethod.GetDecDivide(detail.ORDER_QTY, caseQty)).ToString();
            }
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 更新波次汇总及状态, under the wave's UpdateWave lock (as the shipping order app service does).
        /// </summary>
        private void UpdateWave(string waveId)
        {
            // A null or empty wave id is ignored. Otherwise a NoWait lock is taken on the wave,
            // with the warehouse set before Lock(), and held while the status is recomputed.
            if (string.IsNullOrEmpty(waveId)) return;
            using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateWave", waveId,
                null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockProxy.Lock();
                _unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(_unity), _unity, true);
            }
        }
    }
}
