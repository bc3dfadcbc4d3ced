/*
 * Repository for shipping_equipment_detail records built on RepositoryBaseExtend, adding a single
 * lookup by equipment number.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Repository.Imp
{
    public class ShippingEquipmentDetailRepository : RepositoryBaseExtend<shipping_equipment_detail>, IShippingEquipmentDetailRepository
	{
		public ShippingEquipmentDetailRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
		{
		}

		/// <summary>
		/// Filters through GetByQuery on EQUIPMENT_NO membership; an empty equipmentNos list
		/// matches no rows.
		/// </summary>
		public List<shipping_equipment_detail> GetDetails(List<string> equipmentNos)
		{
			return GetByQuery(x => equipmentNos.Contains(x.EQUIPMENT_NO));
		}
	}
}
