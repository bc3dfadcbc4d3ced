/*
 * Narrows candidate location codes by appointment rules. With no rule the list is returned
 * untouched. Otherwise already-appointed locations are removed, and in zone mode each empty
 * location is kept only when its zone survives FilterLessThanReserverEmptyLocZoneId. Non-empty
 * locations pass through this last step.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess
{
    public partial class LocAppointmentProcess
    {
        CrudRepositoryBase repo;
     
        /// <summary>
        /// 过滤指定库位
        /// </summary>
        /// <param name="locs"></param>
        /// <returns></returns>
        public List<string> FilterLocs(List<string> locs)
        {
            if (!HasAppointment)
            {
                return locs;
            }

            // The zone step is skipped when nothing is left after removing appointed locations.
            locs = FilterAppointmentedLocs(locs);
            if (locs.Any())
            {
                //过滤分区预留空库位
                locs = FilterZoneReserverEmptyLocs(locs);
            }

            return locs;
        }

        /// <summary>
        /// 过滤分区预留空库位
        /// </summary>
        /// <returns></returns>
        private List<string> FilterZoneReserverEmptyLocs(List<string> locs)
        {
            //1.非区域预约模式，直接返回
            if (!HasZoneModeAppointment)
            {
                return locs;
            }

            //2.过滤
            var emptyLocs = repo.GetByQuery<v_empty_location>(x => locs.Contains(x.LOC), true, false);
            // When no candidate is empty, there is nothing to hold back for zones.
            if (!emptyLocs.Any())
            {
                return locs;
            }

            var zoneIds = emptyLocs.Select(x => x.ZONE_ID).Distinct().ToList();
            zoneIds = FilterLessThanReserverEmptyLocZoneId(zoneIds);
            // For example, with candidates A, B and C, where A is empty in Z1 and B is empty in
            // Z2, and only Z1 is returned, B is removed and the result is A and C.
            var addedLocs = emptyLocs.Where(x => !zoneIds.Contains(x.ZONE_ID)).Select(x => x.LOC);
            return locs.Except(addedLocs).ToList();
        }
        /// <summary>
        /// 是否存在预约的规则
        /// </summary>
        private bool HasAppointment => AppointmentSearch.Any();
    }
}
