/*
 * Allocates stock to one inventory-transfer detail line, and can reverse that allocation. A caller
 * first sets the related-data cache and the detail through SetProcessData, which clears earlier
 * picks. It may also set options and a cache of already-allocated quantities. Exceute computes the
 * remaining quantity and checks state, then builds picks from assigned stock, from allocation-rule
 * SQL or from a field search. It books them against inventory, inserts them through the unit of
 * work, updates the detail and writes the business log. Cancel reverses this for picks supplied
 * through SetPicks.
 */
using AutoMapper;
using SCM.Contract.WMS7.ILocStrategy;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Homely;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.BusinessProcess;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.MQ.Enqueue;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mms;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.TMS7.Service.Mms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using XLabs.Enum;
using SCM.WMS7.Service.Oms;
using SCM.WMS7.Service.Inv.Base;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor.InvOtransfer
{
    /// <summary>
    /// 调拨单详情明细的分配处理器
    /// </summary>
    public partial class AllocateProcessor
    {
        /// <summary>
        /// 上下文
        /// </summary>
        protected IWmsWorkContext _unity = null;

        /// <summary>
        /// 数据仓储
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// 工作单元
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;

        /// <summary>
        /// 详情数据
        /// </summary>
        private inv_otransfer_detail detail = null;

        /// <summary>
        /// 配货明细集合
        /// </summary>
        private List<inv_otransfer_opick_detail> _pickDetailList;

        /// <summary>
        /// 系统字典服务
        /// </summary>
        private SysCodeSetting _sysCode;

        /// <summary>
        /// 库存通用方法服务
        /// </summary>
        private InvCommonMethod _invCommonMethod;

        /// <summary>
        /// 库存操作服务
        /// </summary>
        private InvTransRecord _invTransRecord;

        /// <summary>
        /// 相关缓存数据
        /// </summary>
        private CacheInvOtransferRelatedData relatedData;
        /// <summary>
        /// Order and Owner read through this cache, so SetRelatedData must be called before
        /// Exceute, Cancel or anything that reads Order or Owner.
        /// </summary>
        protected CacheInvOtransferRelatedData RelatedData => relatedData;

        /// <summary>
        /// 货主信息
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 是否是货主调拨
        /// </summary>
        private bool isOwnerRotation = false;

        /// <summary>
        /// 临时库存数据
        /// </summary>
        private List<vinventory> _invDatas;

        /// <summary>
        /// 分配库存数量缓存
        /// </summary>
        private Dictionary<string, decimal> invKeyQtyDatas = null;

        /// <summary>
        /// 系统设置
        /// </summary>
        private CacheSysSetting _sysSettingService;

        /// <summary>
        /// 库存Fun
        /// </summary>
        private InvFunction _invfunction;
        /// <summary>
        /// 日志缓存数据：分组,服务,动作,内容
        /// </summary>
        private Dictionary<string, List<string>> _dicLogBusinessList = null;

        /// <summary>
        /// 流程id
        /// </summary>
        private string _businessId;

        /// <summary>
        /// 库存处理类型，用于处理自建库存分配
        /// </summary>
        private InventoryExecuteType inventoryExecuteType = InventoryExecuteType.Default;

        /// <summary>
        /// 库存缓存
        /// </summary>
        private List<vinventory> _inventories = null;

        /// <summary>
        /// 设置的参数
        /// </summary>
        public InvOTransferOptions options = null;

        /// <summary>
        /// 分配控制
        /// </summary>
        private bool _allocateControl = false;

        /// <summary>
        /// 是否检查分配差异
        /// </summary>
        private bool _isCheckDiff = false;

        /// <summary>
        /// 剩余数量
        /// </summary>
        private decimal _surplus = 0;
        // 是否是自动分配
        private bool isAutoAllocate = true;

        /// <summary>
        /// 实例化分配处理器
        /// </summary>
        /// <param name="unity">上下文</param>
        public AllocateProcessor(IWmsWorkContext unity)
        {
            // The context is stored first because InitByUnity resolves every helper from it.
            _unity = unity;
            InitByUnity();
        }

        /// <summary>
        /// Takes the repository, unit of work wrap, caches and helpers of the work context.
        /// </summary>
        private void InitByUnity()
        {
            // Each helper is resolved once per processor, so all later steps share one repository
            // and unit of work. The status-code setting built below supplies the status names in
            // the public CheckDetailStatus error message.
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _sysCode = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, _unity);
            _invCommonMethod = _unity.Resolve<InvCommonMethod>();
            _invTransRecord = _unity.Resolve<InvTransRecord>();
            ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            _sysSettingService = new CacheSysSetting(_unity);
            _invfunction = _unity.Resolve<InvFunction>();
        }

        /// <summary>
        /// 库位、LPN、箱号均与目标相同的配货不移动任何库存
        /// </summary>
        private void CheckToLoc(List<inv_otransfer_opick_detail> picks)
        {
            // Throws when any pick has LOC, LPN_ID and CASE_ID all equal to its target values.
            // BuildPicks copies the stock row's own location, LPN and case into the target when
            // the detail leaves them empty, so such picks can arise. An empty list passes.
            if (picks.Any(n => n.LOC == n.TO_LOC && n.LPN_ID == n.TO_LPN_ID && n.CASE_ID == n.TO_CASE_ID))
                throw new BusinessException(C.R("InvInfoService_000376"));
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(InvOTransferOptions options)
        {
            // Only AssignInvs and IsWholeOrderAllocated are read from these options; null options
            // means neither applies.
            this.options = options;
        }

        /// <summary>
        /// 初始化日志缓存
        /// </summary>
        public void InitBusinessLog()
        {
            // A fresh dictionary per call keeps logs from an earlier run on this instance out. It
            // must run after SetProcessData, because it reads Detail, and before any
            // AddBusinessLog, which indexes the dictionary by _businessId.
            _dicLogBusinessList = new Dictionary<string, List<string>>();
            // Reuses the detail's TRANSACTION_ID when it has one; otherwise it takes a new
            // transaction id and appends "-" and the line number. UpdateDetail writes this id back
            // to the detail.
            _businessId = String.IsNullOrEmpty(Detail.TRANSACTION_ID) ? LogEx.GetTransactionId() + "-" + Detail.LINE_ID.ToString() : Detail.TRANSACTION_ID;
            _dicLogBusinessList.Add(_businessId, new List<string>());
        }

        /// <summary>
        /// 调拨单
        /// </summary>
        public inv_otransfer Order
        {
            get
            {
                return this.RelatedData.GetOrder();
            }
        }

        /// <summary>
        /// 调拨单详情
        /// </summary>
        public inv_otransfer_detail Detail
        {
            get
            {
                // Null until SetProcessData runs; CheckExist throws while it is still null.
                return detail;
            }
        }

        /// <summary>
        /// 货主。同调拨单主表中的货主
        /// </summary>
        private owner Owner
        {
            get
            {
                // Owner of the order header, used by GeneratePicks for the fallback allocation
                // rule when the SKU rule names none.
                return ownerInfo.GetOwner(Order.OWNER_ID, false);
            }
        }

        /// <summary>
        /// 获取分配的配货明细集合。即，优先调用 SetProcessData 动作口。
        /// 注意，此方法需要在 Exceute 方法之后调用。
        /// </summary>
        public List<inv_otransfer_opick_detail> PickDetails
        {
            get
            {
                // Created on first use, so this property never returns null. After SetProcessData
                // it starts empty because BeginReset clears the list.
                if (_pickDetailList == null)
                {
                    _pickDetailList = new List<inv_otransfer_opick_detail>();
                }
                return _pickDetailList;
            }
        }

        /// <summary>
        /// 设置库存列表
        /// </summary>
        /// <param name="datas"></param>
        public void SetInvDatas(List<vinventory> datas)
        {
            _invDatas = datas;
        }

        /// <summary>
        /// 设置库存已分配缓存
        /// </summary>
        /// <param name="datas"></param>
        public void SetInvKeyQtyDatas(Dictionary<string, decimal> datas)
        {
            // Kept by reference. Keys come from GenerateUniqueKey over LOT, LOC, LPN_ID and
            // CASE_ID. FilterAllocatedInvs subtracts from a copy, so the values held here stay as
            // the caller passed them.
            invKeyQtyDatas = datas;
        }

        /// <summary>
        /// 设置缓存数据
        /// </summary>
        /// <param name="relatedData"></param>
        public void SetRelatedData(CacheInvOtransferRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 提供配货数据，未知用途
        /// </summary>
        /// <param name="datas"></param>
        public void SetPicks(List<inv_otransfer_opick_detail> datas)
        {
            // Cancel works on this list, so call this after SetProcessData; that method's reset
            // would otherwise drop the list.
            _pickDetailList = datas;
        }

        /// <summary>
        /// 设置分配处理器执行、取消的必需参数（必需参数），即有定义的方法未初始化不可使用其它动作方法。
        /// 注意，调用取消方法之前进需要调用该方法。
        /// </summary>
        /// <param name="detail">要分配的单据明细</param>
        public void SetProcessData(inv_otransfer_detail detail, bool isAutoAllocate = true, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.Default)
        {
            this.detail = detail;
            this.isAutoAllocate = isAutoAllocate;
            // This type is passed to every inventory booking in UpdateInventory, for both allocate
            // and cancel.
            this.inventoryExecuteType = inventoryExecuteType;
            // Clearing the pick list means PickDetails after Exceute holds only that run's picks,
            // which UpdateDetail sums.
            BeginReset();
        }

        /// <summary>
        /// 分配功能执行前的准备动作
        /// </summary>
        private void BeginReset()
        {
            _pickDetailList = null;
        }

        /// <summary>
        /// 分配功能类执行之后的的清理动作
        /// </summary>
        private void EndReset()
        {
            _invDatas = null;
            inventoryExecuteType = InventoryExecuteType.Default;
            detail = null;
        }

        /// <summary>
        /// 检查分配量
        /// </summary>
        private void CheckAllocatedQty()
        {
            // Exceute stops here when nothing is left to allocate, e.g. ordered 10 with 6
            // allocated and 4 confirmed.
            if (_surplus <= decimal.Zero)
            {
                throw new BusinessException(C.R("Processor_000037"));
            }
        }

        /// <summary>
        /// 检查明细状态
        /// </summary>
        private void CheckDetailStatus()
        {
            // Allocation is allowed only from New, PartAllocated, PartConfirmed or the status
            // value 180; any other status throws. Exceute reaches this parameterless overload
            // because C# prefers it over the params form when no arguments are given.
            if (!Detail.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.New) &&
                !Detail.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.PartAllocated) &&
                !Detail.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.PartConfirmed) && Detail.OTRANSFER_STATUS_SC != 180)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
        }

        /// <summary>
        /// 是否允许分配控制
        /// </summary>
        bool AllocateControl
        {
            get
            {
                // True unless ALLOCATE_CONTROL is "40" or "30". When true, CalculateOtransferQty
                // applies its pack and pallet rules; otherwise it takes the plain minimum of
                // available and remaining.
                return Detail.ALLOCATE_CONTROL != "40" && Detail.ALLOCATE_CONTROL != "30";
            }
        }

        /// <summary>
        /// 设置是否进行分配差异的检查
        /// </summary>
        private void SetIsCheckDiff()
        {
            // Reads switch SYS-10054, which InitSysSetting registered for the detail's owner. When
            // the switch is on, whole-pallet quantities above the open quantity plus the rule's
            // tolerance are dropped.
            _isCheckDiff = _sysSettingService.IsSettingSwitchOn("SYS-10054", null);
        }

        /// <summary>
        /// 设置剩余数量
        /// </summary>
        private void SetSurplusQty()
        {
            // Remaining quantity is the ordered quantity less allocated and confirmed, e.g. 100,
            // 30 and 20 leave 50. BuildPicks lowers it as picks are made, and the rule loop stops
            // once it reaches zero.
            _surplus = CommonMethod.GetDecReduce(Detail.OTRANSFER_QTY, Detail.OTRANSFER_ALLOCATED_QTY, Detail.OTRANSFER_CONFIRM_QTY);
        }

        /// <summary>
        /// 初始系统设置
        /// </summary>
        private void InitSysSetting()
        {
            // Must run before SetIsCheckDiff reads the same switch inside GeneratePicks.
            _sysSettingService.Register(Detail.OWNER_ID, "SYS-10054");
        }

        /// <summary>
        /// 获取添加分配的数量
        /// </summary>
        /// <param name="ruleDetail">分配规则详情</param>
        /// <param name="pick">配货单</param>
        /// <param name="availableQty">可用库存</param>
        /// <param name="surplus">剩余库存</param>
        /// <returns></returns>
        private decimal CalculateOtransferQty(allocate_rule_detail ruleDetail, inv_otransfer_opick_detail pick, decimal availableQty, decimal surplus)
        {
            decimal allocateQty = 0;
            // With caller-assigned stock, the pack, pallet and tolerance rules are all skipped.
            // The quantity is simply the smaller of available and remaining.
            if (options != null && options.AssignInvs != null && options.AssignInvs.Any())
            {
                allocateQty = availableQty >= surplus ? surplus : availableQty;
                return allocateQty;
            }

            if (AllocateControl)
            {
                // A null ruleDetail also differs from "1", so the field-search path, which passes
                // no rule, uses the whole-pack rule when allocation control is on.
                if (ruleDetail?.PACKAGE_LEVEL_SC != "1")
                {
                    // 整箱
                    decimal packQty = CommonMethod.GetDecValue(Detail.PACK_QTY);
                    if (Detail != null && packQty > 0)
                    {
                        // Whole packs only, and both sides must hold at least one pack. Example:
                        // PACK_QTY 10, available 35, remaining 42 gives 3 and 4 packs, so 30 is
                        // allocated. With available 5 (under 1 pack), or PACK_QTY 0 or missing, the
                        // result stays 0 and the caller skips this stock.
                        var avaPak = Math.Floor(availableQty / packQty);
                        var surPak = Math.Floor(surplus / packQty);
                        if (avaPak >= 1 && surPak >= 1)
                        {
                            // Takes the smaller pack count so the result fits both the stock row
                            // and the remaining quantity.
                            if (avaPak > surPak)
                            {
                                allocateQty = surPak * packQty;
                            }
                            else
                            {
                                allocateQty = avaPak * packQty;
                            }
                        }
                    }
                }
                else if (ruleDetail?.IS_WHOLE_PACKAGE == "Y")
                {
                    // 整托
                    if (!pick.LPN_ID.CheckIsNull() || !pick.CASE_ID.CheckIsNull())
                    {
                        // Whole-pallet rule: when the pick carries an LPN or case id, the entire
                        // available quantity is taken, even above the remaining quantity. Without
                        // either id the result stays 0 and the row is skipped.
                        allocateQty = availableQty.GetDecValue();
                    }

                    // Example: ordered 100, allocated 40 and tolerance 5 give a limit of 65, so a
                    // pallet of 70 becomes 0 while 65 is kept. The limit uses the detail's stored
                    // allocated quantity, not _surplus, so picks made earlier in the same run do
                    // not lower it.
                    if (_isCheckDiff && allocateQty > CommonMethod.GetDecPlus(CommonMethod.GetDecReduce(Detail.OTRANSFER_QTY, Detail.OTRANSFER_ALLOCATED_QTY), ruleDetail.ALLOCATE_DIFF_QTY))
                    {
                        allocateQty = 0;
                    }
                }
                else
                {
                    allocateQty = availableQty >= surplus ? surplus : availableQty;
                }
            }
            else
            {
                // Without allocation control, e.g. available 30 against remaining 50 gives 30, and
                // available 80 gives 50.
                allocateQty = availableQty >= surplus ? surplus : availableQty;
            }
            return allocateQty;
        }

        /// <summary>
        /// 添加业务日志
        /// </summary>
        /// <param name="log">日志</param>
        private void AddBusinessLog(string log)
        {
            // Throws if InitBusinessLog has not run for the current detail, since the dictionary
            // or its key would be missing.
            _dicLogBusinessList[_businessId].Add(log);
        }

        /// <summary>
        /// 解决白单问题 - 分配策略优化
        /// </summary>
        /// <returns>成功匹配到的分配明细集合</returns>
        private List<inv_otransfer_opick_detail> GeneratePicks()
        {
            // Read on every run so the switch reflects the current owner's registration.
            SetIsCheckDiff();
            sku_rule skuRule = ownerInfo.GetSkuRule(Detail.SKU_OWNER_ID, Detail.SKU_ID);
            // The SKU rule's allocation rule wins. Otherwise the owner's rule is used, and when
            // both are empty the field search below runs instead.
            var allocateRuleId = !string.IsNullOrEmpty(skuRule?.ALLOCATE_RULE_ID) ? skuRule?.ALLOCATE_RULE_ID : Owner.ALLOCATE_RULE_ID;

            // Reset per run. BuildPicks records each stock row it picks from here, and
            // FilterAllocatedInvsForMoreAllocateRule uses the list to keep later rule lines off
            // those rows.
            _inventories = new List<vinventory>();
            List<vinventory> invList = new List<vinventory>();
            List<inv_otransfer_opick_detail> savelist = new List<inv_otransfer_opick_detail>();
            // 优先分配assignInvs传入的库存 如020101
            if (options != null && options.AssignInvs != null && options.AssignInvs.Any())
            {
                // Assigned stock must match the detail exactly on owner, SKU, lot, location, LPN
                // and case, with positive availability; rows for other keys are ignored.
                invList = options.AssignInvs.Where(p => p.OWNER_ID == Detail.OWNER_ID && p.SKU_ID == Detail.SKU_ID && p.LOT == Detail.LOT && p.LOC == Detail.LOC && p.LPN_ID == Detail.LPN_ID && p.CASE_ID == Detail.CASE_ID && p.AVAILABLE_QTY > 0).ToList() ;
                AddBusinessLog($"库存数据{invList.Count}行,库存量{invList.Sum(n => n.AVAILABLE_QTY)}");
                BuildPicks(savelist, invList); //分配赋值
                // Returns before CheckWholeAllocated, so IsWholeOrderAllocated does not fail this
                // path when assigned stock falls short.
                return savelist;
            }
            //自动分配
            if (!string.IsNullOrEmpty(allocateRuleId))
            {
                AddBusinessLog("分配规则ID" + allocateRuleId);
                //sql分配策略

                var dics = _invCommonMethod.PublicAllocateFunc(allocateRuleId, Detail, _surplus, _unity, _unitofWorkWrap.UnitOfWork) as Dictionary<allocate_rule_detail, string>;
                // Each entry pairs a rule line with the SQL that selects stock for it, and the
                // entries are tried in dictionary order. No entries means no rule line applies,
                // and allocation fails.
                if (dics.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000084"));
                }
                foreach (KeyValuePair<allocate_rule_detail, string> kvp in dics)
                {
                    AddBusinessLog($"规则明细{kvp.Key.LINE_ID},sql:{kvp.Value}");
                    //获取库存列表
                    invList = CommonMethod.GetDataObjectList<vinventory>(_unitofWorkWrap.UnitOfWork.DataContext, kvp.Value);
                    // Passes the rows through the stockup processing for SkuBookStock on
                    // AVAILABLE_QTY, logging into the same dictionary, before rows without
                    // availability are dropped.
                    _invfunction.ProcessStockupVinventory(invList, Detail.SKU_OWNER_ID, ProcessStockupFunctionEnum.SkuBookStock.ToString(), _unity, "AVAILABLE_QTY", Detail.SKU_ID, _dicLogBusinessList, _businessId);
                    invList = invList.Where(n => n.AVAILABLE_QTY > 0).ToList();
                    if (invList != null && invList.Count > 0)
                    {
                        AddBusinessLog($"库存数据{invList.Count}行,库存量{invList.Sum(n => n.AVAILABLE_QTY)}");
                        //分配赋值
                        BuildPicks(savelist, invList, kvp.Key);
                        // Later rule lines are not queried once the line is fully allocated;
                        // otherwise the next line continues with the lowered _surplus.
                        if (_surplus <= 0)
                        {
                            //分配量满足调拨数量
                            break;
                        }
                    }
                }
            }
            else
            {
                //默认筛选相关字段策略
                invList = BuildInvBySearch();
                _invfunction.ProcessStockupVinventory(invList, Detail.SKU_OWNER_ID, ProcessStockupFunctionEnum.SkuBookStock.ToString(), _unity, "AVAILABLE_QTY", Detail.SKU_ID, _dicLogBusinessList, _businessId);
                invList = invList.Where(n => n.AVAILABLE_QTY > 0).ToList();
                // Unlike the rule path, which only logs shortfalls, the search path throws when no
                // stock is available at all.
                if (invList == null || invList.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000087"));
                }
                //分配赋值
                BuildPicks(savelist, invList);
                AddBusinessLog($"库存数据{invList.Count}行,库存量{invList.Sum(n => n.AVAILABLE_QTY)}");
            }

            // Only the rule and search paths reach this check. A shortfall then fails the whole
            // line when IsWholeOrderAllocated is set; otherwise the partial allocation is kept.
            CheckWholeAllocated();

            return savelist;
        }

        /// <summary>
        /// 针对自动分配的策略中，从答应分配策略后第二条开始，排除之前策略被占用的库存
        /// </summary>
        /// <param name="invList"></param>
        private void FilterAllocatedInvsForMoreAllocateRule(List<vinventory> invList)
        {
            // The first rule line sees an empty list and keeps all its rows.
            if (!_inventories.Any())
            {
                return;
            }
            // 分配库存缓存中已经被占用的库存数据删除
            List<vinventory> allocatedInv = new List<vinventory>();
            foreach (var inv in invList)
            {
                // Rows are matched on LOT, LOC, LPN_ID and CASE_ID, so stock picked by an earlier
                // rule line is not offered again even if a later SQL returns it.
                if (_inventories.Any(n => n.LOT == inv.LOT && n.LOC == inv.LOC && n.LPN_ID == inv.LPN_ID && n.CASE_ID == inv.CASE_ID))
                {
                    allocatedInv.Add(inv);
                }
            }
            invList.RemoveAll(allocatedInv);
        }

        /// <summary>
        /// 检查整单分配
        /// </summary>
        private void CheckWholeAllocated()
        {
            if (_surplus > 0 && options != null && options.IsWholeOrderAllocated)
            {
                throw new BusinessException("库存不足");
            }
        }

        /// <summary>
        /// 构建配货单
        /// </summary>
        /// <param name="savelist">分配保存的数据</param>
        /// <param name="invList">库存列表</param>
        /// <param name="ruleDetail">分配规则详情</param>
        private void BuildPicks(List<inv_otransfer_opick_detail> savelist, List<vinventory> invList, allocate_rule_detail ruleDetail = null)
        {
            //针对自动分配的策略中，从答应分配策略后第二条开始，排除之前策略被占用的库存
            FilterAllocatedInvsForMoreAllocateRule(invList);
            // 已分配库存缓存过滤
            FilterAllocatedInvs(invList);
            // Both filters can empty the list; then no pick is made from it.
            if (invList == null || invList.Count == 0)
            {
                return;
            }
            // With control "30", the rows are reordered by MatchingSort against the remaining
            // quantity and the rule's tolerance (0 without a rule) before picking starts.
            if (Detail.ALLOCATE_CONTROL == "30")
            {
                // 按最大匹配量排序
                invList = CommonMethod.MatchingSort(invList.Select(s => new MatchingEntity<vinventory>(s, s.AVAILABLE_QTY.Value)).ToList(), _surplus, CommonMethod.GetDecValue(ruleDetail?.ALLOCATE_DIFF_QTY));
            }
            foreach (var Invitem in invList)
            {
                // Rows with zero availability are skipped. When PACK_FACTOR is 0, a row is used
                // only if it alone covers the remainder, e.g. remaining 50 skips a row of 30 and
                // takes one of 60.
                if (Invitem.AVAILABLE_QTY == 0 || (Detail.PACK_FACTOR == 0 && Invitem.AVAILABLE_QTY < _surplus))
                {
                    continue;
                }
                decimal availableQty = CommonMethod.GetDecValue(Invitem.AVAILABLE_QTY);
                inv_otransfer_opick_detail pickdetail = Detail.MapData(new inv_otransfer_opick_detail());
                pickdetail = Invitem.MapData(pickdetail, null, "FROM_");
                // A result of 0 skips the row without touching _surplus. This happens for stock
                // under one pack, a pallet without LPN or case, or a pallet over the tolerance.
                var qty = CalculateOtransferQty(ruleDetail, pickdetail, availableQty, _surplus);
                if (qty == 0)
                {
                    continue;
                }

                pickdetail.OTRANSFER_STATUS_SC = CommonStatus.New;
                // The detail's lot and key lot win when given; otherwise the stock row's own
                // values are copied.
                if (string.IsNullOrEmpty(Detail.LOT))
                {
                    pickdetail.LOT = Invitem.LOT;
                }
                else
                {
                    pickdetail.LOT = this.Detail.LOT;
                }
                if (string.IsNullOrEmpty(Detail.KEY_LOT))
                {
                    pickdetail.KEY_LOT = Invitem.KEY_LOT;
                }
                else
                {
                    pickdetail.KEY_LOT = this.Detail.KEY_LOT;
                }
                pickdetail.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                // Target location, LPN and case each default to the stock row's values when the
                // detail leaves them empty. This is the case CheckToLoc guards against in Exceute.
                if (string.IsNullOrEmpty(Detail.TO_LOC))
                {
                    pickdetail.TO_LOC = Invitem.LOC;
                }
                else
                {
                    pickdetail.TO_LOC = Detail.TO_LOC;
                }
                if (Detail.TO_LPN_ID.CheckIsNull())
                {
                    pickdetail.TO_LPN_ID = Invitem.LPN_ID;
                }
                else
                {
                    pickdetail.TO_LPN_ID = Detail.TO_LPN_ID;
                }
                if (Detail.TO_CASE_ID.CheckIsNull())
                {
                    pickdetail.TO_CASE_ID = Invitem.CASE_ID;
                }
                else
                {
                    pickdetail.TO_CASE_ID = Detail.TO_CASE_ID;
                }
                pickdetail.TO_SKU_ID = Detail.TO_SKU_ID;
                pickdetail.TO_SKU_NAME = Detail.TO_SKU_NAME;
                pickdetail.TO_OWNER_ID = Detail.TO_OWNER_ID;
                pickdetail.TO_SKU_OWNER_ID = Detail.TO_SKU_OWNER_ID;
                pickdetail.GUID = CommonMethod.GenerateGUID();
                pickdetail.OTRANSFER_QTY = qty;
                // A whole-pallet quantity above the remainder takes _surplus below zero, which
                // also ends the loop.
                _surplus = CommonMethod.GetDecReduce(_surplus, pickdetail.OTRANSFER_QTY);
                // The target quantity is the source quantity times PACK_FACTOR when that factor is
                // positive, e.g. 4 with factor 6 gives 24; otherwise the two quantities match.
                pickdetail.TO_OTRANSFER_QTY = Detail.PACK_FACTOR > 0 ? pickdetail.OTRANSFER_QTY * Detail.PACK_FACTOR : qty;
                // 关联上架时计算库位的关联信息的字段值
                pickdetail.TO_KEY_LOT = "";
                pickdetail.TO_LOT = "";

                CommonMethod.CheckQty(pickdetail);
                pickdetail.ConvertNULL();

                pickdetail.AutoFillModelData(_unity);
                // The pick is only collected here; inventory booking and insertion happen later in
                // Exceute.
                savelist.Add(pickdetail);

                // Each stock key is recorded once, for FilterAllocatedInvsForMoreAllocateRule in
                // later rule lines.
                if (!_inventories.Any(n => n.LOT == Invitem.LOT && n.LOC == Invitem.LOC && n.LPN_ID == Invitem.LPN_ID && n.CASE_ID == Invitem.CASE_ID))
                {
                    _inventories.Add(Invitem);
                }

                //分配量满足调拨数量
                if (_surplus <= 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 构建调拨条件的库存
        /// </summary>
        /// <returns></returns>
        private List<vinventory> BuildInvBySearch()
        {
            vinventory condition = new vinventory();

            // When lot, location, LPN and case are all given, only those four are queried. This
            // selects one stock key and ignores owner, SKU and all other attributes.
            if (string.IsNullOrEmpty(Detail.LOT) == false && string.IsNullOrEmpty(Detail.LOC) == false && string.IsNullOrEmpty(Detail.LPN_ID) == false && string.IsNullOrEmpty(Detail.CASE_ID) == false)
            {
                condition.LOT = Detail.LOT;
                condition.LOC = Detail.LOC;
                condition.LPN_ID = Detail.LPN_ID;
                condition.CASE_ID = Detail.CASE_ID;
            }
            else
            {
                // Otherwise owner and SKU are required, and each further detail field narrows the
                // search only when it is set.
                condition.OWNER_ID = Detail.OWNER_ID;
                condition.SKU_ID = Detail.SKU_ID;
                if (!string.IsNullOrEmpty(Detail.LOT))
                {
                    condition.LOT = Detail.LOT;
                }
                if (!string.IsNullOrEmpty(Detail.KEY_LOT))
                {
                    condition.KEY_LOT = Detail.KEY_LOT;
                }
                if (!string.IsNullOrEmpty(Detail.RECEIPT_ID))
                {
                    condition.RECEIPT_ID = Detail.RECEIPT_ID;
                }
                if (Detail.RECEIPT_LINE_ID.GetDecValue() > 0)
                {
                    condition.RECEIPT_LINE_ID = Detail.RECEIPT_LINE_ID;
                }
                if (!string.IsNullOrEmpty(Detail.LOC))
                {
                    condition.LOC = Detail.LOC;
                }
                if (!Detail.LPN_ID.CheckIsNull())
                {
                    condition.LPN_ID = Detail.LPN_ID;
                }
                if (!Detail.CASE_ID.CheckIsNull())
                {
                    condition.CASE_ID = Detail.CASE_ID;
                }
                if (!string.IsNullOrEmpty(Detail.EXTERNAL_LOT))
                {
                    condition.EXTERNAL_LOT = Detail.EXTERNAL_LOT;
                }
                if (!string.IsNullOrEmpty(Detail.SKU_PROPERTY))
                {
                    condition.SKU_PROPERTY = Detail.SKU_PROPERTY;
                }
                // Dates equal to DateTime.MinValue count as unset.
                if (Detail.PRODUCE_DATE.HasValue && Detail.PRODUCE_DATE.GetValueOrDefault() != DateTime.MinValue)
                {
                    condition.PRODUCE_DATE = Detail.PRODUCE_DATE;
                }
                if (Detail.EXPIRE_DATE.HasValue && Detail.EXPIRE_DATE.GetValueOrDefault() != DateTime.MinValue)
                {
                    condition.EXPIRE_DATE = Detail.EXPIRE_DATE;
                }

                // Text lot attributes are added when non-empty. LOT_ATTR26 to LOT_ATTR30 are
                // nullable and are added when they have a value.
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR01))
                {
                    condition.LOT_ATTR01 = Detail.LOT_ATTR01;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR02))
                {
                    condition.LOT_ATTR02 = Detail.LOT_ATTR02;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR03))
                {
                    condition.LOT_ATTR03 = Detail.LOT_ATTR03;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR04))
                {
                    condition.LOT_ATTR04 = Detail.LOT_ATTR04;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR05))
                {
                    condition.LOT_ATTR05 = Detail.LOT_ATTR05;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR06))
                {
                    condition.LOT_ATTR06 = Detail.LOT_ATTR06;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR07))
                {
                    condition.LOT_ATTR07 = Detail.LOT_ATTR07;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR08))
                {
                    condition.LOT_ATTR08 = Detail.LOT_ATTR08;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR09))
                {
                    condition.LOT_ATTR09 = Detail.LOT_ATTR09;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR10))
                {
                    condition.LOT_ATTR10 = Detail.LOT_ATTR10;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR11))
                {
                    condition.LOT_ATTR11 = Detail.LOT_ATTR11;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR12))
                {
                    condition.LOT_ATTR12 = Detail.LOT_ATTR12;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR13))
                {
                    condition.LOT_ATTR13 = Detail.LOT_ATTR13;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR14))
                {
                    condition.LOT_ATTR14 = Detail.LOT_ATTR14;
                }
                if (!string.IsNullOrEmpty(Detail.LOT_ATTR15))
                {
                    condition.LOT_ATTR15 = Detail.LOT_ATTR15;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR16))
                {
                    condition.LOT_ATTR16 = detail.LOT_ATTR16;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR17))
                {
                    condition.LOT_ATTR17 = detail.LOT_ATTR17;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR18))
                {
                    condition.LOT_ATTR18 = detail.LOT_ATTR18;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR19))
                {
                    condition.LOT_ATTR19 = detail.LOT_ATTR19;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR20))
                {
                    condition.LOT_ATTR20 = detail.LOT_ATTR20;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR21))
                {
                    condition.LOT_ATTR21 = detail.LOT_ATTR21;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR22))
                {
                    condition.LOT_ATTR22 = detail.LOT_ATTR22;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR23))
                {
                    condition.LOT_ATTR23 = detail.LOT_ATTR23;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR24))
                {
                    condition.LOT_ATTR24 = detail.LOT_ATTR24;
                }
                if (!string.IsNullOrEmpty(detail.LOT_ATTR25))
                {
                    condition.LOT_ATTR25 = detail.LOT_ATTR25;
                }
                if (detail.LOT_ATTR26.HasValue)
                {
                    condition.LOT_ATTR26 = detail.LOT_ATTR26;
                }
                if (detail.LOT_ATTR27.HasValue)
                {
                    condition.LOT_ATTR27 = detail.LOT_ATTR27;
                }
                if (detail.LOT_ATTR28.HasValue)
                {
                    condition.LOT_ATTR28 = detail.LOT_ATTR28;
                }
                if (detail.LOT_ATTR29.HasValue)
                {
                    condition.LOT_ATTR29 = detail.LOT_ATTR29;
                }
                if (detail.LOT_ATTR30.HasValue)
                {
                    condition.LOT_ATTR30 = detail.LOT_ATTR30;
                }
                if (!string.IsNullOrEmpty(detail.FACTORY_CODE))
                {
                    condition.FACTORY_CODE = detail.FACTORY_CODE;
                }
                if (!string.IsNullOrEmpty(detail.STORAGE_LOCATION))
                {
                    condition.STORAGE_LOCATION = detail.STORAGE_LOCATION;
                }
            }
            var searchPara = _invCommonMethod.GetSearchParaByModel(condition);
            // Availability above zero is added to the conditions built from the model, so rows
            // without available stock are not returned.
            searchPara.QueryModel.Items.Add(new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
            return _repo.GetByPage<vinventory>(searchPara).ToList();
        }

        /// <summary>
        /// 过滤已分配的库存
        /// </summary>
        /// <param name="invs"></param>
        private void FilterAllocatedInvs(List<vinventory> invs)
        {
            // Without an allocated-quantity cache, the rows keep their full availability.
            if (this.invKeyQtyDatas != null)
            {
                //库存分配缓存
                var dicKeyValues = invKeyQtyDatas;
                // The copy keeps the caller's cache unchanged, while the rows' AVAILABLE_QTY is
                // lowered in place.
                var keyQty = dicKeyValues.ToDictionary(n => n.Key, n => n.Value);
                List<vinventory> listDelInvs = new List<vinventory>(); //可分配主键为0的数据集合
                foreach (vinventory inv in invs)
                {
                    string invKeyStr = CommonMethod.GenerateUniqueKey(inv.LOT, inv.LOC, inv.LPN_ID, inv.CASE_ID);
                    if (keyQty.ContainsKey(invKeyStr))
                    {
                        decimal dicQty = keyQty[invKeyStr];
                        // Example: cached 8 against a row of 5 subtracts 5, leaving the row at 0
                        // (removed) and 3 in the copy for a later row with the same key. Cached 2
                        // against a row of 5 leaves the row at 3.
                        decimal qty = Math.Min(dicQty, inv.AVAILABLE_QTY ?? 0);
                        inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - qty;
                        keyQty[invKeyStr] -= qty;
                        if (keyQty[invKeyStr] == 0)
                        {
                            keyQty.Remove(invKeyStr);
                        }
                        if ((inv.AVAILABLE_QTY ?? 0) == 0)
                        {
                            listDelInvs.Add(inv);
                        }
                    }
                }
                invs.RemoveAll(listDelInvs); //删除分配主键为0数据
            }
        }

        /// <summary>
        /// 根据装量转换数量
        /// </summary>
        private void ModifyQtyByPack()
        {
            if (Detail.PACK_FACTOR == 1)
            {
                Detail.OTRANSFER_QTY = Detail.OTRANSFER_ALLOCATED_QTY;
                Detail.TO_OTRANSFER_QTY = Detail.OTRANSFER_ALLOCATED_QTY;
            }
        }

        /// <summary>
        /// 自动分配
        /// </summary>
        public void Exceute()
        {
            //优先级:分配规则->设置的分配的库存数据
            // 检查分配量是否大于0
            CheckExist();
            // The remainder must be computed before CheckAllocatedQty tests it.
            SetSurplusQty();
            CheckAllocatedQty();
            CheckDetailStatus();
            InitSysSetting();
            // InitSysSetting and InitBusinessLog must both run before GeneratePicks reads the
            // switch and writes log entries.
            InitBusinessLog();

            // 筛选符合条件的配货记录 
            List<inv_otransfer_opick_detail> savelist = GeneratePicks();

            // 日志打印处理
            if (!savelist.Any())
            {
                // An empty result is not an error here; the run continues with no picks and
                // UpdateDetail leaves the quantities unchanged. In the steps below, CheckToLoc
                // rejects bad picks before any inventory is booked, and the picks join PickDetails
                // before UpdateDetail sums them.
                AddBusinessLog("库存不足");
            }

            // 判断配货数据是否来源于同一个库位
            CheckToLoc(savelist);

            // 更新库存
            UpdateInventory(savelist, false);
            // 添加数据
            PickDetails.AddRange(savelist);
            //没有经过分配的, 不生成配货数据
            _unitofWorkWrap.Insert(savelist);
            // 更新单据的分配字段
            UpdateDetail(false);

            // 输出业务日志
            CommonMethod.LogBusiness(_dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
        }

        /// <summary>
        /// 更新详情明细
        /// </summary>
        private void UpdateDetail(bool isCancel)
        {
            // Cancel passes -1 so the same sum is subtracted, e.g. picks of 20 and 30 add 50 on
            // allocate and remove 50 on cancel.
            int factor = isCancel ? -1 : 1;
            // TRANSACTION_ID is written even when the return below skips the quantity update.
            this.Detail.TRANSACTION_ID = _businessId;
            var qty = PickDetails.Sum(s => s.OTRANSFER_QTY);
            if (qty == 0)
            {
                // 此时不更新此表 否则更新时间会多出来
                return;
            }
            Detail.OTRANSFER_ALLOCATED_QTY = Detail.OTRANSFER_ALLOCATED_QTY + qty * factor;
            // The status is recomputed through the common method after the allocated quantity
            // changes, with the updated detail passed in.
            Detail.OTRANSFER_STATUS_SC = _invCommonMethod.GetInvOtransferDetailStatus(Detail.OTRANSFER_ID, Detail.LINE_ID.ToString(), _unity, Detail);
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="isCancel">是否是取消分配</param>
        private void UpdateInventory(List<inv_otransfer_opick_detail> picks, bool isCancel)
        {
            int factor = isCancel ? -1 : 1;
            foreach (var pickdetail in picks)
            {
                // Each pick is booked as TransferAllocate with a signed quantity: positive on
                // allocate, negative on cancel.
                decimal changeQty = pickdetail.OTRANSFER_QTY.GetDecValue() * factor;
                _invTransRecord.ExecuteSpInventory(_unitofWorkWrap.UnitOfWork, pickdetail, nameof(inv_otransfer_opick_detail),
                    "N", InvOperationType.TransferAllocate, changeQty,
                    updateSql: _unitofWorkWrap.ExecuteSql, inventoryExecuteType: inventoryExecuteType);
            }
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        public void Cancel()
        {
            // Nothing is checked or changed when no picks were supplied through SetPicks.
            if (PickDetails.Count == 0)
            {
                return;
            }
            // 检查合法性
            CheckExist();
            // Cancelling requires the detail to be Allocated, PartAllocated or PartConfirmed, and
            // every pick still New. All checks finish before any inventory or row is changed.
            CheckDetailStatus(InvMoveStatus.Allocated, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed);
            PickDetails.ForEach(f =>
            {
                CheckPickStatus(f);
            });

            // 更新库存
            UpdateInventory(PickDetails, true);

            // 删除配货单
            _unitofWorkWrap.Delete(PickDetails);

            // 更新单据的分配字段
            UpdateDetail(true);
        }

        /// <summary>
        /// 检查配货明细状态
        /// </summary>
        /// <param name="pick"></param>
        private void CheckPickStatus(inv_otransfer_opick_detail pick)
        {
            if (!pick.OTRANSFER_STATUS_SC.Equals(InvMoveStatus.New))
            {
                throw new BusinessException(C.R("Processor_Inv_000012"));
            }
        }

        /// <summary>
        /// 检查实体是否存在
        /// </summary>
        private void CheckExist()
        {
            if (this.Detail == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 检查分配操作的单据状态
        /// </summary>
        /// <param name="status"></param>
        public void CheckDetailStatus(params int[] status)
        {
            // Cancelled or closed details fail with the order id in the message. When statuses are
            // given, the detail's status must also be one of them, and the message lists their
            // names from the status-code setting.
            if (Detail.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled)
                || Detail.OTRANSFER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000013"), Order.OTRANSFER_ID));
            }
            if (status.Length > 0 && !status.Contains(Detail.OTRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Processor_Inv_000014"), Detail.OTRANSFER_ID + Detail.LINE_ID.ToString(), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }
    }
}
