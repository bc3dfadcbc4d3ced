/*
 * Sets a single mapped zone DTO, not a list, on each input DTO, taken from the zone row whose
 * ZONE_ID equals the DTO's ZONE_ID. DTOs with a null ZONE_ID are skipped, the distinct ids are
 * queried once, and each remaining DTO takes the first row with its id.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class ZoneExtension : DTOExtensionAbstract<zone>
    {
        public ZoneExtension(System.Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs)
        {
            if (objs == null)
                return;
            var prop = typeof(TDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (prop == null)
            {
                return;
            }
            var zoneIdPro = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(TDTO), "ZONE_ID");
            if (zoneIdPro == null)
                return;
            var ids = new List<Tuple<string, TDTO>>();
            foreach (var data in objs)
            {
                if (zoneIdPro.GetValue(data) == null)
                    continue;
                var material = Convert.ToString(zoneIdPro.GetValue(data));
                ids.Add(new Tuple<string, TDTO>(material, data));
            }
            // Distinct keeps repeated ids out of the query, while the tuples still cover every
            // DTO.
            List<string> zoneIds = ids.Select(n => n.Item1).Distinct().ToList();
            List<zone> details = repo.GetByQuery<zone>(n => zoneIds.Contains(n.ZONE_ID), true, false);
            if (!details.Any()) return;
            foreach (var id in ids)
            {
                var zoneId = id.Item1;
                var order = id.Item2;
                // If several rows share a ZONE_ID, the first in query order wins; DTOs without a
                // row keep their value.
                var detail = details.FirstOrDefault(n => n.ZONE_ID == zoneId);
                if (detail != null)
                    prop.SetValue(order, WmsAutoMapper.Mapper.Map<zone, object>(detail, Activator.CreateInstance(dtoType)));
            }
        }
    }
}
