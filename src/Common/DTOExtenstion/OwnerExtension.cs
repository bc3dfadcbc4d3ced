/*
 * Attaches the owner record matching each DTO's OWNER_ID to the DTO's property of type dtoType.
 * Ids are read by reflection and fetched in one query. Each match is mapped with WmsAutoMapper
 * into a new dtoType instance. DTOs with a null id or no matching owner are left unchanged.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.Contract.Common.Extensions;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class OwnerExtension : DTOExtensionAbstract<owner>
	{
		public OwnerExtension(Type dtoType) : base(dtoType)
		{
		}

		//实体扩展实现
		public override void Extend<TOwnerDTO>(CrudRepositoryBase repo, List<TOwnerDTO> objs)
		{
			if (objs == null)
			{
				return;
			}
			PropertyInfo propInfo = typeof(TOwnerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
			if (propInfo == null)
			{
				return;
			}
			PropertyInfo propInfo2 = ReflectionTool.GetPropertyInfoFromCache(typeof(TOwnerDTO), "OWNER_ID");
			if (propInfo2 == null)
			{
				return;
			}

			// A list of id and DTO pairs is used rather than a dictionary, so the same DTO or the
			// same id may appear more than once without error.
			var tupleList = new List<Tuple<string, TOwnerDTO>>();
			foreach (var item in objs)
			{
				if (propInfo2.GetValue(item) != null)
				{
					tupleList.Add(new Tuple<string, TOwnerDTO>(Convert.ToString(propInfo2.GetValue(item)), item));

				}
			}

			// Duplicate ids are removed so that each owner id appears once in the query filter.
			List<string> ownerIds = tupleList.Select(n => n.Item1).Distinct().ToList();

			var ownerList = repo.GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID));

			if (ownerList.Any())
			{
				foreach (var tuple in tupleList)
				{
					string ownerId = tuple.Item1;
					TOwnerDTO dtoItem = tuple.Item2;
					var ownerInfo = ownerList.FirstOrDefault(n => n.OWNER_ID == ownerId);
					if (ownerInfo != null)
						propInfo.SetValue(dtoItem, WmsAutoMapper.Mapper.Map(ownerInfo, Activator.CreateInstance(dtoType)));
				}
			}
		}
	}
}
