/*
 * Collapses inventory rows into one row per combination of the chosen summary dimensions, and
 * later expands the sorted summary rows back to their originals. Init sets the dimensions, adds
 * SKU_ID and LOC to a non-empty list, and clears the mapping. Summary fills a mapping from each
 * summary row to the rows of its group, and OrignalMapping reads that mapping. The calls must go
 * Init, Summary, OrignalMapping, and only Init rebuilds the mapping.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Inv.SummaryInv
{
    /// <summary>
    /// 库存汇总处理器
    /// </summary>
    public class SummaryInvProcessor : ISummaryInvProcessor
    {
        private List<string> defaultDimension;
        private List<string> summaryDimension;
        private Dictionary<vinventory, List<vinventory>> mappingInvs;

        public void Init(List<string> summaryDimension)
        {
            // When the given dimensions are empty the mapping stays null and Summary returns rows
            // unchanged.
            this.mappingInvs = null;
            this.summaryDimension = this.FillDefaultDimension(summaryDimension);
        }

        private List<string> DefaultDimension
        {
            get
            {
                if (this.defaultDimension == null)
                {
                    this.defaultDimension = new List<string>() { nameof(vinventory.SKU_ID), nameof(vinventory.LOC) };
                }
                return this.defaultDimension;
            }
        }

        private List<string> FillDefaultDimension(List<string> summaryDimension)
        {
            if (summaryDimension.IsEmpty())
            {
                return summaryDimension;
            }
            // Adding the default dimensions changes the caller's list in place.
            this.mappingInvs = new Dictionary<vinventory, List<vinventory>>();
            foreach (var fieldName in this.DefaultDimension)
            {
                if (!summaryDimension.Contains(fieldName))
                {
                    summaryDimension.Add(fieldName);
                }
            }
            return summaryDimension;
        }
        /// <param name="isUsedFirstInv">true 每一组第一个作为代表，如果是false,则每组生成新的Inv</param>
        public List<vinventory> Summary(List<vinventory> invs, bool isUsedFirstInv = false)
        {
            if (this.summaryDimension.IsEmpty())
            {
                return invs;
            }
            var groupKey = this.summaryDimension.ToArray();
            // Rows that agree on every dimension form one group, and each group yields one
            // returned row.
            foreach (var groupInvs in invs.GroupBy(n => n.GenerateUniqueKey(groupKey)))
            {
                var lstGroupInvs = groupInvs.ToList();
                //使用当组的第一个库存作为返回的对象填充，其他字段赋值为null，
                //对汇总库存维度外的库存数量，相加设置到对象中
                var newGroupInv = isUsedFirstInv ? lstGroupInvs.First() :  this.BuildNewInv(lstGroupInvs);
                //记录正常的组
                this.mappingInvs.Add(newGroupInv, lstGroupInvs);
            }
            // The returned rows are the mapping's keys, so OrignalMapping can find each group
            // again from them.
            return this.mappingInvs.Keys.ToList();
        }
        private vinventory BuildNewInv(List<vinventory> groupInvs)
        {
            // The new row starts as a copy of the group's first row.
            var inv = groupInvs.First().Map<vinventory,vinventory>();
            var expFields = typeof(LotAttributeDTO).GetProperties().Select(n=>n.Name).ToList();
            expFields = expFields.Union(typeof(InvKeyDTO).GetProperties().Select(n => n.Name).ToList()).ToList();
            // Lot attribute and inventory key fields outside the summary dimensions are cleared on
            // the copy, while the dimension fields keep the value the group shares.
            expFields.RemoveAll(n => this.summaryDimension.Contains(n));
            inv.ClearNew(expFields);
            var decimalProperties = typeof(vinventory).GetProperties().Where(n => n.PropertyType.IsDecimal()).ToList();
            foreach (var property in decimalProperties)
            {
                // Every property whose type IsDecimal accepts is totalled over the group, with
                // null counted as 0; for example, AVAILABLE_QTY values 5 and null give 5.
                var summary = groupInvs.Sum(n => {
                    var value = property.GetValue(n);
                    if (value != null)
                    {
                        return (decimal)value;
                    }
                    return 0;
                });
                property.SetValue(inv, summary);
            }
            return inv;
        }

        /// <summary>
        /// 执行完SummaryInv，有些业务需要将库存加载原始库存
        /// 例如在进行分配计算时，不能使用汇总后的库存进行可用性计算，原因就是一批货物生产日期不同，影响后续操作
        /// 又如，需要将计算出来的结果，保存到数据表中，而不是使用已经过汇总的库存
        /// </summary>
        public List<vinventory> OrignalMapping(List<vinventory> invs)
        {
            if (this.mappingInvs.IsEmpty())
            {
                return invs;
            }
            // Each summary row is replaced in place by its group's original rows, so the sorted
            // order holds at group level; a row that Summary did not return makes the indexer
            // throw KeyNotFoundException.
            return invs.SelectMany(n => this.mappingInvs[n]).ToList();
        }
    }
}
