/*
 * Builds paired inventory transaction rows (inv_trans) for value-added-service picks,
 * value-added-service completions and shipping picks. Each method maps the source detail row and
 * its lot attributes onto a first row tagged with a Sub source type, and takes volume, weights and
 * unit price from the inv_lot record. It then clones that row with MapData into a second row
 * tagged Add, which gets its own TRANS_ID and the destination location, LPN and case. The Generate
 * methods return the pair to the caller; the Save methods queue it on a unit of work, a wrapper or
 * a caller-supplied list. Each pair takes two TRANS_IDs, either from NextNumGenService or, in the
 * two pick methods, from a caller-supplied ids list.
 */
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Caching;
using Quantum.FrameWorkCore.DtoExtensions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;



namespace SCM.WMS7.Service.Common
{
	/// <summary>
	/// 库存交易类
	/// </summary>
	public partial class InvTransRecord
	{
		#region VAS 扣减动态库存

		/// <summary>
		/// Returns two unsaved rows that reverse a VAS pick: stock leaves the pick's
		/// TO_LOC/TO_LPN_ID/TO_CASE_ID and returns to its LOC/LPN_ID/CASE_ID. A qty of 0 means use
		/// PICKED_QTY, so an explicit zero cannot be requested; e.g. qty 0 with PICKED_QTY 5 gives
		/// the Add row 5 and the Sub row the GetDecReduce result for 0 and 5.
		/// </summary>
		public List<inv_trans> GenerateCancelVasPickInvTrans(IWmsWorkContext unity, vas_pick_detail vasPickModel, decimal qty = 0)
		{
			var lotRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_lot>>();
			var vasOrderRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vas_order>>();
			var lot_attribute_repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<lot_attribute>>();
			var _NextGenApi = unity.Resolve<NextNumGenService>();
			var _InvCommonMethod = unity.Resolve<Inv.InvCommonMethod>();
			List<inv_trans> transList = new List<inv_trans>();
			DateTime currDate = DateTime.Now;


			// Mapping the detail first lets the explicit assignments below override any mapped
			// field; the lot attributes, when found, are layered on top of it.
			var InvTrans = WmsAutoMapper.Mapper.Map<vas_pick_detail, inv_trans>(vasPickModel);
			var lot_attribute = lot_attribute_repository.GetByID(vasPickModel.LOT);
			if (lot_attribute != null)
			{
				WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lot_attribute, InvTrans);
			}
			// A missing VAS order is tolerated here: EXTERNAL_ORDER_ID falls back to an empty
			// string.
			var vasOrder = vasOrderRepository.GetByID(vasPickModel.VAS_ORDER_ID);
			InvTrans.WH_ID = vasPickModel.WH_ID;
			// Each call consumes a fresh number from the INV_TRANS sequence; the Add row takes a
			// second one.
			InvTrans.TRANS_ID = _NextGenApi.GenNextNumStr("INV_TRANS");
			InvTrans.TRANS_TYPE = TransType.VAS;
			InvTrans.SOURCE_TRANS_TYPE = "VasSub";
			InvTrans.TRANS_DATE = System.DateTime.Now;
			InvTrans.FROM_LOT = vasPickModel.LOT;
			// Volume, weights and unit price come from the inv_lot record; if the lot is not found
			// they keep whatever the mapping produced.
			var inv_lotInfo = lotRepository.GetByID(InvTrans.FROM_LOT);
			if (inv_lotInfo != null)
			{
				InvTrans.VOLUME = inv_lotInfo.VOLUME;
				InvTrans.GROSS_WGT = inv_lotInfo.GROSS_WGT;
				InvTrans.NET_WGT = inv_lotInfo.NET_WGT;
				InvTrans.UNIT_PRICE = inv_lotInfo.UNIT_PRICE;
			}
			// The source side is the pick's destination, which is what makes this a reversal of
			// the pick.
			InvTrans.FROM_LOC = vasPickModel.TO_LOC;
			InvTrans.FROM_LPN_ID = vasPickModel.TO_LPN_ID;
			InvTrans.FROM_CASE_ID = vasPickModel.TO_CASE_ID;
			InvTrans.FROM_KEY_LOT = vasPickModel.KEY_LOT;
			InvTrans.TO_LOT = vasPickModel.LOT;
			InvTrans.TO_KEY_LOT = vasPickModel.KEY_LOT;
			InvTrans.TO_LOC = vasPickModel.LOC;
			InvTrans.TO_LPN_ID = vasPickModel.LPN_ID;
			InvTrans.TO_CASE_ID = vasPickModel.CASE_ID;
			InvTrans.FROM_TABLE = "VAS_PICK_DETAIL";
			InvTrans.DOC_ID = vasPickModel.VAS_PICK_GUID;
			InvTrans.ORDER_ID = vasPickModel.VAS_ORDER_ID;
			InvTrans.ORDER_LINE_ID = vasPickModel.LINE_ID;
			InvTrans.STATUS = "OK";
			// Both rows use the same chosen quantity; this Sub row passes it through GetDecReduce
			// together with 0, while the Add row stores it directly.
			InvTrans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, qty == decimal.Zero ? vasPickModel.PICKED_QTY : qty });
			InvTrans.LOT_PACK_ID = vasPickModel.PACK_ID;
			InvTrans.CREATED_DATE = currDate;
			InvTrans.UPDATED_DATE = currDate;
			InvTrans.EXTERNAL_ORDER_ID = vasOrder == null ? "" : vasOrder.EXTERNAL_VAS_ID;        
			// AutoFillModelData runs before ConvertNULL, and both run before the clone, so the Add
			// row inherits the filled and converted values.
			InvTrans.AutoFillModelData(unity, true, true);
            InvTrans.ConvertNULL();
			transList.Add(InvTrans);

			// MapData copies the finished Sub row into a new object, so only the fields set below
			// differ; the dates reuse currDate so both rows carry one timestamp.
			var copyInvTrans = InvTrans.MapData<inv_trans, inv_trans>(new inv_trans());
			copyInvTrans.SOURCE_TRANS_TYPE = "VasAdd";
			copyInvTrans.TRANS_ID = _NextGenApi.GenNextNumStr("INV_TRANS");
			copyInvTrans.TO_LOC = vasPickModel.LOC;
			copyInvTrans.TO_LPN_ID = vasPickModel.LPN_ID;
			copyInvTrans.TO_CASE_ID = vasPickModel.CASE_ID;
			copyInvTrans.TRANS_QTY = qty == decimal.Zero ? vasPickModel.PICKED_QTY : qty;
			copyInvTrans.CREATED_DATE = currDate;
			copyInvTrans.UPDATED_DATE = currDate;
			copyInvTrans.AutoFillModelData(unity, true, true);
            copyInvTrans.ConvertNULL();
            transList.Add(copyInvTrans);
			return transList;
		}
		#endregion

		/// <summary>
		///  VAS加工完成
		/// </summary>
		/// <param name="tolot_attribute">去往的批次属性,也可以传null</param>
		/// <param name="_unitofWork"></param>
		#region
		public void SaveVasFinishConfirmInvTrans(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork, vas_finish_detail finishDetailModel, lot_attribute tolot_attribute, decimal qty = 0)
		{
			// Records a VAS completion as a pair moving VASED_QTY, or qty when it is non-zero,
			// from the detail's LOC/LPN/CASE/LOT to its TO_ counterparts, which may name a
			// different lot.
			var lot_attribute_repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<lot_attribute>>();
			var vasOrderRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<vas_order>>();
			var lotRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_lot>>();
			var _NextGenApi = unity.Resolve<NextNumGenService>();
			var _InvCommonMethod = unity.Resolve<Inv.InvCommonMethod>();
			List<inv_trans> transList = new List<inv_trans>();
			try
			{

				var InvTrans = WmsAutoMapper.Mapper.Map<vas_finish_detail, inv_trans>(finishDetailModel);
				DateTime currDate = DateTime.Now;
				var lot_attribute = lot_attribute_repository.GetByID(finishDetailModel.LOT);
				WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lot_attribute, InvTrans);
				var vasOrder = vasOrderRepository.GetByID(finishDetailModel.VAS_ORDER_ID);
				InvTrans.TRANS_ID = _NextGenApi.GenNextNumStr("INV_TRANS");
				InvTrans.WH_ID = finishDetailModel.WH_ID;
				InvTrans.TRANS_TYPE = TransType.VAS;
				InvTrans.SOURCE_TRANS_TYPE = "VasSub";
				InvTrans.TRANS_DATE = System.DateTime.Now;
				InvTrans.FROM_LOT = finishDetailModel.LOT;
				var inv_lotInfo = lotRepository.GetByID(InvTrans.FROM_LOT);
				if (inv_lotInfo != null)
				{
					InvTrans.VOLUME = inv_lotInfo.VOLUME;
					InvTrans.GROSS_WGT = inv_lotInfo.GROSS_WGT;
					InvTrans.NET_WGT = inv_lotInfo.NET_WGT;
					InvTrans.UNIT_PRICE = inv_lotInfo.UNIT_PRICE;
				}
				// Unlike the cancel path, the source side is the detail's own LOC/LPN/CASE and the
				// destination is its TO_ fields.
				InvTrans.FROM_LOC = finishDetailModel.LOC;
				InvTrans.FROM_LPN_ID = finishDetailModel.LPN_ID;
				InvTrans.FROM_CASE_ID = finishDetailModel.CASE_ID;
				InvTrans.FROM_KEY_LOT = finishDetailModel.KEY_LOT;
				// Both rows carry TO_LOT and TO_KEY_LOT, so a completion can change the lot the
				// stock is booked under.
				InvTrans.TO_LOT = finishDetailModel.TO_LOT;
				InvTrans.TO_KEY_LOT = finishDetailModel.TO_KEY_LOT;
				InvTrans.TO_LOC = finishDetailModel.TO_LOC;
				InvTrans.TO_LPN_ID = finishDetailModel.TO_LPN_ID;
				InvTrans.TO_CASE_ID = finishDetailModel.TO_CASE_ID;
				InvTrans.FROM_TABLE = "VAS_FINISH_DETAIL";
				InvTrans.DOC_ID = finishDetailModel.VAS_FINISH_GUID;
				InvTrans.ORDER_ID = finishDetailModel.VAS_ORDER_ID;
				InvTrans.ORDER_LINE_ID = finishDetailModel.LINE_ID;
				InvTrans.STATUS = "OK";
				// Example: qty 0 with VASED_QTY 8 puts 8 on the Add row and the GetDecReduce
				// result for 0 and 8 on the Sub row.
				InvTrans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, qty == decimal.Zero ? finishDetailModel.VASED_QTY : qty });
				InvTrans.LOT_PACK_ID = finishDetailModel.PACK_ID;
				InvTrans.CREATED_DATE = currDate;
				InvTrans.UPDATED_DATE = currDate;
				InvTrans.EXTERNAL_ORDER_ID = vasOrder == null ? "" : vasOrder.EXTERNAL_VAS_ID;             
				InvTrans.AutoFillModelData(unity, true, true);
                InvTrans.ConvertNULL();
                transList.Add(InvTrans);

				// The clone inherits the Sub row's source-lot attributes until the mapping of
				// tolot_attribute below overwrites them.
				var copyInvTrans = InvTrans.MapData<inv_trans, inv_trans>(new inv_trans());
				copyInvTrans.SOURCE_TRANS_TYPE = "VasAdd";
				copyInvTrans.TRANS_ID = _NextGenApi.GenNextNumStr("INV_TRANS");
				copyInvTrans.TO_LOC = finishDetailModel.TO_LOC;
				copyInvTrans.TO_LPN_ID = finishDetailModel.TO_LPN_ID;
				copyInvTrans.TO_CASE_ID = finishDetailModel.TO_CASE_ID;
				copyInvTrans.TRANS_QTY = qty == decimal.Zero ? finishDetailModel.VASED_QTY : qty;
				copyInvTrans.TO_LOT = finishDetailModel.TO_LOT;
				copyInvTrans.TO_KEY_LOT = finishDetailModel.TO_KEY_LOT;
				copyInvTrans.CREATED_DATE = currDate;
				copyInvTrans.UPDATED_DATE = currDate;
				// The destination lot attributes go onto the Add row only, after its other fields
				// are set, so the Add row describes the target lot while the Sub row keeps the
				// source lot's.
				WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(tolot_attribute, copyInvTrans);
				copyInvTrans.AutoFillModelData(unity, true, true);
                copyInvTrans.ConvertNULL();
                transList.Add(copyInvTrans);
				//交易记录改为在事务内批量保存,避免单条插入造成数据库死锁
				_unitofWork.DataContext.inv_trans.AddRange(transList);

                // Notify receives both rows after they are queued on the context, before the
                // caller commits the unit of work.
                Notify(unity, transList.ToArray());
            }
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		/// <summary>
		/// 拣货确认 Inv_Trans
		/// </summary>
		#region 拣货确认 Inv_Trans
		public void SavePickInvTrans(
				IWmsWorkContext unity,
				Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork,
				shipping_pick_detail shippingPickModel,
				decimal pickqty = 0,
				lot_attribute lot = null,
				List<string> ids = null,
				List<inv_trans>  allTrans =null,
				EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap=null,
				ShippingOrderRelatedData shippingRelatedData = null)
		{
			// Records a shipping pick as a pair: the Sub row has source and destination both at
			// the pick's LOC/LPN/CASE, and the Add row moves the same quantity to
			// TO_LOC/TO_LPN_ID/TO_CASE_ID. The optional lot, ids and shippingRelatedData arguments
			// let callers supply values that would otherwise be read or generated here.
			var lot_attribute_repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<lot_attribute>>();
			var shippingOrderRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<shipping_order>>();

			var lotRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_lot>>();
			var _NextGenApi = unity.Resolve<NextNumGenService>();
			var _OutboundCommonMethod = unity.Resolve<Outbound.OutboundCommonMethod>();

			var whconfigquery = unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
			
			List<inv_trans> transList = new List<inv_trans>();

			try
			{
				var inv_trans = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);

				// A supplied lot avoids a repository read; it is mapped as given, without checking
				// that it matches shippingPickModel.LOT.
				var lot_attribute = lot == null ? lot_attribute_repository.GetByID(shippingPickModel.LOT):lot;
				if (lot_attribute != null)
				{
					WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lot_attribute, inv_trans);
				}
				// With shippingRelatedData present the order comes from GetOrder, and neither the
				// repository nor the wrapper is consulted.
				var shipping_order = shippingRelatedData == null
					? shippingOrderRepository.GetByID(shippingPickModel.SHIPPING_ORDER_ID)
						// an order created in this run whose commit is held back is still among the unit of work's inserts
						?? unitOfWorkWrap?.Get<shipping_order>(n => n.SHIPPING_ORDER_ID == shippingPickModel.SHIPPING_ORDER_ID)
					: shippingRelatedData.GetOrder();
				
				// When ids is given it must hold at least two entries: ids[0] for this Sub row and
				// ids[1] for the Add row; otherwise two numbers are generated using the warehouse
				// config query.
				inv_trans.TRANS_ID = ids == null ?  _NextGenApi.GenNextNumStr("INV_TRANS",whconfigquery):ids[0];
				inv_trans.WH_ID = shippingPickModel.WH_ID;
				inv_trans.TRANS_TYPE = TransType.OT;
				inv_trans.SOURCE_TRANS_TYPE = "PickSub";

				inv_trans.TRANS_DATE = System.DateTime.Now;
				inv_trans.FROM_LOT = shippingPickModel.LOT;
				inv_lot inv_lotInfo = null;

				// When the class-level invLots collection is set, the lot is found in memory
				// instead of through the repository; a lot absent from it leaves volume, weights
				// and price as mapped.
				if (invLots != null)
				{
					inv_lotInfo = invLots.FirstOrDefault(n => n.LOT == inv_trans.FROM_LOT);
				}
				else
				{
					inv_lotInfo = lotRepository.GetByID(inv_trans.FROM_LOT);
				}
				if (inv_lotInfo != null)
				{
					inv_trans.VOLUME = inv_lotInfo.VOLUME;
					inv_trans.GROSS_WGT = inv_lotInfo.GROSS_WGT;
					inv_trans.NET_WGT = inv_lotInfo.NET_WGT;
					inv_trans.UNIT_PRICE = inv_lotInfo.UNIT_PRICE;
				}
                inv_trans.FROM_LOC = shippingPickModel.LOC;
                inv_trans.FROM_LPN_ID = shippingPickModel.LPN_ID;
                inv_trans.FROM_CASE_ID = shippingPickModel.CASE_ID;
                inv_trans.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
                inv_trans.TO_LOT = shippingPickModel.LOT;
                inv_trans.TO_KEY_LOT = shippingPickModel.KEY_LOT;
                // Destination equals source on the Sub row; only the Add row gets the pick's TO_
                // fields.
                inv_trans.TO_LOC = shippingPickModel.LOC;
                inv_trans.TO_LPN_ID = shippingPickModel.LPN_ID;
                inv_trans.TO_CASE_ID = shippingPickModel.CASE_ID;

                inv_trans.FROM_TABLE = "SHIPPING_PICK_DETAIL";
				inv_trans.DOC_ID = shippingPickModel.PICK_ID;
				inv_trans.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
				inv_trans.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
				inv_trans.STATUS = "OK";
				// Example: pickqty 0 and PICKED_QTY 12 gives the Add row 12 and the Sub row the
				// GetDecReduce result for 0 and 12; pickqty 4 uses 4 for both, whatever PICKED_QTY
				// holds.
				inv_trans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, pickqty == decimal.Zero ? shippingPickModel.PICKED_QTY : pickqty });
				inv_trans.LOT_PACK_ID = shippingPickModel.PACK_ID;
				inv_trans.CREATED_DATE = System.DateTime.Now;
				inv_trans.UPDATED_DATE = System.DateTime.Now;
				// The order must resolve by this point, because its EXTERNAL_ORDER_ID is read
				// without a null check.
				inv_trans.EXTERNAL_ORDER_ID = shipping_order.EXTERNAL_ORDER_ID;
                inv_trans.AutoFillModelData(unity, true, true);
                inv_trans.ConvertNULL();
                transList.Add(inv_trans);
			
				// The clone is taken after ConvertNULL on the Sub row, so the Add row inherits the
				// converted values even though ConvertNULL is not called on it again.
				var copyInvTrans = inv_trans.MapData<inv_trans, inv_trans>(new inv_trans());
				copyInvTrans.SOURCE_TRANS_TYPE = "PickAdd";
				copyInvTrans.TRANS_ID = ids == null ?  _NextGenApi.GenNextNumStr("INV_TRANS", whconfigquery) : ids[1];
				copyInvTrans.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
				copyInvTrans.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
				copyInvTrans.TO_LOC = shippingPickModel.TO_LOC;
				copyInvTrans.TRANS_QTY = pickqty == decimal.Zero ? shippingPickModel.PICKED_QTY : pickqty;
				copyInvTrans.CREATED_DATE = DateTime.Now;
				copyInvTrans.UPDATED_DATE = DateTime.Now;
				copyInvTrans.AutoFillModelData(unity, true, true);
                transList.Add(copyInvTrans);

                // Only one destination receives the pair, checked in this order: the wrapper, then
                // the caller's allTrans list, then the unit of work's context.
                if (unitOfWorkWrap != null)
				{
				    unitOfWorkWrap.Insert(transList);
				}
				else if(allTrans!=null)
				{
				    allTrans.AddRange(transList);
				}
				else
				{
				    _unitofWork.DataContext.inv_trans.AddRange(transList);
				}
			}
			catch (Exception)
			{

				throw;
			}
		}

		/// <summary>
		/// 生成拣选交易明细
		/// </summary>
		public List<inv_trans> GeneratePickInvTrans(
            IWmsWorkContext unity,
            Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork,
            shipping_pick_detail shippingPickModel,
            decimal pickqty = 0,
            lot_attribute lot = null,
            List<string> ids = null)
		{
			// Builds the same Sub/Add pair as SavePickInvTrans but returns it instead of queuing
			// it, and always reads the lot and the order through the repositories, never from
			// invLots.
			var lot_attribute_repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<lot_attribute>>();
			var lotRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_lot>>();
            var shippingOrderRepository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<shipping_order>>();

			var _NextGenApi = unity.Resolve<NextNumGenService>();
			var _OutboundCommonMethod = unity.Resolve<Outbound.OutboundCommonMethod>();

			var whconfigquery = unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

			List<inv_trans> transList = new List<inv_trans>();
			var inv_trans = WmsAutoMapper.Mapper.Map<shipping_pick_detail, inv_trans>(shippingPickModel);

			var lot_attribute = lot == null ? lot_attribute_repository.GetByID(shippingPickModel.LOT) : lot;
			if (lot_attribute != null)
			{
				WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lot_attribute, inv_trans);
			}
            // The order must exist in the repository: there is no fallback to pending inserts, and
            // EXTERNAL_ORDER_ID is read from it below.
            var shipping_order = shippingOrderRepository.GetByID(shippingPickModel.SHIPPING_ORDER_ID);

            inv_trans.TRANS_ID = ids == null ? _NextGenApi.GenNextNumStr("INV_TRANS", whconfigquery) : ids[0];
			inv_trans.WH_ID = shippingPickModel.WH_ID;
			inv_trans.TRANS_TYPE = TransType.OT;
			inv_trans.SOURCE_TRANS_TYPE = "PickSub";

			// The transaction date is the pick's own PICKED_DATE, whereas SavePickInvTrans stamps
			// the current time; a missing date becomes 1900-01-01.
			inv_trans.TRANS_DATE = shippingPickModel.PICKED_DATE ?? DateTime.Parse("1900-01-01");
			inv_trans.FROM_LOT = shippingPickModel.LOT;
			var inv_lotInfo = lotRepository.GetByID(inv_trans.FROM_LOT);
			if (inv_lotInfo != null)
			{
				inv_trans.VOLUME = inv_lotInfo.VOLUME;
				inv_trans.GROSS_WGT = inv_lotInfo.GROSS_WGT;
				inv_trans.NET_WGT = inv_lotInfo.NET_WGT;
				inv_trans.UNIT_PRICE = inv_lotInfo.UNIT_PRICE;
			}
			inv_trans.FROM_LOC = shippingPickModel.LOC;
			inv_trans.FROM_LPN_ID = shippingPickModel.LPN_ID;
			inv_trans.FROM_CASE_ID = shippingPickModel.CASE_ID;
			inv_trans.FROM_KEY_LOT = shippingPickModel.KEY_LOT;
			inv_trans.TO_LOT = shippingPickModel.LOT;
			inv_trans.TO_KEY_LOT = shippingPickModel.KEY_LOT;
			inv_trans.TO_LOC = shippingPickModel.LOC;
			inv_trans.TO_LPN_ID = shippingPickModel.LPN_ID;
			inv_trans.TO_CASE_ID = shippingPickModel.CASE_ID;

			inv_trans.FROM_TABLE = "SHIPPING_PICK_DETAIL";
			inv_trans.DOC_ID = shippingPickModel.PICK_ID;
			inv_trans.ORDER_ID = shippingPickModel.SHIPPING_ORDER_ID;
			inv_trans.ORDER_LINE_ID = shippingPickModel.ORDER_LINE_ID;
			inv_trans.STATUS = "OK";
			inv_trans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, pickqty == decimal.Zero ? shippingPickModel.PICKED_QTY : pickqty });
			inv_trans.LOT_PACK_ID = shippingPickModel.PACK_ID;
			inv_trans.CREATED_DATE = System.DateTime.Now;
			inv_trans.UPDATED_DATE = System.DateTime.Now;
			inv_trans.EXTERNAL_ORDER_ID = shipping_order.EXTERNAL_ORDER_ID;
            inv_trans.AutoFillModelData(unity, true, true);
            inv_trans.ConvertNULL();
            transList.Add(inv_trans);

			var copyInvTrans = inv_trans.MapData<inv_trans, inv_trans>(new inv_trans());
			copyInvTrans.SOURCE_TRANS_TYPE = "PickAdd";
			// As in SavePickInvTrans, a supplied ids list needs two entries, and index 1 belongs
			// to the Add row.
			copyInvTrans.TRANS_ID = ids == null ? _NextGenApi.GenNextNumStr("INV_TRANS", whconfigquery) : ids[1];
			copyInvTrans.TO_LPN_ID = shippingPickModel.TO_LPN_ID;
			copyInvTrans.TO_CASE_ID = shippingPickModel.TO_CASE_ID;
			copyInvTrans.TO_LOC = shippingPickModel.TO_LOC;
			copyInvTrans.TRANS_QTY = pickqty == decimal.Zero ? shippingPickModel.PICKED_QTY : pickqty;
			copyInvTrans.CREATED_DATE = DateTime.Now;
			copyInvTrans.UPDATED_DATE = DateTime.Now;
			copyInvTrans.AutoFillModelData(unity, true, true);
            transList.Add(copyInvTrans);

			// Nothing is added to _unitofWork here; the caller decides where the two rows go.
			return transList;


		}

		#endregion
	}
}
