/*
 * Suggests a free replacement storage slot for a given slot, and lists shipping containers in Pick
 * status grouped by their converge task. GetAssignLoc collects candidate slots that are in the
 * source slot's area or its aisle. It drops any slot that still holds stock, then tries three
 * ranking rules in a fixed order. SearchShippingContainerLocConvergeTaskGroup has two modes. With
 * a task id it returns one detailed group for that task. Without one it applies the caller's
 * dynamic filter, drops containers at wave-mode converge locations, and returns groups that carry
 * only counts.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.FrameWorkCore.BaseClass.DataAccess;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Helpers;
using SCM.Contract.Message.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.RequestAndResponse;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
// ReSharper disable All

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService
    {

        private string GetAssignLoc(string loc)
        {
            var locationModel = _repo.GetByID<location>(loc);
            // The area is found through the source slot's zone, and every zone in that area
            // becomes a candidate zone.
            var areaDetailModel = _repo.Get<area_detail>(p => p.ZONE_ID == locationModel.ZONE_ID);
            var zoneIdList = _repo.GetQueryableByQuery<area_detail>(p => p.AREA_ID == areaDetailModel.AREA_ID).Select(p => p.ZONE_ID).Distinct().ToList();
            // A candidate is any slot in those zones, or any slot sharing the source's ROW when
            // both ROW values are non-empty. The source slot itself is excluded, and only slots
            // with STATUS "OK" and IS_ACTIVE "Y" count.
            var locationList = _repo.GetQueryableByQuery<location>(p => (zoneIdList.Contains(p.ZONE_ID) || (!string.IsNullOrEmpty(p.ROW) && !string.IsNullOrEmpty(locationModel.ROW) && p.ROW == locationModel.ROW)) && p.LOC != loc && p.STATUS == "OK" && p.IS_ACTIVE == "Y").ToList();
            var locs = locationList.Where(n => !string.IsNullOrWhiteSpace(n.LOC)).Select(n => n.LOC).Distinct().ToList();
            // A slot counts as occupied only if some lot/LPN row there has INV_QTY above zero, so
            // a slot holding only zero-quantity rows stays a candidate.
            var stockLocs = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locs.Contains(n.LOC) && n.INV_QTY > 0).Select(n => n.LOC).Distinct().ToList();
            var suggestLocIds = locs.Except(stockLocs).OrderBy(n => n.ToString());
            // With no free candidate left, a BusinessException carrying the source zone and slot
            // is raised before any ranking is done.
            if (suggestLocIds == null || !suggestLocIds.Any())
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000049") + "数据", locationModel.ZONE_ID, loc));
            }

            var suggestLocList = _repo.GetByQuery<location>(p => suggestLocIds.Contains(p.LOC), true, false);
            // The rules are tried in order and the first matching slot wins. For example, with a
            // free slot in the source's own zone and another in a sibling zone of the same area,
            // the first rule returns the same-zone slot.
            var suggestLocModel = suggestLocList.FirstOrDefault(p => IsFirstChoiceLoc(locationModel, p));
            if (suggestLocModel != null) return suggestLocModel.LOC;

            // The second rule runs two queries for each candidate it checks.
            suggestLocModel = suggestLocList.FirstOrDefault(p => IsSecondChoiceLoc(locationModel, p));
            if (suggestLocModel != null) return suggestLocModel.LOC;

            // The third rule still matches a slot outside the area that shares the source's
            // non-empty ROW.
            suggestLocModel = suggestLocList.FirstOrDefault(p => IsThirdChoiceLoc(locationModel, p));
            if (suggestLocModel != null) return suggestLocModel.LOC;  


            throw new BusinessException(C.R("储区" + locationModel.ZONE_ID + ",货位" + loc + "在相同储区，区域，巷道内,没有满足条件的建议货位"));
        }

        /// <summary>GetAssignLoc's first rule (its message: same zone, area, aisle): the slot is in the given slot's zone.</summary>
        private bool IsFirstChoiceLoc(location source, location candidate) => candidate.ZONE_ID == source.ZONE_ID;

        /// <summary>GetAssignLoc's second rule: the slot is in a zone of the given slot's area.</summary>
        private bool IsSecondChoiceLoc(location source, location candidate)
        {
            // The source zone may be listed under several areas; sharing any one of them is
            // enough.
            var areaIds = _repo.GetQueryableByQuery<area_detail>(p => p.ZONE_ID == source.ZONE_ID).Select(p => p.AREA_ID).ToList();
            return _repo.GetQueryableByQuery<area_detail>(p => p.ZONE_ID == candidate.ZONE_ID && areaIds.Contains(p.AREA_ID)).Any();
        }

        /// <summary>GetAssignLoc's third rule: the slot is in the given slot's aisle (ROW).</summary>
        private bool IsThirdChoiceLoc(location source, location candidate) => !string.IsNullOrEmpty(candidate.ROW) && candidate.ROW == source.ROW;

        /// <summary>
        /// Only containers in Pick status that have a converge task id and SCONTAINER_UDF7 equal to
        /// "Y" are considered.
        /// </summary>
        public List<ShippingContainerLocConvergeTaskGroupDTO> SearchShippingContainerLocConvergeTaskGroup(string locConvergeTaskId, SearchParameters filter)
        {
            var query = _repo.GetQueryableByQuery<shipping_container>(n => n.STATUS == ShippingContainerStatus.Pick && !string.IsNullOrEmpty(n.LOC_CONVERGE_TASK_ID) && n.SCONTAINER_UDF7 == "Y");
            if (!string.IsNullOrWhiteSpace(locConvergeTaskId))
            {
                // This branch ignores the filter and the wave exclusion, and builds the group in
                // memory with container details.
                query = query.Where(n => n.LOC_CONVERGE_TASK_ID == locConvergeTaskId);
                return query.Select(n => new
                    {
                        n.SHIPPING_CONTAINER_ID,
                        n.LOC_CONVERGE_TASK_ID,
                        n.LOC_CONVERGE,
                        n.SCONTAINER_UDF1,
                        n.SCONTAINER_UDF2,
                        n.SCONTAINER_UDF7
                    })
                    .ToList()
                    .GroupBy(n => n.LOC_CONVERGE_TASK_ID)
                    .Select(n => new ShippingContainerLocConvergeTaskGroupDTO
                    {
                        LOC_CONVERGE_TASK_ID = n.Key,
                        LOC_CONVERGE = n.First().LOC_CONVERGE,
                        SHIPPING_CONTAINER_ID_LIST = n.Select(m => m.SHIPPING_CONTAINER_ID).ToList(),
                        SHIPPING_CONTAINER_INFO_LIST = n.Select(m => (object)new { m.SHIPPING_CONTAINER_ID, m.SCONTAINER_UDF1, m.SCONTAINER_UDF2 }).ToList(),
                        SCONTAINER_UDF7 = n.FirstOrDefault(m => string.IsNullOrEmpty(m.SCONTAINER_UDF7)) == null ? n.First().SCONTAINER_UDF7 : "N",
                        REVIEW_STATUS_DESC = C.R("CustomsDeclaration_000050"),
                        SHIPPING_CONTAINER_QTY = n.Select(m => m.SHIPPING_CONTAINER_ID).Count()
                    })
                    .OrderByDescending(n => n.SCONTAINER_UDF7)
                    .ThenBy(n => n.LOC_CONVERGE)
                    .ToList();
            }

            // The dynamic conditions are applied only when the query model has at least one item.
            if (filter != null && filter.QueryModel != null && filter.QueryModel.Items.Count > 0)
            {
                query = query.Where(filter.QueryModel, "");
            }

            var locConvergeIdList = query.Select(p => p.LOC_CONVERGE).Distinct().ToList();
            if (locConvergeIdList != null && locConvergeIdList.Any())
            {
                // These are the converge locations, among the ones in use, whose mode is Wave.
                var locConvergeWaveIdList = _repo.GetByQuery<location_converge>(p => locConvergeIdList.Contains(p.LOC_CONVERGE) && p.LOC_CONVERGE_Mode == LocConvergeStyle.Wave, true, false)
                    .Select(p => p.LOC_CONVERGE)
                    .ToList();
                if (locConvergeWaveIdList != null && locConvergeWaveIdList.Any())
                {
                    // Containers at wave-mode converge locations are removed before grouping, so
                    // their tasks never appear in the result.
                    query = query.Where(p => !locConvergeWaveIdList.Contains(p.LOC_CONVERGE));
                }
            }

            // Grouping runs in the query. Each group reports the smallest converge location among
            // its containers, and the list is sorted in memory after it is loaded.
            var result = query.GroupBy(n => n.LOC_CONVERGE_TASK_ID)
                .Select(n => new ShippingContainerLocConvergeTaskGroupDTO
                {
                    LOC_CONVERGE_TASK_ID = n.Key,
                    LOC_CONVERGE = n.Min(m => m.LOC_CONVERGE),
                    SHIPPING_CONTAINER_QTY = n.Count()
                })
                .ToList()
                .OrderBy(n => n.LOC_CONVERGE)
                .ToList();
            foreach (var item in result)
            {
                // Every group gets the same review-status text, the same text the single-task
                // branch uses.
                item.REVIEW_STATUS_DESC = C.R("CustomsDeclaration_000050");
            }
            return result;
        }
    }
}
