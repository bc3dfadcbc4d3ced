/*
 * Fills each DTO's detail collection with the maintenance detail rows that share its
 * MAINTENANCE_ORDER_ID. Order ids are read by reflection, and all matching rows come from one
 * query on v_maintenance_detail_list. Each DTO then receives its own rows, sorted by LINE_ID and
 * mapped into new DtoType instances.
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
    /// <summary>
    ///   领用单明细扩展(应用对视图v_maintenance_detail_list)
    /// </summary>
    public class MaintenanceOrderDetailExtension : DTOExtensionAbstract<v_maintenance_detail_list>
	{
		public MaintenanceOrderDetailExtension(Type dtoType) : base (dtoType)
		{

		}

		public override void Extend<TDetailDTO>(CrudRepositoryBase repo, List<TDetailDTO> objs)
		{
			if (objs == null)
			{
				return;
			}

			PropertyInfo detailProperty = typeof(TDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);

			if (detailProperty == null)
			{
				return;
			}

			PropertyInfo orderIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TDetailDTO), "MAINTENANCE_ORDER_ID");

			if (orderIdProp == null)
			{
				return;
			}			

			//获取领用单ID集合
			var orderIds = new Dictionary<TDetailDTO, string>();
			foreach (var item in objs)
			{
				// DTOs whose order id is null are left out and get no details.
				if (orderIdProp.GetValue(item) != null)
				{
					orderIds.Add(item, Convert.ToString(orderIdProp.GetValue(item)));

				}
			}

			//为保证顺序（且不改动原sql顺序),先取得所有领用单明细
			var orderIdsList = orderIds.Select(a => a.Value).ToList();
			if (!orderIdsList.Any()) return;

			var detailList = repo.GetByQuery<v_maintenance_detail_list>(n => orderIdsList.Contains(n.MAINTENANCE_ORDER_ID));

			foreach (var kv in orderIds)
			{
				var id = kv.Value;
				// Rows are appended to the collection the DTO already holds, so calling Extend
				// twice on the same objects adds each line twice.
				var list = detailProperty.GetValue(kv.Key) as IList;

				// For example, rows with LINE_ID 3, 1 and 2 for one order are added as 1, 2, 3.
				detailList.Where(n => n.MAINTENANCE_ORDER_ID == id).OrderBy(p => p.LINE_ID).ToList().ForEach(detail =>
				{
					list.Add(WmsAutoMapper.Mapper.Map(detail, Activator.CreateInstance(DtoType)));
				});
			}
		}
	}
}
