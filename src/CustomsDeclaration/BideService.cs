/*
 * Builds the data for one step of wave picking: it loads a wave, turns its status and type codes
 * into display text, reads the wave's pick rows that still have an allocated quantity, and chooses
 * one owner/SKU/external-lot/location group to show. The caller passes the current location, SKU
 * and lot with the NextLoc, NextSku and NextBol flags. The method then stays on that group, moves
 * to the next lot or SKU in the location, or moves to the next location, wrapping to the start of
 * the list at the end. The chosen group is summed into one PICK_LIST entry. Weighted SKUs also get
 * inventory and zone data, and PICK_INFO holds per-line quantities.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.ModelIncludeQuery;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class BideService : IBideService
    {
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;

        /// <summary>Takes the work context and its repository (nothing set them).</summary>
        public BideService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            _unity = unity;
            _repo = repo;
        }
        UnitOfWork<scmwmsContext> _unitofWork;
        
        /// <summary>
        /// 查询波次拣货列表
        /// </summary>
       public BDWaveQueryDTO SerachWavePickInfo(string WaveId, string Loc, string SkuId, string ExternalLotId, bool NextLoc, bool NextSku,string SortField, bool NextBol)
        {
            var outboundSrv = _unity.Resolve<OutboundInfoService>();
            var baseInfoSrv = _unity.Resolve<BaseInfoService>();
            BDWaveQueryDTO renData = new BDWaveQueryDTO();
            var waveStatusDict = CommonMethod.GetSysCodeDictonary( "WaveStatus", _unity);
            var waveTypeDict = CommonMethod.GetSysCodeDictonary( "WaveType", _unity);
            // Null means no wave was mapped, and the caller then gets an empty DTO with no header
            // data.
            var wave = AutoMapperTool.Map(_repo.GetByID<wave>(WaveId), new WaveQueryDTO());
            if (wave == null) return renData;
            var waveDetails = _repo.GetByQuery<wave_detail>(n => n.WAVE_ID == WaveId);
            CommonMethod.MapData(wave, renData);
            // Codes missing from the system-code dictionary are kept as they are rather than
            // blanked.
            if (!string.IsNullOrEmpty(renData.WAVE_STATUS_SC) && waveStatusDict.ContainsKey(renData.WAVE_STATUS_SC))
            {
                renData.WAVE_STATUS_SC = waveStatusDict[renData.WAVE_STATUS_SC];
            }
            if (!string.IsNullOrEmpty(renData.WAVE_TYPE) && waveTypeDict.ContainsKey(renData.WAVE_TYPE))
            {
                renData.WAVE_TYPE = waveTypeDict[renData.WAVE_TYPE];
            }
            // Kept as its own object so it can be taken out of srcModel2 by reference later, which
            // lets the location search also see rows with nothing left to pick.
            var boostSrcItem = new ConditionItem { Field = "ALLOCATED_QTY", Method = QueryMethod.GreaterThan, Value=0 };
            var srcModel = new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Equal, Value=WaveId },
                    boostSrcItem,
                }
            };
            // A separate list is filled here, so removing the quantity filter or adding the LOC
            // condition later changes only srcModel2.
            var srcModel2 = new QueryModel();
            srcModel2.Items.AddRange(srcModel.Items);
            // The rows come back in SortField order, and every next-location and index step below
            // depends on that order, so rows at one location are treated as one contiguous run.
            var waveLocList = outboundSrv.GetWavePickListByWaveId(srcModel2, SortField);
            // With no allocated rows left, only the wave header is returned.
            if (waveLocList.Count == 0) return renData;
            List<v_shipping_pick_list> minorSkus = null;
            List<v_shipping_pick_list> skuLoc = null;
            List<v_shipping_pick_list> renLocPicks;
            // With no location given, the first contiguous run of rows becomes the current
            // location's picks.
            if (string.IsNullOrEmpty(Loc))//初始查询
            {
                minorSkus = new List<v_shipping_pick_list>();
                skuLoc = new List<v_shipping_pick_list>();
                var firstLoc = waveLocList.First().LOC;
                foreach (var pick in waveLocList)
                {
                    if (pick.LOC != firstLoc) break;
                    minorSkus.Add(pick);
                }
            }
            else//loc已存在
            {
                skuLoc = new List<v_shipping_pick_list>();
                string nextLoc = null;
                var locIndex = 0;
                srcModel2.Items.Remove(boostSrcItem);
                // The view is checked without the quantity filter: only when the wave has no row
                // at Loc at all is Loc swapped for the nearest location that still has picks.
                if (!_repo.GetQueryableByQuery<v_shipping_pick_list>(n => n.WAVE_ID == WaveId && n.LOC == Loc).Any())
                {
                    var validResLoc = waveLocList.Select(n=>n.LOC).Distinct().ToList();
                    validResLoc.Add(Loc);
                    // Loc is added to the keys so its own entity comes back with the wave's
                    // locations and its logical number can be read.
                    var locEntityList = _repo.GetByIDs<location>(n=>n.LOC,validResLoc,false);//查出来的数据就是对应的location
                    var curLocEntity = locEntityList.FirstOrDefault(n=>n.LOC==Loc);
                    if (curLocEntity==null)
                    {
                        throw new BusinessException($"货位{Loc},不存在");
                    }
                    var locLogicalNo = curLocEntity.PK_LOGICAL_LOC;
                    
                    if (string.IsNullOrEmpty(locLogicalNo))
                    {
                        Loc = waveLocList.First().LOC;
                    }
                    else
                    {
                        try
                        {
                            // TryParse does not throw, so a non-numeric logical number counts as
                            // 0. Example: current "105" with candidates "100" and "108" gives gaps
                            // 5 and 3, so Loc becomes the "108" location. On a tie, the first
                            // candidate found wins because the test is strictly less than.
                            decimal.TryParse(locLogicalNo, out decimal curLocNumber);
                            decimal locNumber =0;
                            decimal gap = decimal.MaxValue;
                            foreach (var loc in locEntityList.Where(n=>n.LOC!=Loc).ToList())
                            {
                                decimal.TryParse(loc.PK_LOGICAL_LOC, out locNumber);
                                locNumber = Math.Abs(locNumber - curLocNumber);
                                if (locNumber < gap)
                                {
                                    Loc = loc.LOC;
                                    gap = locNumber;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Loc = waveLocList.First().LOC;
                        }

                    }
                }
                // Empty when Loc has no allocated rows left, such as a location whose picks are
                // all done.
                minorSkus = waveLocList.Where(n => n.LOC == Loc).ToList();
                if (minorSkus.Count == 0)
                {
                    // Only with NextBol does the code find the location after a finished Loc. It
                    // does this by querying again without the quantity filter, limited to Loc and
                    // the wave's open locations.
                    if (NextBol)
                    {
                      var locs = waveLocList.Select(n => n.LOC).Distinct().ToList();
                    locs.Add(Loc);
                  
                    srcModel2.Items.Remove(boostSrcItem);
                    srcModel2.Items.Add(new ConditionItem {Field="LOC",Method=QueryMethod.In,Value=locs});
                    var newList = outboundSrv.GetWavePickListByWaveId(srcModel2, SortField);
                    minorSkus = newList.Where(n => n.LOC == Loc).ToList();
                    if (minorSkus.Count>0)
                    {
                        // The row after Loc's last row gives the next location. When Loc is last,
                        // the list wraps to its first row, and a wrap back to Loc itself means
                        // there is nowhere to go.
                        var stratIndex = newList.IndexOf(minorSkus.Last());
                        if (stratIndex < newList.Count - 1)
                        {
                            nextLoc = newList[stratIndex + 1].LOC;
                        }
                        else
                        {
                            nextLoc = newList[0].LOC;
                            if (nextLoc == Loc)
                            {
                                nextLoc = null;
                            }
                        }
                        if (!string.IsNullOrEmpty(nextLoc))
                        {
                            locIndex = waveLocList.FindIndex(n => n.LOC == nextLoc);
                        }
                        // Cleared and forced to next-location mode because Loc has nothing to
                        // pick, so the result comes from skuLoc. NextBol is reset so the SKU
                        // branch cannot set NextLoc a second time.
                        minorSkus.Clear();
                            NextLoc = true;
                            NextBol = false;
                    }
                    }
                   
                }
                else
                {
                    // The index after the last row of Loc starts the next location's run. At the
                    // end of the list it wraps to index 0.
                    locIndex = waveLocList.IndexOf(minorSkus.Last());
                    if (locIndex < waveLocList.Count - 1)
                    {
                        nextLoc = waveLocList[locIndex + 1].LOC;
                        locIndex++;
                    }
                    else
                    {
                        nextLoc = waveLocList.First().LOC;
                        locIndex = 0;
                    }
                }
                // Gathers only the contiguous run at nextLoc starting at locIndex. A wrap that
                // lands back on Loc leaves skuLoc empty.
                if (!string.IsNullOrEmpty(nextLoc) && nextLoc != Loc)
                {
                    for (int i = locIndex; i < waveLocList.Count; i++)
                    {
                        var move = waveLocList[i];
                        if (move.LOC != nextLoc) break;
                        skuLoc.Add(move);
                    }
                }
            }

            #region 选择出库单据相关的货品信息  
            renLocPicks = null;
            if (!NextLoc)
            {
                // GroupBy keeps the order of first occurrence, so after sorting by SKU_ID the
                // groups run in SKU order. These groups are what the next-SKU index steps move
                // through.
                var skuLocGrp = minorSkus.OrderBy(n => n.SKU_ID).ToList()
                .GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.EXTERNAL_LOT, g.LOC }).ToList();
                if (NextSku == false)
                {
                    // Without both a SKU and a lot, the first group of the location is shown.
                    if (string.IsNullOrEmpty(SkuId) || string.IsNullOrEmpty(ExternalLotId))
                    {
                        if (skuLocGrp.Count > 0)
                        {
                            renLocPicks = skuLocGrp[0].ToList();
                        }
                        else
                        {
                            renLocPicks = new List<v_shipping_pick_list>();
                        }

                    }
                    else
                    {
                        // Keeps the caller's exact SKU and lot group when it still has allocated
                        // rows.
                        var curSkuIndex = skuLocGrp.FindLastIndex(n => n.Key.SKU_ID == SkuId && n.Key.EXTERNAL_LOT == ExternalLotId);
                        if (curSkuIndex < skuLocGrp.Count && curSkuIndex >= 0)
                        {
                            renLocPicks = skuLocGrp[curSkuIndex].ToList();
                        }
                        else if (NextBol)
                        {
                            // The lot is gone, so the lots of the same SKU are sorted with it and
                            // the next one is taken. Example: lots A and C with a current lot of B
                            // sort to A, B, C, so C is shown. With no later lot, the flow falls
                            // through to the next SKU.
                            var skuGrps = skuLocGrp.FindAll(n => n.Key.SKU_ID == SkuId);
                            var skus = skuGrps.Select(n => n.Key.EXTERNAL_LOT).ToList();
                            skus.Add(ExternalLotId);
                            skus = skus.OrderBy(n => n).ToList();
                            var extIndex = skus.IndexOf(ExternalLotId);
                            if (extIndex < skus.Count - 1)
                            {
                                string extId = skus[extIndex + 1];
                                renLocPicks = skuGrps.First(n => n.Key.EXTERNAL_LOT == extId).ToList();
                            }
                            else
                            {
                                NextSku = true;//本货位中准备往下一个货位走，所以先不移动
                            }
                        }
                        else
                        {
                            renLocPicks = new List<v_shipping_pick_list>();
                        }
                    }
                }
                if (NextSku)
                {
                    // A SKU not found gives -1, so the first group is taken. After the last group
                    // it wraps to group 0 when there is more than one group. Otherwise, with
                    // NextBol, it moves on to the next location.
                    var curSkuIndex = skuLocGrp.FindLastIndex(n => n.Key.SKU_ID == SkuId);
                    if (curSkuIndex < skuLocGrp.Count - 1)
                    {
                        renLocPicks = skuLocGrp[curSkuIndex + 1].ToList();
                    }
                    else if (skuLocGrp.Count > 1)
                    {
                        renLocPicks = skuLocGrp[0].ToList();
                    }
                    else if (NextBol)
                    {
                        NextLoc = true;
                    }
                    else
                    {
                        renLocPicks = new List<v_shipping_pick_list>();
                    }
                }
            }
            // The first SKU group of the next location is shown, or an empty list when skuLoc
            // holds nothing.
            if (NextLoc)
            {
                var renGrp = skuLoc.OrderBy(n => n.SKU_ID).ToList().GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.EXTERNAL_LOT, g.LOC }).ToList().FirstOrDefault();
                renLocPicks = renGrp == null ? new List<v_shipping_pick_list>() : renGrp.ToList();
            }
            #endregion
            if (renLocPicks != null && renLocPicks.Count > 0)
            {
                var pick = renLocPicks.First();
                renData.PICK = new PickDetailGrpSkuLotLocQuery
                {
                    SHIPPING_ORDER_IDS = renLocPicks.Select(s1 => s1.SHIPPING_ORDER_ID).Distinct().ToList(),
                    PICK_IDS = renLocPicks.Select(s1 => s1.PICK_ID).Distinct().ToList(),
                    OWNER_ID = pick.OWNER_ID,
                    SKU_ID = pick.SKU_ID,
                    SKU_NAME = pick.SKU_NAME,
                    LOC = pick.LOC,
                    EXTERNAL_LOT = pick.EXTERNAL_LOT,
                    ORDER_QTY = renLocPicks.Sum(s1 => CommonMethod.GetDecPlus(s1.ALLOCATED_QTY, s1.PICKED_QTY, s1.SHIPPED_QTY)),
                    ALLOCATED_QTY = renLocPicks.Sum(s1 => s1.ALLOCATED_QTY),
                    PICKED_QTY = renLocPicks.Sum(s1 => s1.PICKED_QTY),
                    REVIEWED_QTY = renLocPicks.Sum(s1 => s1.REVIEWED_QTY),
                };
                // PICK_LIST holds the same object as PICK, so what SetSkuInfo writes into the list
                // entry can be read through PICK below.
                renData.PICK_LIST = new List<PickDetailGrpSkuLotLocQuery> { renData.PICK };
            }
            if (renData.PICK != null)
            {
                var locid = renData.PICK.LOC;
                // Expects the picked location to exist. The zone may be missing, which is handled
                // further down.
                var zone_id = _repo.GetByID<location>(locid).ZONE_ID;
                var curzone = _repo.GetByID<zone>(zone_id);
                var extlotid = renData.PICK.EXTERNAL_LOT;
                baseInfoSrv.SetSkuInfo(renData.PICK_LIST, renData.PICK.OWNER_ID, renData.PICK.SKU_ID, new Dictionary<string, string> { { "IS_WEIGHTED", "IS_WEIGHTED" } }, _unity);

                // Only weighted SKUs get the available quantity at this owner, SKU, location and
                // lot, plus the zone's REMNANT_TS_LOC. A null sum becomes 0.
                if (renData.PICK.IS_WEIGHTED=="Y")
                {
                    var vinvetorys = _repo.GetQueryableByQuery<vinventory>(q =>
                    q.OWNER_ID == renData.PICK.OWNER_ID
                    && q.SKU_ID == renData.PICK.SKU_ID
                    && q.LOC == locid
                    && q.EXTERNAL_LOT == extlotid
                    ).ToList();
                    renData.PICK.REMNANT_TS_QTY = vinvetorys.Sum(s => s.AVAILABLE_QTY).GetValueOrDefault();
                    renData.PICK.ZONE_ID = zone_id;
                    if(curzone!= null)
                    renData.PICK.REMNANT_TS_LOC = curzone.REMNANT_TS_LOC;
                }
                renData.PICK_INFO = renLocPicks.Select(s => new { s.LOC, s.SKU_ID, s.OWNER_ID, s.SHIPPING_ORDER_ID, s.ALLOCATED_QTY })
                    .Select(s => new { LINE_ID = waveDetails.First(f => f.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID).LINE_ID, s.ALLOCATED_QTY })
                    .OrderBy(o => o.LINE_ID).GroupBy(g => g.LINE_ID).Select(s => string.Format("[{0}]-{1}", s.Key, s.Sum(s1 => s1.ALLOCATED_QTY).ToString("0"))).ToList();
                // The total goes on the DTO and PICK is cleared, so callers read the group through
                // PICK_LIST, which still holds the object.
                renData.ALLOCATED_QTY = renData.PICK.ORDER_QTY;
                renData.PICK = null;
            }
            return renData;
        }
    }
}
