/*
 * Narrows a list of candidate location codes using the rows of receipt_loc_appointment that match
 * the status filter in AppointmentSearch. FilterLocs first drops reserved-status locations when a
 * location-mode appointment exists. If any codes remain and a zone-mode appointment exists, it
 * then drops empty locations in zones whose appointed quantity is not below their usable
 * empty-location count. Each check runs its own query through the repository resolved in the
 * constructor.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess
{
    public class LocAppointmentProcess
    {
        private CrudRepositoryBase repo;
        public LocAppointmentProcess(IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// With no matching appointment row, the caller's list instance comes back unchanged. The
        /// zone step is skipped once no codes remain.
        /// </summary>
        public List<string> FilterLocs(List<string> locs)
        {
            if (!HasAppointment)
            {
                return locs;
            }

            locs = FilterAppointmentedLocs(locs);
            if (locs.Any())
            { 
                locs = FilterZoneReserverEmptyLocs(locs);
            }
            return locs;
        }

        private List<string> FilterAppointmentedLocs(List<string> locs)
        {
            if (!HasLocModeAppointment)
            {
                return locs;
            }

            // Only the passed-in codes are looked up. Except also drops duplicate codes, but it
            // runs only when something is reserved, so duplicates otherwise survive.
            var reserveLocs = repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.STATUS == LocationStatus.BeReserved.Code())
                       .Select(x => x.LOC).ToList();

            if (reserveLocs.Any())
            {
                locs = locs.Except(reserveLocs).ToList();
            }

            return locs;
        }

        private List<string> FilterZoneReserverEmptyLocs(List<string> locs)
        {
            if (!HasZoneModeAppointment)
            {
                return locs;
            }

            // Non-empty locations never reach the zone check, so this step keeps them.
            var allEmptyLocs = repo.GetByQuery<v_empty_location>(x => locs.Contains(x.LOC));

            if (!allEmptyLocs.Any())
            {
                return locs;
            }

            //所有空货位
            var zoneIds = allEmptyLocs.Select(x => x.ZONE_ID)
                .Distinct().ToList();

            zoneIds = FilterLessThanReserverEmptyLocZoneId(zoneIds);

            // zoneIds now holds only zones with spare empty capacity. Empty locations outside
            // those zones are the ones removed from locs.
            var resultLocs = allEmptyLocs.Where(x => !zoneIds.Contains(x.ZONE_ID))
                .Select(x => x.LOC);
            return locs.Except(resultLocs).ToList();

        }

        private List<string> FilterLessThanReserverEmptyLocZoneId(List<string> zoneIds)
        {
            //是分区预约，且预约数量大于现存数量
            var reserverZones = AppointmentSearch.Where(x => zoneIds.Contains(x.ZONE_ID) &&x.APPOINTMENT_MODE == LocAppointmentMode.Zone.Code())
                .Select(x => new { ZONE_ID = x.ZONE_ID, APPOINTMENT_QTY = x.APPOINTMENT_QTY }).ToList()
                .GroupBy(x => x.ZONE_ID)
                .ToDictionary(x => x.Key, x => x.Sum(n => n.APPOINTMENT_QTY));

            if (!reserverZones.Any())
            {
                return zoneIds;
            }

            var reserverZoneIds = reserverZones.Keys;

            //空货位
            //存在预约的分区空货位
            var zoneEmptyQtys = repo.GetByQuery<v_empty_location>(x => reserverZoneIds.Contains(x.ZONE_ID) && x.STATUS == LocationStatus.Usable.Code())
                .GroupBy(x => x.ZONE_ID).ToDictionary(x => x.Key, x => x.Count());

            // For example, zone Z with appointments of 3 and 2 sums to 5. With 5 usable empty
            // rows, 5 <= 5, so Z is dropped and its empty locations get filtered. With 6 it stays.
            // A zone with no usable empty rows counts as 0.
            var reserverEmptyLessThanZoneIds = reserverZones.Where(x => zoneEmptyQtys.GetValueOrDefault(x.Key) <= x.Value)
                .Select(x => x.Key).ToList();

            if (reserverEmptyLessThanZoneIds.Any())
            {
                zoneIds = zoneIds.Except(reserverEmptyLessThanZoneIds).ToList();
            }

            return zoneIds;
        }


        private bool HasAppointment => AppointmentSearch.Any();

        private bool HasLocModeAppointment
        {
            get
            {
                return AppointmentSearch.Where(x => x.APPOINTMENT_MODE == LocAppointmentMode.Location.Code())
                     .Any();
            }
        }

        private bool HasZoneModeAppointment
        {
            get
            {
                return AppointmentSearch.Where(x => x.APPOINTMENT_MODE == LocAppointmentMode.Zone.Code())
                    .Any();
            }
        }

        /// <summary>
        /// The query is built anew on each access, so every flag above issues its own database
        /// query.
        /// </summary>
        private IQueryable<receipt_loc_appointment> AppointmentSearch => repo.GetQueryableByQuery<receipt_loc_appointment>(x => x.STATUS == LocAppointmentDetailStatus.BeClose.Ordinal());
    }
}
