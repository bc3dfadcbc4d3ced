/*
 * Creates serial-number rows (inv_move_serial_detail) for the serial-tracked lines of an inventory
 * move by matching them against inv_serial records with status 10. SaveInvMoveSerialDetal picks
 * the lines, loads the candidate serials in one query and maps them to DTOs, using SERIAL_UDF10
 * "N" as an unassigned marker. When moveOptions sets IsConvertSerialQty,
 * GenerateFullLocMoveSerialDetail gives every fetched serial of a SKU to that SKU's first line.
 * Otherwise serials are shared out per case/location/LPN group and then per line. Both paths turn
 * on EF automatic change detection while rows are inserted and committed.
 */
using Quantum.Framework.Contract.Integration.Query.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.SearchEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.Services.Log;
using SCM.WMS7.Acl.UF;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.List;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Changes the caller's list: it sets SERIAL_QTY on lines, and in the grouped path it can
        /// remove lines whose group has no matching serials.
        /// </summary>
        public void SaveInvMoveSerialDetal(List<InvMoveDetailEditDTO> InvMoveDetail, Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork)
        {
            var repository = unity.Resolve<CrudRepository<inv_serial>>();
            var repository1 = unity.Resolve<CrudRepository<inv_move_serial_detail>>();
            // The match is exact and case-sensitive, so only lines whose IS_SERIAL is exactly "Y"
            // take part.
            List<InvMoveDetailEditDTO> forSerialInvMoveDetails = InvMoveDetail.Where(n => "Y".Equals(n.IS_SERIAL)).ToList();
            if (forSerialInvMoveDetails.Count == 0)
            {
                // Returns before touching change tracking and before the final empty-list check.
                return;
            }
            // Values that are blank by CommonMethod.GetRealString are left out, so a field filter
            // is added below only when at least one line has a value for it.
            IEnumerable<string> Lpns = forSerialInvMoveDetails.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID))).Select(n => n.LPN_ID).Distinct();
            IEnumerable<string> Cases = forSerialInvMoveDetails.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.CASE_ID))).Select(n => n.CASE_ID).Distinct();
            IEnumerable<string> Locs = forSerialInvMoveDetails.Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LOC))).Select(n => n.LOC).Distinct();
            // SKU is always a filter, and nothing is excluded here.
            IEnumerable<string> Skus = forSerialInvMoveDetails.Select(n => n.SKU_ID).Distinct();
            DefaultLambdaExpression<inv_serial> InvSerialExpression = new DefaultLambdaExpression<inv_serial>();
            InvSerialExpression.Contains("SKU_ID", Skus.ToArray());
            if (Lpns.Count() > 0)
                InvSerialExpression.Contains("LPN_ID", Lpns.ToArray());
            if (Locs.Count() > 0)
                InvSerialExpression.Contains("LOC", Locs.ToArray());
            if (Cases.Count() > 0)
            {
                // In convert mode the case is not filtered, so serials from every case at the
                // matching SKU, LPN and location are fetched.
                if (moveOptions?.IsConvertSerialQty != true)
                    InvSerialExpression.Contains("CASE_ID", Cases.ToArray());
            }

            // The database is queried only here; all later matching is done in memory on this
            // list.
            var serialList = _unitofWork.DataContext.inv_serial.Where(InvSerialExpression.GetExpression()).Where(w => w.SERIAL_STATUS == 10).ToList();
            List<InvSerialEditDTO> serials = new List<InvSerialEditDTO>();
            WmsAutoMapper.Mapper.Map(serialList, serials);
            // "N" means not yet assigned; an assigned serial is set to "" so later group filters
            // skip it.
            serials.ForEach(n => n.SERIAL_UDF10 = "N");
            // The caller's setting is kept so it can be put back before returning or throwing.
            bool change_tracking_state = _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            if (change_tracking_state == false)
            {
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }

            if (moveOptions?.IsConvertSerialQty ?? false)
            {
                var MoveSerialToFullLoc = GenerateFullLocMoveSerialDetail(forSerialInvMoveDetails, serials);
                repository1.BatchInsert(MoveSerialToFullLoc.ToArray());
                _unitofWork.Commit(true);
            }
            else
            {
                // The setting is read once; when it is "Y", a group with no serials is an error
                // instead of having its lines dropped.
                string Y = CacheSysSetting.GetSettingValue(pubunity, "SYS-10246", null, false).Trim();
                // Keys and the matching below compare raw values, so a line with an empty LPN_ID
                // matches only serials with an empty LPN_ID, not null ones.
                foreach (var itemGroup in forSerialInvMoveDetails.GroupBy(n => new { n.CASE_ID, n.LOC, n.LPN_ID }).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    List<InvSerialEditDTO> serialGroup = serials.Where(n => n.SERIAL_UDF10 == "N" && n.LOC == itemGroup.Key.LOC && n.LPN_ID == itemGroup.Key.LPN_ID && n.CASE_ID == itemGroup.Key.CASE_ID).ToList();
                    if (serialGroup.Any())
                    {
                        decimal? itemGroupSum = itemGroup.Value.Sum(n => n.MOVE_QTY);
                        // Group-level check, e.g. lines asking 3 and 2 (sum 5) against 4
                        // unassigned serials fail here.
                        if (itemGroupSum > serialGroup.Count)
                        {
                            if (change_tracking_state == false)
                            {
                                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = change_tracking_state;
                            }
                            throw new BusinessException(C.R("InvInfoService_000412"));

                        }


                        List<inv_move_serial_detail> insert = new List<inv_move_serial_detail>();

                        foreach (var skuitem in itemGroup.Value.GroupBy(g => g.SKU_ID))
                        {
                            // These candidates are shared by all lines of this SKU in the group
                            // and are used up as lines take them.
                            var allSuitSerialGroup = serialGroup.Where(n => n.SKU_ID == skuitem.Key).ToList();
                            foreach (var item in skuitem)
                            {
                                // The cast truncates, e.g. MOVE_QTY 2.7 takes 2 serials.
                                int qty = (int)item.MOVE_QTY;
                                // itemGroupSum counts down the group total, and once it reaches
                                // zero the remaining lines of this SKU are skipped.
                                if (itemGroupSum == 0)
                                    break;
                                // Per-SKU check. With 3 serials of SKU A and 2 of B, lines asking
                                // A=4 and B=1 pass the group check (5 ≤ 5) but fail here on A.
                                if (qty > allSuitSerialGroup.Count)
                                {
                                    throw new BusinessException(string.Format(C.R("InvInfoService_000413"), itemGroup.Key.LPN_ID, itemGroup.Key.LOC, itemGroup.Key.CASE_ID, item.SKU_ID));

                                }
                                // The first qty serials in query order go to this line.
                                List<InvSerialEditDTO> updateSerialSource = allSuitSerialGroup.Take(qty).ToList();
                                foreach (var serialItem in updateSerialSource)
                                {
                                    inv_move_serial_detail entity = new inv_move_serial_detail
                                    {
                                        GUID = CommonMethod.GenerateGUID(),
                                        LINE_ID = item.LINE_ID,
                                        CASE_ID = item.CASE_ID,
                                        LPN_ID = item.LPN_ID,
                                        TO_LPN_ID = item.TO_LPN_ID,
                                        TO_CASE_ID = item.TO_CASE_ID,
                                        TO_LOC = item.TO_LOC,
                                        LOC = item.LOC,
                                        SKU_ID = item.SKU_ID,
                                        OWNER_ID = item.OWNER_ID,
                                        SKU_NAME = item.SKU_NAME,
                                        MOVE_ID = item.MOVE_ID,
                                        SERIAL_NO = serialItem.SERIAL_NO,
                                        LOT = item.LOT
                                    };
                                    AutoFillModelData<inv_move_serial_detail>(entity, true);
                                    insert.Add(entity);
                                    serialItem.SERIAL_UDF10 = "";
                                }
                                // SERIAL_QTY records how many serials were assigned to the line.
                                item.SERIAL_QTY = qty;
                                itemGroupSum -= qty;
                                // Taken serials leave the candidate list, so the next line of the
                                // same SKU gets different ones.
                                allSuitSerialGroup.RemoveAll(updateSerialSource);
                            }
                        }
                        // Each group's rows are inserted and committed before the next group is
                        // handled.
                        repository1.BatchInsert(insert.ToArray());
                        _unitofWork.Commit(true);
                    }
                    else
                    {
                        if (Y == "Y")
                            throw new BusinessException(C.R("InvInfoService_000414"));
                        if (change_tracking_state == false)
                        {
                            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = change_tracking_state;
                        }
                        // The group's lines are dropped from the move rather than failing it.
                        itemGroup.Value.ForEach(f => InvMoveDetail.Remove(f));
                    }
                }
            }


            // This counts every remaining line, non-serial ones included, so it fails only when no
            // line is left at all.
            if (InvMoveDetail.Any() == false)
                throw new BusinessException(C.R("MOVE_DETAIL_AND_INV_SERAIL_NOT_MATCH"));
            // Puts back the caller's change-tracking setting on the normal exit path.
            if (change_tracking_state == false)
            {
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = change_tracking_state;
            }
        }

        /// <summary>
        /// For each SKU, every fetched serial of that SKU becomes a row under the first line of the
        /// group, whatever MOVE_QTY asks for; other lines of the same SKU get no rows.
        /// </summary>
        private List<inv_move_serial_detail> GenerateFullLocMoveSerialDetail(List<InvMoveDetailEditDTO> invMoveDetails, List<InvSerialEditDTO> invSerials)
        {
            var result = new List<inv_move_serial_detail>();
            foreach (var item in invMoveDetails.GroupBy(x => x.SKU_ID))
            {
                var first = item.First();
                foreach (var serial in invSerials.Where(x => x.SKU_ID == first.SKU_ID).ToList())
                {
                    inv_move_serial_detail entity = new inv_move_serial_detail
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        LINE_ID = first.LINE_ID,
                        CASE_ID = first.CASE_ID,
                        LPN_ID = first.LPN_ID,
                        TO_LPN_ID = first.TO_LPN_ID,
                        TO_CASE_ID = first.TO_CASE_ID,
                        TO_LOC = first.TO_LOC,
                        LOC = first.LOC,
                        SKU_ID = first.SKU_ID,
                        OWNER_ID = first.OWNER_ID,
                        SKU_NAME = first.SKU_NAME,
                        MOVE_ID = first.MOVE_ID,
                        SERIAL_NO = serial.SERIAL_NO,
                        LOT = first.LOT
                    };
                    AutoFillModelData<inv_move_serial_detail>(entity, true);
                    result.Add(entity);
                }
                // Convert.ToInt32 rounds to the nearest even number, e.g. 2.5 gives 2 and 3.5
                // gives 4, unlike the truncating cast in the grouped path.
                first.SERIAL_QTY = Convert.ToInt32(first.MOVE_QTY);
            }
            return result;
        }
    }
}
