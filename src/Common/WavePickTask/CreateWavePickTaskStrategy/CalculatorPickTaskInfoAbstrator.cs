/*
 * Base for wave pick-task calculators. It holds the wave, template and orders that callers set
 * before calculating, and the cache and service objects resolved once from the work context at
 * construction. Subclasses supply Calculator and GetAllRepInvs and expose their result stores
 * through the abstract properties. The distribution-mode checks read Template, so it must be set
 * before they are used.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWork.Caching;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common;
using SCM.WMS7.Common.Helper;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.CachItem;
using SCM.WMS7.Service.Common.Data;
using SCM.WMS7.Service.Common.WhOps;
using SCM.WMS7.Service.Common.WorkLoading;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    /// <summary>
    /// 波次拣货任务相关计算（波次标签+组别，波次计算和打印通用/功能入口）
    /// </summary>
    public abstract class CalculatorPickTaskInfoAbstrator
    {
        #region 成员
        /// <summary>
        /// WMS上下文
        /// </summary>
        protected IWmsWorkContext unity ;

        /// <summary>
        /// Resolved in the constructor and available to subclasses; the calculator reads lot data
        /// through lotData.
        /// </summary>
        protected CacheOwnerInfo ownerData;
        protected CacheLocationData aimo;
        protected CacheLotData lotData;
        protected ISkuPackService skuPackService;

        /// <summary>
        /// Backing fields for the public Wave, Template and Orders properties; they start null
        /// because the constructor does not set them.
        /// </summary>
        private wave wave;
        private wave_template template;
        private List<v_shipping_list> orders;
        /// <summary>
        /// The work context's repository, set by the constructor.
        /// </summary>
        private CrudRepositoryBase repo = null;

        //已拣选的订单分布流水端口
        private List<wave_pick_task_customer_split> customerSplitPickedPorts;
        #endregion

        /// <summary>
        /// Every dependency is resolved from the given context here, so the context must already be
        /// able to provide each of them before a calculator is built.
        /// </summary>
        protected CalculatorPickTaskInfoAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.aimo = unity.Resolve<CacheLocationData>();
            this.lotData = unity.Resolve<CacheLotData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        #region 属性/索引

        /// <summary>
        /// 所有纵列汇点
        /// </summary>
        public abstract List<wave_pick_task_customer_loc_cg> CustomerLocConverges { get; }

        /// <summary>
        /// 所有货品拣货端口
        /// </summary>
        public abstract List<wave_pick_task_customer_split> CustomerSplitPickedPorts { get; }

        /// <summary>
        /// 所有货品占用订单分布端口
        /// </summary>
        public abstract List<wave_pick_task_customer_split> CustomerDistributionPorts { get; }

        /// <summary>
        /// 库存组
        /// </summary>
        public abstract Dictionary<vinventory, Tuple<List<vinventory>, decimal>> InvGroups { get; }

        /// <summary>
        /// 补货规则组
        /// </summary>
        public abstract Dictionary<sku_replenishment, string> SkuRepRotationRuleIdGroup { get; }

        /// <summary>
        /// 关联订单
        /// </summary>
        public List<v_shipping_list> Orders
        {
            // The calculator passes this list to each mode and takes the owner id from its first
            // entry.
            get => orders;
            set => orders = value;
        }

        /// <summary>
        /// 模板
        /// </summary>
        public wave_template Template
        {
            // The distribution-mode checks compare Template.DISTRIBUTION_MODE with fixed codes, so
            // a null template makes them throw.
            get => template;
            set => template = value;
        }

        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepositoryBase Repo => repo;

        /// <summary>
        /// 波次
        /// </summary>
        public wave Wave
        {
            // Passed together with Template to each mode through SetRelatedData.
            get => wave;
            set => wave = value;
        }

        /// <summary>
        /// 是否整件分拣
        /// </summary>
        protected bool IsDistributionByWholeCase => Template.DISTRIBUTION_MODE == "30";

        /// <summary>
        /// 是否按件分拣
        /// </summary>
        protected bool IsDistributionByPieceCase => Template.DISTRIBUTION_MODE == "40";

        #endregion

        #region 方法

        /// <summary>
        /// 计算
        /// </summary>
        /// <param name="skuOrderDetails">SKU对应的订单明细</param>
        /// <param name="skuInvs">SKU对应的全部计算备选库存</param>
        public abstract void Calculator(Dictionary<string, List<WavePickTaskWaitingList>> skuOrderDetails, Dictionary<string, List<vinventory>> skuInvs);

        /// <summary>
        /// 获取全部补货
        /// </summary>
        /// <param name="skuId">货品</param>
        /// <param name="groupKey">分组</param>
        public abstract Dictionary<string, List<vinventory>> GetAllRepInvs(string skuId, string groupKey);
        #endregion
    }
}
