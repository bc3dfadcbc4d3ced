/*
 * Checks that a manual stockup line asks for no more than the available inventory matching its
 * tracking-field values, and throws a BusinessException otherwise. It loads the owner and SKU into
 * the shared owner cache, takes the SKU's stockup rule or falls back to the owner's, and gathers
 * that rule's tracking fields. It then compares the requested quantity with the summed available
 * quantity of the inventory rows that share the same key built from those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using System.Linq.Expressions;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Filter;
using SCM.Contract.WMS7.IService;
using Newtonsoft.Json;
using System.Data;
using SCM.WMS7.DTO.Message;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 用于示查询出库相关数据查询信息接口
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 检测备货数量是否大于库存中的可用数量
        /// </summary>
        /// <param name="unity">IWmsWorkContext</param>
        /// <param name="pickItem">ShippingStockupDetailQueryDTO</param>
        void CheckStockQtyOverInvAvailableQty(IWmsWorkContext unity, ShippingStockupDetailQueryDTO pickItem)
        {
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            // The owner, SKU and SKU rule are added to this cache instance before the rule lookups
            // below read from it.
            cacheOwnerInfo.AddOwners(new[] { pickItem.OWNER_ID }, false);
            cacheOwnerInfo.AddSkus(pickItem.OWNER_ID, new[] { pickItem.SKU_ID });
            cacheOwnerInfo.AddSkuRules(pickItem.OWNER_ID, new[] { pickItem.SKU_ID });
            // Only rows with a positive available quantity are fetched, so an owner and SKU
            // without such rows fails straight away.
            var inventoryList = crudRepository.GetByQuery<vinventory>(p =>
                    p.OWNER_ID == pickItem.OWNER_ID && p.SKU_ID == pickItem.SKU_ID && p.AVAILABLE_QTY > 0).ToList();
            if (null == inventoryList || !inventoryList.Any())
            {
                throw new BusinessException(C.R(string.Format("货主[{0}]货品[{1}]没有可用库存,请检查!", pickItem.OWNER_ID,
                    pickItem.SKU_ID)));
            }

            // The SKU-level rule takes priority, and the owner's rule is used only when the SKU's
            // rule id is null or empty.
            var stockupRuleId = cacheOwnerInfo.GetSkuRule(pickItem.OWNER_ID, pickItem.SKU_ID)?.STOCKUP_RULE_ID; //获取货品的备货规则
            if (string.IsNullOrEmpty(stockupRuleId)) //如果货品没有获取到备货规则
            {
                stockupRuleId = cacheOwnerInfo.GetOwner(pickItem.OWNER_ID, false)?.STOCKUP_RULE_ID; //从货主获取备货规则
            }

            var stockupFieldList = new List<string>();
            if (null != CacheMethod.GetStockupRule(stockupRuleId, unity))
            {
                // Only detail rows whose IS_STOCKUP_TRACKING is exactly "Y" count as tracking
                // fields.
                var sturList = CacheMethod.GetStockupRuleDetailList(stockupRuleId, unity)
                    .Where(w => null != w.IS_STOCKUP_TRACKING && w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
                stockupFieldList = sturList.Select(s => s.FIELD_ID).ToList();
            }

            // This is reached both when no rule is found and when the rule has no tracking fields.
            if (stockupFieldList.Count < 1)
            {
                throw new BusinessException("必须设置备货规则手工备货跟踪字段");
            }

            // The pick line and each inventory row are keyed with the same field list, so they
            // match only on equal tracking values.
            var inventoryKey = CommonMethod.GenerateUniqueKey(pickItem, stockupFieldList.ToArray());
            // For example, with batch as the tracking field, rows for batch A with 5 and 3 and
            // batch B with 2 give A→8 and B→2. A pick of 9 for batch A then fails below, while a
            // pick of 8 passes.
            var groupInventory = inventoryList.GroupBy(p => CommonMethod.GenerateUniqueKey(p, stockupFieldList.ToArray()))
                .ToDictionary(k => k.Key, v => v.Sum(p => p.AVAILABLE_QTY));
            if (!groupInventory.ContainsKey(inventoryKey))
            {
                throw new BusinessException(C.R(string.Format("货主[{0}]货品[{1}]备货规则[{2}]没有可用库存,请检查!", pickItem.OWNER_ID,
                    pickItem.SKU_ID, stockupRuleId)));
            }

            var availableQty =
                groupInventory[inventoryKey]; //按照备货跟踪字段对库存进行分组用【备货跟踪字段值拼接的key】检索【库存可用量】，map的key为【备货跟踪字段值拼接的key】,value为按照备货跟踪字段对库存进行分组后库存可用量
            // Equal quantities pass, and only strictly larger requests are rejected.
            if (pickItem.STOCKUP_QTY > availableQty)
            {
                throw new BusinessException(C.R(string.Format(
                    "货主[{0}]货品[{1}]备货规则[{2}]备货数量[{3}]大于库存可用库存量[{4}],请检查!", pickItem.OWNER_ID, pickItem.SKU_ID,
                    stockupRuleId, pickItem.STOCKUP_QTY, availableQty)));
            }
        }
    }
}
