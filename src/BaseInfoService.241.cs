/*
 * Builds the summed pick lines for one wave and supports picking them by location. Pick detail
 * rows are fetched and, when usage codes are given, narrowed to locations with those codes. They
 * are then grouped either by caller-chosen fields or by a fixed key. Each summed row gets its
 * positive-quantity pack levels, lot attributes and SKU user-defined fields. The list is then
 * ordered by a sort setting read from configuration, with LOC as the fallback. WavePickByLoc is a
 * thin entry point that forwards to WavePickCaseByLoc with an empty fourth argument.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Audit;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Changes;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InterfaceDTO;
using SCM.WMS7.DTO.InterfaceDTO.InterfalceOutbound;
using SCM.WMS7.DTO.InterfaceDTO.WMS;
using SCM.WMS7.DTO.LE;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SystemConfig;
using SCM.WMS7.DTO.Transaction;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 跨波次波次拣货
        public List<WavePickDetailSumQueryDTO> GetWavePickSumDatas(string waveId, string fromLoc, string ownerID, string skuID, string customerid, WHConfigQueryDTO wh, string isshipping = "N", List<string> groupFields = null, List<string> LocUsageScs = null)
        {
            // Starts empty, so if no pick rows remain the method still reaches the final ordering
            // and returns an empty list.
            var pickSumList = new List<WavePickDetailSumQueryDTO>();
            try
            {
                var cr = unity.Resolve<CrudRepositoryBase>();
                var pickList = GetPickDetailInfos(waveId, ownerID, fromLoc, skuID, customerid, wh, isshipping);
                if (LocUsageScs != null && LocUsageScs.Count > 0)
                {
                    // Matching locations are found by LOC_USAGE_SC and reduced to distinct LOC
                    // codes.
                    var locids = cr.GetByQuery<location>(q => LocUsageScs.Contains(q.LOC_USAGE_SC)).Select(s => s.LOC).Distinct().ToList();
                    // If no location carries any of the codes, locids is empty and the pick list
                    // is left unfiltered rather than emptied.
                    if (locids != null && locids.Count > 0)
                    {
                        pickList = pickList.Where(s => locids.Contains(s.LOC)).ToList();
                    }
                }
                if (pickList.Count > 0)
                {
                    if (groupFields != null && groupFields.Count > 0)
                    {//动态分组
                        // Fields outside this default list end up in groupLost and are passed
                        // separately to DynamicMultiGroup. For example, groupFields
                        // {"LOC","BATCH"} gives groupLost {"BATCH"}.
                        var defaultGroupLoc = new List<string>() { "OWNER_ID", "SKU_OWNER_ID", "SKU_ID", "SKU_NAME", "LOC", "UOM_ID", "PACK_ID", "PACK_QTY", "LOT", "KEY_LOT", "LPN_ID", "CASE_ID","PK_LOGICAL_LOC"
                                                  ,"VENDOR_ID","VENDOR_NAME"};
                        var groupLost = groupFields.Except(defaultGroupLoc).ToList();
                        // The two extra lists name the five quantity columns that the default
                        // branch sums and the PICK_ID column that it joins.
                        var dynamicDic = new Common.DynamicMultiGroup<ShippingPickDetailQueryDTO, WavePickDetailSumQueryDTO>(groupFields, groupLost,
                                new List<string>() { "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" }, new List<string>() { "PICK_ID" });
                        pickSumList = dynamicDic.GroupTo(pickList);

                    }
                    else
                    {
                        //默认分组
                        pickSumList = (from p in pickList
                                       group p by new
                                       {
                                           // Rows that share every key field, including
                                           // WAVE_LINE_ID, collapse into one summed row. Two picks
                                           // P1 and P2 with PICKED_QTY 3 and 2 become one row with
                                           // PICKED_QTY 5 and PICK_ID "P1,P2".
                                           p.WAVE_LINE_ID,
                                           p.SKU_OWNER_ID,
                                           p.OWNER_ID,
                                           p.SKU_ID,
                                           p.SKU_NAME,
                                           p.LOC,
                                           p.UOM_ID,
                                           p.PACK_ID,
                                           p.PACK_QTY,
                                           p.LOT,
                                           p.KEY_LOT,
                                           p.LPN_ID,
                                           p.CASE_ID,p.PK_LOGICAL_LOC
                                       } into g
                                       select new WavePickDetailSumQueryDTO()
                                       {
                                           // WAVE_ID comes from the parameter, not from the group
                                           // key.
                                           WAVE_ID = waveId,
                                           WAVE_LINE_ID = g.Key.WAVE_LINE_ID,
                                           SKU_OWNER_ID = g.Key.SKU_OWNER_ID,
                                           OWNER_ID = g.Key.OWNER_ID,
                                           SKU_ID = g.Key.SKU_ID,
                                           SKU_NAME = g.Key.SKU_NAME,
                                           LOC = g.Key.LOC,
                                           UOM_ID = g.Key.UOM_ID,
                                           PACK_ID = g.Key.PACK_ID,
                                           PACK_QTY = g.Key.PACK_QTY,
                                           LOT = g.Key.LOT,
                                           KEY_LOT = g.Key.KEY_LOT,
                                           LPN_ID = g.Key.LPN_ID,
                                           CASE_ID = g.Key.CASE_ID,
                                           STOCKUP_QTY = g.Sum(s => s.STOCKUP_QTY),
                                           ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY),
                                           PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                                           SHIPPED_QTY = g.Sum(s => s.SHIPPED_QTY),
                                           REVIEWED_QTY = g.Sum(s => s.REVIEWED_QTY),
                                           PICK_ID = string.Join(",", g.Select(s => s.PICK_ID).ToArray()),
                                           PK_LOGICAL_LOC = g.Key.PK_LOGICAL_LOC                                           
                                       })
                                  .ToList();
                    }

                    //包装数据
                    var packids = pickSumList.Select(n => n.PACK_ID).Distinct().ToList();
                    // Only pack levels with a positive PACK_QTY are loaded, read without locks,
                    // for every pack used by the summed rows.
                    var packlist = cr.GetByQuery<pack_detail>(q => packids.Contains(q.PACK_ID) && q.PACK_QTY > (int?)0, enableNoLock: true);
                    var packdetails = WmsAutoMapper.Mapper.Map<List<pack_detail>, List<PackDetailQueryDTO>>(packlist);

                    // These arrays may hold duplicates. They only feed Contains filters, so the
                    // lookups below are each done once for all rows.
                    var skuIds = pickSumList.Select(n => n.SKU_ID).ToArray();
                    var lots = pickSumList.Select(n => n.LOT).ToArray();
                    var lotlist= cr.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT));
                    // The SKU UDF query filters on SKU_ID alone. The owner is matched per row
                    // further down, so a SKU shared by two owners is loaded for both.
                    var skulist= cr.GetByQuery<sku_udf>(n => skuIds.Contains(n.SKU_ID));
                    // Enrichment uses the in-memory lists, so this loop issues no further queries.
                    foreach (var item in pickSumList)
                    {
                        //赋值包装明细
                        item.PackDetails = packdetails.Where(x => x.PACK_ID == item.PACK_ID).OrderBy(x => x.PACK_LEVEL).ToList();
                        // The first lot record with the same LOT is used. When none exists,
                        // LOT_ATTRIBUTE stays unset.
                        var lotAtbts = lotlist.FirstOrDefault(n => n.LOT == item.LOT);
                        if (lotAtbts != null)
                        {
                            item.LOT_ATTRIBUTE = WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeQueryDTO>(lotAtbts);
                        }
                        // Matching on both SKU_OWNER_ID and SKU_ID picks the UDF record that
                        // belongs to the row's own SKU owner.
                        var skuUDF = skulist.FirstOrDefault(n => n.OWNER_ID == item.SKU_OWNER_ID && n.SKU_ID == item.SKU_ID);
                        if (skuUDF != null)
                        {
                            item.SKU_UDF = WmsAutoMapper.Mapper.Map<sku_udf, SkuUdfQueryDTO>(skuUDF);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            // Ordering is applied after enrichment, so it covers either grouping branch and the
            // empty case alike.
            return Common.CommonMethod.OrderByType<WavePickDetailSumQueryDTO>(pickSumList, GetPickSortSetting());
        }
        /// <summary>
        /// 获取拣货单排序
        /// </summary>
        /// <returns></returns>
        private List<PageInfo> GetPickSortSetting()
        {
            // Reads the sort-order setting through the cache, with null as the second argument.
            var owerWorkSetting = CacheMethod.GetSetting("SYS-10051", null, unity);
            // A missing setting or an empty value falls back to a single sort on LOC.
            if (owerWorkSetting == null || string.IsNullOrEmpty(owerWorkSetting.VALUE))
            {
                return new List<PageInfo>() { new PageInfo() { SortField = "LOC" } };
            }
            // The configured value is turned into a list of sort fields by SplitSortField.
            return CommonMethod.SplitSortField(owerWorkSetting?.VALUE);
        }
        #endregion

        /// <summary>
        /// qty stays a string here and is forwarded unchanged together with pickId, fromloc and wh.
        /// </summary>
        public string WavePickByLoc(List<string> pickId, string fromloc, string qty, WHConfigQueryDTO wh)
        {
            return WavePickCaseByLoc(pickId, fromloc, qty, string.Empty, wh);
        }
    }
}
