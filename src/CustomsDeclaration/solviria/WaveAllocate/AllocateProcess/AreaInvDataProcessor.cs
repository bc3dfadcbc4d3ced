/*
 * Turns a SKU's inventory rows into buckets per area and per production date, and merges such
 * buckets across areas. GenerateAreaInvData groups rows by the area of their location. Within each
 * area it groups by production date, dropping dates that lie too far after the earliest one. The
 * resulting AreaInvData lists area ids in sorted order, so later selection walks areas in a fixed
 * sequence. MergeInvData folds several areas' date buckets into one ProductDateInvData.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// 库区库存数据处理
    /// </summary>
    public class AreaInvDataProcessor
    {
        CacheLocationData locationData;

        public AreaInvDataProcessor(CacheLocationData locationData)
        {
            this.locationData = locationData;
        }

        public AreaInvData GenerateAreaInvData(string skuId, int areaProductDateLimit, List<vinventory> skuInvs)
        {
            AreaInvData data = new AreaInvData()
            {
                //库区库存数据
                AreaData = skuInvs.GroupBy(n =>
                {
                    // Register is called first so that GetArea reads the area of this row's
                    // location. That area id is the grouping key.
                    locationData.Register(n.LOC);
                    return locationData.GetArea().AREA_ID;
                })
                .ToDictionary(n => n.Key, n => GenerateProductDateRageInvData(areaProductDateLimit, n.ToList()))
            };
            // Sorting the keys gives a fixed area order that does not depend on dictionary
            // ordering.
            data.AreaIds = data.AreaData.Keys.OrderBy(n => n).ToList();

            return data;
        }

        /// <summary>
        /// 不同生产日期数据
        /// </summary>
        /// <param name="areaProductDateLimit"></param>
        /// <param name="invs"></param>
        /// <returns></returns>
        private ProductDateInvData GenerateProductDateRageInvData(int areaProductDateLimit, List<vinventory> invs)
        {
            Dictionary<DateTime, List<vinventory>> productDateRageInvs = null;

            // Rows with no production date fall into the DateTime.MinValue bucket. That bucket
            // sorts first and so becomes the earliest date in the range check.
            Dictionary<DateTime, List<vinventory>> productDateInvs = invs.GroupBy(m => m.PRODUCE_DATE == null ? DateTime.MinValue.Date
            : m.PRODUCE_DATE.Value).ToDictionary(m => m.Key, m => m.ToList());
            //生产日期升序
            var productDates = productDateInvs.Keys.OrderBy(n => n).ToList();
            //1个生产日期或生产日期间隔满足要求，则都返回
            if (productDates.Count != 1 && areaProductDateLimit <= (productDates.Last() - productDates.First()).Days)
            {
                // 生成过滤不满足数据
                DateTime productDate = productDates[0];
                // Trimming happens only when there are several dates spanning at least the limit.
                // It keeps the earliest date and each later date that is less than
                // areaProductDateLimit days after it. For example, with limit 30 and dates at day
                // offsets 0, 19 and 35, the span is 35 ≥ 30, so days 0 and 19 are kept and the
                // loop stops at 35. A limit of int.MaxValue never triggers trimming.
                productDateRageInvs = new Dictionary<DateTime, List<vinventory>>() { { productDate, productDateInvs[productDate] } };
                for (int i = 1; i < productDates.Count; i++)
                {
                    //间隔时间限定
                    if (areaProductDateLimit <= (productDates[i] - productDate).Days)
                    {
                        break;
                    }

                    productDateRageInvs.Add(productDates[i], productDateInvs[productDates[i]]);
                }
            }
            else
            {
                // With one date, or a span shorter than the limit, every date bucket is kept
                // unchanged.
                productDateRageInvs = productDateInvs;
            }

            return new ProductDateInvData(productDateRageInvs);
        }

        /// <summary>
        /// 合并商品库区库存数据
        /// </summary>
        /// <param name="rangeData"></param>
        /// <returns></returns>
        public ProductDateInvData MergeInvData(List<ProductDateInvData> rangeData)
        {
            // Starting from an empty accumulator means the inputs' date lists are copied rather
            // than extended. An empty input list yields an empty result.
            ProductDateInvData result = new ProductDateInvData(new Dictionary<DateTime, List<vinventory>>());
            for (int i = 0; i < rangeData.Count; i++)
            {
                result = MergeInvData(result, rangeData[i]);
            }

            return result;
        }

        /// <summary>
        /// 合并商品库区库存数据
        /// </summary>
        /// <returns></returns>
        public ProductDateInvData MergeInvData(ProductDateInvData productDate, ProductDateInvData productDateInvData)
        {
            bool isAdd = false;
            foreach (var date in productDateInvData.ProductDates)
            {
                if (!productDate.ProductDates.Contains(date))
                {
                    isAdd = true;
                    productDate.ProductDates.Add(date);
                    // A date that is new to the first argument gets a copy of the incoming list. A
                    // known date has the incoming rows appended. Either way the first argument is
                    // changed in place and returned.
                    productDate.ProductDataInvs.Add(date, new List<vinventory>(productDateInvData.ProductDataInvs[date]));
                    continue;
                }

                productDate.ProductDataInvs[date].AddRange(productDateInvData.ProductDataInvs[date]);
            }
            // Sort is only needed when a date was appended, because existing dates keep their
            // place.
            if (isAdd)
            {
                productDate.Sort();
            }

            return productDate;
        }
    }
}
