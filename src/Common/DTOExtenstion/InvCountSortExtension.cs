/*
 * Sets, on each DTO, the inv_count_sort rows whose INVCOUNT_RULE_ID equals its own, mapped as a
 * whole into a new List of dtoType. One query loads rows for all rule ids; each DTO then filters
 * them in memory.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class InvCountSortExtension : DTOExtensionAbstract<inv_count_sort>
    {
        public InvCountSortExtension(Type dtoType) : base(dtoType)
        {

        }

        public override void Extend<TDTO>(CrudRepositoryBase repo, List<TDTO> objs)
        {
            if (objs == null)
                return;
            // A missing input or property returns without touching the DTOs.
            var prop = typeof(TDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (prop == null)
            {
                return;
            }
            var ruleIdPro = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(typeof(TDTO), "INVCOUNT_RULE_ID");
            if (ruleIdPro == null)
                return;
            var ids = objs.Select(s => ruleIdPro.GetValue(s).ToString()).ToList();
            var details = repo.GetByQuery<inv_count_sort>(n => ids.Contains(n.INVCOUNT_RULE_ID), true, false);

            // The list type is built once and instantiated per DTO, so each DTO gets its own list.
            var type= typeof(List<>).MakeGenericType(new Type[] { dtoType });
            foreach (var data in objs)
            {
                var detail = details.Where(n => n.INVCOUNT_RULE_ID == ruleIdPro.GetValue(data).ToString()).ToList();
                // The property is set only when rows were found, so other DTOs keep their value.
                if (!StringHelper.IsEmpty(detail))
                    prop.SetValue(data, WmsAutoMapper.Mapper.Map<List<inv_count_sort>, object>(detail, Activator.CreateInstance(type)));
            }

        }
    }
}
