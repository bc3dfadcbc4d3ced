/*
 * Orders inventory rows by aisle, in a rotating aisle sequence that starts just after the aisle of
 * the most recent pick from the last seven days. GenerateInvs gets that aisle order from
 * GetPassageSequenceList and each row's aisle from the base class's GetInvPassageDic. It then
 * emits the rows aisle by aisle in that order. Rows whose location has no positive aisle are
 * dropped, and so are rows in aisles that the rule's RulePassages leaves out.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.AllocateLocGroup
{
    public partial class Allocate3DPassageLocGroup : AllocateLocGroupBase
    {
        public Allocate3DPassageLocGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        public override IEnumerable<vinventory> GenerateInvs(IEnumerable<vinventory> invs)
        {
            // Empty input is returned as the same instance instead of a new list.
            if (!invs.Any())
            {
                return invs;
            }
            var result = new List<vinventory>();
            var passageList = GetPassageSequenceList();
            if (!passageList.Any())
            {
                return result;
            }
            var dic = GetInvPassageDic(invs);
            if (!dic.Any())
            {
                return result;
            }
            foreach (var item in passageList)
            {
                // The decimal aisle from the dictionary is compared with the int aisle number, and
                // the dictionary is scanned once for each aisle in the sequence.
                var listInv = dic.Where(x => x.Value == item).Select(x => x.Key);
                if (listInv.Any())
                {
                    result.AddRange(listInv);
                }
            }
            return result;
        }

        private List<int> GetPassageSequenceList()
        {
            var result = new List<int>();
            var maxPassage = GetLocMaxPassage();
            if (maxPassage == 0)
            {
                return result;
            }
            // The lookback window begins at midnight seven days before today.
            var lastDate = DateTime.Now.Date.AddDays(-7);
            // The newest pick detail created in the window, or null when there is none, in which
            // case start stays 1.
            shipping_pick_detail lastOutPick = repo.GetQueryableByQuery<shipping_pick_detail>(x => x.CREATED_DATE >= lastDate, false).OrderByDescending(n => n.CREATED_DATE).FirstOrDefault();
            string lastOutLoc;
            // With setting SYS-10189 on and an LPN on the pick, the LPN's pallet position stands
            // in for the pick location.
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189", null, false))
            {
                if (!string.IsNullOrWhiteSpace(CommonMethod.GetRealString(lastOutPick?.LPN_ID)))
                {
                    lastOutLoc = repo.GetByID<lpn>(lastOutPick.LPN_ID)?.PALLET_POSITION;
                }
                else
                {
                    lastOutLoc = lastOutPick?.LOC;
                }
            }
            else
            {
                lastOutLoc = lastOutPick?.LOC;
            }
            // Example: maxPassage 5 and last pick in aisle 3 give start 4, so the sequence is
            // 4,5,1,2,3. If the last aisle is 5 or more, start stays 1 and the sequence is 1..5.
            var start = 1;
            if (!string.IsNullOrWhiteSpace(lastOutLoc))
            {
                var outPassage = repo.GetByID<location>(lastOutLoc)?.PASSAGE;
                if (outPassage != null)
                {
                    var apassage = Convert.ToInt32(outPassage.Value);
                    if (apassage < maxPassage)
                    {
                        start = apassage + 1;
                    }
                }
            }
            for (int i = start; i <= maxPassage; i++)
            {
                result.Add(i);
            }
            for (int i = 1; i < start; i++)
            {
                result.Add(i);
            }
            // 如果有规则排数存在则只能分配该排数
            if (RulePassages != null)
            {
                // The filter keeps the rotation order. If no aisle matches, the result is empty,
                // and GenerateInvs then returns no rows.
                result = result.Where(x => RulePassages.Contains(x)).ToList();
            }
            return result;
        }

        /// <summary>
        /// The highest aisle number over all locations; 0 when no location has an aisle.
        /// </summary>
        private int GetLocMaxPassage()
        {
            // Max over the nullable PASSAGE yields null when no location has a positive aisle.
            var max = repo.GetQueryableByQuery<location>(x => x.PASSAGE > 0, false).Max(x => x.PASSAGE);
            return max.HasValue ? Convert.ToInt32(max.Value) : 0;
        }
    }
}
