/*
 * A stock-up strategy for a store multi-lot wave that keeps all of the base strategy's behavior
 * except how processors are built. The base class asks for processors through BuildProcessors, and
 * this class overrides it to hand all ten arguments, unchanged, to the private BuildProcessor in
 * this file. The class adds no fields, so an instance carries only what the base constructor
 * stores, and every other step of the stock-up flow is inherited as is.
 */
using Dapper;
using SCM.Contract.ConvertValue;
using Quantum.Framework;
using SCM.WMS7.DAO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.LocGroup;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup;
using SCM.WMS7.Service.Common.ShippingWaveStockupRule;
using Quantum.FrameWorkCore.ConvertorEx;
using Quantum.FrameWorkCore.DbProviderEx;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.WMS7.Common.Extensions.OperateDataSourceExtension;
using SCM.WMS7.Common.ContextData;
using SCM.WMS7.CrossCutting.DictionaryCacheService.CacheType.CodingRuleCacheType;
using SCM.WMS7.CrossCutting.LanguageTranslateCache.Strategies;
using Quantum.Reflection;
using System.Data.Common;
using SCM.WMS7.CrossCutting.AppSetting;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore;
using SCM.WMS7.CrossCutting.LanguageTranslateService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Customized.Jalvavia
{
    public partial class ShippingWaveStoreMulitLotLimitPieceLocStockupStrategy : ShippingWaveStoreMulitLotStockupStrategy
    {
        /// <summary>
        /// Passes the work context unchanged to the base constructor; this class sets up no state
        /// of its own here.
        /// </summary>
        public ShippingWaveStoreMulitLotLimitPieceLocStockupStrategy(IWmsWorkContext unity):base(unity)
        {
        }

        /// <summary>
        /// A straight pass-through of the base hook that supplies stock-up processors: whatever
        /// BuildProcessor returns or throws reaches the caller as is, and nothing is added,
        /// filtered or reordered here.
        /// </summary>
        protected override List<ShippingWaveStockupAbstractProcessor> BuildProcessors(CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap, List<shipping_stockup_detail> details, Func<List<v_shipping_detail_list>, string, List<string>> func, List<vinventory> uncompletedRepenishmentInvs, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails, IWmsWorkContext unity, stockup_rule stockupRule)
        {
            return BuildProcessor(repo, template, trackFields, lineIdMap, details, func, uncompletedRepenishmentInvs, exceedStockupDetails, unity, stockupRule);
        }

        /// <summary>
        /// The stock-up processors of this customer's "limit piece location" store mode. Nothing in the tree shows
        /// how they differ from the store multi-lot ones, so a call refuses.
        /// </summary>
        private List<ShippingWaveStockupAbstractProcessor> BuildProcessor(CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap, List<shipping_stockup_detail> details, Func<List<v_shipping_detail_list>, string, List<string>> func, List<vinventory> uncompletedRepenishmentInvs, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails, IWmsWorkContext unity, stockup_rule stockupRule)
        {
            throw new NotSupportedException("ShippingWaveStoreMulitLotLimitPieceLocStockupStrategy.BuildProcessor is not in this tree.");
        }
    }
}
