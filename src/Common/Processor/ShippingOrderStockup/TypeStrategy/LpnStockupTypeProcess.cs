/*
 * Prepares candidate inventory rows for LPN-based stockup in two passes. First, rows sharing SKU,
 * location and LPN are folded into the earliest of them. Then rows that tie on the rotation fields
 * are reordered by available quantity within the slots they already hold. The merge edits the
 * passed list and its row objects in place and throws a BusinessException when rows of one LPN
 * disagree on the traced fields; the sort returns a new list unless no rotation rules are given.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.ShippingOrderStockup.TypeStrategy
{
    /// <summary>
    /// Lpn备货类型处理过程
    /// </summary>
    public class LpnStockupTypeProcess : IStockupTypeProcess
    {
        public List<vinventory> Process(List<vinventory> invs, List<rotation_rule_detail> rotations, string[] tracedFields)
        {
            // Merging must come first so that each LPN is sorted as one row carrying its summed
            // quantities.
            MergeSaveLpnInv(invs, tracedFields);

            invs = Sort(invs, rotations);

            return invs;
        }

        /// <summary>
        /// 排序
        /// </summary>
        private List<vinventory> Sort(List<vinventory> invs, List<rotation_rule_detail> rotations)
        {
            // With no rotation rules the merged list is returned as is, in its incoming order.
            if (rotations == null || rotations.Count == 0)
            {
                return invs;
            }

            string[] fields = rotations.Select(n => n.ROTATION_FIELD).ToArray();

            // Rows are grouped by the key built from their rotation field values; only groups with
            // more than one row get reordered below.
            var r = invs.Select(n => new gq<string, vinventory>(CommonMethod.GenerateUniqueKey(n, fields), n))
                .GroupBy(n => n.Key, n => n.Value)
                .ToDictionary(n => n.Key, n => n.ToArray());

            vinventory[] newinvs = invs.ToArray();

            foreach (var item in r)
            {
                //新列表在旧列表中的索引
                if (item.Value.Length != 1)
                {
                    // Within a group, the positions its rows occupy stay fixed and are refilled in
                    // ascending AVAILABLE_QTY order. Example: rows with equal keys at positions 1
                    // (available 10) and 4 (available 3) become the 3-row at position 1 and the
                    // 10-row at position 4, while rows with other keys do not move.
                    int[] indexes = new int[item.Value.Length];
                    int i = 0;
                    foreach (var sub in item.Value)
                    {
                        indexes[i++] = Array.IndexOf(newinvs, sub);
                    }

                    i = 0;
                    foreach (var sub in item.Value.OrderBy(n => n.AVAILABLE_QTY))
                    {
                        newinvs[indexes[i++]] = sub;
                    }
                }
            }

            return newinvs.ToList();
        }

        /// <summary>
        /// 合并同计划的同LPN的库存
        /// </summary>
        private void MergeSaveLpnInv(List<vinventory> invs, string[] tracedFields)
        {
            // Rows whose LPN_ID equals DataNull.TheNull are left out, so inventory without an LPN
            // is never merged.
            var moreLpnInvs = invs
                .Where(n => n.LPN_ID != DataNull.TheNull)
                .GroupBy(n => new gs<string, string, string>(n.SKU_ID, n.LOC, n.LPN_ID))
                .Where(n => n.Count() > 1);

            List<vinventory> removeInvs = new List<vinventory>();

            foreach (var item in moreLpnInvs)
            {
                // Tracks the smallest list index in the group, so the merged row keeps the
                // earliest position, plus the traced-field key of the first row, which every other
                // row is compared against.
                int invIndex = int.MaxValue;
                string tracedUnique = null;

                foreach (var sub in item)
                {
                    int index = invs.IndexOf(sub);
                    if (index < invIndex)
                    {
                        invIndex = index;
                    }

                    string tracedUnique2 = CommonMethod.GenerateUniqueKey(sub, tracedFields);
                    if (tracedUnique == null)
                    {
                        tracedUnique = tracedUnique2;
                    }
                    else
                    {
                        CheckSameTracedFields(sub, tracedUnique, tracedUnique2);
                    }
                }

                // Quantities of every other row are added to the earliest row. Example: rows at
                // indexes 2 (INV_QTY 5) and 7 (INV_QTY 3) leave row 2 with 8 and queue row 7 for
                // removal; available quantity adds up the same way.
                foreach (var sub in item)
                {
                    if (sub != invs[invIndex])
                    {
                        invs[invIndex].INV_QTY += sub.INV_QTY;
                        invs[invIndex].AVAILABLE_QTY = invs[invIndex].AVAILABLE_QTY + sub.AVAILABLE_QTY;
                        removeInvs.Add(sub);
                    }
                }
            }

            // Removal waits until all groups are done so that the indexes found by IndexOf stay
            // valid during the loop.
            invs.RemoveAll(removeInvs);
        }

        /// <summary>
        /// 检查备货追踪属性一致性
        /// </summary>
        private void CheckSameTracedFields(vinventory inv, string trace1, string trace2)
        {
            // Any row whose key differs from the first row's key stops processing with an error
            // naming the LPN and SKU.
            if (trace1 != trace2)
            {
                throw new BusinessException(string.Format(C.R("相同{0}[{1}]{2}[{3}]备货追踪属性不一致"), C.R("LPN_ID"), inv.LPN_ID, C.R("SKU_ID"), inv.SKU_ID));
            }
        }
    }
}
