/*
 * Tracks SKU ids per owner so callers can add batches and learn which ids are new, skipping ones
 * already recorded. UsingOwner sets a default owner that the owner-less overloads of AddSkuIds and
 * GetSkuIds pass on. If no default owner is set, those calls store nothing and return empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public class SkuIdCollection
    {
        //不使用owner的情况下存储skuids及判断是否在所有容器中
        string usingOwenrId;

        /// <summary>
        /// 存储货主下的skuids
        /// </summary>
        Dictionary<string, HashSet<string>> skuIds;
        public SkuIdCollection()
        {
            skuIds = new Dictionary<string, HashSet<string>>();
        }
        public void UsingOwner(string ownerId)
        {
            this.usingOwenrId = ownerId;
        }

        /// <summary>
        /// 添加SKU集合,返回新增的SKUCODE 除去已经存在的
        /// </summary>
        /// <returns></returns>
        public List<string> AddSkuIds(string ownerId, params string[] skuIds)
        {
            return AddSkuIds(ownerId, (IEnumerable<string>)skuIds);
        }

        /// <summary>
        /// 添加SKU集合,返回新增的SKUCODE 除去已经存在的
        /// </summary>
        /// <returns></returns>
        public List<string> AddSkuIds(string ownerId, IEnumerable<string> skuIds)
        {
            // An empty owner or an empty input stores nothing and reports no new ids.
            if (string.IsNullOrEmpty(ownerId) || skuIds.Count() == 0)
            {
                return new List<string>();
            }

            if (!this.skuIds.ContainsKey(ownerId))
            {
                // For an owner's first batch the set drops duplicates, but the returned list is
                // the input as given, so ["A","A"] returns both entries.
                this.skuIds.Add(ownerId, new HashSet<string>(skuIds));
                return skuIds.ToList();
            }
            else
            {
                var ownerSkuIds = this.skuIds[ownerId];
                // New ids are gathered before any is added, so an id repeated within one batch,
                // e.g. ["B","B"] against a stored {"A"}, is returned twice but stored once.
                var newSkuIds = new List<string>();
                foreach (var skuCode in skuIds)
                {
                    if (!ownerSkuIds.Contains(skuCode))
                    {
                        newSkuIds.Add(skuCode);
                    }
                }
                foreach (var skuCode in newSkuIds)
                {
                    ownerSkuIds.Add(skuCode);
                }
                return newSkuIds;
            }
        }

        /// <summary>
        /// 添加SKU集合,返回新增的SKUCODE 除去已经存在的
        /// </summary>
        /// <returns></returns>
        public List<string> AddSkuIds(params string[] skuIds)
        {
            return AddSkuIds(this.usingOwenrId, skuIds);
        }

        /// <summary>
        /// 添加SKU集合,返回新增的SKUCODE 除去已经存在的
        /// </summary>
        /// <returns></returns>
        public List<string> AddSkuIds(IEnumerable<string> skuIds)
        {
            return AddSkuIds(this.usingOwenrId, skuIds);
        }

        /// <summary>
        ///  取  SKU集合
        /// </summary>
        /// <returns></returns>
        public List<string> GetSkuIds()
        {
            return GetSkuIds(this.usingOwenrId);
        }

        /// <summary>
        /// 取  SKU集合
        /// </summary>
        /// <returns></returns>
        public List<string> GetSkuIds(string ownerId)
        {
            if (string.IsNullOrEmpty(ownerId) || !skuIds.ContainsKey(ownerId))
            {
                return new List<string>();
            }
            else
            {
                // Returns a copy, so changing the list leaves the stored set untouched.
                return skuIds[ownerId].ToList();
            }

        }
    }
}
