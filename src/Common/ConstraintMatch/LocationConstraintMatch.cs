/*
 * Turns an item into a LocationEditDTO by reading its LOC property through reflection, registering
 * that location id in the location cache, and mapping the cached location row.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.Cache;
using System;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public class LocationConstraintMatch : ConstraintMatchBase<LocationEditDTO>
    {
        CacheLocationData locData;
        public LocationConstraintMatch(CacheLocationData locData)
        {
            this.locData = locData;
        }

        protected override LocationEditDTO BuildDTO<T>(T data)
        {
            // When the cache already reports a registration, the item's own LOC is not read and
            // the registered location is used.
            if (!locData.IsRegistered)
            {
                var loc = data.GetType().GetProperty(nameof(LocationEditDTO.LOC));
                // An item with no LOC property yields a null DTO.
                if (loc == null) { return null; }
                var locId = Convert.ToString(loc.GetValue(data));
                locData.Register(locId);
            }
            var result = locData.GetLocation();
            if (result != null)
            {
                return AutoMapperTool.Map<SCM.WMS7.Model.Models.location, LocationEditDTO>(result);
            }
            return null;
        }
    }
}
