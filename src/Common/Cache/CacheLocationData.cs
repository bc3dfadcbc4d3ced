using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// LocationRelatedData plus the zone, area, passage and pick-route (location group) data of
    /// the cached locations, each read once.
    /// </summary>
    public class CacheLocationData : LocationRelatedData
    {
        private readonly CrudRepositoryBase repo;
        private readonly Dictionary<string, location> loaded = new Dictionary<string, location>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, zone> zones = new Dictionary<string, zone>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, area> areas = new Dictionary<string, area>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<decimal, passage> passages = new Dictionary<decimal, passage>();
        private readonly Dictionary<string, location_pick_route> routes = new Dictionary<string, location_pick_route>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<location_pick_route_container>> routeContainers = new Dictionary<string, List<location_pick_route_container>>(StringComparer.OrdinalIgnoreCase);

        public CacheLocationData(CrudRepositoryBase repo): base(repo)
        {
            this.repo = repo;
        }

        /// <summary>For the callers that hand over their work context; internal, so that the container (public constructors only) is left one to build with.</summary>
        internal CacheLocationData(IWmsWorkContext unity) : this(unity.Resolve<CrudRepositoryBase>())
        {
        }

        /// <summary>Location ids are matched without regard to case (the cache always does so).</summary>
        public bool IsIgoneCase { get; set; }

        /// <summary>Whether a current location has been registered.</summary>
        public bool IsRegistered => !string.IsNullOrEmpty(LocId);

        /// <summary>Clears the current location.</summary>
        public void Reset()
        {
            base.Register(null);
        }

        public override void Init(IEnumerable<location> locs)
        {
            base.Init(locs);
            Keep(locs);
        }

        /// <summary>Loads the given location ids in one query.</summary>
        public void Init(IEnumerable<string> locs)
        {
            RegisterIds(locs);
        }

        public override void RegisterIds(IEnumerable<string> locs)
        {
            base.RegisterIds(locs);
            Keep(base.GetLocations(locs));
        }

        public override location GetLocation(string loc)
        {
            var l = base.GetLocation(loc);
            Keep(new[] { l });
            return l;
        }

        public override List<location> GetLocations(IEnumerable<string> locs)
        {
            var list = base.GetLocations(locs);
            Keep(list);
            return list;
        }

        /// <summary>Every location read so far.</summary>
        public List<location> Getlocationlist()
        {
            return loaded.Values.ToList();
        }

        public List<location> Getlocationlist(IEnumerable<string> locIds)
        {
            return GetLocations(locIds);
        }

        /// <summary>The locations of the given zones (read from the database and cached).</summary>
        public List<location> GetLocationByZone(IEnumerable<string> zoneIds)
        {
            var ids = zoneIds.Distinct().ToList();
            var locs = repo.GetByQuery<location>(n => ids.Contains(n.ZONE_ID), true, true);
            Init(locs);
            return locs;
        }

        public passage GetPassageById(decimal passageId)
        {
            if (!passages.TryGetValue(passageId, out var p))
            {
                p = repo.GetByQuery<passage>(n => n.PASSAGE_ID == passageId, true, true).FirstOrDefault();
                passages[passageId] = p;
            }
            return p;
        }

        /// <summary>Loads the zone of the location.</summary>
        public void RegisterZone(string loc)
        {
            GetZoneByZone(GetLocation(loc)?.ZONE_ID);
        }

        /// <summary>Loads the zones of every location read so far.</summary>
        public void InitZoneByLoc()
        {
            var ids = loaded.Values.Select(n => n.ZONE_ID).Where(n => !string.IsNullOrEmpty(n) && !zones.ContainsKey(n)).Distinct().ToList();
            if (ids.Count == 0) return;
            var found = repo.GetByQuery<zone>(n => ids.Contains(n.ZONE_ID), true, true);
            foreach (var id in ids)
            {
                zones[id] = found.FirstOrDefault(n => string.Equals(n.ZONE_ID, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The zone of the current location, or null.</summary>
        public zone GetZone()
        {
            return GetZoneByZone(GetLocation()?.ZONE_ID);
        }

        public zone GetZoneByZone(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return null;
            if (!zones.TryGetValue(zoneId, out var z))
            {
                z = repo.GetByQuery<zone>(n => n.ZONE_ID == zoneId, true, true).FirstOrDefault();
                zones[zoneId] = z;
            }
            return z;
        }

        /// <summary>The area of the current location's zone, or null.</summary>
        public area GetArea()
        {
            var zoneId = GetLocation()?.ZONE_ID;
            var areaId = GetZoneByZone(zoneId)?.AREA_ID;
            if (string.IsNullOrEmpty(areaId)) areaId = GetAreaIdByZoneId(zoneId);
            if (string.IsNullOrEmpty(areaId)) return null;
            if (!areas.TryGetValue(areaId, out var a))
            {
                a = repo.GetByQuery<area>(n => n.AREA_ID == areaId, true, true).FirstOrDefault();
                areas[areaId] = a;
            }
            return a;
        }

        /// <summary>The pick route of a location group (PICK_ROUTE_ID), or null.</summary>
        public location_pick_route GetLocGroupRoute(string locGroup)
        {
            if (string.IsNullOrEmpty(locGroup)) return null;
            if (!routes.TryGetValue(locGroup, out var r))
            {
                r = repo.GetByQuery<location_pick_route>(n => n.PICK_ROUTE_ID == locGroup, true, true).FirstOrDefault();
                routes[locGroup] = r;
            }
            return r;
        }

        /// <summary>The container types of a location group's pick route.</summary>
        public List<location_pick_route_container> GetLocGroupRouteContainers(string locGroup)
        {
            if (string.IsNullOrEmpty(locGroup)) return new List<location_pick_route_container>();
            if (!routeContainers.TryGetValue(locGroup, out var list))
            {
                list = repo.GetByQuery<location_pick_route_container>(n => n.PICK_ROUTE_ID == locGroup, true, true);
                routeContainers[locGroup] = list;
            }
            return list;
        }

        private void Keep(IEnumerable<location> locs)
        {
            if (locs == null) return;
            foreach (var l in locs.Where(l => l?.LOC != null))
            {
                loaded[l.LOC] = l;
            }
        }
    }
}
