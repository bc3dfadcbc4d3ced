/*
 * Base class for the location placement checks: it holds the location, the placement being
 * checked, the operation and business type, a per-operation cache of in-transit placements and the
 * location's current stock. Subclasses override Check to read these and throw BusinessException on
 * a breach. Callers set the location first, then the types, then preloaded order data, then the
 * placement. This order matters because SetLocStrategyData fills an empty target from locModel and
 * picks the cache list by OperationType. For AbnormalMove it also loads open moves, transfers and
 * distribution transfers headed to the location into that cache.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    /// <summary>
    /// 库位库存限制验证
    /// </summary>
    public partial class LocStrategyValidation : IDisposable
    {
        /// <summary>
        /// 基础仓储接口
        /// </summary>
        protected CrudRepositoryBase repo;

        public LocStrategyValidation(IWmsWorkContext unity)
        {
            // The repository is resolved once from the work context and serves both the stock read
            // and the in-transit queries.
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// 策略类产生的数据描述
        /// </summary>
        protected LocStrategyData locStrategyData;
        /// <summary>
        /// 需要验证的Loc
        /// </summary>
        protected location locModel;
        /// <summary>
        /// 缓存最新的在途信息 主要用于上架场景，上架需要验证上架单数据
        /// 缓存数据格式<see cref="LocStrategyOperationType">业务类型</see>,<see cref="LocStrategyData">数据</see>
        /// </summary>
        private Dictionary<LocStrategyOperationType, List<LocStrategyData>> _nowCacheLocStrategyDatas;
        /// <summary>
        /// 当前执行的操作类型
        /// </summary>
        protected LocStrategyOperationType OperationType;
        /// <summary>
        /// 当前处理的订单类型
        /// </summary>
        private LocStrategyBusinessType BusinessType;
        /// <summary>
        /// 设置locs
        /// </summary>
        public void SetLocation(location locModel)
        {
            this.locModel = locModel;
        }

        private string invsLoc;
        private List<vinventory> invs;
        /// <summary>
        /// The stock now held at the location being checked, read once per location.
        /// </summary>
        protected List<vinventory> Invs
        {
            get
            {
                // The location's own code wins over the placement's target. The list is read again
                // only when that code changes, so repeated Invs reads inside one Check share a
                // single query.
                var loc = locModel?.LOC ?? locStrategyData?.Loc;
                if (invs == null || invsLoc != loc)
                {
                    invsLoc = loc;
                    // Only rows with INV_QTY above zero count as stock here.
                    invs = repo.GetByQuery<vinventory>(n => n.LOC == loc && n.INV_QTY > 0, isNoTracking: true);
                }
                return invs;
            }
        }
        /// <summary>
        /// 设置业务类型
        /// </summary>
        public void SetOperationAndBusunessType(LocStrategyOperationType type, LocStrategyBusinessType businessType)
        {
            OperationType = type;
            BusinessType = businessType;
        }
        /// <summary>
        /// 设置本次操作的库位和相关数据
        /// </summary>
        public void SetLocStrategyData(LocStrategyData strategyData)
        {
            locStrategyData = strategyData;
            //目标库位信息为空 获取目标库位信息
            if (string.IsNullOrWhiteSpace(locStrategyData.Loc))
            {
                // With an empty target, the location set by SetLocation is used, so SetLocation
                // must run first or this line throws on a null locModel.
                locStrategyData.Loc = locModel.LOC;
            }
            //加载在途数据
            if (OperationType == LocStrategyOperationType.AbnormalMove)
            {
                // Only AbnormalMove pulls open documents from the database; other operations rely
                // on what callers put into the cache.
                LoadInTransitData(); 
            }
        }
        /// <summary>
        /// 本次批次操作过的库位和数据
        /// </summary>
        public void SetCacheLocStrategyData(LocStrategyData strategyData)
        {
            // Appending here lets later checks that share the dictionary see this placement as in
            // transit.
            NowCacheLocStrategyDatas[OperationType].Add(strategyData);
        }
        /// <summary>
        /// 设置当前缓存的策略信息
        /// </summary>
        public void SetNowCacheLocStrategyDatas(Dictionary<LocStrategyOperationType, List<LocStrategyData>> nowCacheLocStrategyDatas)
        {
            // The dictionary is stored, not copied, so validators given the same instance share
            // one cache.
            this._nowCacheLocStrategyDatas = nowCacheLocStrategyDatas;
        }
        /// <summary>
        /// 初始化缓存该订单处理完成的缓存信息
        /// </summary>
        public void SetNowOrderProcessedDatas(List<LocStrategyData> nowlocStrategyDatas)
        {
            // A null or empty list leaves the cache unchanged.
            if (nowlocStrategyDatas != null && nowlocStrategyDatas.Any())
            {
                NowCacheLocStrategyDatas[OperationType].AddRange(nowlocStrategyDatas);
            }
        }
        /// <summary>
        /// 基础属性，返回缓存字典，没有则初始化
        /// </summary>
        public Dictionary<LocStrategyOperationType, List<LocStrategyData>> NowCacheLocStrategyDatas
        {
            get
            {
                // The getter creates the dictionary, and the list for the current OperationType,
                // on demand. This means indexing by OperationType in subclasses never misses the
                // key.
                if (_nowCacheLocStrategyDatas == null)
                {
                    _nowCacheLocStrategyDatas = new Dictionary<LocStrategyOperationType, List<LocStrategyData>>();
                    _nowCacheLocStrategyDatas.Add(OperationType, new List<LocStrategyData>());
                }
                else
                {
                    if (!_nowCacheLocStrategyDatas.ContainsKey(OperationType))
                    {
                        _nowCacheLocStrategyDatas.Add(OperationType, new List<LocStrategyData>());
                    }
                }
                return _nowCacheLocStrategyDatas;
            }
        }
        /// <summary>
        /// 检查策略,继承必须实现
        /// </summary>
        public virtual void Check() { }
        /// <summary>
        /// 加载在途数据
        /// </summary>
        public void LoadInTransitData()
        {
            LoadMoveInTransitData();
            LoadTransferInTransitData();
            LoadOTransferInTransitData();
        }
        /// <summary>
        /// 加载移库
        /// </summary>
        private void LoadMoveInTransitData()
        {
            // Move pick details bound for this location with status code 10 become in-transit
            // entries. For a move-order putaway receipt, the order being processed is left out of
            // its own in-transit data.
            var queryIntransit = repo.GetQueryableByQuery<inv_move_pick_detail>(q => q.TO_LOC == locStrategyData.Loc && q.MOVE_STATUS_SC == 10, false);
            if (BusinessType == LocStrategyBusinessType.MoveOrderPutawayReceipt)
            {
                queryIntransit = queryIntransit.Where(w => w.MOVE_ID != locStrategyData.OrderId);
            }
            queryIntransit.ToList().ForEach(f =>
            {
                NowCacheLocStrategyDatas[OperationType].Add(new LocStrategyData
                {
                    SkuId = f.SKU_ID,
                    Loc = f.TO_LOC,
                    LpnId = f.TO_LPN_ID,
                    CaseId = f.TO_CASE_ID,
                    Qty = f.MOVE_QTY
                });
            });
        }
        /// <summary>
        /// 加载转储
        /// </summary>
        private void LoadTransferInTransitData()
        {
            // This works the same as for moves, using transfer pick details and the transfer-order
            // putaway receipt type.
            var queryIntransit = repo.GetQueryableByQuery<inv_transfer_pick_detail>(q => q.TO_LOC == locStrategyData.Loc && q.TRANSFER_STATUS_SC == 10, false);
            if (BusinessType == LocStrategyBusinessType.TransferOrderPutawayReceipt)
            {
                queryIntransit = queryIntransit.Where(w => w.TRANSFER_ID != locStrategyData.OrderId);
            }
            queryIntransit.ToList().ForEach(f =>
            {
                NowCacheLocStrategyDatas[OperationType].Add(new LocStrategyData
                {
                    SkuId = f.SKU_ID,
                    Loc = f.TO_LOC,
                    LpnId = f.TO_LPN_ID,
                    CaseId = f.TO_CASE_ID,
                    Qty = f.TRANSFER_QTY
                });
            });
        }
        /// <summary>
        /// 加载配送转储
        /// </summary>
        private void LoadOTransferInTransitData()
        {
            // This works the same again, using distribution transfer details and the matching
            // putaway receipt type.
            var queryIntransit = repo.GetQueryableByQuery<inv_otransfer_opick_detail>(q => q.TO_LOC == locStrategyData.Loc && q.OTRANSFER_STATUS_SC == 10, false);
            if (BusinessType == LocStrategyBusinessType.OtransferOrderPutawayReceipt)
            {
                queryIntransit = queryIntransit.Where(w => w.OTRANSFER_ID != locStrategyData.OrderId);
            }
            queryIntransit.ToList().ForEach(f =>
            {
                NowCacheLocStrategyDatas[OperationType].Add(new LocStrategyData
                {
                    SkuId = f.SKU_ID,
                    Loc = f.TO_LOC,
                    LpnId = f.TO_LPN_ID,
                    CaseId = f.TO_CASE_ID,
                    Qty = f.OTRANSFER_QTY
                });
            });
        }
        /// <summary>
        /// 释放竞态对象
        /// </summary>
        public void Dispose()
        {
            // Only references are dropped, so a dictionary shared through
            // SetNowCacheLocStrategyDatas keeps its contents for its other holders.
            locStrategyData = null;
            locModel = null;
            repo = null;
            _nowCacheLocStrategyDatas = null;
        }
    }
}
