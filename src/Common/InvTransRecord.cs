/*
 * Builds inventory transaction rows (inv_trans) for putaway, move, transfer and stock-count
 * adjustment, plus a serial trade row for moved serials, and hands them to the caller's storage.
 * Move and transfer each produce a pair of rows that share one timestamp: a "Sub" row for the
 * source position and an "Add" row copied from it for the destination. The IDs for the pair come
 * from one INV_TRANS number-generator call. Each method queues its rows in one of two ways: into a
 * caller-supplied UnitOfWorkWrap or list, or directly into the unit of work's DataContext or a
 * repository. Notify runs only on the direct path, and the serial trade method never calls it. No
 * method here calls SaveChanges, so committing is left to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extension;
using SCM.Common.Util;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extends;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Pda;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.WMS7.Service.IPOD;
using System;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 公共方法类
    /// </summary>
    public partial class InvTransRecord
    {
        /// <summary>
        /// 预上架保存库存移动记录
        /// </summary>
        /// <param name="subTran">subTran</param>
        /// <param name="addTran">addTran</param>
        /// <param name="unitOfWorkWrap">unitOfWorkWrap</param>
        public void InsertPutawayInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork
            , inv_trans subTran, inv_trans addTran, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            // A supplied wrapper receives the sub row and then the add row, and Notify is skipped
            // on this path.
            if (unitOfWorkWrap != null)
            {
                unitOfWorkWrap.Insert(subTran);
                unitOfWorkWrap.Insert(addTran);
            }
            else
            {
                // Without a wrapper, both rows are added to the context's inv_trans set and then
                // passed to Notify in the same sub-then-add order.
                unitofWork.DataContext.inv_trans.AddRange(new List<inv_trans>() {
                    subTran,addTran
                });
                Notify(unity, subTran, addTran);
            }
        }

        /// <summary>
        /// 保存库存移动记录
        /// </summary>
        /// <param name="invMovePickModel">移机详情模型</param>
        /// <param name="moveqty">moveqty</param>
        /// <param name="unitofWorkWrap">unitofWorkWrap</param>
        public void SaveMoveInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork
            , inv_move_pick_detail invMovePickModel
            , decimal moveqty = 0, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap = null,
            string transType = null,
            InventoryExecuteType inventoryExecuteType = InventoryExecuteType.Comprehensive)
        {

            var lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var invMoveRepository = unity.Resolve<CrudRepository<inv_move>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonService = unity.Resolve<InvCommonMethod>();
            var trans_list = new List<inv_trans>();
            // A null or empty transType falls back to TransType.MV. Callers can pass another type
            // and still get the same Sub/Add row layout.
            if (string.IsNullOrEmpty(transType))
            {
                transType = TransType.MV;
            }

            try
            {
                // Two IDs are requested in one call. First() goes to the sub row and Last() to the
                // add row, so the pair has distinct IDs only when the generator returns two
                // values.
                var transIds = nextNumGenService.GenNextNumStr("INV_TRANS", 2, null, CommonMethod.GetWh(unity));
                var sp_enty = new SP_INVENTORY_EXECUTE();
                var invMove = invMoveRepository.GetByID(invMovePickModel.MOVE_ID);
                var time = DateTime.Now;
                // The row starts as an AutoMapper copy of the pick detail. When a lot_attribute
                // row exists for the lot, its values are then mapped onto the same instance.
                var invMoveToTrans = WmsAutoMapper.Mapper.Map<inv_move_pick_detail, inv_trans>(invMovePickModel);
                var invLotToTrans = lotAttributeRepository.GetByID(invMovePickModel.LOT);
                if (invLotToTrans != null)
                {
                    // Map(source, destination) writes into and returns invMoveToTrans itself, so
                    // clearing CREATED_BY on newMap clears it on the row being built.
                    var newMap = WmsAutoMapper.Mapper.Map(invLotToTrans, invMoveToTrans);
                    newMap.CREATED_BY = null;
                }


                invMoveToTrans.WH_ID = invMovePickModel.WH_ID;
                invMoveToTrans.TRANS_ID = transIds.First();
                invMoveToTrans.TRANS_TYPE = transType;
                invMoveToTrans.SOURCE_TRANS_TYPE = SourceTransType.MoveSub;
                invMoveToTrans.TRANS_DATE = DateTime.Now;
                // FROM_LOT must be set before the inv_lot lookup below, because that lookup uses
                // it as the key.
                invMoveToTrans.FROM_LOT = invMovePickModel.LOT;
                //fromlot，从库存表里获取体积重量等
                var fromInvLot = lotRepository.GetByID(invMoveToTrans.FROM_LOT);
                // Volume, weights and unit price are taken from the live inv_lot row only when it
                // exists. Otherwise the values mapped from the pick detail stay.
                if (fromInvLot != null)
                {
                    invMoveToTrans.VOLUME = fromInvLot.VOLUME;
                    invMoveToTrans.GROSS_WGT = fromInvLot.GROSS_WGT;
                    invMoveToTrans.NET_WGT = fromInvLot.NET_WGT;
                    invMoveToTrans.UNIT_PRICE = fromInvLot.UNIT_PRICE;
                }
                invMoveToTrans.FROM_LOC = invMovePickModel.LOC;
                invMoveToTrans.FROM_LPN_ID = invMovePickModel.LPN_ID;
                invMoveToTrans.FROM_CASE_ID = invMovePickModel.CASE_ID;
                invMoveToTrans.FROM_KEY_LOT = invMovePickModel.KEY_LOT;
                ////tolot
                invMoveToTrans.TO_LOT = invMovePickModel.LOT;
                invMoveToTrans.TO_KEY_LOT = invMovePickModel.KEY_LOT;
                invMoveToTrans.TO_LOC = invMovePickModel.LOC;
                invMoveToTrans.TO_LPN_ID = invMovePickModel.LPN_ID;
                invMoveToTrans.TO_CASE_ID = invMovePickModel.CASE_ID;
                invMoveToTrans.FROM_TABLE = "INV_MOVE_PICK_DETAIL";
                invMoveToTrans.DOC_ID = invMovePickModel.GUID;
                invMoveToTrans.ORDER_ID = invMovePickModel.MOVE_ID;
                invMoveToTrans.ORDER_LINE_ID = invMovePickModel.LINE_ID;
                invMoveToTrans.STATUS = "OK";
                // A moveqty of 0 means the detail's MOVE_QTY is used, while any nonzero moveqty
                // overrides it (MOVE_QTY 10 with moveqty 4 gives 4). The sub row passes that value
                // alongside 0 through GetDecReduce, whereas the add row at 141 stores the plain
                // value.
                invMoveToTrans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, moveqty == 0 ? invMovePickModel.MOVE_QTY : moveqty });
                invMoveToTrans.LOT_PACK_ID = invMovePickModel.PACK_ID;
                invMoveToTrans.CREATED_DATE = time;
                invMoveToTrans.UPDATED_DATE = time;
                invMoveToTrans.EXTERNAL_ORDER_ID = invMove?.EXTERNAL_MOVE_ID;
                invMoveToTrans.AutoFillModelData(unity);
                invMoveToTrans.ConvertNULL(true);
                // Increment omits the sub row and Decrease omits the add row. The default
                // Comprehensive keeps both.
                if (inventoryExecuteType != InventoryExecuteType.Increment)
                {
                    trans_list.Add(invMoveToTrans);
                }

                if (inventoryExecuteType != InventoryExecuteType.Decrease)
                {
                    // The add row is copied from invMoveToTrans even when Increment left that row
                    // out of the list. It therefore inherits the lot, FROM fields, order
                    // references and weights, and only the fields below differ.
                    var invAddTrans = invMoveToTrans.MapData<inv_trans, inv_trans>(new inv_trans());
                    invAddTrans.SOURCE_TRANS_TYPE = SourceTransType.MoveAdd;
                    invAddTrans.TRANS_ID = transIds.Last();
                    invAddTrans.TO_LOC = invMovePickModel.TO_LOC;
                    invAddTrans.TO_LPN_ID = invMovePickModel.TO_LPN_ID;
                    invAddTrans.TO_CASE_ID = invMovePickModel.TO_CASE_ID;
                    invAddTrans.TRANS_QTY = moveqty == 0 ? invMovePickModel.MOVE_QTY : moveqty;
                    invAddTrans.CREATED_DATE = time;
                    invAddTrans.UPDATED_DATE = time;
                    invAddTrans.AutoFillModelData(unity);
                    invAddTrans.ConvertNULL(true);
                    trans_list.Add(invAddTrans);
                }
                // The direct path adds and notifies whatever the list holds, one or two rows
                // depending on inventoryExecuteType. With a wrapper, the list is inserted as a
                // batch without Notify.
                if (unitofWorkWrap == null)
                {
                    _unitofWork.DataContext.inv_trans.AddRange(trans_list);
                    Notify(unity, trans_list.ToArray());
                }
                else
                {
                    unitofWorkWrap.Insert(trans_list);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 保存移机序列号流转记录
        /// </summary>
        /// <param name="invSerialModel">序列号模型</param>
        /// <param name="InvMoveDetail">移机详情模型</param>
        /// <param name="unitofWorkWrap">unitofWorkWrap</param>
        public void SaveMoveInvSerialTrade(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
        inv_serial invSerialModel, inv_move_pick_detail InvMoveDetail, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap = null)
        {
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonService = unity.Resolve<InvCommonMethod>();

            List<inv_serial_trade> invSerialTransList = new List<inv_serial_trade>();

            try
            {
                // One trade row is built per serial. Its current and FROM location, LPN, case and
                // lot fields all come from the serial's present values, and only TRADE_ORDER_ID
                // comes from the move detail. TRADE_ID is drawn from the same INV_TRANS sequence
                // as the inventory rows. TRADED_DATE is now, but the created and updated stamps
                // are copied from the serial.
                var invSerialTradeModel = new inv_serial_trade()
                {
                    TRADE_ID = nextNumGenService.GenNextNumStr("INV_TRANS"),
                    SERIAL_NO = invSerialModel.SERIAL_NO,
                    TRADED_DATE = System.DateTime.Now,
                    TRADED_STATUS_SC = "移动",
                    OWNER_ID = invSerialModel.OWNER_ID, //货主
                    SKU_ID = invSerialModel.SKU_ID, //产品编码
                    SKU_NAME = invSerialModel.SKU_NAME, //产品名称
                    LOC = invSerialModel.LOC,
                    LPN_ID = invSerialModel.LPN_ID,
                    CASE_ID = invSerialModel.CASE_ID,
                    CARTON_NUMBER = invSerialModel.CARTON_NUMBER,
                    FROM_LOC = invSerialModel.LOC,
                    FROM_LPN_ID = invSerialModel.LPN_ID,
                    FROM_CASE_ID = invSerialModel.CASE_ID,
                    LOT = invSerialModel.LOT,
                    HINGE_LOT = invSerialModel.KEY_LOT,
                    FROM_LOT = invSerialModel.LOT,
                    FROM_HINGE_LOT = invSerialModel.KEY_LOT,
                    TRADE_ORDER_ID = InvMoveDetail.MOVE_ID,
                    RECEIPT_ID = invSerialModel.RECEIPT_ID,
                    RECEIPT_LINE_ID = invSerialModel.RECEIPT_LINE_ID,
                    EXTERNAL_LOT = invSerialModel.EXTERNAL_LOT,
                    //lot_att
                    PRODUCE_DATE = invSerialModel.PRODUCE_DATE,
                    EXPIRE_DATE = invSerialModel.EXPIRE_DATE,
                    LOT_ATTR01 = invSerialModel.LOT_ATTR01,
                    LOT_ATTR02 = invSerialModel.LOT_ATTR02,
                    LOT_ATTR03 = invSerialModel.LOT_ATTR03,
                    LOT_ATTR04 = invSerialModel.LOT_ATTR04,
                    LOT_ATTR05 = invSerialModel.LOT_ATTR05,
                    LOT_ATTR06 = invSerialModel.LOT_ATTR06,
                    LOT_ATTR07 = invSerialModel.LOT_ATTR07,
                    LOT_ATTR08 = invSerialModel.LOT_ATTR08,
                    LOT_ATTR09 = invSerialModel.LOT_ATTR09,
                    LOT_ATTR10 = invSerialModel.LOT_ATTR10,
                    LOT_ATTR11 = invSerialModel.LOT_ATTR11,
                    LOT_ATTR12 = invSerialModel.LOT_ATTR12,
                    LOT_ATTR13 = invSerialModel.LOT_ATTR13,
                    LOT_ATTR14 = invSerialModel.LOT_ATTR14,
                    LOT_ATTR15 = invSerialModel.LOT_ATTR15,
                    LOT_ATTR16 = invSerialModel.LOT_ATTR16,
                    LOT_ATTR17 = invSerialModel.LOT_ATTR17,
                    LOT_ATTR18 = invSerialModel.LOT_ATTR18,
                    LOT_ATTR19 = invSerialModel.LOT_ATTR19,
                    LOT_ATTR20 = invSerialModel.LOT_ATTR20,
                    LOT_ATTR21 = invSerialModel.LOT_ATTR21,
                    LOT_ATTR22 = invSerialModel.LOT_ATTR22,
                    LOT_ATTR23 = invSerialModel.LOT_ATTR23,
                    LOT_ATTR24 = invSerialModel.LOT_ATTR24,
                    LOT_ATTR25 = invSerialModel.LOT_ATTR25,
                    LOT_ATTR26 = invSerialModel.LOT_ATTR26,
                    LOT_ATTR27 = invSerialModel.LOT_ATTR27,
                    LOT_ATTR28 = invSerialModel.LOT_ATTR28,
                    LOT_ATTR29 = invSerialModel.LOT_ATTR29,
                    LOT_ATTR30 = invSerialModel.LOT_ATTR30,
                    FACTORY_CODE = invSerialModel.FACTORY_CODE,
                    STORAGE_LOCATION = invSerialModel.STORAGE_LOCATION,
                    SERIAL_CODE = invSerialModel.SERIAL_QR_CODE,
                    FROM_SERIAL_NO = invSerialModel.SERIAL_NO,
                    CREATED_BY = invSerialModel.CREATED_BY,
                    CREATED_DATE = invSerialModel.CREATED_DATE,
                    UPDATED_BY = invSerialModel.UPDATED_BY,
                    UPDATED_DATE = invSerialModel.UPDATED_DATE,
                };

                invSerialTransList.Add(invSerialTradeModel);
                // Both paths only queue the row, and no Notify is issued for serial trades.
                if (unitofWorkWrap == null)
                {
                    _unitofWork.DataContext.inv_serial_trade.AddRange(invSerialTransList);
                }
                else
                    unitofWorkWrap.Insert(invSerialTransList);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region 移库保存库存流转记录
        /// <summary>
        /// 保存移库记录
        /// </summary>
        public void SaveTransferInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork
    , inv_transfer_pick_detail invTransferPickModel, lot_attribute tolot_attribute, decimal transferqty = 0, List<inv_trans> inlist = null, inv_transfer invTransfer = null)
        {
            var lotAttributeRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var invTransferRepository = unity.Resolve<CrudRepository<inv_transfer>>();
            var lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var invCommonService = unity.Resolve<InvCommonMethod>();

            var trans_list = new List<inv_trans>();
            try
            {
                // The pair's IDs are read by index, so transIds[1] throws if fewer than two IDs
                // come back.
                var transIds = nextNumGenService.GenNextNumStr("INV_TRANS", 2, unity);
                var invTransToTrans = WmsAutoMapper.Mapper.Map<inv_transfer_pick_detail, inv_trans>(invTransferPickModel);
                var time = DateTime.Now;
                //from
                var fromInvLot = lotAttributeRepository.GetByID(invTransferPickModel.LOT);
                var transInv = invTransfer;
                if (transInv == null || transInv.TRANSFER_ID != invTransferPickModel.TRANSFER_ID)
                {
                    transInv = invTransferRepository.GetByID(invTransferPickModel.TRANSFER_ID);
                }
                // The source lot's attributes are mapped onto the sub row before the explicit
                // fields below, so those assignments take precedence over anything this mapping
                // wrote.
                WmsAutoMapper.Mapper.Map(fromInvLot, invTransToTrans);
                invTransToTrans.TRANS_ID = transIds[0];
                invTransToTrans.WH_ID = invTransferPickModel.WH_ID;
                invTransToTrans.TRANS_TYPE = TransType.TR;
                invTransToTrans.SOURCE_TRANS_TYPE = "TransferSub";
                invTransToTrans.TRANS_DATE = DateTime.Now;
                invTransToTrans.FROM_LOT = invTransferPickModel.LOT;
                //fromlot，从库存表里获取体积重量等
                var fromInvLot1 = lotRepository.GetByID(invTransToTrans.FROM_LOT);
                // As for moves, the live inv_lot row supplies volume, weights and price only when
                // it exists.
                if (fromInvLot1 != null)
                {
                    invTransToTrans.VOLUME = fromInvLot1.VOLUME;
                    invTransToTrans.GROSS_WGT = fromInvLot1.GROSS_WGT;
                    invTransToTrans.NET_WGT = fromInvLot1.NET_WGT;
                    invTransToTrans.UNIT_PRICE = fromInvLot1.UNIT_PRICE;
                }
                invTransToTrans.FROM_LOC = invTransferPickModel.LOC;
                invTransToTrans.FROM_LPN_ID = invTransferPickModel.LPN_ID;
                invTransToTrans.FROM_CASE_ID = invTransferPickModel.CASE_ID;
                invTransToTrans.FROM_KEY_LOT = invTransferPickModel.KEY_LOT;
                ////tolot

                invTransToTrans.TO_LOT = invTransferPickModel.LOT;
                invTransToTrans.TO_KEY_LOT = invTransferPickModel.KEY_LOT;
                invTransToTrans.TO_LOC = invTransferPickModel.LOC;
                invTransToTrans.TO_LPN_ID = invTransferPickModel.LPN_ID;
                invTransToTrans.TO_CASE_ID = invTransferPickModel.CASE_ID;
                invTransToTrans.FROM_TABLE = "INV_TRANSFER_PICK_DETAIL";
                invTransToTrans.DOC_ID = invTransferPickModel.GUID;
                invTransToTrans.ORDER_ID = invTransferPickModel.TRANSFER_ID;
                invTransToTrans.ORDER_LINE_ID = invTransferPickModel.LINE_ID;
                invTransToTrans.STATUS = "OK";
                // The quantity rule is the same as for moves: transferqty 0 falls back to
                // TRANSFER_QTY. Only the sub row passes the value through GetDecReduce with 0.
                invTransToTrans.TRANS_QTY = CommonMethod.GetDecReduce(new decimal?[] { 0, transferqty == decimal.Zero ? invTransferPickModel.TRANSFER_QTY : transferqty });
                invTransToTrans.LOT_PACK_ID = invTransferPickModel.PACK_ID;
                invTransToTrans.CREATED_DATE = time;
                invTransToTrans.UPDATED_DATE = time;
                invTransToTrans.EXTERNAL_ORDER_ID = transInv.EXTERNAL_TRANSFER_ID;
                invTransToTrans.AutoFillModelData(unity);
                invTransToTrans.ConvertNULL(true);
                trans_list.Add(invTransToTrans);

                //to
                var invAddTrans = invTransToTrans.MapData<inv_trans, inv_trans>(new inv_trans());
                invAddTrans.SOURCE_TRANS_TYPE = "TransferAdd";
                invAddTrans.TRANS_ID = transIds[1];
                invAddTrans.TO_LOC = invTransferPickModel.TO_LOC;
                invAddTrans.TO_LPN_ID = invTransferPickModel.TO_LPN_ID;
                invAddTrans.TO_CASE_ID = invTransferPickModel.TO_CASE_ID;
                invAddTrans.TRANS_QTY = transferqty == decimal.Zero ? invTransferPickModel.TRANSFER_QTY : transferqty;
                invAddTrans.TO_LOT = invTransferPickModel.TO_LOT;
                invAddTrans.TO_KEY_LOT = invTransferPickModel.TO_KEY_LOT;
                invAddTrans.CREATED_DATE = time;
                invAddTrans.UPDATED_DATE = time;


                // The target lot's attributes are mapped last, so any property this mapping covers
                // overwrites the values assigned just above. The add row then describes the
                // destination lot rather than the source.
                WmsAutoMapper.Mapper.Map(tolot_attribute, invAddTrans);
                invAddTrans.AutoFillModelData(unity);
                invAddTrans.ConvertNULL(true);
                trans_list.Add(invAddTrans);

                //集合
                if (inlist != null)
                {
                    inlist.AddRange(trans_list);
                }
                else
                {
                    _unitofWork.DataContext.inv_trans.AddRange(trans_list);
                    Notify(unity, trans_list.ToArray());
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region 盘点调整保存库存流转记录
        /// <summary>
        /// Writes a single AJ row, with source type AdjAdd, for one adjustment detail line. The
        /// same lot and location fill both FROM and TO, because an adjustment changes quantity in
        /// place rather than moving stock.
        /// </summary>
        public void SaveAdjInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork
            , inv_adj_detail invAdjDetailModel, decimal adjqty = 0, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {

            var invTransRepostory = unity.Resolve<CrudRepository<inv_trans>>();

            var invAdjRepostory = unity.Resolve<CrudRepository<inv_adj>>();
            var lotRepository = unity.Resolve<CrudRepository<inv_lot>>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            //模型转换
            var time = DateTime.Now;
            var invTrans = WmsAutoMapper.Mapper.Map<inv_adj_detail, inv_trans>(invAdjDetailModel);

            var invAdj = invAdjRepostory.GetByID(invAdjDetailModel.ADJ_ID);
            // Only one ID is requested, since an adjustment has no paired add row.
            invTrans.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            invTrans.WH_ID = invAdjDetailModel.WH_ID;
            invTrans.TRANS_TYPE = TransType.AJ;
            invTrans.SOURCE_TRANS_TYPE = "AdjAdd";
            invTrans.TRANS_DATE = DateTime.Now;
            invTrans.FROM_LOT = invAdjDetailModel.LOT;
            //fromlot，从库存表里获取体积重量等
            var fromInvLot = lotRepository.GetByID(invTrans.FROM_LOT);
            // The live inv_lot row supplies volume, weights and price when present; otherwise the
            // mapped values remain.
            if (fromInvLot != null)
            {
                invTrans.VOLUME = fromInvLot.VOLUME;
                invTrans.GROSS_WGT = fromInvLot.GROSS_WGT;
                invTrans.NET_WGT = fromInvLot.NET_WGT;
                invTrans.UNIT_PRICE = fromInvLot.UNIT_PRICE;
            }
            // Lot attributes are looked up by LOT through the generic repository and merged with
            // Extend only when a row is found.
            var lot_attr = repo.Get<lot_attribute>(g => g.LOT == invTrans.FROM_LOT, true);
            if (lot_attr != null)
            {
                invTrans.Extend(lot_attr);
            }
            invTrans.FROM_LOC = invAdjDetailModel.LOC;
            invTrans.FROM_LPN_ID = invAdjDetailModel.LPN_ID;
            invTrans.FROM_CASE_ID = invAdjDetailModel.CASE_ID;
            invTrans.FROM_KEY_LOT = invAdjDetailModel.KEY_LOT;
            ////tolot
            invTrans.TO_LOT = invAdjDetailModel.LOT;
            invTrans.TO_KEY_LOT = invAdjDetailModel.KEY_LOT;
            invTrans.TO_LOC = invAdjDetailModel.LOC;
            // TO_LPN_ID, TO_CASE_ID and DOC_ID are not assigned here, so they keep whatever the
            // initial mapping from the detail produced.
            invTrans.FROM_TABLE = "INV_ADJ_DETAIL";
            invTrans.ORDER_ID = invAdjDetailModel.ADJ_ID;
            invTrans.ORDER_LINE_ID = invAdjDetailModel.LINE_ID;
            invTrans.STATUS = "OK";
            // adjqty 0 falls back to DIFF_QTY, and the value is stored as is, without the
            // GetDecReduce step used on the move and transfer sub rows.
            invTrans.TRANS_QTY = adjqty == 0 ? invAdjDetailModel.DIFF_QTY : adjqty;
            invTrans.LOT_PACK_ID = invAdjDetailModel.PACK_ID;
            invTrans.CREATED_DATE = time;
            invTrans.UPDATED_DATE = time;
            // The adjustment header must exist, because invAdj is read without a null check. The
            // external reference comes from its EXTERNAL_MOVE_ID field.
            invTrans.EXTERNAL_ORDER_ID = invAdj.EXTERNAL_MOVE_ID;
            invTrans.AutoFillModelData(unity);
            invTrans.ConvertNULL(true);
            // Without a wrapper, the row goes through the inv_trans repository's Insert and is
            // then notified. With a wrapper, it is only queued.
            if (unitOfWorkWrap == null)
            {
                invTransRepostory.Insert(invTrans);
                Notify(unity, invTrans);
            }
            else
            {
                unitOfWorkWrap.Insert(invTrans);
            }
        }
        #endregion
    }
}
