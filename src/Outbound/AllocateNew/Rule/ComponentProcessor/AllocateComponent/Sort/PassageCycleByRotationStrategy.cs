/*
 * Orders stock for allocation by cycling through aisles, overriding Cycle of
 * PassageCycleByIdStrategy. Stock with an aisle is cut into consecutive runs that share the values
 * of the rotation-rule fields ranked before the aisle field. A run whose rows span more than one
 * aisle is reordered by CalcCycle, starting from the last aisle used. That aisle comes first from
 * the shared PassageProvide and then from the last row of each run. Stock without an aisle is
 * appended at the end in its input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.SummaryInv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Applications.Infrastructure.DataSourceProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort
{
    /// <summary>
    /// 存储策略平巷单元循环存储实现
    /// PASSAGE循环方向为自动，用上次循环最后一个PASSAGE进行循环
    /// 巷道内循环方向为A2Z, 层-列-巷-道-库位
    /// </summary>
    public class PassageCycleByRotationStrategy : PassageCycleByIdStrategy
    {
        private VInventoryDataSourceProvide dataSourceProvide;

        private CacheRuleInfo ruleInfo;

        public PassageCycleByRotationStrategy(
            CacheLocationData locationData,
            AllocateShareData shareData,
            ISummaryInvProcessor summaryInvProcessor, VInventoryDataSourceProvide dataSourceProvide, CacheRuleInfo ruleInfo)
            : base(locationData,shareData, summaryInvProcessor)
        {
            this.dataSourceProvide = dataSourceProvide;
            this.ruleInfo = ruleInfo;
        }

        protected override List<vinventory> Cycle(List<vinventory> invs)
        {
            List<vinventory> results = new List<vinventory>();
            List<vinventory> filterInvs = invs.Where(n => HasPassageId(n.LOC)).ToList();
            List<rotation_rule_detail> rotationFields = GetRotationFields();
            // Each row gets a key built from its rotation field values. With no fields every row
            // gets the same key, so all aisle stock forms one run.
            var keys = filterInvs.ToDictionary(n => n, n => GenerateUniqueKey(n, rotationFields));
            
            // This is the aisle the pack strategy recorded from the last location of its previous
            // results.
            decimal cycleLessThanValue = ShareData.PassageProvide.Get();
            // Equal keys must be adjacent to share a run. For keys A, B, A the two A rows form
            // separate runs.
            for (int i = 0, j; i < filterInvs.Count; i = j, i++)
            {
                // j scans ahead while keys match, then steps back so the run spans i to j. The
                // header's i = j, i++ starts the next run at j + 1. Example: keys A, A, B give
                // runs 0–1 and 2–2.
                for (j = i + 1; j < filterInvs.Count && keys[filterInvs[i]] == keys[filterInvs[j]]; j++);
                j--;

                List<vinventory> SubInvs = filterInvs.Range(i, j);
                // A single row, or rows all in one aisle, need no cycling and keep their order.
                if (SubInvs.Count == 1 || SubInvs.Select(n => GetPassageId(n.LOC)).Distinct().Count() == 1)//只有一条或巷道都是相同到，不用循环
                {
                    results.AddRange(SubInvs);
                }
                else
                {
                    results.AddRange(CalcCycle(SubInvs, cycleLessThanValue));
                }
                // The next run cycles from the aisle where this run's output ended.
                cycleLessThanValue = GetPassageId(results.Last().LOC);
            }
            // Rows without an aisle come after all cycled stock.
            results.AddRange(invs.Where(n => !HasPassageId(n.LOC)));
            return results;
        }

        /// <summary>
        /// 获取轮询字段
        /// </summary>
        /// <returns></returns>
        private List<rotation_rule_detail> GetRotationFields()
        {
            // With no rotation rule the field list is empty and every key matches.
            if (ShareData.RotationRuleId == null)
                return new List<rotation_rule_detail>();
            // Fields are ranked by execution sequence, then by line id.
            List<rotation_rule_detail> rotations = ruleInfo.GetRatationRuleDetails(ShareData.RotationRuleId).OrderBy(n => n.EXECUTE_SEQ_NO).ThenBy(n => n.LINE_ID).ToList();
            int index = rotations.FindIndex(n => 
                n.ROTATION_FIELD.IsIn("PASSAGE_ID", "PASSAGE"));
            // If the aisle field is missing (-1), no truncation is done and all fields are
            // returned. If it comes first (0), no field precedes it and the key list is empty.
            if (index < 0) return rotations;
            if (index == 0) return new List<rotation_rule_detail>();
            // Example: with the aisle field at position 2, the fields at positions 0 and 1 are
            // kept as the run key.
            return rotations.Range(0, index - 1);
        }

        /// <summary>
        /// 生产字段值
        /// </summary>
        /// <param name="inv"></param>
        /// <param name="rotationFields"></param>
        /// <returns></returns>
        private string GenerateUniqueKey(vinventory inv, List<rotation_rule_detail> rotationFields)
        {
            // The data source is loaded with this row. Each field's value is read by table and
            // field name, turned into a string, and joined into one key.
            dataSourceProvide.InitByModel(inv);
            return CommonMethod.GenerateUniqueKey(rotationFields.Select(n => dataSourceProvide.GetValue(n.TABLE_NAME, n.ROTATION_FIELD).ToStringVal()).ToArray());
        }
    }
}
