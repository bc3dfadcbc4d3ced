/*
 * Builds inventory transaction rows (inv_trans) for outbound transfer picks and their
 * cancellation, for inventory holds and releases, and for value-added-service picks. The transfer
 * and VAS builders each produce a pair of rows. The "Sub" row is filled field by field from the
 * pick detail, and the "Add" row is cloned from it with CommonMethod.MapData, then given its own
 * number, destination and quantity. Rows are then appended to a caller's list or added to the unit
 * of work's inv_trans set, with Notify called on some paths only. Each builder copies volume,
 * weights and unit price from the source inv_lot when that lot exists.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public partial class InvTransRecord
    {

        /// <summary>
        /// OTransferSub
        /// OTransferAdd
        /// </summary>
        public void SaveOtransferInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_otransfer_opick_detail invOtransferPickModel, lot_attribute lot_attribute, lot_attribute tolot_attribute, string userid, decimal otransferqty = 0, List<inv_trans> inlist = null, UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = null, CacheInvOtransferRelatedData relatedData = null)
        {
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var transmodel1 = new List<inv_trans>();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var queryDTO = unity.Resolve<WHConfigQueryDTO>();


            try
            {
                var time = DateTime.Now;

                var transmodel = WmsAutoMapper.Mapper.Map<inv_otransfer_opick_detail, inv_trans>(invOtransferPickModel);
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lot_attribute, transmodel);
                // A cached order from relatedData avoids a repository read; with no cache the
                // order must exist, because its EXTERNAL_OTRANSFER_ID is read below.
                var otransfermodel = relatedData?.GetOrder() ?? repository.GetByID<inv_otransfer>(invOtransferPickModel.OTRANSFER_ID);

                // Each row draws its own number from the "INV_TRANS" sequence, so one call
                // consumes two numbers.
                transmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", queryDTO);
                transmodel.WH_ID = invOtransferPickModel.WH_ID;
                transmodel.TRANS_TYPE = DTO.Enum.TransType.TR;
                transmodel.SOURCE_TRANS_TYPE = "OTransferSub";
                transmodel.TRANS_DATE = System.DateTime.Now;

                transmodel.FROM_LOT = invOtransferPickModel.LOT;
                // Measurements come from the source lot record; if no inv_lot matches, the values
                // mapped from the pick detail and lot attribute stay as they are.
                var fromLotModel = repository.GetByID<inv_lot>(transmodel.FROM_LOT);
                if (fromLotModel != null)
                {
                    transmodel.VOLUME = fromLotModel.VOLUME;
                    transmodel.GROSS_WGT = fromLotModel.GROSS_WGT;
                    transmodel.NET_WGT = fromLotModel.NET_WGT;
                    transmodel.UNIT_PRICE = fromLotModel.UNIT_PRICE;
                }

                transmodel.FROM_LOC = invOtransferPickModel.LOC;
                transmodel.FROM_LPN_ID = invOtransferPickModel.LPN_ID;
                transmodel.FROM_CASE_ID = invOtransferPickModel.CASE_ID;
                transmodel.FROM_KEY_LOT = invOtransferPickModel.KEY_LOT;
                // The Sub row's TO fields repeat its FROM fields, so it records stock leaving the
                // pick's own lot, location, LPN and case; only the Add row carries the
                // destination.
                transmodel.TO_LOT = invOtransferPickModel.LOT;
                transmodel.TO_KEY_LOT = invOtransferPickModel.KEY_LOT;
                transmodel.TO_LOC = invOtransferPickModel.LOC;
                transmodel.TO_LPN_ID = invOtransferPickModel.LPN_ID;
                transmodel.TO_CASE_ID = invOtransferPickModel.CASE_ID;
                transmodel.FROM_TABLE = "INV_OTRANSFER_OPICK_DETAIL";
                transmodel.DOC_ID = invOtransferPickModel.GUID;
                transmodel.ORDER_ID = invOtransferPickModel.OTRANSFER_ID;
                transmodel.ORDER_LINE_ID = invOtransferPickModel.LINE_ID;
                // With otransferqty 0 the pick's OTRANSFER_QTY is used, otherwise the given
                // quantity; either is passed through GetDecReduce with zero. For example,
                // otransferqty 3 gives the Sub row GetDecReduce(0, 3).
                transmodel.TRANS_QTY = CommonMethod.GetDecReduce(decimal.Zero, otransferqty == 0 ? invOtransferPickModel.OTRANSFER_QTY : otransferqty);
                transmodel.LOT_PACK_ID = invOtransferPickModel.PACK_ID;
                transmodel.STATUS = "OK";
                transmodel.CREATED_DATE = time;
                transmodel.UPDATED_DATE = time;
                transmodel.CREATED_BY = userid;
                transmodel.UPDATED_BY = userid;
                transmodel.EXTERNAL_ORDER_ID = otransfermodel.EXTERNAL_OTRANSFER_ID;

                transmodel1.Add(transmodel);

                //to
                var transaddmodel = CommonMethod.MapData<inv_trans, inv_trans>(transmodel, new inv_trans(), null, "", false, false, true, false);
                transaddmodel.SOURCE_TRANS_TYPE = "OTransferAdd";
                transaddmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", queryDTO);
                transaddmodel.TO_LOC = invOtransferPickModel.TO_LOC;
                transaddmodel.TO_LPN_ID = invOtransferPickModel.TO_LPN_ID;
                transaddmodel.TO_CASE_ID = invOtransferPickModel.TO_CASE_ID;
                // A nonzero otransferqty goes to both rows unchanged; with 0 this row takes
                // TO_OTRANSFER_QTY while the Sub row took OTRANSFER_QTY.
                transaddmodel.TRANS_QTY = otransferqty == 0 ? invOtransferPickModel.TO_OTRANSFER_QTY : otransferqty;
                transaddmodel.TO_LOT = invOtransferPickModel.TO_LOT;
                transaddmodel.TO_KEY_LOT = invOtransferPickModel.TO_KEY_LOT;

                // Mapping tolot_attribute last replaces the lot-attribute fields copied from the
                // Sub row with those of the destination lot.
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(tolot_attribute, transaddmodel);

                transmodel1.Add(transaddmodel);


                // When the caller supplies a list, the rows are only appended to it, and
                // persisting and notifying are left to the caller.
                if (inlist != null)
                {
                    inlist.AddRange(transmodel1);
                }
                else
                {

                    // Both branches add the rows to _unitofWork's context; only when no wrap is
                    // supplied is Notify called as well.
                    if (_unitofWorkWrap != null)
                    {
                        _unitofWork.DataContext.inv_trans.AddRange(transmodel1);
                    }
                    else
                    {
                        _unitofWork.DataContext.inv_trans.AddRange(transmodel1);

                        Notify(unity, transmodel1.ToArray());
                    }
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds the pair that reverses a transfer pick: the Sub row leaves the pick's TO position
        /// and the Add row returns stock to the original LOC, LPN, case and lot.
        /// </summary>
        public void SaveCancelOtransferInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_otransfer_opick_detail invOtransferPickModel, lot_attribute lotAttribute, lot_attribute tolotAttribute, List<inv_trans> inlist = null, bool isEnableUnitWorkWrap = false)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            // A missing list is replaced by a new one, so the rows can always be collected before
            // the flag decides whether they are saved.
            if (inlist == null)
            {
                inlist = new List<inv_trans>();
            }
            var queryDTO = unity.Resolve<WHConfigQueryDTO>();
            var time = DateTime.Now;

            var transmodel = WmsAutoMapper.Mapper.Map<inv_otransfer_opick_detail, inv_trans>(invOtransferPickModel);
            // The lot attributes are swapped relative to the forward transfer: tolotAttribute goes
            // on this Sub row and lotAttribute on the Add row below.
            WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(tolotAttribute, transmodel);
            // The order is read without a null check, and its EXTERNAL_OTRANSFER_ID is read below,
            // so the order must exist.
            var otransfermodel = repository.GetByID<inv_otransfer>(invOtransferPickModel.OTRANSFER_ID);

            transmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", queryDTO);
            transmodel.WH_ID = invOtransferPickModel.WH_ID;
            transmodel.TRANS_TYPE = DTO.Enum.TransType.TR;
            transmodel.SOURCE_TRANS_TYPE = "OTransferSub";
            transmodel.TRANS_DATE = System.DateTime.Now;

            // FROM and TO on the Sub row both point at the pick's destination, mirroring the
            // forward Add row.
            transmodel.FROM_LOT = invOtransferPickModel.TO_LOT;
            var fromLotModel = repository.GetByID<inv_lot>(transmodel.FROM_LOT);
            if (fromLotModel != null)
            {
                transmodel.VOLUME = fromLotModel.VOLUME;
                transmodel.GROSS_WGT = fromLotModel.GROSS_WGT;
                transmodel.NET_WGT = fromLotModel.NET_WGT;
                transmodel.UNIT_PRICE = fromLotModel.UNIT_PRICE;
            }

            transmodel.FROM_LOC = invOtransferPickModel.TO_LOC;
            transmodel.FROM_LPN_ID = invOtransferPickModel.TO_LPN_ID;
            transmodel.FROM_CASE_ID = invOtransferPickModel.TO_CASE_ID;
            transmodel.FROM_KEY_LOT = invOtransferPickModel.TO_KEY_LOT;
            transmodel.TO_LOT = invOtransferPickModel.TO_LOT;
            transmodel.TO_KEY_LOT = invOtransferPickModel.TO_KEY_LOT;
            transmodel.TO_LOC = invOtransferPickModel.TO_LOC;
            transmodel.TO_LPN_ID = invOtransferPickModel.TO_LPN_ID;
            transmodel.TO_CASE_ID = invOtransferPickModel.TO_CASE_ID;
            transmodel.FROM_TABLE = "INV_OTRANSFER_OPICK_DETAIL";
            transmodel.DOC_ID = invOtransferPickModel.GUID;
            transmodel.ORDER_ID = invOtransferPickModel.OTRANSFER_ID;
            transmodel.ORDER_LINE_ID = invOtransferPickModel.LINE_ID;
            // The reversal removes TO_OTRANSFER_QTY from the destination, and the Add row below
            // restores OTRANSFER_QTY at the source; there is no override quantity here.
            transmodel.TRANS_QTY = CommonMethod.GetDecReduce(decimal.Zero, invOtransferPickModel.TO_OTRANSFER_QTY);
            transmodel.LOT_PACK_ID = invOtransferPickModel.PACK_ID;
            transmodel.STATUS = "OK";
            transmodel.CREATED_DATE = time;
            transmodel.UPDATED_DATE = time;
            transmodel.EXTERNAL_ORDER_ID = otransfermodel.EXTERNAL_OTRANSFER_ID;

            // Unlike the forward path, both rows pass through AutoFillModelData and ConvertNULL
            // before being stored, and CREATED_BY and UPDATED_BY are not set here directly.
            CommonMethod.AutoFillModelData(transmodel, unity);
            CommonMethod.ConvertNULL(transmodel);

            inlist.Add(transmodel);

            //to
            var transaddmodel = CommonMethod.MapData<inv_trans, inv_trans>(transmodel, new inv_trans(), null, "", false, false, true, false);
            transaddmodel.SOURCE_TRANS_TYPE = "OTransferAdd";
            transaddmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", queryDTO);
            transaddmodel.TO_LOC = invOtransferPickModel.LOC;
            transaddmodel.TO_LPN_ID = invOtransferPickModel.LPN_ID;
            transaddmodel.TO_CASE_ID = invOtransferPickModel.CASE_ID;
            transaddmodel.TRANS_QTY = invOtransferPickModel.OTRANSFER_QTY;
            transaddmodel.TO_LOT = invOtransferPickModel.LOT;
            transaddmodel.TO_KEY_LOT = invOtransferPickModel.KEY_LOT;
            transaddmodel.CREATED_DATE = time;
            transaddmodel.UPDATED_DATE = time;
            WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotAttribute, transaddmodel);
            CommonMethod.AutoFillModelData(transaddmodel, unity);
            CommonMethod.ConvertNULL(transaddmodel);

            inlist.Add(transaddmodel);

            // Without the wrap flag, the whole list is notified and added, including any rows the
            // caller had already placed in it. With the flag set, the rows stay only in the list.
            if (!isEnableUnitWorkWrap)
            {
                Notify(unity, inlist.ToArray());
                _unitofWork.DataContext.inv_trans.AddRange(inlist);
            }
        }

        /// <summary>
        /// HoldAdd
        /// HoldSub
        /// </summary>
        public void InsertInvHoldTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_hold invHold, lot_attribute lotAttribute = null, vinventory sku = null, bool isHold = true, UnitOfWorkWrap<scmwmsContext> newUnitOfWork = null)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            const int const_reduce = -1;

            // When no lot attribute is passed, it is looked up by the hold's LOT, and a missing
            // one stops the call with an ArgumentException that names the lot.
            if (lotAttribute == null)
            {
                lotAttribute = repository.Get<lot_attribute>(n => n.LOT == invHold.LOT);
                if (lotAttribute == null)
                {
                    throw new ArgumentException(C.R("Common_000086") + invHold.LOT);
                }
            }
            var holdtransmodel = new inv_trans();
            // The GUID is set before the hold is mapped onto the same instance, which is why the
            // mapping writes into holdtransmodel and does not create a new object.
            holdtransmodel.TRANS_ID = CommonMethod.GenerateGUID();
            holdtransmodel = WmsAutoMapper.Mapper.Map<inv_hold, inv_trans>(invHold, holdtransmodel);
            holdtransmodel.Extend(lotAttribute);
            holdtransmodel.FROM_LOT = invHold.LOT;
            var fromLotModel = repository.GetByID<inv_lot>(holdtransmodel.FROM_LOT);
            if (fromLotModel != null)
            {
                holdtransmodel.VOLUME = fromLotModel.VOLUME;
                holdtransmodel.GROSS_WGT = fromLotModel.GROSS_WGT;
                holdtransmodel.NET_WGT = fromLotModel.NET_WGT;
                holdtransmodel.UNIT_PRICE = fromLotModel.UNIT_PRICE;
            }
            holdtransmodel.FROM_KEY_LOT = invHold.KEY_LOT;
            holdtransmodel.FROM_LOC = invHold.LOC;
            holdtransmodel.FROM_LPN_ID = invHold.LPN_ID;
            holdtransmodel.FROM_CASE_ID = invHold.CASE_ID;
            holdtransmodel.TO_LOT = invHold.LOT;
            holdtransmodel.TO_KEY_LOT = invHold.KEY_LOT;
            holdtransmodel.TO_LOC = invHold.LOC;
            holdtransmodel.TO_LPN_ID = invHold.LPN_ID;
            holdtransmodel.TO_CASE_ID = invHold.CASE_ID;
            // A hold records HOLD_QTY as is, while a release records UNHOLD_QTY negated; for
            // example, UNHOLD_QTY 5 gives TRANS_QTY -5.
            holdtransmodel.TRANS_QTY = isHold ? invHold.HOLD_QTY : const_reduce * invHold.UNHOLD_QTY;
            holdtransmodel.ORDER_ID = invHold.HOLD_ID;
            // A hold has no order line, so ORDER_LINE_ID is fixed at 0 and ORDER_ID carries the
            // HOLD_ID.
            holdtransmodel.ORDER_LINE_ID = 0;
            // The sku's PACK_ID is used only when a sku is given and its PACK_ID is non-empty;
            // otherwise the lot attribute's pack applies. LOT_PACK_ID follows the same rule.
            holdtransmodel.PACK_ID = (sku == null || string.IsNullOrEmpty(sku.PACK_ID)) ? lotAttribute.PACK_ID : sku.PACK_ID;
            holdtransmodel.TRANS_TYPE = DTO.Enum.TransType.HD;
            holdtransmodel.SOURCE_TRANS_TYPE = isHold ? DTO.Enum.SourceTransType.HoldAdd : DTO.Enum.SourceTransType.HoldSub;
            holdtransmodel.TRANS_DATE = System.DateTime.Now;
            holdtransmodel.FROM_TABLE = "INV_HOLD";
            holdtransmodel.STATUS = "OK";
            holdtransmodel.LOT_PACK_ID = (sku == null || string.IsNullOrEmpty(sku.PACK_ID)) ? lotAttribute.PACK_ID : sku.PACK_ID;
            holdtransmodel.CREATED_DATE = DateTime.Now;
            holdtransmodel.UPDATED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(holdtransmodel, unity);
            NotifyAll(unity, new List<inv_trans>() { holdtransmodel }, newUnitOfWork);
        }

        /// <summary>
        /// Builds the same row as InsertInvHoldTrans and returns it without notifying or saving, so
        /// the caller decides where it goes.
        /// </summary>
        public inv_trans BuildInvHoldTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_hold invHold, lot_attribute lotAttribute = null, vinventory sku = null, bool isHold = true)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            const int const_reduce = -1;

            if (lotAttribute == null)
            {
                lotAttribute = repository.Get<lot_attribute>(n => n.LOT == invHold.LOT);
                if (lotAttribute == null)
                {
                    // The message text is passed as a literal to C.R here, whereas the insert path
                    // passes a resource code.
                    throw new ArgumentException(C.R("批次属性不存在") + invHold.LOT);
                }
            }
            var holdtransmodel = new inv_trans();
            holdtransmodel.TRANS_ID = CommonMethod.GenerateGUID();
            holdtransmodel = WmsAutoMapper.Mapper.Map<inv_hold, inv_trans>(invHold, holdtransmodel);
            holdtransmodel.Extend(lotAttribute);
            holdtransmodel.FROM_LOT = invHold.LOT;
            var fromLotModel = repository.GetByID<inv_lot>(holdtransmodel.FROM_LOT);
            if (fromLotModel != null)
            {
                holdtransmodel.VOLUME = fromLotModel.VOLUME;
                holdtransmodel.GROSS_WGT = fromLotModel.GROSS_WGT;
                holdtransmodel.NET_WGT = fromLotModel.NET_WGT;
                holdtransmodel.UNIT_PRICE = fromLotModel.UNIT_PRICE;
            }
            holdtransmodel.FROM_KEY_LOT = invHold.KEY_LOT;
            holdtransmodel.FROM_LOC = invHold.LOC;
            holdtransmodel.FROM_LPN_ID = invHold.LPN_ID;
            holdtransmodel.FROM_CASE_ID = invHold.CASE_ID;
            holdtransmodel.TO_LOT = invHold.LOT;
            holdtransmodel.TO_KEY_LOT = invHold.KEY_LOT;
            holdtransmodel.TO_LOC = invHold.LOC;
            holdtransmodel.TO_LPN_ID = invHold.LPN_ID;
            holdtransmodel.TO_CASE_ID = invHold.CASE_ID;
            holdtransmodel.TRANS_QTY = isHold ? invHold.HOLD_QTY : const_reduce * invHold.UNHOLD_QTY;
            holdtransmodel.ORDER_ID = invHold.HOLD_ID;
            holdtransmodel.ORDER_LINE_ID = 0;
            // Unlike the insert path, a sku that is present always supplies PACK_ID and
            // LOT_PACK_ID, even when its PACK_ID is empty.
            holdtransmodel.PACK_ID = sku == null ? lotAttribute.PACK_ID : sku.PACK_ID;
            holdtransmodel.TRANS_TYPE = DTO.Enum.TransType.HD;
            holdtransmodel.SOURCE_TRANS_TYPE = isHold ? DTO.Enum.SourceTransType.HoldAdd : DTO.Enum.SourceTransType.HoldSub;
            holdtransmodel.TRANS_DATE = System.DateTime.Now;
            holdtransmodel.FROM_TABLE = "INV_HOLD";
            holdtransmodel.STATUS = "OK";
            holdtransmodel.LOT_PACK_ID = sku == null ? lotAttribute.PACK_ID : sku.PACK_ID;
            holdtransmodel.CREATED_DATE = DateTime.Now;
            holdtransmodel.UPDATED_DATE = DateTime.Now;
            CommonMethod.AutoFillModelData(holdtransmodel, unity);
            return holdtransmodel;
        }

        /// <summary>
        /// VasSub 拣货
        /// VasAdd 上架
        /// </summary>
        public void SaveVasPickInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, vas_pick_detail vasPickModel, decimal qty = 0)
        {
            var transmodel = GenerateVasPickInvTrans(unity, vasPickModel, qty);
            _unitofWork.DataContext.inv_trans.AddRange(transmodel);
        }

        /// <summary>
        /// Returns the VasSub and VasAdd pair for one VAS pick without saving it; a qty of 0 means
        /// the pick's ALLOCATED_QTY is used.
        /// </summary>
        public List<inv_trans> GenerateVasPickInvTrans(IWmsWorkContext unity, vas_pick_detail vasPickModel, decimal qty = 0)
        {
            var lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var vasOrderRepository = unity.Resolve<CrudRepository<vas_order>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var transmodel1 = new List<inv_trans>();
            var time = DateTime.Now;

            //VAS
            var transmodel = WmsAutoMapper.Mapper.Map<vas_pick_detail, inv_trans>(vasPickModel);
            // Lot attributes are optional here, and when no record matches the LOT the row keeps
            // only the fields mapped from the pick detail.
            var lotAttributemodel = lotAttributeRepository.GetByID(vasPickModel.LOT);
            if (lotAttributemodel != null)
            {
                WmsAutoMapper.Mapper.Map<lot_attribute, inv_trans>(lotAttributemodel, transmodel);
            }
            var vasOrder = vasOrderRepository.GetByID(vasPickModel.VAS_ORDER_ID);

            transmodel.WH_ID = vasPickModel.WH_ID;
            // Numbers are drawn with a null warehouse config, unlike the transfer paths, which
            // resolve WHConfigQueryDTO.
            transmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", (WHConfigQueryDTO)null);
            transmodel.TRANS_TYPE = DTO.Enum.TransType.VAS;
            transmodel.SOURCE_TRANS_TYPE = "VasSub";
            transmodel.TRANS_DATE = System.DateTime.Now;
            transmodel.FROM_LOT = vasPickModel.LOT;
            var fromLotModel = lotRepository.GetByID(transmodel.FROM_LOT);
            if (fromLotModel != null)
            {
                transmodel.VOLUME = fromLotModel.VOLUME;
                transmodel.GROSS_WGT = fromLotModel.GROSS_WGT;
                transmodel.NET_WGT = fromLotModel.NET_WGT;
                transmodel.UNIT_PRICE = fromLotModel.UNIT_PRICE;
            }
            transmodel.FROM_LOC = vasPickModel.LOC;
            transmodel.FROM_LPN_ID = vasPickModel.LPN_ID;
            transmodel.FROM_CASE_ID = vasPickModel.CASE_ID;
            transmodel.FROM_KEY_LOT = vasPickModel.KEY_LOT;
            transmodel.TO_LOT = vasPickModel.LOT;
            transmodel.TO_KEY_LOT = vasPickModel.KEY_LOT;
            // Unlike the transfer Sub row, this Sub row already carries the pick's TO_LOC,
            // TO_LPN_ID and TO_CASE_ID as its destination.
            transmodel.TO_LOC = vasPickModel.TO_LOC;
            transmodel.TO_LPN_ID = vasPickModel.TO_LPN_ID;
            transmodel.TO_CASE_ID = vasPickModel.TO_CASE_ID;
            transmodel.FROM_TABLE = "VAS_PICK_DETAIL";
            transmodel.DOC_ID = vasPickModel.VAS_PICK_GUID;
            transmodel.ORDER_ID = vasPickModel.VAS_ORDER_ID;
            transmodel.ORDER_LINE_ID = vasPickModel.LINE_ID;
            // For example, qty 0 with ALLOCATED_QTY 12 gives GetDecReduce(0, 12) here and 12 on
            // the Add row.
            transmodel.TRANS_QTY = CommonMethod.GetDecReduce(decimal.Zero, qty == 0 ? vasPickModel.ALLOCATED_QTY : qty);
            transmodel.LOT_PACK_ID = vasPickModel.PACK_ID;
            transmodel.STATUS = "OK";
            transmodel.CREATED_DATE = time;
            transmodel.UPDATED_DATE = time;
            // A missing VAS order does not fail the call; the external order id becomes an empty
            // string.
            transmodel.EXTERNAL_ORDER_ID = vasOrder == null ? "" : vasOrder.EXTERNAL_VAS_ID;

            CommonMethod.AutoFillModelData(transmodel, unity);
            CommonMethod.ConvertNULL(transmodel);
            transmodel1.Add(transmodel);

            //To
            var transaddmodel = CommonMethod.MapData<inv_trans, inv_trans>(transmodel, new inv_trans(), null, "", false, false, true, false);
            transaddmodel.SOURCE_TRANS_TYPE = "VasAdd";
            transaddmodel.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS", (WHConfigQueryDTO)null);
            transaddmodel.TO_LOC = vasPickModel.TO_LOC;
            transaddmodel.TO_LPN_ID = vasPickModel.TO_LPN_ID;
            transaddmodel.TO_CASE_ID = vasPickModel.TO_CASE_ID;
            // The Add row takes the quantity as is, without GetDecReduce.
            transaddmodel.TRANS_QTY = qty == 0 ? vasPickModel.ALLOCATED_QTY : qty;
            transaddmodel.CREATED_DATE = time;
            transaddmodel.UPDATED_DATE = time;

            CommonMethod.AutoFillModelData(transaddmodel, unity);
            CommonMethod.ConvertNULL(transaddmodel);
            transmodel1.Add(transaddmodel);

            return transmodel1;
        }

        /// <summary>
        /// Adds the rows from GenerateCancelVasPickInvTrans to the unit of work without calling
        /// Notify, in the same way as SaveVasPickInvTrans.
        /// </summary>
        public void SaveCancelVasPickInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, vas_pick_detail vasPickModel, decimal qty = 0)
        {
            var transmodel = GenerateCancelVasPickInvTrans(unity, vasPickModel, qty);
            _unitofWork.DataContext.inv_trans.AddRange(transmodel);
        }
    }
}
