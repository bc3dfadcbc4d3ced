/*
 * Binds LPN detail rows to a shipping order for customs collection, and supports LPN receiving by
 * listing receipts, finding or creating a pallet's LPN detail, and recording received goods on it.
 * Binding walks each requested order line, marks matching lpn_detail rows with STATUS 30 and order
 * data, then updates the order line through UpdateOrderDetail, committing once after the loop.
 * LPN_DUDF5 works as the pallet's occupancy marker: GetLPNInfoForLPNReceiving refuses a row whose
 * LPN_DUDF5 is non-blank and not "0", and both the LPN-mode binding ("Y") and
 * UpdateLpnDetailByLpnReceiving (the received quantity) write that field.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.IOService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.LogService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关相关业务
    /// </summary>
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        /// <summary>
        /// 单笔更新LPN和更新出库单明细DUDF9
        /// </summary>
        /// <param name="editDTO">出库单明细DUDF9</param>
        /// <param name="lpnDetails">LPN集合</param>
        /// <param name="SHIPPING_ORDER_ID">出库单号</param>
        /// <param name="COLLECTION_TYPE">揽收类型：LPN：需要将拆分出来的LPN明细按照扫描的货箱绑定出来；CM：不需绑定LPN，绑定LPN的中包装号CASE_ID</param>
        /// <exception cref="Exception"></exception>
        public void UpdateLPNDetailAndUpdateOrderDetailUdf(LpnDetailEditDTO editDTO, List<LpnDetailSaveUDF9> lpnDetails, string SHIPPING_ORDER_ID, string COLLECTION_TYPE)
        {
            // The order number and LPN_ID are checked before any repository call; CASE_ID is
            // checked later, and only in LPN mode.
            if (string.IsNullOrEmpty(SHIPPING_ORDER_ID)) throw new Exception(C.R("CustomsDeclaration_000134"));//出库单号为空
            if (string.IsNullOrEmpty(editDTO.LPN_ID)) throw new Exception(C.R("CustomsDeclaration_000249"));//LPN_ID为空
            var shippingOrder = _repo.GetByID<shipping_order>(SHIPPING_ORDER_ID);
            if (shippingOrder == null) throw new Exception(string.Format(C.R("CustomsDeclaration_000250"), SHIPPING_ORDER_ID));//出库单[{0}]不存在

            // Once the first qualifying line has bound the scanned case in non-LPN mode, this flag
            // makes later lines skip the binding, so they only get their order line updated.
            bool islpnOK = false;//UDS1如果前端已经传入了LPN号，第一个出库单DUDF9更新LPN，第二个出库单DUDF9直接获取UDS1即可

            foreach (var detail in lpnDetails)
            {
                // Each line must have at least one pick record for this order; otherwise the call
                // throws and the commit after the loop is never reached.
                var pickDetail = _repo.GetByQuery<shipping_pick_detail>(s => s.ORDER_LINE_ID == detail.LINE_ID && s.SHIPPING_ORDER_ID== SHIPPING_ORDER_ID);
                if (!pickDetail.Any()) throw new Exception(string.Format(C.R("CustomsDeclaration_000251"), SHIPPING_ORDER_ID, detail.LINE_ID));//没有找到出库单对应的分配信息,出库单号[{0}],出库单line_id[{1}]

                // Any value other than exactly "LPN", including null, takes the case-level branch
                // below.
                if (COLLECTION_TYPE == "LPN")
                {
                    if (string.IsNullOrEmpty(editDTO.LPN_ID) || string.IsNullOrEmpty(editDTO.CASE_ID)) throw new Exception(C.R("CustomsDeclaration_000253"));//该条货箱装箱详情数据的LPN_ID或CASE_ID有误

                    string lineid = Convert.ToString(detail.LINE_ID);
                    //1、根据出库单更新lpn_detail信息
                    var lpnD = _repo.GetByQuery<lpn_detail>(l => l.LPN_DUDF1 == SHIPPING_ORDER_ID && l.LPN_DUDF4 == lineid && l.STATUS == 30);
                    // Rows already bound to this line are counted by LPN_DUDF1 matching the order
                    // number and LPN_DUDF4 matching the line, and only the shortfall is taken.
                    // Example: QTY 5 with 2 such rows gives needCount 3, so the three unbound rows
                    // of the scanned LPN with the lowest CASE_ID are bound.
                    var needCount = detail.QTY - (lpnD == null ? 0 : lpnD.Count);
                    // Rows already at STATUS 30 are excluded. If needCount is zero or negative,
                    // Take returns nothing and no row changes, but the order line is still updated
                    // below.
                    var lpnDs = _repo.GetByQuery<lpn_detail>(l => editDTO.LPN_ID == l.LPN_ID && l.STATUS != 30).OrderBy(p => p.CASE_ID).Take((int)needCount).ToList();//本次绑定的当批条码的商品总件数可能对LPN包装大小进行拆分，本次取出，需更新的数据

                    if (lpnDs.Any()) 
                    {
                        // The SKU is resolved once per line from the last four characters of the
                        // scanned CASE_ID and applied to every taken row. If no item is found,
                        // SKU_ID gets placeholder text and SKU_NAME is left empty.
                        var item = GetItemByItemUdf2(editDTO.CASE_ID.Substring(editDTO.CASE_ID.Length - 4, 4));//根据中包号10位数最后4位讲udf2反推sku信息  CASE_ID=SKU_ID + ORDER_ID + LINE_ID + SEQ_NO  4+12+4+2

                        foreach (lpn_detail aa in lpnDs)
                        {
                            aa.STATUS = 30;
                            aa.LPN_DUDF1 = editDTO.LPN_DUDF1;//面单号
                            aa.LPN_DUDF2 = shippingOrder.WAYBILL_NO;//提运单号
                            aa.LPN_DUDF3 = shippingOrder.EXTERNAL_ORDER_ID2;//订舱单号
                            aa.LPN_DUDF4 = Convert.ToString(detail.LINE_ID);
                            // With "Y" in LPN_DUDF5, GetLPNInfoForLPNReceiving treats the row as
                            // occupied.
                            aa.LPN_DUDF5 = "Y";//置为已绑定出库单
                            aa.SKU_ID = item == null ? C.R("未找到对应货品") : item.ItemID;//货品号
                            aa.SKU_NAME = item == null ? "" : item.ItemName;//货品名称
                            AutoFillModelData(aa);//装箱信息

                            _repo.Update(aa);
                        }
                    }
                }
                else
                {

                    // The picked quantities of all pick records for the line are summed. If the
                    // sum is null, the comparison below is false and the line is not skipped.
                    decimal? pickqty = pickDetail.Sum(d => d.PICKED_QTY);
                    // Skipping here also bypasses the order line update at the end of the loop
                    // body.
                    if (pickqty < detail.QTY) continue;//如果分配量不够剔除本笔出库单明细
                    // Only the row matching both LPN_ID and CASE_ID is bound. It must exist and
                    // must not already be at STATUS 30, so scanning an already bound case a second
                    // time throws.
                    if (!islpnOK)
                    {
                        //2、更新单证lpn_detail信息
                        var lpnD = _repo.Get<lpn_detail>(l => editDTO.LPN_ID == l.LPN_ID && editDTO.CASE_ID == l.CASE_ID, false);//根据CASE_ID 获取LPN_DETAIL
                        if (lpnD == null) throw new Exception(C.R("CustomsDeclaration_000256"));//未查询到该TM码信息
                        if (lpnD.STATUS == 30) throw new Exception(C.R("CustomsDeclaration_000255"));//该TM码已被绑定

                        var item = GetItemByItemUdf2(editDTO.CASE_ID.Substring(editDTO.CASE_ID.Length - 4, 4));//根据中包号10位数最后4位讲udf2反推sku信息  CASE_ID=SKU_ID + ORDER_ID + LINE_ID + SEQ_NO  4+12+4+2

                        AutoFillModelData(lpnD);
                        lpnD.STATUS = 30;
                        lpnD.LPN_DUDF1 = editDTO.LPN_DUDF1;//面单号
                        lpnD.LPN_DUDF2 = shippingOrder.WAYBILL_NO;//提运单号
                        lpnD.LPN_DUDF3 = shippingOrder.EXTERNAL_ORDER_ID2;//订舱单号
                        lpnD.LPN_DUDF4 = Convert.ToString(detail.LINE_ID);//出库单line_id
                        lpnD.SKU_ID = item == null ? C.R("未找到对应货品") : item.ItemID;//货品号
                        lpnD.SKU_NAME = item == null ? "" : item.ItemName;//货品名称
                        _repo.Update(lpnD);
                        islpnOK = true;//此出库单已经将LPN更新
                    }
                }

                //3、更新出库单
                if (detail.QTY > 0)
                {
                    // Lines with a QTY of zero or less leave the order line untouched.
                    UpdateOrderDetail(detail.LINE_ID, detail.QTY, SHIPPING_ORDER_ID);
                }
            }

            // A single commit covers every update queued in the loop; an exception anywhere above
            // skips it.
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 验证LPN明细
        /// </summary>
        /// <param name="addDto"></param>
        /// <exception cref="Exception"></exception>
        void CheckLPNDetail(LpnDetailEditDTO addDto)
        {
            // This only checks for null or empty strings; it does not look the values up.
            if (string.IsNullOrEmpty(addDto.LPN_ID)) throw new Exception(C.R("CustomsDeclaration_000249"));//LPN_ID为空
            if (string.IsNullOrEmpty(addDto.CASE_ID)) throw new Exception(C.R("CustomsDeclaration_000257"));//CASE_ID为空
        }

        #region LPN上架

        /// <summary>
        /// LPN上架-查询收货明细，SKU维度
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns></returns>
        public List<ReceiptSkuQueryDTO> GetReceiptForLPNReceiving(SearchParameters searchParameters)
        {
            // The paged view rows are mapped to DTOs, and each one is given a receipt status
            // description looked up from the RECEIPT_STATUS system codes by its status code as
            // text.
            var list = _repo.GetByPage<v_receipt_sku_list>(searchParameters).ToList();
            var allResult = WmsAutoMapper.Mapper.Map<List<v_receipt_sku_list>, List<ReceiptSkuQueryDTO>>(list);
            SysCodeSetting sysCodeSetting = new SysCodeSetting(SysCodeSetting.RECEIPT_STATUS, _unity);
            foreach (var item in allResult)
            {
                item.RECEIPT_STATUS_SC_DESC = sysCodeSetting.GetDetailName(item.RECEIPT_STATUS_SC.ToString());
            }
            return allResult;
        }

        /// <summary>
        /// LPN上架-收货明细查询
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        /// <returns></returns>
        public List<ReceiptDetailSkuQueryDTO> GetReceiptDetailForLPNReceiving(SearchParameters searchParameters)
        {
            // This uses the same paging as the SKU-level query but does not add status
            // descriptions.
            var list = _repo.GetByPage<v_receipt_detail_sku_list>(searchParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<v_receipt_detail_sku_list>, List<ReceiptDetailSkuQueryDTO>>(list);
        }

        /// <summary>
        /// LPN收货-根据LPN获取LPN信息
        /// </summary>
        /// <param name="lpnId">LPN ID</param>
        /// <returns></returns>
        public LpnDetailQueryDTO GetLPNInfoForLPNReceiving(string lpnId)
        {
            //1.获取
            if (string.IsNullOrWhiteSpace(lpnId))
            {
                throw new BusinessException("lpnId不能为空");
            }
            // There are three outcomes: throw when the LPN has more than one detail row, return
            // the single row when it is free, or create and return a new row when none exists.
            var lpndetails = _repo.GetByQuery<lpn_detail>(x => x.LPN_ID == lpnId);
            lpn_detail findLpnDetail;
            if (lpndetails.Any())
            {
                if (lpndetails.Count > 1)
                {
                    throw new BusinessException("该托盘码存在多条数据，数据有误");
                }
                else
                {
                    findLpnDetail = lpndetails.First();
                    // A blank LPN_DUDF5 or "0" counts as free. Example: a receiveQty of 0 passed
                    // to UpdateLpnDetailByLpnReceiving writes "0", so the pallet stays usable; 12
                    // writes "12" and blocks it; null writes an empty string, which counts as
                    // free.
                    if (!string.IsNullOrWhiteSpace(findLpnDetail.LPN_DUDF5) && findLpnDetail.LPN_DUDF5 != "0")
                    {
                        throw new BusinessException("该托盘已被占用，不能用于收货");
                    }
                    return WmsAutoMapper.Mapper.Map<lpn_detail, LpnDetailQueryDTO>(findLpnDetail);
                }
            }
            // A new pallet row starts at STATUS 10 with CASE_ID "N/A" and a fresh GUID formatted
            // without dashes.
            lpn_detail lpnDetail = new lpn_detail();
            lpnDetail.GUID = Guid.NewGuid().ToString("N");
            lpnDetail.LPN_ID = lpnId;
            lpnDetail.CASE_ID = "N/A";
            lpnDetail.STATUS = 10;
            AutoFillModelData(lpnDetail);

            // The lpn header is created only when it is missing, with IS_ACTIVE "Y" and STATUS
            // "OK"; an existing header is left unchanged.
            var lpn = _repo.GetByID<lpn>(lpnId);
            if (lpn == null)
            {
                lpn = new lpn();
                lpn.LPN_ID = lpnId;
                lpn.IS_ACTIVE = "Y";
                lpn.STATUS = "OK";
                AutoFillModelData(lpn);
                _repo.Insert(lpn);
            }
            _repo.Insert(lpnDetail);
            // Because of this commit, a lookup for an unseen LPN ID persists a new pallet, so the
            // query has a side effect.
            _unitofWork.Commit(true);
            return WmsAutoMapper.Mapper.Map<lpn_detail, LpnDetailQueryDTO>(lpnDetail);
        }

        /// <summary>
        /// 根据LPN收货更新LPN明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="lpnId"></param>
        /// <param name="receiveQty"></param>
        /// <param name="produceLot"></param>
        /// <param name="produceDate"></param>
        private void UpdateLpnDetailByLpnReceiving(string receiptId, decimal lineId, string lpnId, decimal? receiveQty, string produceLot, DateTime? produceDate)
        {
            // Nothing happens and no exception is raised when the receipt line or the LPN's detail
            // row is missing.
            var receiptDetail = _repo.GetByID<receipt_detail>(receiptId, lineId);
            if (receiptDetail != null)
            {
                // If several rows share the LPN ID, only the first one returned is updated.
                var lpnDetail = _repo.GetByQuery<lpn_detail>(x => x.LPN_ID == lpnId).FirstOrDefault();
                if (lpnDetail != null)
                {
                    lpnDetail.OWNER_ID = receiptDetail.OWNER_ID;
                    lpnDetail.SKU_ID = receiptDetail.SKU_ID;
                    lpnDetail.SKU_NAME = receiptDetail.SKU_NAME;
                    // The received quantity stored here marks the pallet as occupied for
                    // GetLPNInfoForLPNReceiving, unless the text is empty or "0".
                    lpnDetail.LPN_DUDF5 = Convert.ToString(receiveQty);
                    lpnDetail.LPN_DUDF7 = produceLot;
                    // The production date is stored as text in the current culture's format; a
                    // null date becomes an empty string.
                    lpnDetail.LPN_DUDF8 = Convert.ToString(produceDate);
                    AutoFillModelData(lpnDetail);
                    this._repo.Update(lpnDetail);
                    // The change is committed immediately, on every call.
                    _unitofWork.Commit(true);
                }
            }
        }

        #endregion
    }
}
