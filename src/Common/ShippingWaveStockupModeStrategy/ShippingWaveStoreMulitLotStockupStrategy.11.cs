using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Extentions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        #region  私有字段
        private IWmsWorkContext unity;
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService = null;
        private CrudRepositoryBase repo = null;
        private DistributeRuleService ruleService;
        private StockupProcessor process;
        private ShippingOrderRelatedData relatedData;
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        //缓存出库的重复查询
        private List<string> customerIds;
        private List<customer> customers;
        private List<customer_container> customerContainers;
        private List<constraints_detail> constrainDetails;
        private List<string> locUsages;

        //数据表
        private readonly Type orderDetailType;
        private readonly Type vinvType;

        //非法的状态
        private readonly List<int> invalidStatus;
        #endregion

        #region  属性

        //局部属性

        //备货明细
        private List<shipping_stockup_detail> stockupDetails;
        //是否已经查询了过滤库位的条件
        private bool isGenerateLocFilter = false;
        //过滤库位的条件
        private List<string> filterLocIds;

        //sku-> order_lineId
        private Dictionary<string, decimal> lineIdMap;
        //sku->list<replenishment>  , map(sku, skuReplenishments)  补货使用 
        private Dictionary<string, List<replenishment>> unCompletedSkuReplenishments;

        //map(skuid, Map(batch,List<replenishment>))   stockup预览使用
        private Dictionary<string, Dictionary<string, replenishment[]>> skuUncompletedSkuReplenishments;

        //未完成的补货库存 ，已经用于分配库存的数据
        private List<vinventory> uncompletedRepenishmentInvs;

        //map(sku, List<shipping_stockup_detail>)
        private Dictionary<string, List<shipping_stockup_detail>> otherUnCompletedStockups;

        //Map(skuid, Map(batch,stockups[]))
        private Dictionary<string, Dictionary<string, shipping_stockup_detail[]>> otherSkuUnCompletedStockups;
        //库位组
        private List<string> locGroups;

        //订单的唯一查询key
        private string[] uniqueKeys;
        //来源的库位的订单的唯一查询key
        private string[] fromLocUniqueKeys;
        //目标库位的订单的唯一查询key
        private string[] toLocUniqueKeys;

        //过滤库存的条件
        private bool IsFilterLoc { get => FilterLocIds != null; }
        /// <summary>
        /// Always null for this strategy.
        /// </summary>
        public List<SyncResult> FailResults { get => null; }
        public List<string> FilterLocIds
        {
            get
            {
                // The flag is set before GenerateLocFilters runs, so a null result is cached too
                // and never recomputed; IsFilterLoc treats null as no location filter.
                if (!isGenerateLocFilter)
                {
                    isGenerateLocFilter = true;
                    filterLocIds = GenerateLocFilters();
                }
                return filterLocIds;
            }
        }

        /// <summary>
        /// Read from service.Order on every access, so it always follows the service's current
        /// order.
        /// </summary>
        private string WaveId => service.Order.WAVE_ID;

        private wave_template Template => service.Template;
        private owner Owner => ownerInfo.GetOwner(service.Order.OWNER_ID, false);

        private string SkuOwnerId
        {
            get
            {
                var own = Owner;
                // Falls back to the order owner when the owner has no separate SKU owner, whether
                // that value is null or empty.
                return string.IsNullOrEmpty(own.SKU_OWNER_ID) ? own.OWNER_ID : own.SKU_OWNER_ID;
            }
        }

        public List<customer> Customers
        {
            get
            {
                // Customers load only after customerIds is set, and stay cached until Reset;
                // before that this returns null rather than an empty list.
                if (customers == null && customerIds != null)
                {
                    customers = repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true, false);
                }
                return customers;
            }
        }
        public List<string> LocUsages
        {
            get
            {
                // With no template this stays null; an empty scope gives an empty list. The scope
                // is split on commas without trimming, so "A,B" gives ["A","B"] but "A, B" gives
                // ["A"," B"].
                if (locUsages == null && Template != null)
                {
                    if (!string.IsNullOrEmpty(Template.WAVE_STOCKUP_SCOPE))
                    {
                        locUsages = Template.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                    }
                    else
                    {
                        locUsages = new List<string>();
                    }
                }
                return locUsages;
            }
        }
        private List<string> LocGroups
        {
            get
            {
                // Created on first use so callers always get a list, never null.
                if (locGroups == null)
                {
                    locGroups = new List<string>();
                }
                return locGroups;
            }
        }

        private Dictionary<ShippingWaveStoreMulitLotStockupStrategy.LotGroupInfo, List<ReplenishmentPreViewRequestDTO>> ExceedStockupDetails { get; set; }
        /// <summary>
        /// Unlike LocUsages, this reads Template without a null check, so a template must exist
        /// before it is used.
        /// </summary>
        private bool IsDistributeByPickUnit { get { return !string.IsNullOrEmpty(Template.PICK_UNIT); } }
        #endregion

        public ShippingWaveStoreMulitLotStockupStrategy(IWmsWorkContext unity) : base(unity.Resolve<IOrderInterceptionManager>(), unity.Resolve<IOutboundProcessDataProvide>())
        {
            this.unity = unity;
            // The "as" casts give null if the container returns a different implementation, and
            // later reads of service.Order would then throw.
            service = unity.Resolve<IShippingWaveService>() as ShippingWaveService;
            stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            skuPackService = unity.Resolve<ISkuPackService>();
            repo = unity.Resolve<CrudRepositoryBase>();
            ruleService = unity.Resolve<DistributeRuleService>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            process = unity.Resolve<StockupProcessor>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            orderDetailType = typeof(v_shipping_detail_list);
            vinvType = typeof(vinventory);
            this.invalidStatus = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped };
            // Reset clears only the per-order customer, location-usage and unique-key caches. The
            // location filter flag, location groups and replenishment or stockup maps keep their
            // values.
            Reset();
        }
        private void Reset()
        {
            customerIds = null;
            customers = null;
            locUsages = null;
            uniqueKeys = null;
            fromLocUniqueKeys = null;
            toLocUniqueKeys = null;
        }
    }
}
