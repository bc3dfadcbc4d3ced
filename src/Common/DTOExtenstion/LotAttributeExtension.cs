/*
 * Loads lot attribute records for a list of DTOs and attaches each record to the DTO that carries
 * the same LOT value. Each DTO's LOT is read by reflection into a dynamic holder. All lots are
 * then fetched in one repository query. The first matching row is mapped with WmsAutoMapper into a
 * new dtoType instance and set on the DTO.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
	public class LotAttributeExtension : DTOExtensionAbstract<lot_attribute>
	{
		public LotAttributeExtension(Type dtoType) : base(dtoType)
		{
		}

		public override void Extend<TLotAttrbuteDTO>(CrudRepositoryBase repo, List<TLotAttrbuteDTO> objs)
		{
			if (objs == null)
			{
				return;
			}
			// Only the first public property whose type equals dtoType is filled; if there is
			// none, nothing is done.
			PropertyInfo propInfo = typeof(TLotAttrbuteDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
			if (propInfo == null)
			{
				return;
			}

			var refM = new Dictionary<TLotAttrbuteDTO, dynamic>();
			var prop1 = ReflectionTool.GetPropertyInfoFromCache(typeof(TLotAttrbuteDTO), "LOT");
			foreach (var item in objs)
			{
				dynamic ed = new ExpandoObject();
				if (prop1 != null)
				{
					var v = prop1.GetValue(item);
					AddDynamicField(ed, "LOT", Convert.ToString(v));
				
				}
				refM.Add(item, ed);
			}

			List<string> LotIds = new List<string>();
		    refM.Values.ToList().ForEach(f => LotIds.Add(f.LOT));

			if (!LotIds.Any()) return;

			var attrInfoList = repo.GetByQuery<lot_attribute>(n => LotIds.Contains(n.LOT));

			foreach (var kv in refM)
			{
				dynamic detail = kv.Value;
				// Each DTO gets its own mapped instance, even when several DTOs share a lot.
				var attrInfo = attrInfoList.FirstOrDefault(n => n.LOT == detail.LOT);
				if (attrInfo != null)
					propInfo.SetValue(kv.Key, WmsAutoMapper.Mapper.Map(attrInfo, Activator.CreateInstance(dtoType)));

			}
		}

	}
}
