/*
 * Fills a list-typed property on each owner DTO with its owner_type_setting records. Each DTO is
 * mapped to an owner to read its OWNER_ID, and the distinct ids go to the repository's batched
 * query. The results are grouped into a dictionary by OWNER_ID, so each DTO needs only one key
 * lookup. Each setting is mapped into a new DtoType instance and the list is assigned. DTOs
 * without settings keep their current value.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Modules;
using SCM.WMS7.Service.Common.DTOExtenstion.DTO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class OwnerTypeSettingExtension : DTOExtensionAbstract<owner>
    {
        public OwnerTypeSettingExtension(Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TOwnerDTO>(CrudRepositoryBase repo, List<TOwnerDTO> objs)
        {
            if (objs == null)
                return;

            var dtoPropertyInfo = typeof(TOwnerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (dtoPropertyInfo == null)
            {
                return;
            }
            var dtoOwnerPair = new Dictionary<owner, TOwnerDTO>();

            var ownerIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TOwnerDTO), "OWNER_ID");
            if (ownerIdProperty == null)
                return;
            foreach (var item in objs)
            {
                // OWNER_ID is read from this mapped owner. ownerIdProperty serves only as the
                // presence check above.
                var owner = WmsAutoMapper.Mapper.Map<TOwnerDTO, owner>(item);
                dtoOwnerPair.Add(owner, item);
            }
            var ownerIds = dtoOwnerPair.Keys.Select(n => n.OWNER_ID).Distinct().ToList();
            // The predicate is built from each id subset the repository passes in, with 1000 given
            // as the batch size. No sort is applied, so settings keep their query order within
            // each group.
            var ownerTypeSettigns = repo.GetByQuery<owner_type_setting>(batchOwnerIds => n => batchOwnerIds.Contains(n.OWNER_ID), ownerIds, 1000).GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var pair in dtoOwnerPair)
            {
                var owner = pair.Key;
                if (ownerTypeSettigns.ContainsKey(owner.OWNER_ID))
                {
                    // propType must be an IList type with a parameterless constructor for this
                    // cast and the Adds below to work.
                    IList list = Activator.CreateInstance(this.propType) as IList;
                    foreach (var setting in ownerTypeSettigns[owner.OWNER_ID])
                    {
                        list.Add(WmsAutoMapper.Mapper.Map(setting, Activator.CreateInstance(DtoType)));
                    }
                    dtoPropertyInfo.SetValue(pair.Value, list);
                }
            }
        }
    }
}
