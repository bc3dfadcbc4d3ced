/*
 * Builds a dynamic-search QueryModel that targets specific SKUs per owner. For each distinct
 * OWNER_ID it adds an equality condition on OWNER_ID and an In condition on SKU_ID. Both
 * conditions share an OrGroup value that ties the pair to that owner. Unlike the order builder,
 * the field names are fixed.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class SkuExtensions
    {
        /// <summary>
        /// 通过SkuIds构建QueryModel对象
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static QueryModel BuildSkuIdInfoQueryModel(this List<SkuIdInfo> ids)
        {
            // Example: (O1,S1), (O1,S2), (O2,S9) give OWNER_ID = O1 with SKU_ID in [S1,S2],
            // grouped as "OWNER,O1". They also give OWNER_ID = O2 with SKU_ID in [S9], grouped as
            // "OWNER,O2". An empty list gives no items.
            List<ConditionItem> conditionItems = ids.GroupBy(g => g.OWNER_ID)
                .SelectMany(s =>
                    {
                        return new[]
                        {
                            new ConditionItem()
                            {
                                // Column names are hard-coded here, so the target table must
                                // expose OWNER_ID and SKU_ID.
                                Field = "OWNER_ID",
                                Method = QueryMethod.and,
                                Value = s.Key,
                                OrGroup = $"OWNER,{s.Key}"
                            },
                            new ConditionItem()
                            {
                                Field = "SKU_ID",
                                Method = QueryMethod.In,
                                Value = s.Select(a=>a.SKU_ID).ToArray(),
                                OrGroup = $"OWNER,{s.Key}"
                            }
                        };
                    }
                ).ToList();

            QueryModel queryModel = new QueryModel()
            {
                Items = conditionItems
            };
            return queryModel;
        }
    }
}
