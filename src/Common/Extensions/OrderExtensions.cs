/*
 * Builds a dynamic-search QueryModel that targets specific order lines. For each distinct ORDER_ID
 * it adds one equality condition on the order field and one In condition on the line field. Both
 * conditions carry the same OrGroup value, which ties the pair to that order. The caller names the
 * fields, so the same builder serves tables whose order or line columns are named differently.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// 通过OrderIds构建QueryModel对象
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="orderIdField">Order表OrderId字段名</param>
        /// <param name="lineIdField">Order表明细OrderId字段名</param>
        /// <returns></returns>
        public static QueryModel BuildOrderIdInfoQueryModel(this List<OrderDetailIdInfo> ids, string orderIdField, string lineIdField = "LINE_ID")
        {
            // Example: ids (A,1), (A,2), (B,5) give four items. The first pair is order field = A
            // with line in [1,2], grouped as "ORDER,A". The second pair is order field = B with
            // line in [5], grouped as "ORDER,B". An empty list gives no items.
            List<ConditionItem> conditionItems = ids.GroupBy(g => g.ORDER_ID)
                .SelectMany(s =>
                    {
                        return new[]
                        {
                            new ConditionItem()
                            {
                                // Field name comes from the caller; lineIdField defaults to
                                // LINE_ID when not supplied.
                                Field = orderIdField,
                                Method = QueryMethod.and,
                                Value = s.Key,
                                OrGroup = $"ORDER,{s.Key}"
                            },
                            new ConditionItem()
                            {
                                Field = lineIdField,
                                Method = QueryMethod.In,
                                Value = s.Select(a=>a.LINE_ID).ToArray(),
                                OrGroup = $"ORDER,{s.Key}"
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
