using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Log.BarcodeTrace;
using Quantum.Needs.Common.RuleImpl;
using SCM.Rule.Contract;
using SCM.WMS7.DTO.Domain;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ImportExport;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Consts;
using SCM.WMS7.Service.Common.CustomConfig.TmsConfig;
using SCM.WMS7.Service.Common.Dictionary;
using SCM.WMS7.Service.Common.Dictionary.Handler;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ViewModelHandler;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Kernel;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using SCM.Contract.Cloud;
using Microsoft.AspNetCore.Http;
using Quantum.WMS7.Service.Report;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService : AppServiceBase
    {
#if CANNOT_COMPILE // never called; the Stockup(details, loc, line ids) it calls is written nowhere in the tree
        /// <summary>
        /// 出库单定时备货
        /// </summary>
        /// <param name="defLoc">补货默认货位</param>
        /// <param name="skuClassIds">不需要进行备货的产品类型ID集合</param>
        public void GDOrderStockup(int execDays, int execCount, string defLoc, string skuClassIds, ShippingOrderEditDTO orderData)
        {
            LogEx.LogInfo("本次备货开始");

            if (string.IsNullOrEmpty(defLoc))
            {
                LogEx.LogInfo("默认货位为空，当货位未设置补货设置时，则不备货");
            }
            else
            {
                var loc = repo.Get<location>(q => q.LOC == defLoc, false);
                if (loc == null) throw new BusinessException($"货位:{defLoc}在当前系统不存在!");
                defLoc = loc.LOC;
            }

            //计算时间
            if (execDays <= 0)
            {
                execDays = 7;
            }

            if (execCount <= 0)
            {
                execCount = 1000;
            }

            List<int> status = new List<int>() { ProcessStatus.New, ProcessStatus.Processing };
            List<int> notStatus = new List<int>() { CommonStatus.Closed, CommonStatus.Cancelled };
            var nowDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd 00:00:00")).AddDays(-1 * execDays);
            var orderQuery = repo.GetQueryableByQuery<v_shipping_list>(q => q.CREATED_DATE > nowDate && !notStatus.Contains(q.ORDER_STATUS_SC) && status.Contains(q.STOCKUP_STATUS_SC), true);

            var parameters = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<ShippingOrderEditDTO, v_shipping_list>(parameters, orderData);
            if (parameters.QueryModel.Items.Any())
            {
                orderQuery = orderQuery.Where(parameters.QueryModel);
            }

            List<string> orderIds = orderQuery.OrderBy(o => o.CREATED_DATE).Select(s => s.SHIPPING_ORDER_ID).Take(execCount).ToList();
            if (!orderIds.Any())
            {
                LogEx.LogInfo("没有需要处理的订单信息");
                return;
            }

            var detailList = repo.GetByQueryAsync<v_shipping_detail_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && !notStatus.Contains(q.ORDER_STATUS_SC) && (q.STOCKUP_STATUS_SC == 10 || q.STOCKUP_STATUS_SC == 20)).Result;
            if (!detailList.Any())
            {
                LogEx.LogInfo("没有需要处理的订单明细信息");
                return;
            }

            var stockupList = repo.GetByQueryAsync<shipping_stockup_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Result;
            var classIds = skuClassIds?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            //将所有出库单明细产品都先放到备货设置中
            var ownerinfo = unity.Resolve<CacheOwnerInfo>();
            var stockup = unity.Resolve<StockupProcessor>();
            var shippingOrderRelatedData = unity.Resolve<ShippingOrderRelatedData>();

            var notStockupSkuList = new List<sku>();
            foreach (var item in detailList.GroupBy(g => g.OWNER_ID))
            {
                var skuIds = item.Select(s => s.SKU_ID).Distinct().ToList();
                if (classIds != null && classIds.Any())
                {
                    //获取订单明细不需要备货的产品
                    var skus = repo.GetByQueryAsync<sku>(q => q.OWNER_ID == item.Key && skuIds.Contains(q.SKU_ID) && classIds.Contains(q.SKU_CLASS_ID)).Result;
                    notStockupSkuList.AddRange(skus);
                    var notSkuIDs = skus.Select(s => s.SKU_ID).ToList();
                    skuIds = skuIds.Where(w => !notSkuIDs.Contains(w)).ToList();
                }
                if (skuIds.Any())
                {
                    ownerinfo.AddSkuReplenishment(item.Key, skuIds.ToArray());
                }
            }

            LogEx.LogInfo("获取查询订单明细补货设置信息");

            if (notStockupSkuList.Any())
            {
                LogEx.LogInfo("根据设置的产品类型过滤当前订单明细");

                var notStockupSkuData = notStockupSkuList.Select(s => new { s.OWNER_ID, s.SKU_ID }).ToList();
                detailList = detailList.Where(w => !notStockupSkuData.Contains(new { w.OWNER_ID, w.SKU_ID })).ToList();
                if (!detailList.Any())
                {
                    LogEx.LogInfo("没有需要处理的订单明细信息");
                    return;
                }
            }

            foreach (var detailGroup in detailList.GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                UnitOfWorkWrap.ProhibitCommit();
                LogEx.LogInfo($"循环处理订单备货信息,{detailGroup.Key},开始");
                try
                {
                    Stockup(detailGroup.ToList(), defLoc, stockupList.Where(w => w.SHIPPING_ORDER_ID == detailGroup.Key).GroupBy(g => g.ORDER_LINE_ID).ToDictionary(k => k.Key.Value, v => v.Max(m => m.LINE_ID) + 1));
                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    LogEx.LogError($"订单:{detailGroup.Key},备货错误，错误信息：{ex.Message}");
                    LogEx.LogError(ex);
                    continue;
                }
                this.Commit();
                LogEx.LogInfo($"循环处理订单备货信息,{detailGroup.Key},结束");
            }

            LogEx.LogInfo("本次备货结束");
        }
#endif
    }
}
