/*
 * Attaches to each DTO the area_detail rows whose ZONE_ID equals the DTO's own ZONE_ID, mapped
 * into DtoType instances. Each ZONE_ID is first paired with its DTO in input order, then one query
 * reads all matching rows, and the pairs drive the assignment.
 */
using Dapper.EntityEx.Data.EntityExtender;
using Dapper.EntityEx.Data.EntityProvider;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class AreadetailExtension : DTOExtensionAbstract<area_detail>
    {
        public AreadetailExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TDetailDTO>(CrudRepositoryBase repo, List<TDetailDTO> objs)
        {
            // First throws if TDTO has no property whose type is propType.
            var prop = typeof(TDetailDTO).GetProperties().Where(n => n.PropertyType == propType).First();
            List<Tuple<string, TDetailDTO>> orderMap = new List<Tuple<string, TDetailDTO>>();
            List<string> zoneIds = new List<string>();
            foreach (var order in objs)
            {
                // Convert.ToString turns a null ZONE_ID into an empty string, which is still
                // queried and paired.
                var isin = Convert.ToString(order.GetPropertyValue("ZONE_ID"));
                zoneIds.Add(isin);
                orderMap.Add(new Tuple<string, TDetailDTO>(isin, order));
               
            }

            // A single query covers every zone; a repeated id only repeats a value inside the
            // Contains test.
            var details = repo.GetByQuery<area_detail>(n => zoneIds.Contains(n.ZONE_ID));

            // Each DTO is assigned its own list of the details that share its ZONE_ID,
            // including DTOs whose ZONE_ID repeats.
            foreach (var entry in orderMap)
            {
                var zoneId = entry.Item1;
                // Each list is a List of DtoType, filled with fresh DtoType instances from the
                // mapper.
                var list = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { this.DtoType })) as IList;
                foreach (var detail in details.Where(n => n.ZONE_ID == zoneId))
                {
                    list.Add(WmsAutoMapper.Mapper.Map<area_detail, object>(detail, Activator.CreateInstance(DtoType)));
                }
                // The target is the DTO that the zone id was read from.
                prop.SetValue(entry.Item2, list);
            }
            
        }
    }
}
