/*
 * Chooses and orders inventory rows for whole-pallet (LPN) picking, then hands each chosen row to
 * a subclass to allocate. IsValidInv screens rows and remembers pallets that have any rejected
 * row. SortInvs drops those pallets and mixed-pack pallets, folds each remaining multi-row pallet
 * into its first row, and orders rows lot group by lot group, by location category and by pallet
 * load ratio. For paired Double locations it places the outside pallet ahead of the inside one and
 * records the pair in locGroupMap; Calculator reads that map to skip an inside row while outside
 * rows of the pair are still unallocated. Calculator accepts only whole-case totals, and
 * WholeAssignPickTask is a helper that spreads a quantity over waiting lines.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
  public abstract class CalculatorPickTaskInfoWholeLpnBaseMode : CalculatorPickTaskInfoModeAbstrator
  {
    /// <summary>
    /// Keyed by LOC_GROUP. Item1 holds the rows at the first location of a two-location Double
    /// group and Item2 holds the rows at the second. Item1 shrinks as Calculator allocates its
    /// rows, which unblocks Item2. A new map is created on every SortInvs call.
    /// </summary>
    private Dictionary<string, Tuple<List<vinventory>, List<vinventory>>> locGroupMap;
    /// <summary>
    /// Maps the row kept in the sorted list for a multi-row pallet to every row of that pallet,
    /// itself included, so Calculator can treat their sum as one pick.
    /// </summary>
    private Dictionary<vinventory, List<vinventory>> invLpnGroups;
    /// <summary>
    /// Location+LPN keys of pallets with at least one row rejected by IsValidInv; SortInvs drops
    /// every row of such pallets.
    /// </summary>
    private List<string> invalidLpnIds;

    public override CalculatorGroup Group => CalculatorGroup.WholeCase;

    public override bool IsFollowInvSortRule => true;

    protected override WavePickTaskMode Mode => WavePickTaskMode.WholeLpn;

    public CalculatorPickTaskInfoWholeLpnBaseMode(IWmsWorkContext unity)
      : base(unity)
    {
    }

    /// <summary>
    /// Clears pallet groups and rejected keys; locGroupMap is rebuilt by SortInvs instead.
    /// </summary>
    public override void Reset()
    {
      base.Reset();
      this.invLpnGroups = new Dictionary<vinventory, List<vinventory>>();
      this.invalidLpnIds = new List<string>();
    }

    /// <summary>
    /// A row qualifies when its pack has a case quantity, its available quantity is above zero, it
    /// sits in a StorageLoc and it has an LPN. Online-pick SKUs also need a Single or Double
    /// location, while other SKUs need INV_QTY equal to AVAILABLE_QTY, meaning nothing on the row
    /// is reserved.
    /// </summary>
    protected override bool IsValidInv(vinventory inv)
    {
      // A pack without a usable case quantity makes GetCaseQty throw BusinessException; the row is
      // rejected before it can be recorded in invalidLpnIds.
      try
      {
        this.GetCaseQty(inv.PACK_ID);
      }
      catch (BusinessException)
      {
        return false;
      }
      location loc = this.GetLoc(inv.LOC);
      // A null AVAILABLE_QTY compares as false, so such rows fail.
      bool flag = inv.AVAILABLE_QTY > new Decimal?(0M) && loc.LOC_USAGE_SC == "StorageLoc" && !string.IsNullOrEmpty(CommonMethod.GetRealString(inv.LPN_ID));
      if (this.IsOnlinePickSku)
      {
        flag = flag && (loc.LOC_CATEGORY_SC == "Double" || loc.LOC_CATEGORY_SC == "Single");
      }
      else
      {
        flag = flag && inv.INV_QTY == inv.AVAILABLE_QTY;
      }
      // A storage-location row with an LPN that fails any check marks its whole pallet as
      // rejected, so SortInvs can also drop sibling rows that passed.
      if (!flag && loc.LOC_USAGE_SC == "StorageLoc" && !string.IsNullOrEmpty(CommonMethod.GetRealString(inv.LPN_ID)))
      {
        string lpnKey = this.GetLpnKey(inv);
        if (!this.invalidLpnIds.Contains(lpnKey))
          this.invalidLpnIds.Add(lpnKey);
      }
      return flag;
    }

    /// <summary>
    /// Pallet identity is location plus LPN, so the same LPN at two locations counts as two
    /// pallets.
    /// </summary>
    private string GetLpnKey(vinventory inv) => CommonMethod.GenerateUniqueKey(inv.LOC, inv.LPN_ID);

    /// <summary>
    /// Returns the rows to allocate, in order. A first pass handles pallets spread over several
    /// rows. A second pass walks lot groups and appends each group's rows ordered by location
    /// category and load ratio.
    /// </summary>
    protected override List<vinventory> SortInvs(IEnumerable<vinventory> invs)
    {
      this.locGroupMap = new Dictionary<string, Tuple<List<vinventory>, List<vinventory>>>();
      List<vinventory> orgInvs = invs.ToList();
      // Only pallets with two or more rows are handled here; single-row pallets pass through
      // unchanged.
      foreach (IGrouping<string, vinventory> grouping in ((IEnumerable<IGrouping<string, vinventory>>) orgInvs.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).GroupBy(n => this.GetLpnKey(n)).Where(n => n.Count<vinventory>() > 1)).ToList<IGrouping<string, vinventory>>())
      {
        if (this.invalidLpnIds.Contains(grouping.Key))
        {
          // invalidLpnIds is filled only by IsValidInv, so this filter covers only rows checked
          // since the last Reset.
          orgInvs.RemoveAll(((IEnumerable<vinventory>) grouping).ToArray<vinventory>());
        }
        else
        {
          List<vinventory> list = ((IEnumerable<vinventory>) grouping).ToList<vinventory>();
          vinventory key = list.First<vinventory>();
          List<string> list1 = list.Select<vinventory, string>(x => x.PACK_ID).Distinct<string>().ToList<string>();
          // A pallet holding more than one PACK_ID cannot be counted in one case quantity and is
          // dropped entirely.
          if (list1.Count > 1)
            orgInvs.RemoveAll(list);
          else
          {
            // The first row stands for the whole pallet: it stays in the work list and maps to all
            // of the pallet's rows, while the other rows leave the work list.
            this.invLpnGroups.Add(key, new List<vinventory>((IEnumerable<vinventory>) list));
            list.Remove(key);
            orgInvs.RemoveAll(list);
          }
        }
      }
      List<vinventory> vinventoryList = new List<vinventory>();
      List<string> list2 = orgInvs.Select<vinventory, string>(n => n.LOT).Distinct<string>().ToList<string>();
      // Lots are grouped by the configured WholeLpnModeGroupFunc when one is set, otherwise by a
      // key built from RECEIPT_DATE and EXPIRE_DATE, so lots with equal dates are sorted together.
      IEnumerable<IGrouping<string, lot_attribute>> source1 = from n in (IEnumerable<lot_attribute>) this.GetLots(list2)
        group n by n == null || this.Configuration.WholeLpnModeGroupFunc == null ? CommonMethod.GenerateUniqueKey<lot_attribute>(n, "RECEIPT_DATE", "EXPIRE_DATE") : this.Configuration.WholeLpnModeGroupFunc(n, this.Sku);
      Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
      foreach (IGrouping<string, lot_attribute> source2 in source1)
      {
        // Each lot maps to the shared list of all lots in its group, so any row's lot finds its
        // sibling lots with one lookup.
        List<string> list = source2.Select<lot_attribute, string>(n => n.LOT).ToList<string>();
        foreach (lot_attribute lotAttribute in (IEnumerable<lot_attribute>) source2)
          dictionary.Add(lotAttribute.LOT, list);
      }
      while (orgInvs.Count > 0)
      {
        // The lot group is taken from the first remaining row, so groups come out in the order in
        // which their first row appears in the input.
        string lot = ((IEnumerable<vinventory>) orgInvs).First<vinventory>().LOT;
        List<string> sameLotIds = dictionary[lot];
        List<vinventory> sameLotInvs = orgInvs.Where<vinventory>(n => sameLotIds.Contains(n.LOT)).ToList<vinventory>();
        // A lone row needs no location ordering and is appended as is.
        if (sameLotInvs.Count == 1)
        {
          vinventory inventory = sameLotInvs.First<vinventory>();
          vinventoryList.Add(inventory);
          orgInvs.Remove(inventory);
        }
        else
        {
          List<string> list3 = sameLotInvs.Select<vinventory, string>(n => n.LOC).Distinct<string>().ToList<string>();
          List<location> sameTypeLocations = this.GetLocs(list3);
          List<location> list4 = sameTypeLocations.Where<location>(n => n.LOC_CATEGORY_SC == "Single").ToList<location>();
          List<location> list5 = sameTypeLocations.Where<location>(n => n.LOC_CATEGORY_SC == "Double").ToList<location>();
          // Online-pick SKUs take Single locations before Double ones; other SKUs take Double
          // first. Locations of any other category follow in both cases.
          if (this.IsOnlinePickSku)
          {
            if (list4.Count > 0)
              vinventoryList.AddRange((IEnumerable<vinventory>) this.SortInvsByLpnFullLoadRatio(sameLotInvs, list4));
            if (list5.Count > 0)
            {
              List<vinventory> doublesLoc = this.SortDoublesLoc(sameLotInvs, list5);
              vinventoryList.AddRange((IEnumerable<vinventory>) doublesLoc);
            }
          }
          else
          {
            if (list5.Count > 0)
            {
              List<vinventory> doublesLoc = this.SortDoublesLoc(sameLotInvs, list5);
              vinventoryList.AddRange((IEnumerable<vinventory>) doublesLoc);
            }
            if (list4.Count > 0)
              vinventoryList.AddRange((IEnumerable<vinventory>) this.SortInvsByLpnFullLoadRatio(sameLotInvs, list4));
          }
          List<location> list6 = sameTypeLocations.Where<location>(n => !list4.Contains(n) && !list5.Contains<location>(n)).ToList<location>();
          if (list6.Count > 0)
            vinventoryList.AddRange((IEnumerable<vinventory>) this.SortInvsByLpnFullLoadRatio(sameLotInvs, list6));
          // Rows of this lot group leave the work list. Without this the loop would not end.
          orgInvs.RemoveAll(vinventoryList);
          orgInvs.RemoveAll(sameLotInvs);
        }
      }
      return vinventoryList;
    }

    /// <summary>
    /// Orders rows at Double locations by load ratio. For each LOC_GROUP with two or more of these
    /// locations, the lower PK_LOGICAL_LOC is taken as outside and the other as inside, and inside
    /// rows are moved behind the last outside row.
    /// </summary>
    private List<vinventory> SortDoublesLoc(
      List<vinventory> sameLotInvs,
      List<location> doubleLocations)
    {
      List<vinventory> loadRatio = this.SortInvsByLpnFullLoadRatio(sameLotInvs, doubleLocations);
      List<IGrouping<string, location>> list = doubleLocations.GroupBy<location, string>(n => n.LOC_GROUP).Where<IGrouping<string, location>>(n => n.Count<location>() > 1).ToList<IGrouping<string, location>>();
      if (list.Count > 0)
      {
        foreach (IGrouping<string, location> source in list)
        {
          location[] array = source.OrderBy<location, string>(n => n.PK_LOGICAL_LOC).ToArray<location>();
          // A group with an empty key, or with other than exactly two locations, stops sorting
          // with a BusinessException that lists its locations.
          if (string.IsNullOrEmpty(source.Key))
            throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000039"), (object) string.Join(",", source.Select<location, string>(n => n.LOC).ToList<string>())));
          if (array.Length != 2)
            throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000040"), (object) string.Join(",", source.Select<location, string>(n => n.LOC).ToList<string>())));
          location outsideLoc = array[0];
          location insideLoc = array[1];
          List<vinventory> list1 = loadRatio.Where<vinventory>(n => n.LOC == outsideLoc.LOC).ToList<vinventory>();
          List<vinventory> list2 = loadRatio.Where<vinventory>(n => n.LOC == insideLoc.LOC).ToList<vinventory>();
          // The pair is recorded only when both locations hold rows here, so Calculator blocks
          // inside rows only when an outside row exists.
          if (list1.Count > 0 && list2.Count > 0)
            this.locGroupMap.Add(source.Key, new Tuple<List<vinventory>, List<vinventory>>(list1, list2));
          int index = loadRatio.FindLastIndex((Predicate<vinventory>) (n => n.LOC == outsideLoc.LOC));
          if (index >= 0)
          {
            // For [I1, I2, O], the loop yields [I2, O, I1] and then [O, I2, I1]. Moved inside rows
            // end up after O, but in the reverse of their earlier order.
            while (true)
            {
              // FindIndex searches only the positions before index, so the loop ends once no
              // inside row precedes the last outside row.
              int num = loadRatio.FindIndex(0, index, (Predicate<vinventory>) (n => n.LOC == insideLoc.LOC));
              if (num != -1)
              {
                vinventory inventory1 = loadRatio[index];
                vinventory inventory2 = loadRatio[num];
                loadRatio.Remove(inventory2);
                // Removing an earlier row shifts the outside row one place left, so its index is
                // read again before inserting.
                index = loadRatio.IndexOf(inventory1);
                loadRatio.Insert(index + 1, inventory2);
              }
              else
                break;
            }
          }
        }
      }
      return loadRatio;
    }

    /// <summary>
    /// Keeps only rows at the given locations. Rows with a ratio at or below
    /// Template.CONTAINER_FULL_LOAD_RATE come first in ascending order, then rows above it in
    /// descending order. With a threshold of 0.8 and ratios 0.5, 0.9, 0.3 and 1.0, the order is
    /// 0.3, 0.5, 1.0, 0.9.
    /// </summary>
    private List<vinventory> SortInvsByLpnFullLoadRatio(
      List<vinventory> orgInvs,
      List<location> locations)
    {
      List<vinventory> source = new List<vinventory>();
      List<string> typelocIds = locations.Select<location, string>(n => n.LOC).ToList<string>();
      Dictionary<vinventory, Decimal> dictionary = orgInvs.Where<vinventory>(n => typelocIds.Contains(n.LOC)).ToList<vinventory>().ToDictionary<vinventory, vinventory, Decimal>((Func<vinventory, vinventory>) (n => n), (Func<vinventory, Decimal>) (n => this.GetLpnFullLoadRatio(n)));
      List<vinventory> list1 = dictionary.Where<KeyValuePair<vinventory, Decimal>>(n =>
      {
        Decimal num = n.Value;
        Decimal? containerFullLoadRate = Template.CONTAINER_FULL_LOAD_RATE;
        Decimal valueOrDefault = containerFullLoadRate.GetValueOrDefault();
        // When CONTAINER_FULL_LOAD_RATE has no value, both filters are false and the method
        // returns an empty list.
        return num <= valueOrDefault & containerFullLoadRate.HasValue;
      }).OrderBy<KeyValuePair<vinventory, Decimal>, Decimal>((Func<KeyValuePair<vinventory, Decimal>, Decimal>) (n => n.Value)).Select<KeyValuePair<vinventory, Decimal>, vinventory>((Func<KeyValuePair<vinventory, Decimal>, vinventory>) (n => n.Key)).ToList<vinventory>();
      List<vinventory> list2 = dictionary.Where<KeyValuePair<vinventory, Decimal>>(n =>
      {
        Decimal num = n.Value;
        Decimal? containerFullLoadRate = Template.CONTAINER_FULL_LOAD_RATE;
        Decimal valueOrDefault = containerFullLoadRate.GetValueOrDefault();
        return num > valueOrDefault & containerFullLoadRate.HasValue;
      }).OrderByDescending<KeyValuePair<vinventory, Decimal>, Decimal>((Func<KeyValuePair<vinventory, Decimal>, Decimal>) (n => n.Value)).Select<KeyValuePair<vinventory, Decimal>, vinventory>((Func<KeyValuePair<vinventory, Decimal>, vinventory>) (n => n.Key)).ToList<vinventory>();
      source.AddRange((IEnumerable<vinventory>) list1);
      source.AddRange((IEnumerable<vinventory>) list2);
      return source;
    }

    /// <summary>
    /// Ratio of the row's available cases to a full pallet of PALLET_TI times PALLET_HI cases,
    /// rounded to two places away from zero. For example, 240 available with case quantity 12, TI 5
    /// and HI 5 gives 20 / 25 = 0.80.
    /// </summary>
    private Decimal GetLpnFullLoadRatio(vinventory inv)
    {
      pack_detail lpnPackDetail = this.GetLpnPackDetail(inv.PACK_ID);
      // A missing or non-positive TI or HI leaves no pallet size, so a BusinessException names the
      // SKU, location, lot, pack and the offending value.
      if (!lpnPackDetail.PALLET_TI.HasValue || lpnPackDetail.PALLET_TI.Value <= 0M)
        throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000041"), (object) inv.SKU_ID, (object) C.R("LOC"), (object) inv.LOC, (object) C.R("LOT"), (object) inv.LOT, (object) inv.PACK_ID, (object) C.R("WavePickTask_CreateWavePickTaskStrategy_000042"), (object) lpnPackDetail.PALLET_TI));
      if (!lpnPackDetail.PALLET_HI.HasValue || lpnPackDetail.PALLET_HI.Value <= 0M)
        throw new BusinessException(string.Format(C.R("WavePickTask_CreateWavePickTaskStrategy_000041"), (object) inv.SKU_ID, (object) C.R("LOC"), (object) inv.LOC, (object) C.R("LOT"), (object) inv.LOT, (object) inv.PACK_ID, (object) C.R("WavePickTask_CreateWavePickTaskStrategy_000043"), (object) lpnPackDetail.PALLET_HI));
      return Math.Round(inv.AVAILABLE_QTY.GetValueOrDefault() / this.GetCaseQty(inv.PACK_ID) / (lpnPackDetail.PALLET_TI.Value * lpnPackDetail.PALLET_HI.Value), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Decides whether one sorted row, or the pallet it represents, can be picked whole, and passes
    /// it to the matching abstract overload.
    /// </summary>
    public override void Calculator(vinventory inv)
    {
      List<vinventory> removeOutsideInvs = (List<vinventory>) null;
      this.locData.Register(inv.LOC);
      location location = this.locData.GetLocation();
      // locGroupMap is created in SortInvs, so this method needs SortInvs to have run first.
      if (!string.IsNullOrEmpty(location.LOC_GROUP) && this.locGroupMap.ContainsKey(location.LOC_GROUP))
      {
        List<vinventory> item = this.locGroupMap[location.LOC_GROUP].Item1;
        // A row at the inside location is skipped while outside rows of its pair remain
        // unallocated.
        if (this.locGroupMap[location.LOC_GROUP].Item2.Contains(inv) && item.Count > 0)
          return;
        // For an outside row, the pair's outside list is kept so the row can be removed from it
        // after a successful allocation.
        if (item.Contains(inv))
          removeOutsideInvs = item;
      }
      Decimal num1 = inv.AVAILABLE_QTY.GetValueOrDefault();
      bool flag1 = false;
      if (this.invLpnGroups.ContainsKey(inv))
      {
        // A pallet's representative row is judged on the sum of all of the pallet's rows.
        num1 = this.invLpnGroups[inv].Sum<vinventory>(n => n.AVAILABLE_QTY.GetValueOrDefault());
        flag1 = true;
      }
      bool flag2 = false;
      Decimal caseQty = this.GetCaseQty(inv.PACK_ID);
      // Totals that are not a whole number of cases are skipped; with case quantity 12, a total of
      // 36 passes and 30 does not.
      if (num1 % caseQty != 0M)
        return;
      // A pallet can total whole cases while its single rows do not, as with 30 + 6 at case
      // quantity 12; multiLotWholeCase tells the overload so.
      if (flag1 && this.invLpnGroups[inv].Any<vinventory>(n => n.AVAILABLE_QTY.GetValueOrDefault() % caseQty != 0M))
        flag2 = true;
      if (flag1)
      {
        if (!this.Calculator(this.invLpnGroups[inv], num1, caseQty, flag2))
          return;
        // Outside rows leave the list only when the overload reports success. Once the list is
        // empty, inside rows of the pair are no longer skipped.
        this.RemoveOutsideInvs(removeOutsideInvs, inv);
      }
      else
      {
        if (!this.Calculator(inv, num1, caseQty))
          return;
        this.RemoveOutsideInvs(removeOutsideInvs, inv);
      }
    }

    private void RemoveOutsideInvs(List<vinventory> removeOutsideInvs, vinventory inv)
    {
      if (removeOutsideInvs == null)
        return;
      removeOutsideInvs.Remove(inv);
    }

    /// <summary>
    /// Returns true when the rows were allocated; only then does Calculator clear an outside row
    /// from its pair.
    /// </summary>
    protected abstract bool Calculator(vinventory inv, Decimal totalQty, Decimal caseQty);

    protected abstract bool Calculator(
      List<vinventory> inv,
      Decimal totalQty,
      Decimal caseQty,
      bool multiLotWholeCase);

    /// <summary>
    /// Spreads suplureQty over waits in order, giving each at most the whole-case part of its
    /// SUPLURE_QTY and adding to any amount already in dic. Returns whatever is left after the last
    /// wait.
    /// </summary>
    protected Decimal WholeAssignPickTask(
      Decimal caseQty,
      Decimal suplureQty,
      Dictionary<WavePickTaskWaitingList, Decimal> dic,
      List<WavePickTaskWaitingList> waits)
    {
      foreach (WavePickTaskWaitingList wait in waits)
      {
        // With case quantity 12, a SUPLURE_QTY of 25 gives a cap of 24.
        Decimal num = wait.SUPLURE_QTY - wait.SUPLURE_QTY % caseQty;
        // When the remainder is below the cap, the wait takes all of it, even if that is not whole
        // cases. For example, caps of 24 and 36 with 30 to give yield 24 and then 6, and the
        // method returns 0.
        if (num > suplureQty)
        {
          if (dic.ContainsKey(wait))
            dic[wait] += suplureQty;
          else
            dic.Add(wait, suplureQty);
          suplureQty = 0M;
        }
        else
        {
          // A wait below one case has a cap of 0 and still gets a zero entry in dic.
          if (dic.ContainsKey(wait))
            dic[wait] += num;
          else
            dic.Add(wait, num);
          suplureQty -= num;
        }
        if (suplureQty == 0M)
          break;
      }
      return suplureQty;
    }
  }
}
