/*
 * Abstract base for the receiving checks. A caller such as ReceivingStrategyValidationBuilder
 * creates each instance with the work context, then passes the rule, the receiving rows, the SKU
 * and SKU rule, and the prompt option through the Set methods before calling Check. The receiving
 * parameter is set separately through SetReceivingParameter. Sku, SkuRule and DetailLot, when not
 * supplied, are read from the repository by the first row's keys and cached once found.
 * IsIncludeStrategy and IncludeStrategy let one strategy claim others, which the builder then
 * drops.
 */
using SCM.WMS7.Service.Common.RelatedData;
using Autofac;
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.Framework;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Services;
using SCM.WMS7.Contract.Configration;
using SCM.WMS7.Contract.Log;
using SCM.WMS7.Contract.Log.DTO;
using SCM.WMS7.Contract.Message;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BasicData;
using SCM.WMS7.Service.CheckInManage;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Workbench;
using SCM.WMS7.Service.WorkOrder;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 收货策略校验
    /// </summary>
    public abstract partial class ReceivingStrategyValidation
    {
        private IWmsWorkContext unity;
        /// <summary>
        /// Resolved once in the constructor and shared with subclasses for their own queries.
        /// </summary>
        protected CrudRepositoryBase repository;

        /// <summary>
        /// The repository (repository).
        /// </summary>
        protected CrudRepositoryBase aiou => repository;
        private validation_in_rule_detail rule;
        private receipt_detail_lot detailLot;
        private List<receipt_detail_history> data;
        private sku sku;
        private sku_rule skuRule;
        private string promptOptions;
        /// <summary>
        /// Stays null unless SetReceivingParameter is called. The builder does not call it.
        /// </summary>
        protected ReceivingParameter receivingPara;
        /// <summary>
        /// Null until BuildExcludeLocs runs, so subclasses must call that first.
        /// </summary>
        protected string[] excludeLocs;

        protected ReceivingStrategyValidation(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repository = unity.Resolve<CrudRepositoryBase>();
        }

        public abstract SCM.WMS7.DTO.Enum.ReceivingStrategy Strategy { get; }

        /// <summary>
        /// 数据
        /// </summary>
        protected List<receipt_detail_history> Data { get => data; private set => data = value; }



        /// <summary>
        /// Reads setting "SYS-10239" for the owner. An empty value falls back to "PICKTO". The
        /// value is split on commas with no trimming, so "A,B" gives ["A","B"] but "A, B" gives
        /// ["A"," B"].
        /// </summary>
        protected void BuildExcludeLocs(string ownerId)
        {
            var sysSetting = new CacheSysSetting(unity);
            sysSetting.Register(ownerId, "SYS-10239");
            var setting = sysSetting.GetSettingValue("SYS-10239");
            if (string.IsNullOrEmpty(setting))
            {
                setting = "PICKTO";
            }
            excludeLocs = setting.Split(",");
        }

        protected receipt_detail_lot DetailLot
        {
            get
            {
                // A lookup that finds nothing leaves the field null, so the query runs again on
                // the next access.
                if (detailLot == null)
                {
                    detailLot = GetDetailLot();
                }
                return detailLot;
            }
            private set => detailLot = value;
        }

        protected validation_in_rule_detail Rule { get => rule; private set => rule = value; }

        /// <summary>
        /// 是否包含策略。
        /// </summary>
        /// <param name="strategy"></param>
        /// <returns></returns>
        public virtual bool IsIncludeStrategy(ReceivingStrategyValidation strategy)
        {
            // By default a strategy claims no other strategy.
            return false;
        }
        protected sku Sku
        {
            get
            {
                // Loaded only when SetRelatedData was given no SKU, or was given null.
                if (sku == null)
                {
                    sku = GetSku();
                }
                return sku;
            }
        }

        /// <summary>
        /// 此策略将包含的策略。如果不为空，那么用此策略校验时，不用添加包含的策略。
        /// 例如某策略包含一个检查效期的策略，如果你的业务即校验它，又校验效期，两者叠加会导致重复校验。
        /// 则你只添加此策略，即可包含效期策略的校验功能。也就是IncludeStrategy方法返回了效期策略。
        /// </summary>
        /// <returns></returns>
        public virtual SCM.WMS7.DTO.Enum.ReceivingStrategy? IncludeStrategy()
        {
            // Null here matches no strategy's Strategy, so nothing is dropped on its account.
            return default;
        }

        protected sku_rule SkuRule
        {
            get
            {
                if (skuRule == null)
                {
                    skuRule = GetSkuRule();
                }
                return skuRule;
            }
        }

        /// <summary>
        /// 第一条收货记录
        /// </summary>
        protected receipt_detail_history FirstData => Data.First();

        /// <summary>
        /// 当前工厂工作信息。
        /// </summary>
        protected IWmsWorkContext Unity => unity;

        protected string PromptOptions => promptOptions;

        public virtual void SetHistory(List<receipt_detail_history> data)
        {
            // Keeps the caller's list itself. It is virtual so a wrapping strategy can pass the
            // same rows on.
            this.data = data;
        }
        public virtual void SetRule(validation_in_rule_detail rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// 设置相关数据。
        /// </summary>
        /// <param name="sku"></param>
        /// <param name="skuRule"></param>
        public virtual void SetRelatedData(sku sku = null, sku_rule skuRule = null)
        {
            // Overwrites any cached values. Passing null turns lazy loading back on for that
            // property.
            this.sku = sku;
            this.skuRule = skuRule;
        }



        /// <summary>
        /// The shown subclasses refuse receiving by throwing BusinessException, and return normally
        /// to allow it.
        /// </summary>
        public abstract void Check();

        public void SetPromptOptions(string promptOptions)
        {
            this.promptOptions = promptOptions;
        }

        /// <summary>
        /// 获取物料信息。
        /// </summary>
        /// <returns></returns>
        private sku GetSku()
        {
            // Keyed by the first row's SKU_OWNER_ID, not OWNER_ID. First throws when Data is
            // empty.
            return repository.Get<sku>(n => n.OWNER_ID == FirstData.SKU_OWNER_ID
           && n.SKU_ID == FirstData.SKU_ID);
        }

        /// <summary>
        /// The lot of the receipt line being received.
        /// </summary>
        private receipt_detail_lot GetDetailLot()
        {
            // Only the first row's receipt line is read, so all rows are taken to share that line.
            return repository.Get<receipt_detail_lot>(n => n.RECEIPT_ID == FirstData.RECEIPT_ID
                                                        && n.LINE_ID == FirstData.RECEIPT_LINE_ID);
        }

        private sku_rule GetSkuRule()
        {
            // Uses the same owner and SKU keys as GetSku.
            return repository.Get<sku_rule>(n => n.OWNER_ID == FirstData.SKU_OWNER_ID
                                                        && n.SKU_ID == FirstData.SKU_ID);
        }

        public void SetReceivingParameter(ReceivingParameter receivingPara)
        {
            this.receivingPara = receivingPara;
        }
    }
}
