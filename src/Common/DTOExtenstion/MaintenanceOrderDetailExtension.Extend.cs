/*
 * Fills a list-typed property on each detail DTO with the maintenance detail rows that share the
 * DTO's MAINTENANCE_ORDER_ID. It reads the ids through reflection and loads all matching view rows
 * in one repository query. It then picks each DTO's rows in memory, sorts them by LINE_ID and maps
 * each row into a new DtoType instance before assigning the list. An empty input, a missing
 * property or an empty result ends the method without changing any DTO.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Modules;
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class MaintenanceOrderDetailExtension : DTOExtensionAbstract<v_maintenance_detail_list>
    {
        public MaintenanceOrderDetailExtension(Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TDetailDTO>(CrudRepositoryBase repo, List<TDetailDTO> objs)
        {
            if (objs == null)
                return;
            // The target is the first public property whose type equals propType. propType must be
            // an IList type with a parameterless constructor, because it is created and cast to
            // IList below.
            var detailDtoPropertyInfo = typeof(TDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (detailDtoPropertyInfo == null)
                return;
            // Keyed by the DTO instance, so Add throws if objs contains the same object twice.
            var dtoOwnerPair = new Dictionary<TDetailDTO, string>();
            var ownerIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "MAINTENANCE_ORDER_ID");
            if (ownerIdProperty == null)
                return;
            foreach (var item in objs)
            {
                dtoOwnerPair.Add(item, Convert.ToString(ownerIdProperty.GetValue(item)));
            }
            if (!dtoOwnerPair.Any())
                return;
            // Distinct ids keep the query's Contains list to one entry per order when several DTOs
            // share an order.
            List<string> orderIds = dtoOwnerPair.Select(a => a.Value).Distinct().ToList();
            List<v_maintenance_detail_list> details =
                repo.GetByQuery<v_maintenance_detail_list>(n => orderIds.Contains(n.MAINTENANCE_ORDER_ID), true);
            if (!details.Any())
                return;
            foreach (var pair in dtoOwnerPair)
            {

                var id = pair.Value;
                // The DTOs of one order each get their own list built from the same rows.
                var detailobjs = details.Where(n => n.MAINTENANCE_ORDER_ID == id).ToList();
                // A DTO with no matching rows keeps whatever value its property already held.
                if (detailobjs.Any())
                {
                    detailobjs = detailobjs.OrderBy(p => p.LINE_ID).ToList();
                    IList list = Activator.CreateInstance(this.propType) as IList;
                    detailobjs.ForEach(detail =>
                    {
                        list.Add(WmsAutoMapper.Mapper.Map(detail, Activator.CreateInstance(this.DtoType)));
                    });
                    detailDtoPropertyInfo.SetValue(pair.Key, list);
                }
            }
        }

    }
}
