using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.All.Search;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Core;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.All.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataAccess;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Shipping;
using SCM.WMS7.Service.Web.Transaction;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BRINEZOService: AppServiceBase
    {
#if CANNOT_COMPILE // called only by the uncalled RFSaveMaterialReturn; OnclickShipping is written nowhere in the tree
        /// <summary>
        /// PC保存
        ///退料单
        ///</summary>
        public void SaveMaterialReturn(string productline, string workShift, DateTime? orderDate, List<MaterialReturn> materialList)
        {
            // The three order types are looked up by system code, and the whole save stops if any
            // one of them is not set up.
            _codeDetails = GetGdOrderTypeDetail();
            var moveTypes = GetOrderTypeBySysCode(new List<string> { "正常余料退回移动单" });
            var receiptTypes = GetOrderTypeBySysCode(new List<string> { "超额余料退回入库单" });
            var shippingTypes = GetOrderTypeBySysCode(new List<string> { "余料退回差缺出库单" });
            if (moveTypes.Count == 0 || receiptTypes.Count == 0 || shippingTypes.Count == 0)
            {
                throw new BusinessException("请维护正常余料退回移动单/超额余料退回入库单/余料退回差缺出库单对应的订单类型");
            }
            var ownerId = _user.GetDefaultOwnerIdByUser();
            var workOrderIds = materialList.Select(c => c.WORK_ORDER_ID).ToList();
            var sos = repo.GetByQuery<shipping_order>(c => workOrderIds.Contains(c.EXTERNAL_ORDER_ID));
            var lineIds = sos.Select(c => c.PRODUCT_LINE).Distinct().ToList();
            var lines = repo.GetByQuery<production_line>(c => lineIds.Contains(c.PRODUCTION_LINE_ID));
            foreach (var item in materialList)
            {
                var extOrderIds = sos.Where(c => c.EXTERNAL_ORDER_ID == item.WORK_ORDER_ID).Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
                var itemOrder = sos.FirstOrDefault(c => c.EXTERNAL_ORDER_ID == item.WORK_ORDER_ID);
                var itemLine = lines.FirstOrDefault(c => c.PRODUCTION_LINE_ID == itemOrder?.PRODUCT_LINE);
                // Stock still on the line is counted only at the line's production location and
                // only from receipts tied to this item's shipping orders; the return quantity is
                // compared with that sum.
                var useQty = GetInventory(item.EXTERNAL_LOT, item.SKU_ID, ownerId, item.CASE_ID, itemLine?.PRODUCTION_LOC, extOrderIds).Where(c => c.LOC == itemLine?.PRODUCTION_LOC).Sum(c => c.INV_QTY);
                if (item.RETURN_QTY > useQty)
                {
                    // More returned than remains on the line: the surplus is received before the
                    // move, so the move can find enough stock.
                    OnclickReceive(item, ownerId, receiptTypes.FirstOrDefault(), itemLine?.PRODUCTION_LOC, extOrderIds, item.RETURN_LOC);
                }
                else if (item.RETURN_QTY < useQty)//出库
                {
                    OnclickShipping(item, ownerId, shippingTypes.FirstOrDefault(), itemLine?.PRODUCTION_LOC, extOrderIds);
                }
                // The move runs for every item, including when the quantities match exactly.
                var moveRet = OnclickMove(item, ownerId, moveTypes.FirstOrDefault(), itemLine?.PRODUCTION_LOC, extOrderIds);
                if (moveRet.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(moveRet.First(f => f.IS_OK == "N").ERROR_MSG);
                }
            }
        }
#endif

        private void OnclickReceive(MaterialReturn item, string ownerId, string receiptType, string productionLoc, List<string> extOrderIds, string receiveLoc)
        {
            try
            {
                var inv = GetInventory(item.EXTERNAL_LOT, item.SKU_ID, ownerId, item.CASE_ID, productionLoc, extOrderIds);
                var useQty = inv.Sum(c => c.INV_QTY);
                var req = new List<ReceiptEditDTO>();
                // Here RETURN_QTY is above the summed stock, so the absolute value is just the
                // surplus; for 12 returned against 9 on hand the receipt is for 3.
                var qty2 = Math.Abs((item.RETURN_QTY ?? 0) - useQty);
                var re = new ReceiptEditDTO
                {
                    RECEIPT_TYPE_SC = receiptType,
                    OWNER_ID = ownerId,
                    EXTERNAL_RECEIPT_ID = item.WORK_ORDER_ID,
                    ReceiptDetailList = new List<ReceiptDetailEditDTO>()
                };

                var rd1 = new ReceiptDetailEditDTO
                {
                    OWNER_ID = ownerId,
                    SKU_ID = item.SKU_ID,
                    ORIGINAL_QTY = qty2,
                    EXPECTED_QTY = qty2,
                    LOC = string.IsNullOrEmpty(receiveLoc) ? productionLoc : receiveLoc,
                    CASE_ID = item.CASE_ID,
                    EXTERNAL_LOT = item.EXTERNAL_LOT
                };
                var invItem = new vinventory();
                // Lot attributes come from existing stock when any is found so that the receipt
                // lands in a matching lot; otherwise the newest lot with the same external lot at
                // that location supplies them.
                if (inv.Count > 0)
                {
                    invItem = inv.First();
                    rd1.LOT_ATTR01 = invItem.LOT_ATTR01;
                    rd1.LOT_ATTR02 = invItem.LOT_ATTR02;
                    rd1.LOT_ATTR03 = invItem.LOT_ATTR03;
                    rd1.LOT_ATTR04 = invItem.LOT_ATTR04;
                    rd1.LOT_ATTR05 = invItem.LOT_ATTR05;
                    rd1.LOT_ATTR06 = invItem.LOT_ATTR06;
                    rd1.LOT_ATTR07 = invItem.LOT_ATTR07;
                    rd1.LOT_ATTR08 = invItem.LOT_ATTR08;
                    rd1.LOT_ATTR09 = invItem.LOT_ATTR09;
                    rd1.LOT_ATTR10 = invItem.LOT_ATTR10;
                    rd1.LOT_ATTR11 = invItem.LOT_ATTR11;
                    rd1.LOT_ATTR12 = invItem.LOT_ATTR12;
                    rd1.LOT_ATTR13 = invItem.LOT_ATTR13;
                    rd1.LOT_ATTR14 = invItem.LOT_ATTR14;
                    rd1.LOT_ATTR15 = invItem.LOT_ATTR15;
                    rd1.SKU_PROPERTY = invItem.SKU_PROPERTY;
                    rd1.VENDOR_ID = invItem.VENDOR_ID;
                }
                else
                {
                    var invs = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(c => c.SKU_ID == item.SKU_ID && c.OWNER_ID == ownerId && c.CASE_ID == item.CASE_ID && c.LOC == productionLoc, false);
                    var invLot = invs.Join(repo.GetQueryableByQuery<lot_attribute>(), inv_lot => inv_lot.LOT, lot => lot.LOT, (inv_lot, lot) => new { inv_lot, lot }).Where(c => c.lot.EXTERNAL_LOT == item.EXTERNAL_LOT).OrderByDescending(c => c.inv_lot.CREATED_DATE).Select(c => c.lot).FirstOrDefault();
                    if (invLot!=null)
                    {
                        rd1.LOT_ATTR01 = invLot.LOT_ATTR01;
                        rd1.LOT_ATTR02 = invLot.LOT_ATTR02;
                        rd1.LOT_ATTR03 = invLot.LOT_ATTR03;
                        rd1.LOT_ATTR04 = invLot.LOT_ATTR04;
                        rd1.LOT_ATTR05 = invLot.LOT_ATTR05;
                        rd1.LOT_ATTR06 = invLot.LOT_ATTR06;
                        rd1.LOT_ATTR07 = invLot.LOT_ATTR07;
                        rd1.LOT_ATTR08 = invLot.LOT_ATTR08;
                        rd1.LOT_ATTR09 = invLot.LOT_ATTR09;
                        rd1.LOT_ATTR10 = invLot.LOT_ATTR10;
                        rd1.LOT_ATTR11 = invLot.LOT_ATTR11;
                        rd1.LOT_ATTR12 = invLot.LOT_ATTR12;
                        rd1.LOT_ATTR13 = invLot.LOT_ATTR13;
                        rd1.LOT_ATTR14 = invLot.LOT_ATTR14;
                        rd1.LOT_ATTR15 = invLot.LOT_ATTR15;
                        rd1.SKU_PROPERTY = invLot.SKU_PROPERTY;
                        rd1.VENDOR_ID = invLot.VENDOR_ID;
                    }
                }
                re.ReceiptDetailList.Add(rd1);
                req.Add(re);
                // Receiving is set as an extra step, so the receipt is received as well as created
                // in the same call.
                _receiptAppService.SetAdditionalProcess(new List<Action<CacheReceiptRelatedData>> { Unity.Resolve<IReceiptProcessService>().Receiving });
                var ret = _receiptAppService.CreateReceiptAsPossible(req, "new");
                // Any failed line is raised as a business error, and the catch below then resets
                // the unit of work and only logs it, so the caller still goes on to the move.
                if (ret.Any(a => a.IS_OK == "N"))
                {
                    throw new BusinessException(ret.First(f => f.IS_OK == "N").ERROR_MSG);
                }
            }
            catch (Exception ex)
            {
                // Resetting drops whatever this failed receipt left pending before the next step
                // runs.
                UnitOfWorkWrap.Reset();
                LogEx.LogInfo(("创建入库单错误" + ex.Message).R());
            }

        }

        /// <summary>
        /// Fills moveQty from the stock rows in list order and decreases it by reference; a row
        /// larger than what remains is split, and the loop then ends.
        /// </summary>
        private List<ShippingOrderDetailEditDTO> GenerateSOD(List<vinventory> details, ref decimal moveQty)
        {
            var result = new List<ShippingOrderDetailEditDTO>();
            foreach (var j in details)
            {
                if (moveQty == 0)//移动完成
                {
                    break;
                }
                if (j.INV_QTY <= moveQty)
                {
                    result.Add(new ShippingOrderDetailEditDTO
                    {
                        OWNER_ID = j.OWNER_ID,
                        SKU_ID = j.SKU_ID,
                        ORDER_QTY = j.INV_QTY,
                        LPN_ID = j.LPN_ID,
                        CASE_ID = j.CASE_ID,
                        LOC = j.LOC,
                        LOT = j.LOT,
                        KEY_LOT = j.KEY_LOT,
                        RECEIPT_ID = j.RECEIPT_ID
                    });
                    moveQty = CommonMethod.GetDecReduce(moveQty, j.INV_QTY);
                }
                else
                {
                    result.Add(new ShippingOrderDetailEditDTO
                    {
                        OWNER_ID = j.OWNER_ID,
                        SKU_ID = j.SKU_ID,
                        ORDER_QTY = moveQty,
                        LPN_ID = j.LPN_ID,
                        CASE_ID = j.CASE_ID,
                        LOC = j.LOC,
                        LOT = j.LOT,
                        KEY_LOT = j.KEY_LOT,
                        RECEIPT_ID = j.RECEIPT_ID
                    });
                    moveQty = 0;
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// 余料退回移动单
        /// </summary>
        public List<SyncResult> OnclickMove(MaterialReturn item, string ownerId, string moveType, string productionLoc, List<string> extOrderIds)
        {
            var ret = new List<SyncResult>();
            var inv = GetInventory(item.EXTERNAL_LOT, item.SKU_ID, ownerId, item.CASE_ID, productionLoc, extOrderIds);

            var req = new List<InvMoveEditDTO>();
            // With no stock found no move is built, so the result is empty and nothing is
            // reported.
            if (inv.Count > 0)
            {
                var mv = new InvMoveEditDTO
                {
                    OWNER_ID = ownerId,
                    MOVE_TYPE_SC = moveType,
                    MOVE_MODE_SC = "OrderMove",
                    MOVE_REASON_SC = "AddMove",//入仓移动
                    EXTERNAL_MOVE_ID = item.WORK_ORDER_ID,
                    DETAILS = new List<InvMoveDetailEditDTO>()
                };
                var qty2 = item.RETURN_QTY.GetValueOrDefault();
                mv.DETAILS = GenerateIMD(inv, ref qty2);
                // Every line moves to the item's return location and carries its external lot.
                mv.DETAILS.ForEach(c =>
                {
                    c.TO_LOC = item.RETURN_LOC;
                    c.EXTERNAL_LOT = item.EXTERNAL_LOT;
                });
                req.Add(mv);
            }

            foreach (var j in req)
            {
                try
                {
                    // Move errors are collected into the result list rather than thrown, so later
                    // requests still run.
                    _invMoveServiceNew.CreateAndOneClickConfirm(j, j.DETAILS);
                }
                catch (Exception e)
                {
                    ret.Add(new SyncResult { DATA = j, IS_OK = "N", ERROR_MSG = e.Message });
                    LogEx.LogInfo(("创建移动单错误" + e.Message).R());
                }
            }
            return ret;
        }
        private List<vinventory> GetInventory(string extLot, string skuId, string ownerId, string caseId, string loc, List<string> extOrderIds)
        {
            var inv = repo.GetByQuery<vinventory>(c => c.EXTERNAL_LOT == extLot && c.SKU_ID == skuId && c.OWNER_ID == ownerId && c.LOC == loc, true, true);
            // An empty case ID means stock in any case counts.
            if (!string.IsNullOrEmpty(caseId))
            {
                inv = inv.Where(c => c.CASE_ID == caseId).ToList();
            }
            // Receipts are used as a filter only when the item has shipping orders and at least
            // one matching receipt exists; if not, all stock matching lot, SKU, owner and location
            // is returned.
            if (extOrderIds.Count > 0)//有生产订单才需处理
            {
                var receiptIds = repo.GetByQuery<receipt>(c => extOrderIds.Contains(c.EXTERNAL_RECEIPT_ID)).Select(c => c.RECEIPT_ID).Distinct().ToList();
                if (receiptIds.Count > 0)
                {
                    inv = inv.Where(c => receiptIds.Contains(c.RECEIPT_ID)).ToList();
                }
            }
            return inv;
        }
        /// <summary>
        /// Same filling rule as GenerateSOD, for move lines. Example: rows 5, 5, 5 with a quantity
        /// of 8 give lines 5 and 3, and moveQty ends at 0.
        /// </summary>
        private List<InvMoveDetailEditDTO> GenerateIMD(List<vinventory> details, ref decimal moveQty)
        {
            var result = new List<InvMoveDetailEditDTO>();
            foreach (var j in details)
            {
                if (moveQty == 0)//移动完成
                {
                    break;
                }
                // A row that fits fully is taken whole, and its quantity is subtracted from what
                // remains.
                if (j.INV_QTY <= moveQty)
                {
                    result.Add(new InvMoveDetailEditDTO
                    {
                        OWNER_ID = j.OWNER_ID,
                        SKU_ID = j.SKU_ID,
                        MOVE_QTY = j.INV_QTY,
                        LPN_ID = j.LPN_ID,
                        CASE_ID = j.CASE_ID,
                        LOC = j.LOC,
                        LOT = j.LOT,
                        KEY_LOT = j.KEY_LOT
                    });
                    moveQty = CommonMethod.GetDecReduce(moveQty, j.INV_QTY);
                }
                else
                {
                    result.Add(new InvMoveDetailEditDTO
                    {
                        OWNER_ID = j.OWNER_ID,
                        SKU_ID = j.SKU_ID,
                        MOVE_QTY = moveQty,
                        LPN_ID = j.LPN_ID,
                        CASE_ID = j.CASE_ID,
                        LOC = j.LOC,
                        LOT = j.LOT,
                        KEY_LOT = j.KEY_LOT
                    });
                    moveQty = 0;
                    return result;
                }
            }
            return result;
        }


#if CANNOT_COMPILE // never called; it runs SaveMaterialReturn, left out above
        /// <summary>
        /// RF保存
        ///退料单
        ///</summary>
        public void RFSaveMaterialReturn(string productline, string workShift, DateTime orderDate, List<MaterialReturn> materialList)
        {
            // At least one line is required, and the first line's SKU and external lot must be
            // filled in.
            if (materialList.Count == 0)
            {
                throw new BusinessException("工单数据不能为空");
            }
            var skuId = materialList.FirstOrDefault()?.SKU_ID;
            var extLot = materialList.FirstOrDefault()?.EXTERNAL_LOT;
            if (string.IsNullOrEmpty(skuId) || string.IsNullOrEmpty(extLot))
            {
                throw new BusinessException("货品代码和批次号不能为空");
            }
            if (materialList.Count == 1)
            {
                SaveMaterialReturn(productline, workShift, orderDate, materialList);
            }
            else
            {
                // With several entries the single total is split across them before saving; one
                // entry is saved with its quantity unchanged.
                CalculationReturnQty(materialList);
                SaveMaterialReturn(productline, workShift, orderDate, materialList);
            }
        }
#endif
        private List<MaterialReturn> CalculationReturnQty(List<MaterialReturn> materialList)
        {
            var isCalculation = true;
            // The first entry's RETURN_QTY is the total to spread; it is overwritten on the first
            // pass, so it must be read before the loop.
            var returnQty = materialList.First().RETURN_QTY;
            for (var i = 0; i < materialList.Count; i++)
            {
                var item = materialList[i];
                if (isCalculation)
                {
                    // The last entry takes whatever is left, even above its own maximum; with
                    // total 10 and maxima 2, 2, 2 it gets 6.
                    if (i == materialList.Count - 1)
                    {
                        item.RETURN_QTY = returnQty;
                        continue;
                    }
                    // Each entry takes as much as its MAX_CAN_RETURN_QTY allows, in list order.
                    // Example: total 10, maxima 4, 3, 8 gives 4, 3, 3.
                    if (item.MAX_CAN_RETURN_QTY <= returnQty)//目前料仓消耗完可以退回的量
                    {
                        item.RETURN_QTY = item.MAX_CAN_RETURN_QTY;
                        returnQty = returnQty - item.MAX_CAN_RETURN_QTY;
                    }
                    else if (item.MAX_CAN_RETURN_QTY > returnQty)//目前料仓消耗完可以退回的量大于实际退货数量，其他料仓不再进行计算
                    {
                        item.RETURN_QTY = returnQty;
                        returnQty = 0;
                        isCalculation = false;
                    }
                }
                else
                {
                    item.RETURN_QTY = returnQty;
                }
            }
            return materialList;
        }
    }
}
