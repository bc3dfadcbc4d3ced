/*
 * Turns a map of pick lines and quantities into inventory move requests, one per entry. Each
 * request moves the given quantity from the pick's own location, case and pallet to the targets
 * held in invKey. Where a target part of invKey is empty, that part stays at the pick's value.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra {
	public class GenerateInvMoveDataProcessData {
		private CacheLotData cacheLotData;
		private IWmsWorkContext _unity;
		private CrudRepositoryBase _repo;

	    /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
	    public GenerateInvMoveDataProcessData(IWmsWorkContext unity, CrudRepositoryBase repo)
	    {
	        this._unity = unity;
	        this._repo = repo;
	    }

		/// <summary>
		/// invKey must be set before Generate gets non-empty input, since every entry reads it.
		/// </summary>
		public InvKey invKey { get; set; }

		public List<InvMoveDetailDTO> Generate(Dictionary<shipping_pick_detail,decimal> data) {
			// Empty input returns a fresh empty list without reading invKey.
			if(data.IsEmpty()) {
				return new List<InvMoveDetailDTO>();
			}
			return data.Select(s => {
				// For example, a pick at location A with invKey.LOC "B" and an empty
				// invKey.CASE_ID gives fromloc A, toloc B, and tocaseid equal to the pick's own
				// case. invList holds one row whose usable quantity equals the move quantity.
				var model = new InvMoveDetailDTO {
					ownerid = s.Key.OWNER_ID,
					skuid = s.Key.SKU_ID,
					fromloc = s.Key.LOC,
					toloc = string.IsNullOrEmpty(invKey.LOC) ? s.Key.LOC : invKey.LOC,// 注意！DTO没有新库位,库存移动赋值
					packqty= s.Key.PACK_QTY,
					lpnid = s.Key.LPN_ID,
					fromcaseid = s.Key.CASE_ID,
					tocaseid = string.IsNullOrEmpty(invKey.CASE_ID) ? s.Key.CASE_ID : invKey.CASE_ID,
					fromlpnid= s.Key.LPN_ID,
					tolpnid = string.IsNullOrEmpty(invKey.LPN_ID)? s.Key.LPN_ID : invKey.LPN_ID,
					qty = s.Value,
					invList = new List<InvQueryDTO> { new InvQueryDTO() { OWNER_ID = s.Key.OWNER_ID, SKU_ID = s.Key.SKU_ID, USABLE_QTY = s.Value } }
				};
				return model;
			}).ToList();
		}
	}
}
