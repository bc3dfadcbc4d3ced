/*
 * Sets on each DTO a new collection of the owner_type_setting rows that belong to its owner. Each
 * DTO is mapped to an owner entity only to read its OWNER_ID. The settings for all distinct ids
 * are fetched through the batch query helper and grouped by OWNER_ID. Each group is then mapped
 * row by row into DtoType instances.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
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
			{
				return;
			}
			PropertyInfo propInfo = typeof(TOwnerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
			if (propInfo == null)
			{
				return;
			}
			//_owners是租户，_powner_type_setting是对应租户的关联数据
			var refOwnerTypeSettingMap = new Dictionary<owner, TOwnerDTO>();

			var propInfo2 = ReflectionTool.GetPropertyInfoFromCache(typeof(TOwnerDTO), "OWNER_ID");

			// This property is only checked for presence; the id that is used comes from the
			// mapped owner entity below.
			if (propInfo2 == null)
			{
				return;
			}

			//计算租户类型
			foreach (var item in objs)
			{
				owner m = WmsAutoMapper.Mapper.Map<TOwnerDTO, owner>(item);
				refOwnerTypeSettingMap.Add(m, item);
			}

			List<string> ownerIds = refOwnerTypeSettingMap.Keys.Select(n => n.OWNER_ID).Distinct().ToList();

			// The helper gets a function that builds the Contains filter from a given id list,
			// together with the full id list.
			var _powner_type_setting = CrudRepositoryBaseExtension.GetByQuery<owner_type_setting>(repo, batchOwnerIds => n => batchOwnerIds.Contains(n.OWNER_ID), ownerIds).GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList());

			foreach (var kv in refOwnerTypeSettingMap)
			{
				owner owner = kv.Key;

				if (_powner_type_setting.ContainsKey(owner.OWNER_ID))
				{
					// A fresh collection of propType replaces the property value. DTOs whose owner
					// has no settings keep the value they had.
					var list = Activator.CreateInstance(propType) as IList;

					foreach (var ot in _powner_type_setting[owner.OWNER_ID])
					{
						list.Add(WmsAutoMapper.Mapper.Map(ot, Activator.CreateInstance(this.DtoType)));
					}

					propInfo.SetValue(kv.Value, list);
				}
			}
		}
	}
}
