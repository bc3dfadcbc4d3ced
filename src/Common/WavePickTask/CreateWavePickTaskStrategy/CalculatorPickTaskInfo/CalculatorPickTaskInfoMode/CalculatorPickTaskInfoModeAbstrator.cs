/*
 * Base class for one allocation mode of wave pick-task calculation. It matches inventory rows to
 * open waiting lines and records the allocations on them. A caller sets Orders and calls
 * SetRelatedData, SetProcessData and SetInvs, then calls Calculator(). That call filters and sorts
 * the inventory through the subclass hooks and feeds each row to the abstract Calculator(inv)
 * until every remaining line has a zero SUPLURE_QTY. Subclasses record allocations through the
 * Add*PickTaskToWaitList helpers. Each helper adds a WavePickTaskInfo to a line, raises its
 * TASKED_QTY, lowers the row's AVAILABLE_QTY and drops the line from waitList once it is exactly
 * filled.
 */
using Autofac.Core;
using Dapper;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Configuration;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Views;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Api;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Pick;
using SCM.WMS7.Service.Common.Platform.PlatformServiceAdapter;
using SCM.WMS7.Service.Common.WeiXin;
using SCM.WMS7.Service.Common.Wms.SuleRule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IPda;
using SCM.WMS7.Service.IService.ITransferTask;
using SCM.WMS7.Service.IService.IWeb;
using SCM.WMS7.Service.Services;
using SCM.WMS7.Service.Services.Common;
using SCM.WMS7.Service.Services.Pick.PickHelper;
using SCM.WMS7.Service.Services.Web;
using SCM.WMS7.Service.Services.Web.Shipping;
using SCM.WMS7.Service.Services.Web.WeiXin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    /// <summary>
    /// 计算拣货任务模式基类
    /// </summary>
    public abstract partial class CalculatorPickTaskInfoModeAbstrator
    {
        /// <summary>
        /// 拣货分组Key
        /// </summary>
        public string GroupKey { get; set; }

        /// <summary>
        /// 获取拣货模式
        /// </summary>
        protected abstract WavePickTaskMode Mode { get; }

        /// <summary>
        /// 获取拣货分组
        /// </summary>
        public abstract CalculatorGroup Group { get; }

        /// <summary>
        /// 是否启用循环拣货分组
        /// </summary>
        public virtual bool IsLoopGroup { get { return false; } }

        /// <summary>
        /// 是否循环结束
        /// </summary>
        public virtual bool IsLoopEnd { get { return false; } }

        /// <summary>
        /// 是否遵循库存排序规则
        /// </summary>
        public virtual bool IsFollowInvSortRule { get { return false; } }

        /// <summary>
        /// 计算库存有效性
        /// </summary>
        /// <param name="inv">库存</param>
        /// <returns>是否有效</returns>
        protected abstract bool IsValidInv(vinventory inv);

        /// <summary>
        /// 计算拣货任务归集
        /// </summary>
        /// <param name="inv">库存</param>
        public abstract void Calculator(vinventory inv);

        /// <summary>
        /// 计算拣货是否完成
        /// </summary>
        public bool IsCalculatorCompleted
        {
            get
            {
                // True when no line left in waitList has a nonzero SUPLURE_QTY, so an empty list
                // counts as complete. waitList must have been set, because Any throws on a null
                // source.
                return !waitList.Any(n => n.SUPLURE_QTY != decimal.Zero);
            }
        }

        /// <summary>
        /// 获取工作环境
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// Location, lot and owner caches come from the work context, so every lookup in this class
        /// goes through shared, register-then-get caches.
        /// </summary>
        protected CacheOwnerInfo ownerData;
        protected CacheLocationData locData;
        private CacheLotData lotData;

        /// <summary>
        /// Resolves every dependency at construction time, so each of these types must be
        /// resolvable from the work context before a subclass is created.
        /// </summary>
        protected CalculatorPickTaskInfoModeAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.lotData = unity.Resolve<CacheLotData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.crud = unity.Resolve<CrudRepositoryBase>();
            // The wave pick task settings (the whole-LPN mode groups lots by them), registered for the request.
            this.configuration = unity.Resolve<WavePickTaskConfiguration>();
        }

        /// <summary>
        /// 计算库存
        /// </summary>
        protected List<vinventory> invs;

        /// <summary>
        /// 获取波次
        /// </summary>
        protected wave Wave { get { return wave; } }

        /// <summary>
        /// 获取波次模板
        /// </summary>
        protected wave_template Template { get { return template; } }

        /// <summary>
        /// The pack service keeps state: Init(packId) selects the pack that later reads refer to.
        /// GetLpnPackDetail and GetCaseQty therefore call Init again on every use instead of
        /// relying on an earlier call.
        /// </summary>
        protected ISkuPackService skuPackService;

        /// <summary>
        /// Crud
        /// </summary>
        protected CrudRepositoryBase crud;

        /// <summary>
        /// 尾数拣货明细
        /// </summary>
        protected List<WavePickTaskWaitingList> waitList;

        /// <summary>
        /// 设置库存列表
        /// </summary>
        /// <param name="invs">库存列表</param>
        public void SetInvs(List<vinventory> invs)
        {
            // Only the reference is stored. Init later replaces invs with a filtered, sorted list,
            // but the row objects stay shared, so AVAILABLE_QTY deductions by the add helpers show
            // on the caller's rows.
            this.invs = invs;
        }

        /// <summary>
        /// 订单
        /// </summary>
        private List<v_shipping_list> orders;

        /// <summary>
        /// 获取波次ID
        /// </summary>
        protected string WaveId
        {
            get
            {
                // Taken from the first order. Returns null when Orders is null or empty; it is not
                // cached, unlike OwnerId.
                if (Orders != null && orders.Count > 0)
                {
                    return orders.First().WAVE_ID;
                }
                return null;
            }
        }

        /// <summary>
        /// 获取货主ID
        /// </summary>
        public string OwnerId
        {
            get
            {
                // Cached on first non-empty read from the first order. Later changes to Orders are
                // not seen until Reset clears the cache.
                if (string.IsNullOrEmpty(ownerId) && Orders != null && orders.Count > 0)
                {
                    ownerId = orders.First().OWNER_ID;
                }
                return ownerId;
            }
        }

        /// <summary>
        /// 获取货品ID
        /// </summary>
        public string SkuId
        {
            get
            {
                // Cached from the first waiting line. Because filled lines are removed from
                // waitList, the cache keeps the id after that line is gone; Reset clears it.
                if (string.IsNullOrEmpty(skuId) && waitList != null && waitList.Count > 0)
                {
                    skuId = waitList.First().SKU_ID;
                }
                return skuId;
            }
        }

        /// <summary>
        /// 获取/设置订单
        /// </summary>
        public List<v_shipping_list> Orders { get { return orders; } set { orders = value; } }

        /// <summary>
        /// 获取配置
        /// </summary>
        protected WavePickTaskConfiguration Configuration
        {
            // Resolved from the work context in the constructor, not passed in by the caller.
            get { return configuration; }
        }

        /// <summary>
        /// 设置关联数据
        /// </summary>
        /// <param name="template">模板</param>
        /// <param name="wave">波次</param>
        public void SetRelatedData(wave_template template, wave wave)
        {
            // Must run before any member that reads Template, such as IsOnlinePickSku and the
            // distribution flags, or those reads dereference null.
            this.wave = wave;
            this.template = template;
        }

        /// <summary>
        /// 设置流程数据
        /// </summary>
        /// <param name="waitList">尾数拣货明细</param>
        public void SetProcessData(List<WavePickTaskWaitingList> waitList)
        {
            // The list is shared by reference. CalcWaitListCompleted removes filled lines from it,
            // so the caller's list shrinks as allocation proceeds.
            this.waitList = waitList;
        }

        /// <summary>
        /// 重置状态
        /// </summary>
        public virtual void Reset()
        {
            // Clears only the cached owner and SKU ids. Orders, waitList, invs and the related
            // data are kept and must be replaced through their setters.
            ownerId = null;
            skuId = null;
        }

        /// <summary>
        /// 是否有效
        /// </summary>
        /// <returns>是否有效</returns>
        protected virtual bool IsValid()
        {
            // Subclass hook. Returning false makes Init empty the inventory list, so no allocation
            // happens.
            return true;
        }

        /// <summary>
        /// 库存排序
        /// </summary>
        /// <param name="invs">库存列表</param>
        /// <returns>排序后的库存列表</returns>
        protected virtual List<vinventory> SortInvs(IEnumerable<vinventory> invs)
        {
            // Default keeps the filtered order and only materializes the sequence into a new list.
            return invs.ToList();
        }

        /// <summary>
        /// 默认库存排序
        /// </summary>     
        /// <param name="invs">需要排序的库存</param>
        /// <returns>排序后的库存</returns>
        protected List<vinventory> DefaultSortInvs(IEnumerable<vinventory> invs)
        {
            // Returns the same instance when the input is already a list, so changes to the result
            // also change the input.
            if (invs is List<vinventory>)
            {
                return invs as List<vinventory>;
            }
            return invs.ToList();
        }

        /// <summary>
        /// 按库位用途把库存分类排序
        /// </summary>
        /// <param name="invs">需要分类的库存</param>       
        /// <param name="locUsages">库位用途</param>
        /// <returns>分类后的库存列表</returns>
        protected List<vinventory> SortInvByLocationUsage(List<vinventory> invs, params string[] locUsages)
        {
            // With no usages given, the input list itself is returned. Otherwise the result holds
            // only rows whose location usage is listed, grouped in the order of locUsages. For
            // example, usages ("CaseLoc","PieceLoc") with rows at CaseLoc, PieceLoc and another
            // usage give the CaseLoc rows first, then the PieceLoc rows, and drop the third.
            if (locUsages.Length == 0)
            {
                return invs;
            }
            List<vinventory> sortInvs = new List<vinventory>();
            // Each distinct location is looked up once. GetLocs throws when any location is
            // unknown.
            var invLocIds = invs.Select(n => n.LOC).Distinct().ToList();
            List<location> invLocs = GetLocs(invLocIds);
            foreach (var locUsage in locUsages)
            {
                var locUsageLocs = invLocs.Where(n => n.LOC_USAGE_SC == locUsage).ToList();
                if (locUsageLocs.Count > 0)
                {
                    var caseLocationIds = locUsageLocs.Select(n => n.LOC).ToList();
                    var usageInvs = invs.Where(n => caseLocationIds.Contains(n.LOC)).ToList();
                    sortInvs.AddRange(usageInvs);
                    // Matched rows are passed to RemoveAll on the input list, so the caller's list
                    // is changed by this call.
                    invs.RemoveAll(usageInvs);
                }
            }
            return sortInvs;
        }

        /// <summary>
        /// 获取库位
        /// </summary>
        /// <param name="locId">库位</param>
        /// <returns>库位</returns>
        protected location GetLoc(string locId)
        {
            // The cache needs Register before GetLocation. An unknown id becomes a
            // BusinessException, so every helper that places a task on a location fails here
            // rather than later.
            locData.Register(locId);
            location loc = locData.GetLocation();
            if (loc == null)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_Store_000001"), C.R("LOC"), locId));
            }
            return loc;
        }

        /// <summary>
        /// 批量获取库位
        /// </summary>
        /// <param name="locIds">库位列表</param>
        /// <returns>库位列表</returns>
        protected List<location> GetLocs(IEnumerable<string> locIds)
        {
            // Results keep the input order, and the loop stops at the first unknown location by
            // throwing.
            List<location> locs = new List<location>();
            foreach (var locId in locIds)
            {
                locs.Add(GetLoc(locId));
            }
            return locs;
        }

        /// <summary>
        /// 获取包装
        /// </summary>
        /// <param name="packId">包装ID</param>
        /// <returns>包装详情</returns>
        protected pack_detail GetLpnPackDetail(string packId)
        {
            // A null or empty pack id throws ArgumentNullException before the shared pack service
            // is touched.
            if (string.IsNullOrEmpty(packId))
            {
                throw new ArgumentNullException("packId", C.R("WavePickTask_CreateWavePickTaskStrategy_000032"));
            }
            skuPackService.Init(packId);
            return skuPackService.GetPackDetail("4");
        }

        /// <summary>
        /// 获取箱规
        /// </summary>
        /// <param name="packId">包装ID</param>
        /// <returns>箱规数量</returns>
        protected decimal GetCaseQty(string packId)
        {
            // Also throws a BusinessException when the pack has no case level.
            // AddPiecePickTaskToWaitList catches every exception from here and falls back to a
            // quantity of 1.
            if (string.IsNullOrEmpty(packId))
            {
                throw new ArgumentNullException("packId", C.R("WavePickTask_CreateWavePickTaskStrategy_000032"));
            }
            skuPackService.Init(packId);
            if (skuPackService.CasePack == null)
            {
                throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000033"), C.R("PACK_ID"), packId));
            }
            return skuPackService.CasePack.PACK_QTY.Value;
        }

        /// <summary>
        /// 批量获取批次属性
        /// </summary>
        /// <param name="lotIds">批次属性ID</param>
        /// <returns>批次属性列表</returns>
        protected virtual List<lot_attribute> GetLots(List<string> lotIds)
        {
            // One register-then-get cache lookup per id, in input order. The result therefore has
            // one entry per requested id.
            List<lot_attribute> lots = new List<lot_attribute>();
            foreach (var lotId in lotIds)
            {
                lotData.Register(lotId);
                lots.Add(lotData.GetLot());
            }
            return lots;
        }

        /// <summary>
        /// 获取/设置不分配的库存
        /// </summary>
        public Dictionary<vinventory, string> InvNotAllowUsedMap { get; set; }

        /// <summary>
        /// 添加不分配的库存
        /// </summary>
        protected void AddInvNotAllUse(string loc, vinventory inv)
        {
            // The map is created lazily. The first location recorded for a row wins, and later
            // calls for the same row are ignored.
            if (InvNotAllowUsedMap == null)
            {
                InvNotAllowUsedMap = new Dictionary<vinventory, string>();
            }
            if (!InvNotAllowUsedMap.ContainsKey(inv))
            {
                InvNotAllowUsedMap.Add(inv, loc);
            }
        }

        /// <summary>
        /// 初始化库存  
        /// </summary>
        public virtual void Init()
        {
            // An empty or missing waiting list means nothing is left to allocate, so the inventory
            // list is emptied and no hook runs.
            if (waitList == null || waitList.Count == 0)
            {
                this.invs = new List<vinventory>();
                return;
            }
            if (!IsValid())
            {
                this.invs = new List<vinventory>();
                return;
            }
            // In modes that need no stock, the list is left as set. Otherwise each row must pass
            // IsValidInv and not be excluded by IsInvNotAllowUsed before sorting. invs must be
            // non-null here.
            if (!IsNoUsedInv)
            {
                invs = SortInvs(this.invs.Where(n => IsValidInv(n) && !IsInvNotAllowUsed(n)));
            }
        }

        /// <summary>
        /// 集齐计算队列
        /// </summary>  
        public void Calculator()
        {
            // Init runs on every call, so the filtering and sorting reflect the current waiting
            // lines and hook results.
            this.Init();
            if (IsNoUsedInv)
            {
                // The base CalculatorNoInv throws NotImplementedException, so a subclass that
                // returns true from IsNoUsedInv must also override it.
                CalculatorNoInv();
                return;
            }
            foreach (var inv in invs)
            {
                Calculator(inv);
                // Rows after the point where all lines are complete are never passed to
                // Calculator(inv).
                if (IsCalculatorCompleted)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 是否库存不允许分配
        /// </summary>
        protected virtual bool IsInvNotAllowUsed(vinventory inv)
        {
            // Subclass hook used by Init's filter. The default excludes nothing.
            return false;
        }

        /// <summary>
        /// 计算无库存的时候
        /// </summary>
        protected virtual void CalculatorNoInv()
        {
            // Reached only through Calculator() when IsNoUsedInv is true.
            throw new NotImplementedException();
        }

        /// <summary>
        /// A new key grouping the pick lines of one task (the task number is given when the task is saved).
        /// </summary>
        protected string GenerateTaskId()
        {
            return CommonMethod.GenerateGUID();
        }

        /// <summary>
        /// 生成整托标记
        /// </summary>
        /// <returns>生成整托标记</returns>
        protected string GenerateWholeCaseFlag()
        {
            // A new GUID per call. Task entries that share one flag belong to the same whole case
            // or pallet: every line of one mixed case shares it, as do all rows of the dictionary
            // overload.
            return CommonMethod.GenerateGUID();
        }

        /// <summary>
        /// 把整托使用拼箱的方式分配并加入到拣货任务中(该方法不会把拣货数量+库位的库存撤掉,需要调用方在调用该方法前撤掉)
        /// </summary>
        /// <param name="waitCaseQtyMap">尾数拣货列表,和拣货箱数量</param>
        /// <param name="invs">库存列表</param>
        /// <param name="packQty">包装数量</param>
        /// <param name="taskId">拣货单号</param>        
        protected void AddMultiWholeCasePickTaskToWaitList(Dictionary<WavePickTaskWaitingList, decimal> waitCaseQtyMap,
            List<vinventory> invs, decimal packQty, string taskId = null)
        {
            // A task id is made here only when none is given, so every pallet created by this
            // call, whole or mixed, shares one task id.
            if (string.IsNullOrEmpty(taskId))
            {
                taskId = this.GenerateTaskId();
            }
            // OrgVal is the number of whole pallets a stock row can give. For example, 25
            // available with packQty 10 gives 2; it drops by 1 per pallet, and the row is
            // removed when it reaches 0.
            var invCase = new List<SCM.WMS7.DTO.Api.KeepOrgValDTO<vinventory>>();
            foreach (var item in invs)
            {
                invCase.Add(new DTO.Api.KeepOrgValDTO<vinventory>()
                {
                    Obj = item,
                    OrgVal = Math.Floor((item.AVAILABLE_QTY ?? 0) / packQty)
                });
            }
            // Sums the requested quantities over all lines. The total must be a whole multiple of
            // packQty, checked after the first pass.
            var sums = 0M;//计算前需要几件
            var notEnoughWaitCaseQtyMap = new Dictionary<WavePickTaskWaitingList, decimal>();
            //先按整托计算,先不分配的不够整托数量计入notEnoughWaitCaseQtyMap中
            foreach (var itemCase in waitCaseQtyMap)
            {
                sums += itemCase.Value;
                var needCaseQty = itemCase.Value;
                var wait = itemCase.Key;
                while (needCaseQty > decimal.Zero)//有可能其中一个货品的尾托箱数量导致需要占用多托以上
                {
                    if (needCaseQty >= packQty)
                    {
                        needCaseQty -= packQty;
                        var invPackQty = invCase.FirstOrDefault();//获取下一个可用库存
                        if (invPackQty == null)
                        {
                            throw new ArgumentException("invs", "invCase计算有误,不够整托分配");
                        }
                        // Each full packQty of a line becomes one whole-pallet task on the first
                        // stock row that still has a pallet counted. Rows are used in list order
                        // until their count reaches zero. For example, packQty 10 and a need of 25
                        // give two pallets and leave 5 for the mixed pass.
                        this.AddWholeCasePickTaskToWaitList(wait, invPackQty.Obj, packQty, taskId);
                        // OrgVal is counted down separately because the helper has already lowered
                        // the row's AVAILABLE_QTY. Recomputing from it would not match the pallet
                        // count taken at entry.
                        invPackQty.OrgVal -= 1;
                        if (invPackQty.OrgVal == 0)
                        {
                            invCase.Remove(invPackQty);
                        }
                    }
                    else
                    {
                        notEnoughWaitCaseQtyMap.Add(wait, needCaseQty);
                        needCaseQty = decimal.Zero;
                    }
                }
            }
            // For example, needs of 25 and 5 with packQty 10 total 30, which passes. A total of 31
            // throws an ArgumentException.
            if (sums % packQty != 0)
            {
                throw new ArgumentException("waitCaseQtyMap", C.R("WavePickTask_CreateWavePickTaskStrategy_000034"));
            }
            if (notEnoughWaitCaseQtyMap.Count > 0)
            {
                //不够整托的数量拼成整托,凑满一托后使用下个托
                decimal packNeedCaseSum = 0;
                var tempWaitCaseMap = new Dictionary<WavePickTaskWaitingList, decimal>();
                // Remainders are combined in dictionary order. When the running sum reaches
                // packQty, the line that crossed it contributes only enough to fill the pallet,
                // and the rest carries into the next pallet. With packQty 10 and remainders A:6,
                // B:7, C:7, pallet 1 is A:6+B:4 and pallet 2 is B:3+C:7.
                foreach (var itemCase in notEnoughWaitCaseQtyMap)
                {
                    packNeedCaseSum += itemCase.Value;
                    if (packNeedCaseSum < packQty)
                    {
                        tempWaitCaseMap.Add(itemCase.Key, itemCase.Value);
                    }
                    else
                    {
                        var keepSaveCase = packNeedCaseSum - packQty;
                        // Since tempWaitCaseMap always sums to less than packQty here, this equals
                        // packQty minus what is already on the pallet. In the example it is 10-6=4
                        // for B.
                        tempWaitCaseMap.Add(itemCase.Key, packQty - tempWaitCaseMap.Sum(n => n.Value) % packQty);//拿到剩下量并换成箱规
                        packNeedCaseSum = keepSaveCase;
                        //add case pickTask
                        var invPackQty = invCase.FirstOrDefault();
                        if (invPackQty == null)
                        {
                            throw new ArgumentException("invs", "invCase计算有误,不够整托分配");
                        }
                        // The whole mixed pallet is taken from one stock row and uses one of that
                        // row's counted pallets.
                        this.AddCasePickTaskToWaitList(tempWaitCaseMap, invPackQty.Obj, packQty, taskId);
                        invPackQty.OrgVal -= 1;
                        if (invPackQty.OrgVal == 0)
                        {
                            invCase.Remove(invPackQty);
                        }
                        tempWaitCaseMap.Clear();
                        if (keepSaveCase > decimal.Zero)
                        {
                            // The part of the crossing line that did not fit starts the next
                            // pallet. packNeedCaseSum now equals that part.
                            tempWaitCaseMap.Add(itemCase.Key, packNeedCaseSum);
                        }
                    }
                }
                // A leftover here means the last pallet was not filled. The divisibility check
                // above should rule this out, and this is a second guard.
                if (packNeedCaseSum != decimal.Zero)
                {
                    throw new ArgumentException("waitCaseQtyMap", C.R("WavePickTask_CreateWavePickTaskStrategy_000035"));
                }
            }
        }

        /// <summary>
        /// 把拣货任务按拼箱的方式分配并加入到拣货任务中(该方法不会把拣货数量+库位的库存撤掉,需要调用方在调用该方法前撤掉)
        /// </summary>       
        /// <param name="waitTaskQtyMap">尾数拣货列表,和拣货数量</param>
        /// <param name="inv">库存</param>
        /// <param name="packQty">包装数量</param>
        /// <param name="taskId">拣货单号</param>      
        protected void AddCasePickTaskToWaitList(Dictionary<WavePickTaskWaitingList, decimal> waitTaskQtyMap, vinventory inv, decimal packQty, string taskId = null)
        {
            // One stock row supplies every line in the map, and all resulting entries share one
            // whole-case flag, so together they form a single mixed case or pallet.
            if (string.IsNullOrEmpty(taskId))
            {
                taskId = this.GenerateTaskId();
            }
            decimal count = 0;
            var wholeCaseFlag = this.GenerateWholeCaseFlag();
            foreach (var waitTask in waitTaskQtyMap)
            {
                var wait = waitTask.Key;
                var taskQty = waitTask.Value;
                count += waitTask.Value;//拣货需求
                var info = new WavePickTaskInfo
                {
                    TaskId = taskId,
                    Mode = this.Mode,
                    Inv = inv,
                    TaskQty = taskQty,
                    WholeCaseFlag = wholeCaseFlag,
                    PackQty = packQty,
                    PackId = inv.PACK_ID,
                    Loc = this.GetLoc(inv.LOC),
                    IsEA = waitTask.Key.IsEA,
                    CustomerId = this.GetCustomerId(wait),
                };
                wait.TASKED_QTY += info.TaskQty;
                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - info.TaskQty;//把单个库存扣点
                wait.ASSIGN_INFO_LIST.Add(info);
                // Checked per line. A line filled exactly leaves waitList at once, and an
                // overfilled one throws on the next statement.
                this.CalcWaitListCompleted(wait);
                if (wait.ORDER_QTY < wait.TASKED_QTY)
                {
                    throw new BusinessException(C.R("Subscriber_000001") + wait.SKU_ID + "," + info.Mode.ToString() + C.R("WavePickTask_CreateWavePickTaskStrategy_000036") + inv.LOT + "," + inv.LOC + C.R("WavePickTask_CreateWavePickTaskStrategy_000037"));
                }
            }

            // Checked after all entries have been added. The map's quantities must add up to
            // exactly one packQty.
            if (count != packQty)
            {
                throw new ArgumentException("waitTaskQtyMap", C.R("Subscriber_000001") + inv.SKU_ID + "," + this.Mode.ToString() + C.R("WavePickTask_CreateWavePickTaskStrategy_000036") + inv.LOT + "," + inv.LOC + C.R("WavePickTask_CreateWavePickTaskStrategy_000038"));
            }
        }

        /// <summary>
        /// The line's own customer wins. Otherwise the owning order is found in Orders by
        /// SHIPPING_ORDER_ID, and First throws when no order matches.
        /// </summary>
        private string GetCustomerId(WavePickTaskWaitingList wait)
        {
            if (!string.IsNullOrEmpty(wait.CUSTOMER_ID))
            {
                return wait.CUSTOMER_ID;
            }
            return this.Orders.First(n => n.SHIPPING_ORDER_ID == wait.SHIPPING_ORDER_ID).CUSTOMER_ID;
        }

        /// <summary>
        /// 把整托拣货任务加入到拣货任务中(该方法不会把拣货数量+库位的库存撤掉,需要调用方在调用该方法前撤掉)
        /// </summary>    
        /// <param name="wait">尾数拣货</param>
        /// <param name="invs">库存和拣货数量</param>
        /// <param name="packQty">包装数量</param>
        /// <param name="taskId">拣货单号</param>
        /// <param name="wavePickTaskMode">拣货模式</param>
        protected virtual List<WavePickTaskInfo> AddWholeCasePickTaskToWaitList(WavePickTaskWaitingList wait,
            Dictionary<vinventory, decimal> invs, decimal packQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            // One flag is shared by every stock row in the map, so the entries form one whole case
            // spread over several rows. taskId is used as given, and a null stays null on the
            // entries.
            var wholeCaseFlag = this.GenerateWholeCaseFlag();
            var list = new List<WavePickTaskInfo>();
            foreach (var item in invs)
            {
                var inv = item.Key;
                var taskQty = item.Value;//这里是箱为单位的
                var info = new WavePickTaskInfo
                {
                    TaskId = taskId,
                    Mode = wavePickTaskMode ?? this.Mode,
                    Inv = inv,
                    TaskQty = taskQty,
                    WholeCaseFlag = wholeCaseFlag,
                    PackQty = packQty,
                    PackId = inv.PACK_ID,
                    Loc = this.GetLoc(inv.LOC),
                    IsEA = wait.IsEA,
                    CustomerId = GetCustomerId(wait)
                };
                wait.TASKED_QTY += info.TaskQty;
                inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - info.TaskQty;//把单个库存扣点
                wait.ASSIGN_INFO_LIST.Add(info);
                list.Add(info);
            }
            // Completion and the overrun check run once, after all rows, unlike the single-row
            // helpers that check per entry.
            this.CalcWaitListCompleted(wait);
            if (wait.ORDER_QTY < wait.TASKED_QTY)
            {
                throw new BusinessException("货品" + wait.SKU_ID + "," + this.Mode.ToString() + ",库存:" + string.Join(";", invs.Keys.Select(inv => inv.LOT + "," + inv.LOC)) + "拣货任务量超过订单明细总量");
            }
            return list;
        }

        /// <summary>
        /// 把整托拣货任务加入到拣货任务中(该方法不会把拣货数量+库位的库存撤掉,需要调用方在调用该方法前撤掉)
        /// </summary>       
        /// <param name="wait">尾数拣货</param>
        /// <param name="inv">库存</param>
        /// <param name="packQty">包装数量</param>
        /// <param name="taskId">拣货单号</param>       
        protected virtual WavePickTaskInfo AddWholeCasePickTaskToWaitList(WavePickTaskWaitingList wait, vinventory inv, decimal packQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            // TaskQty is always packQty, so each call records exactly one whole pallet with a new
            // flag. No task id is generated when none is given.
            var info = new WavePickTaskInfo
            {
                TaskId = taskId,
                Mode = wavePickTaskMode ?? this.Mode,
                Inv = inv,
                TaskQty = packQty,
                WholeCaseFlag = this.GenerateWholeCaseFlag(),
                PackQty = packQty,
                PackId = inv.PACK_ID,
                Loc = this.GetLoc(inv.LOC),
                IsEA = wait.IsEA,
                CustomerId = GetCustomerId(wait)
            };
            wait.TASKED_QTY += info.TaskQty;
            inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - info.TaskQty;//把单个库存扣点
            wait.ASSIGN_INFO_LIST.Add(info);
            this.CalcWaitListCompleted(wait);
            if (wait.ORDER_QTY < wait.TASKED_QTY)
            {
                throw new BusinessException(C.R("Subscriber_000001") + wait.SKU_ID + "," + info.Mode.ToString() + C.R("WavePickTask_CreateWavePickTaskStrategy_000036") + inv.LOT + "," + inv.LOC + C.R("WavePickTask_CreateWavePickTaskStrategy_000037"));
            }
            return info;
        }

        /// <summary>
        /// 添加拣货数量
        /// </summary>       
        /// <param name="wait">尾数拣货</param>
        /// <param name="inv">库存</param>
        /// <param name="taskQty">拣货数量</param>
        /// <param name="taskId">拣货单号</param>        
        protected virtual WavePickTaskInfo AddPiecePickTaskToWaitList(WavePickTaskWaitingList wait, vinventory inv, decimal taskQty, string taskId = null, WavePickTaskMode? wavePickTaskMode = null)
        {
            // PackQty records the case size for the picked row. When the case size cannot be read
            // for any reason, it falls back to 1 so the task stays in eaches.
            decimal packQty;
            try
            {
                packQty = this.GetCaseQty(inv.PACK_ID);
            }
            catch
            {
                packQty = decimal.One;//取不到箱规则保持EA数据
            }
            // Piece tasks get no WholeCaseFlag, which keeps them apart from whole and mixed cases.
            var info = new WavePickTaskInfo
            {
                TaskId = taskId,
                Mode = wavePickTaskMode ?? this.Mode,
                Inv = inv,
                TaskQty = taskQty,
                PackQty = packQty,
                PackId = inv.PACK_ID,
                Loc = this.GetLoc(inv.LOC),
                CustomerId = GetCustomerId(wait),
                IsEA = wait.IsEA
            };
            wait.TASKED_QTY += info.TaskQty;
            inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - info.TaskQty;//把单个库存扣点
            wait.ASSIGN_INFO_LIST.Add(info);
            this.CalcWaitListCompleted(wait);
            if (wait.ORDER_QTY < wait.TASKED_QTY)
            {
                throw new BusinessException(C.R("Subscriber_000001") + wait.SKU_ID + "," + info.Mode.ToString() + C.R("WavePickTask_CreateWavePickTaskStrategy_000036") + inv.LOT + "," + inv.LOC + C.R("WavePickTask_CreateWavePickTaskStrategy_000037"));
            }
            return info;
        }

        /// <summary>
        /// 计算最后任务是否完成
        /// </summary>
        /// <param name="wait">尾数拣货</param>
        protected void CalcWaitListCompleted(WavePickTaskWaitingList wait)
        {
            // Removal happens only on exact equality. An overfilled line stays in waitList, and
            // the calling helper then throws.
            if (wait.ORDER_QTY == wait.TASKED_QTY)
            {
                waitList.Remove(wait);
            }
        }

        /// <summary>
        /// 获取货品
        /// </summary>
        protected sku Sku
        {
            get
            {
                // Looked up on each access from the cached OwnerId and SkuId, so Reset followed by
                // new data gives a different SKU.
                return ownerData.GetSku(OwnerId, SkuId, false);
            }
        }

        /// <summary>
        /// 获取补货规则
        /// </summary>
        protected List<sku_replenishment> SkuReplenishments
        {
            get { return ownerData.GetSkuReplenishment(OwnerId, SkuId); }
        }

        /// <summary>
        ///获取库存列表
        /// </summary>
        public List<vinventory> Invs
        {
            get { return invs; }
        }

        /// <summary>
        ///获取,设置补货库存列表
        /// </summary>
        public Dictionary<string, List<vinventory>> RepInvs
        {
            get { return repInvs; }
            set { repInvs = value; }
        }

        /// <summary>
        ///获取,设置库存分组
        /// </summary>
        public Dictionary<vinventory, Tuple<List<vinventory>, decimal>> InvGroups { get; set; }
        /// <summary>
        ///获取,设置库存补货规则
        /// </summary>
        public Dictionary<sku_replenishment, string> SkuRepRotationRuleIdGroup { get; set; }

        /// <summary>
        /// 是否不需要库存
        /// </summary>
        protected virtual bool IsNoUsedInv { get { return false; } }

        /// <summary>
        /// 是否在途拣货商品
        /// </summary>
        public bool IsOnlinePickSku
        {
            get
            {
                // True only when the template's IS_ONLINE_PICK is "Y" and no replenishment rule
                // targets CasePieceLoc or CaseLoc. Missing rules count as none. For example, "Y"
                // with a single CaseLoc rule gives false.
                return !(SkuReplenishments?.Select(p => p.TO_LOC_USAGE).Any(p => p == "CasePieceLoc" || p == "CaseLoc") ?? false) && "Y" == Template.IS_ONLINE_PICK;
            }
        }

        /// <summary>
        /// 货主ID
        /// </summary>
        private string ownerId;

        /// <summary>
        /// 商品ID
        /// </summary>
        private string skuId;

        /// <summary>
        /// 补货库存
        /// </summary>
        private Dictionary<string, List<vinventory>> repInvs;

        /// <summary>
        /// 波次
        /// </summary>
        private wave wave;

        /// <summary>
        /// 模板
        /// </summary>
        private wave_template template;

        /// <summary>
        /// 配置
        /// </summary>
        private WavePickTaskConfiguration configuration;

        /// <summary>
        /// 是否库存允许使用
        /// </summary>
        /// <param name="inv">库存</param>
        /// <param name="skuRep">补货规则</param>
        /// <returns></returns>
        protected bool IsValidRepInv(vinventory inv, sku_replenishment skuRep)
        {
            // The location must exist, or GetLoc throws. The row needs positive available stock,
            // and its location usage is matched with IsIn against the rule's FROM_LOC_USAGE.
            var loc = GetLoc(inv.LOC);
            return inv.AVAILABLE_QTY > 0 && loc.LOC_USAGE_SC.IsIn(skuRep.FROM_LOC_USAGE);
        }

        /// <summary>
        /// 分组相同
        /// </summary>
        protected List<vinventory> GroupRepInv(List<vinventory> repSortInvs, Dictionary<vinventory, List<vinventory>> invGroups)
        {
            //相同LPN_ID、LOC、PACK_ID的库存合并，标记进invGroups
            if (InvGroups == null)
            {
                // The InvGroups property must be set even though merged rows are recorded in the
                // invGroups argument.
                throw new ArgumentNullException("InvGroups");
            }
            // A null or empty input is returned as is, and nothing is added to invGroups.
            if (repSortInvs == null || repSortInvs.Count == 0)
            {
                return repSortInvs;
            }
            var reqInvs = new List<vinventory>();
            // Rows are merged per LPN, location and pack. An LPN on one location holding more than
            // one pack is skipped entirely. Rows whose LPN id is empty after GetRealString are
            // never skipped.
            var repInvGroups = repSortInvs.GroupBy(n => new { n.LPN_ID, n.LOC, n.PACK_ID });
            //LPN_ID和库位相同但包装不同的情况不合并
            HashSet<string> groups = new HashSet<string>(repSortInvs.Where(n => !string.IsNullOrEmpty(n.LPN_ID.GetRealString()))
                  .GroupBy(n => new { n.LPN_ID, n.LOC })
                  .Where(n => n.Select(m => m.PACK_ID).Distinct().Count() > 1)
                  .Select(n => CommonMethod.GenerateUniqueKey(n.Key.LPN_ID, n.Key.LOC)));
            foreach (var item in repInvGroups)
            {
                if (groups.Count > 0 && !string.IsNullOrEmpty(item.Key.LPN_ID.GetRealString())
                    && groups.Contains(CommonMethod.GenerateUniqueKey(item.Key.LPN_ID, item.Key.LOC)))
                {
                    continue;
                }
                // The merged row copies owner, SKU, case and lot from the first member and sums
                // both quantities. For example, rows of 5 and 3 on one LPN, location and pack give
                // a row with 8 available.
                var inv = item.First();
                var repInv = new vinventory()
                {
                    OWNER_ID = inv.OWNER_ID,
                    SKU_ID = inv.SKU_ID,
                    SKU_NAME = inv.SKU_NAME,
                    SKU_NAME2 = inv.SKU_NAME2,
                    CASE_ID = inv.CASE_ID,
                    LOC = item.Key.LOC,
                    LPN_ID = item.Key.LPN_ID,
                    LOT = inv.LOT,
                    PACK_ID = inv.PACK_ID,
                    AVAILABLE_QTY = item.Sum(n => n.AVAILABLE_QTY),
                    INV_QTY = item.Sum(n => n.INV_QTY)
                };
                // The new row is the key, so later code can map an allocation on the merged row
                // back to its member rows.
                invGroups.Add(repInv, item.ToList());
                reqInvs.Add(repInv);
            }
            return reqInvs;
        }

        /// <summary>
        /// Looks the setting up for the current owner, so OwnerId must resolve, which needs Orders
        /// to be set.
        /// </summary>
        protected string GetSettingValue(string sysId)
        {
            return CacheSysSetting.GetSettingValue(unity, sysId, OwnerId, false);
        }

        /// <summary>
        /// Both distribution flags read Template, so SetRelatedData must have run first.
        /// </summary>
        protected bool IsDistributionByWholeCase
        {
            get { return Template.DISTRIBUTION_MODE == "30"; }
        }
        protected bool IsDistributionByPieceCase
        {
            get { return Template.DISTRIBUTION_MODE == "40"; }
        }

        /// <summary>
        /// Group on each subclass returns one of these values. The class itself only declares them.
        /// </summary>
        public enum CalculatorGroup
        {
            HighPriority, WholeCase, WholeCaseUncompletedRep, WholeLpnRep, Piece, PieceUncompletedRep, PieceRep
        }
    }
}
