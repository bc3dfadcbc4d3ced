/*
 * Reports stock available for adjustment, given a batch of owner, SKU, lot-attribute and
 * SKU-property keys. It turns the keys into one parameterised OR condition, applies it to an
 * inventory query and an order query, and sums the two per owner, SKU and both lot attributes.
 * Negative available quantities are raised to zero. Requested owner/SKU pairs that return no rows
 * get zero-quantity rows, one per requested lot pair, but only if the SKU record exists.
 */
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Utils;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        #region 方法

        /// <summary>
        /// 批量查询可调整库存
        /// </summary>
        /// <returns>可调整库存信息</returns>
        public List<InventoryFactoryInfo> SearchTransferInventoryGroupFactory(List<InventoryFactoryKey> items)
        {
            // An empty or null batch returns an empty list without touching the database.
            if (items == null || items.Count == 0)
            {
                return new List<InventoryFactoryInfo>();
            }
            var otherString = "DIFF";
            var entityDic = new Dictionary<string, Tuple<dynamic, List<dynamic>>>();

            foreach (var item in items)
            {
                // This overwrites the caller's item. The filled-in value then drives both the
                // grouping and the "!=" comparison further down.
                if (String.IsNullOrEmpty(item.SkuProperty))
                {
                    item.SkuProperty = otherString;
                }
                var skuKey = CommonMethod.GenerateUniqueKey(item.OwnerId, item.SkuId);

                // Each entry is keyed by owner and SKU. Item1 holds that pair, and Item2 collects
                // every lot pair requested for it; the zero rows are filled from these later.
                if (!entityDic.ContainsKey(skuKey))
                {
                    entityDic.Add(skuKey, new Tuple<dynamic, List<dynamic>>(new { OwnerId = item.OwnerId, SkuId = item.SkuId }, new List<dynamic>()));
                }

                entityDic[skuKey].Item2.Add(new { OwnerId = item.OwnerId, SkuId = item.SkuId, LotAttr01 = item.LotAttr01, LotAttr02 = item.LotAttr02 });
            }

            foreach (var key in entityDic.Keys.ToList())
            {
                // Distinct removes repeated lot pairs because anonymous objects compare by their
                // property values.
                var distinctList = entityDic[key].Item2.Distinct().ToList();
                entityDic[key].Item2.Clear();
                entityDic[key].Item2.AddRange(distinctList);
            }

            // Example: (O1,S1,L1,M1,""), (O1,S2,L1,M1,"") and (O1,S1,L2,M1,"X") form two groups.
            // The first is (O1,L1,M1,DIFF) with SKUs S1 and S2, and the second is (O1,L2,M1,X)
            // with S1.
            IEnumerable<IGrouping<dynamic, InventoryFactoryKey>> groups = items.GroupBy(n => new { OwnerId = n.OwnerId, LotAttr01 = n.LotAttr01, LotAttr02 = n.LotAttr02, SkuProperty = n.SkuProperty });

            var orGroupBuilder = new StringBuilder();
            var parameters = new DynamicParameters();
            var groupIndex = 0;

            orGroupBuilder.Append(" (");
            var isFirst = true;

            foreach (var group in groups)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    orGroupBuilder.Append(" OR ");
                }

                var ownerParam = "OwnerId" + groupIndex;
                var lot01Param = "LotAttr01_" + groupIndex;
                var lot02Param = "LotAttr02_" + groupIndex;
                var propertyParam = "SkuProperty" + groupIndex;
                var skuParams = new List<string>();
                var skuIndex = 0;

                foreach (var skuId in group.Select(n => n.SkuId))
                {
                    // Names carry the group and position indexes, so none collide across groups.
                    // In the example the names are SkuId0_0, SkuId0_1 and SkuId1_0. A SKU repeated
                    // inside one group gets a separate parameter each time.
                    var skuParam = "SkuId" + groupIndex + "_" + skuIndex;
                    parameters.Add(skuParam, (object)skuId);
                    skuParams.Add("@" + skuParam);
                    skuIndex++;
                }

                parameters.Add(ownerParam, (object)group.Key.OwnerId);
                parameters.Add(lot01Param, (object)group.Key.LotAttr01);
                parameters.Add(lot02Param, (object)group.Key.LotAttr02);
                parameters.Add(propertyParam, (object)group.Key.SkuProperty);

                orGroupBuilder.Append(" (");
                orGroupBuilder.Append(" INV.OWNER_ID = @" + ownerParam);
                orGroupBuilder.Append(" AND INV.SKU_ID IN (" + string.Join(",", skuParams) + ")");
                orGroupBuilder.Append(" AND LOT.LOT_ATTR01 = @" + lot01Param);
                orGroupBuilder.Append(" AND LOT.LOT_ATTR02 = @" + lot02Param);
                // A group whose property is DIFF in any letter case matches rows whose
                // SKU_PROPERTY differs from that value. Any other group requires equality.
                orGroupBuilder.Append(" AND LOT.SKU_PROPERTY " + (otherString.Equals((string)group.Key.SkuProperty, StringComparison.OrdinalIgnoreCase) ? "!=" : "=") + " @" + propertyParam);
                orGroupBuilder.Append(") ");
                groupIndex++;
            }

            orGroupBuilder.Append(") ");

            // The same AND-prefixed condition goes into both query texts, and both use the single
            // shared parameter set.
            var whereClond = " AND " + orGroupBuilder.ToString();

            // UNION ALL keeps inventory and order rows separately, so the outer GROUP BY adds them
            // together. Rows whose summed INV_QTY is not positive are dropped.
            var sql = @"SELECT OWNER_ID,SKU_ID,LOT_ATTR01,LOT_ATTR02,SUM(INV.INV_QTY) INV_QTY,SUM(AVAILABLE_QTY) AVAILABLE_QTY
                        FROM(
                        " + TransferInventorySql.Replace("#WHERE#", whereClond) + @"
                        UNION ALL
                        " + TransferOrderSql.Replace("#WHERE#", whereClond) + @"
                        ) INV
                        GROUP BY OWNER_ID,SKU_ID,LOT_ATTR01,LOT_ATTR02
                        HAVING SUM(INV_QTY) > 0";

            var result = repo.SqlQuery<InventoryFactoryInfo>(sql, parameters);

            foreach (var info in result)
            {
                // Only the available figure is clamped to zero; INV_QTY is already positive
                // because of the HAVING clause.
                if (info.AVAILABLE_QTY < 0)
                {
                    info.AVAILABLE_QTY = 0;
                }
            }

            // These are the owner/SKU keys that have at least one row after the query.
            var totalInfos = result.GroupBy(n => CommonMethod.GenerateUniqueKey(n.OWNER_ID, n.SKU_ID)).Select(n => n.Key).ToList();
            var skuInfos = new Dictionary<string, Dictionary<string, List<dynamic>>>();

            foreach (var info in entityDic)
            {
                // Zero rows are added only when an owner/SKU has no rows at all. If a SKU has some
                // rows, its requested lot pairs that are missing are not filled in.
                if (!totalInfos.Contains(info.Key))
                {
                    var key = entityDic[info.Key].Item1;

                    if (!skuInfos.ContainsKey(key.OwnerId))
                    {
                        skuInfos.Add(key.OwnerId, new Dictionary<string, List<dynamic>>());
                    }

                    skuInfos[key.OwnerId].Add(key.SkuId, info.Value.Item2);
                }
            }

            foreach(var kvp in skuInfos)
            {
                var ownerId = kvp.Key;
                var skuIds = kvp.Value.Keys.ToList();
                // SKU records are looked up once per owner, covering all of that owner's missing
                // SKUs.
                var skus = repo.GetByQuery<sku>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true, true);

                foreach (var item in kvp.Value)
                {
                    var existSku = skus.FirstOrDefault(n => n.SKU_ID == item.Key);

                    if (existSku != null)
                    {
                        // This adds one zero-quantity row for each distinct requested lot pair of
                        // the SKU.
                        result.AddRange(item.Value.Select(n => new InventoryFactoryInfo
                        {
                            OWNER_ID = n.OwnerId,
                            SKU_ID = n.SkuId,
                            LOT_ATTR01 = n.LotAttr01,
                            LOT_ATTR02 = n.LotAttr02,
                            INV_QTY = 0,
                            AVAILABLE_QTY = 0
                        }));
                    }
                }
            }

            return result;
        }

        #endregion
    }
}
