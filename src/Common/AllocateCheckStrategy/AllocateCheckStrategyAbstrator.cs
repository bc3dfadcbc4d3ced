/*
 * Serves as the base for allocation check strategies; each subclass adds an SQL condition through
 * AppendWhere. Before AppendWhere runs, an instance is given a rule, allocation data and an
 * owner/SKU pair through its setters. Sku, SkuUdf and SkuRule are looked up from CacheOwnerInfo on
 * every access using the current owner and SKU ids. SetSku must therefore run before a subclass
 * reads them.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.AllocateCheckStrategy
{
    /// <summary>
    /// 分配检查
    /// </summary>
    public abstract partial class AllocateCheckStrategyAbstrator
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private CacheOwnerInfo ownerInfo;

        protected AllocateCheckStrategyAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
            // The repository and owner cache come from the same work context the strategy was
            // built with.
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        private allocate_rule_detail rule;
        private object allocateData;
        private string ownerId;
        private string skuId;

        public abstract SCM.WMS7.DTO.Enum.AllocateCheckStrategy Strategy { get; }

        /// <summary>
        /// Returns a condition to append to the allocation query; the subclasses here return a
        /// fragment starting with AND, or an empty string.
        /// </summary>
        public abstract string AppendWhere();

        protected allocate_rule_detail Rule { get { return rule; } }

        /// <summary>
        /// Until this is called, ownerId and skuId are null and the SKU lookups below use null
        /// keys.
        /// </summary>
        public void SetSku(string ownerId, string skuId)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        /// <summary>
        /// 获取商品信息
        /// </summary>
        protected sku Sku => ownerInfo.GetSku(ownerId, skuId, false);

        /// <summary>
        /// 获取商品自定义信息
        /// </summary>
        protected sku_udf SkuUdf => ownerInfo.GetSkuUdf(ownerId, skuId);

        /// <summary>
        /// 获取商品规则信息
        /// </summary>
        protected sku_rule SkuRule => ownerInfo.GetSkuRule(ownerId, skuId);

        /// <summary>
        /// 分配数据
        /// </summary>
        protected object AllocateData => allocateData;

        protected IWmsWorkContext Unity => unity;

        /// <summary>
        /// 设置规则
        /// </summary>
        /// <param name="rule"></param>
        public void SetRule(allocate_rule_detail rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// 设置分配数据
        /// </summary>
        /// <param name="allocateData"></param>
        public void SetAllocateData(object allocateData)
        {
            this.allocateData = allocateData;
        }
    }
}
