/*
 * Batching helpers for whole-order release. ValidationDisabled answers whether a type is in its
 * list. WholeOrderBatchProcess must get Init with all order ids and the large orders, with their
 * line counts, before any other member is used. Its GetBatchOrderIds then lazily yields one batch
 * holding every large order of 500–999 lines. The remaining ids are cut into pages by BatchProcess
 * until a page comes back empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.Model.DTO;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 禁用专用
    /// </summary>
    public class ValidationDisabled
    {
        public ValidationDisabled(List<Type> types)
        {
            // A null list becomes empty, so IsDisabled returns false for every type instead of
            // throwing.
            Types = types ?? new List<Type>();
        }

        private List<Type> Types { get; set; }

        public bool IsDisabled(Type t)
        {
            return Types.Contains(t);
        }
    }

    /// <summary>
    /// 一单列数超500指定500一批，超1000指定1000一批
    /// </summary>
    public class LargeLineCountBatchData
    {
        public string OrderId { get; set; }
        public int LineCount { get; set; }
    }

    /// <summary>
    /// 针对行数过大的需求单独处理
    /// </summary>
    public class LargeLineBatchDealData
    {
        public int BatchDealLimit { get; set; }
        public bool IsBatchDealCompleted { get; set; }
    }

    /// <summary>
    /// 整单下达拆分批次
    /// </summary>
    public class WholeOrderBatchProcess
    {
        private List<string> allOrderIds;
        private List<LargeLineCountBatchData> largeLineCountOrders;
        private HashSet<string> largeLineCountOrderIds;

        private LargeLineBatchDealData defaultLargeLineBatchDealData;
        public int LargeLineCount => 100;

        public bool HasLargeLineCountData => this.largeLineCountOrders.Count > 0;
        public LargeLineBatchDealData LargeLineBatchDealData { get; private set; }

        /// <summary>
        /// 初始化单据与大量行数单据
        /// </summary>
        public void Init(List<string> allOrderIds, List<LargeLineCountBatchData> largeLineCountOrders)
        {
            this.allOrderIds = allOrderIds ?? new List<string>();
            this.largeLineCountOrders = largeLineCountOrders ?? new List<LargeLineCountBatchData>();

            // These ids are removed from the regular stream later, so a large order is never
            // batched twice.
            largeLineCountOrderIds = this.largeLineCountOrders.Select(n => n.OrderId).ToHashSet();

            defaultLargeLineBatchDealData = new LargeLineBatchDealData()
            {
                BatchDealLimit = 1000
            };
        }

        public IEnumerable<List<string>> GetBatchOrderIds()
        {
            // Grouping by whether the count is in [500, 1000) and sorting keys descending puts the
            // mid-size group (true) first. Large orders under 500 or at 1000 and above share the
            // false group.
            var idlookup = largeLineCountOrders.ToLookup(n => n.LineCount >= 500 && n.LineCount < 1000).OrderByDescending(n => n.Key);

            // The true group does not advance the index, so paging of the later stream starts at
            // 0.
            int index = 0;

            foreach (var group in idlookup)
            {
                if(group.Key == true)
                {
                    yield return group.Select(n => n.OrderId).ToList();

                    continue;
                }

                // The false group's large orders are concatenated ahead of the regular ids and
                // paged together.
                BatchProcess<string> batchProcess = new BatchProcess<string>(group.Select(n => n.OrderId).Concat(allOrderIds.Where(n => !largeLineCountOrderIds.Contains(n))));

                while (true)
                {
                    var list = batchProcess.ImportDataListByBatch(index);

                    // An empty page ends the whole sequence, so the regular loop below does not
                    // run a second time.
                    if (list.Count <= 0)
                    {
                        yield break;
                    }

                    yield return list;


                    index++;
                }
            }

            // Reached only when there is no false group, so the regular orders are batched here.
            BatchProcess<string> regularBatchProcess = new BatchProcess<string>(allOrderIds.Where(n => !largeLineCountOrderIds.Contains(n)));

            while (true)
            {
                var list = regularBatchProcess.ImportDataListByBatch(index);

                if (list.Count <= 0)
                {
                    yield break;
                }

                yield return list;

                index++;
            }

        }
    }
}
