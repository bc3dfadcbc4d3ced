using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Locations read once per unit of work: Register names the current location, RegisterIds
    /// or Init load many at once; later reads come from memory.
    /// </summary>
    public abstract class LocationRelatedData
    {
        private readonly CrudRepositoryBase _repo;
        private readonly Dictionary<string, location> _locations = new Dictionary<string, location>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<decimal, passage> _passages = new Dictionary<decimal, passage>();
        private Dictionary<string, string> _zoneAreas;
        private string[] _fields;

        protected LocationRelatedData(CrudRepositoryBase repo)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        }

        /// <summary>
        /// Names the location columns the reads need: later loads select only those and LOC (the
        /// other properties of the cached rows stay empty). No fields means whole rows.
        /// </summary>
        public virtual void SetPropery(params string[] fields)
        {
            _fields = (fields ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).ToArray();
        }

        /// <summary>The current location (set by Register).</summary>
        public string LocId { get; private set; }

        /// <summary>Makes <paramref name="loc"/> the current location.</summary>
        public virtual void Register(string loc)
        {
            LocId = loc;
        }

        /// <summary>Loads the given locations in one query.</summary>
        public virtual void RegisterIds(IEnumerable<string> locs)
        {
            Load(locs);
        }

        /// <summary>Puts locations already read into the cache.</summary>
        public virtual void Init(IEnumerable<location> locs)
        {
            if (locs == null) return;
            foreach (var l in locs.Where(l => l?.LOC != null))
            {
                _locations[l.LOC] = l;
                _missing.Remove(l.LOC);
            }
        }

        /// <summary>The current location, or null when it does not exist.</summary>
        public location GetLocation() => GetLocation(LocId);

        public virtual location GetLocation(string loc)
        {
            if (string.IsNullOrEmpty(loc)) return null;
            Load(new[] { loc });
            return _locations.TryGetValue(loc, out var l) ? l : null;
        }

        public virtual List<location> GetLocations(IEnumerable<string> locs)
        {
            var ids = (locs ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Load(ids);
            return ids.Where(_locations.ContainsKey).Select(s => _locations[s]).ToList();
        }

        /// <summary>The passage (aisle) of a location, or null when it has none.</summary>
        public virtual passage GetPassage(string loc)
        {
            var l = GetLocation(loc);
            if (l?.PASSAGE == null) return null;
            var id = l.PASSAGE.Value;
            if (!_passages.TryGetValue(id, out var p))
            {
                p = _repo.GetByQuery<passage>(n => n.PASSAGE_ID == id, true, true).FirstOrDefault();
                _passages[id] = p;
            }
            return p;
        }

        public virtual List<passage> GetPassage(IEnumerable<string> locs)
        {
            return (locs ?? Enumerable.Empty<string>()).Select(GetPassage).ToList();
        }

        /// <summary>The area that a zone belongs to, or null.</summary>
        public virtual string GetAreaIdByZoneId(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return null;
            if (_zoneAreas == null)
            {
                _zoneAreas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _repo.GetByQuery<area_detail>(n => n.ZONE_ID != null, true, true))
                {
                    if (!_zoneAreas.ContainsKey(d.ZONE_ID)) _zoneAreas[d.ZONE_ID] = d.AREA_ID;
                }
                // The zone's own area (zone.AREA_ID, as the zone is saved) comes before its area_detail row.
                foreach (var z in _repo.GetByQuery<zone>(n => n.AREA_ID != null && n.AREA_ID != "", true, true)) _zoneAreas[z.ZONE_ID] = z.AREA_ID;
            }
            return _zoneAreas.TryGetValue(zoneId, out var areaId) ? areaId : null;
        }

        private void Load(IEnumerable<string> locs)
        {
            var need = (locs ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s) && !_locations.ContainsKey(s) && !_missing.Contains(s))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (need.Count == 0) return;
            var query = _repo.GetQueryableByQuery<location>(n => need.Contains(n.LOC), true);
            foreach (var l in _fields != null && _fields.Length > 0 ? query.Select(Selector(_fields)).ToList() : query.ToList())
            {
                _locations[l.LOC] = l;
            }
            foreach (var s in need.Where(s => !_locations.ContainsKey(s))) _missing.Add(s);
        }

        /// <summary>n => new location { LOC = n.LOC, F1 = n.F1, ... } for the named columns.</summary>
        private static System.Linq.Expressions.Expression<Func<location, location>> Selector(IEnumerable<string> fields)
        {
            var n = System.Linq.Expressions.Expression.Parameter(typeof(location), "n");
            var bindings = new[] { nameof(location.LOC) }.Concat(fields).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(f => typeof(location).GetProperty(f))
                .Where(p => p != null && p.CanRead && p.CanWrite)
                .Select(p => (System.Linq.Expressions.MemberBinding)System.Linq.Expressions.Expression.Bind(p, System.Linq.Expressions.Expression.Property(n, p)));
            var body = System.Linq.Expressions.Expression.MemberInit(System.Linq.Expressions.Expression.New(typeof(location)), bindings);
            return System.Linq.Expressions.Expression.Lambda<Func<location, location>>(body, n);
        }
    }
}
