/*
 * Attaches a single owner object to each DTO by matching the DTO's OWNER_ID against owner records.
 * It collects the DTOs' ids by reflection and loads the distinct ones in one query. Each DTO then
 * gets a new dtoType instance mapped from the first owner with its id. DTOs with a null id or no
 * matching owner are left unchanged.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Modules;
using System;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 货主扩展类
    /// </summary>
    public class OwnerExtension : DTOExtensionAbstract<owner>
    {
        public OwnerExtension(Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TOwnerDTO>(CrudRepositoryBase repo, List<TOwnerDTO> objs)
        {
            if (objs == null)
                return;
            // The target property must have exactly dtoType, so it receives one mapped object
            // rather than a collection.
            var ownerDtoPropertyInfo = typeof(TOwnerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (ownerDtoPropertyInfo == null)
            {
                return;
            }
            var ownerIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TOwnerDTO), "OWNER_ID");
            if (ownerIdProperty == null)
                return;
            var dtoOwnerIdPair = new List<Tuple<string, TOwnerDTO>>();
            foreach (var item in objs)
            {
                // Null ids are skipped so they never reach the query. The value is read twice:
                // once for this check and once for the pair.
                if (ownerIdProperty.GetValue(item) == null)
                    continue;
                dtoOwnerIdPair.Add(new Tuple<string, TOwnerDTO>(Convert.ToString(ownerIdProperty.GetValue(item)), item));
            }
            var ownerIds = dtoOwnerIdPair.Select(n => n.Item1).Distinct().ToList();
            List<owner> owners = repo.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID), true);
            if (!owners.Any())
                return;
            foreach (var da in dtoOwnerIdPair)
            {
                var ownerId = da.Item1;
                var dto = da.Item2;
                // If several loaded owners share an id, the first one in query order is used.
                var owner = owners.FirstOrDefault(n => n.OWNER_ID == ownerId);
                // Casting to object makes this a plain reference null check that bypasses any ==
                // overload on owner.
                if((object)owner != null)
                    ownerDtoPropertyInfo.SetValue(dto, WmsAutoMapper.Mapper.Map(owner, Activator.CreateInstance(this.dtoType)));
            }
        }
    }
}
