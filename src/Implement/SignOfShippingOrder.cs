/*
 * Records sign-off of shipped goods against shipping history lines. For each line it tracks how
 * much of the shipped quantity has been signed, and it derives each shipping order's sign status
 * from its lines. Sign and BatchSign check each requested quantity against what is still unsigned,
 * raise the line's cumulative SIGN_QTY and status, build one sign record per request and then
 * recompute the order status through UpdateOrderSign. CancelSign reverses either one sign record
 * or all of a line's records. The query methods return lines with their remaining quantities, and
 * orders with signed and unsigned totals. Single-item operations report failure in a SyncResult,
 * while BatchSign throws BusinessException.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.ShippingSign;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SCM.WMS7.Service.Implement
{
    public partial class SignOfShippingOrder
    {
        /// <summary>
        /// Unit of work whose Commit(true) ends Sign, CancelSign and BatchSign; its DataContext
        /// also opens the explicit transaction in BatchSign.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        /// <summary>
        /// Used only by GetShippingSignDetails, to run the caller's dynamic search over shipping
        /// history lines.
        /// </summary>
        IBaseDataService<shipping_detail_history> _sdhDataService;
        /// <summary>
        /// Resolves the repositories below and is passed to SysCodeSetting and to the user
        /// authority helper.
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public SignOfShippingOrder(Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            this._unitofWork = unitofWork;
            this._unity = unity;
            // The shipping history query and the repositories of the sign lines, from the container.
            this._sdhDataService = unity.Resolve<IBaseDataService<shipping_detail_history>>();
            this._shippingDetailHistoryCrud = unity.Resolve<CrudRepository<shipping_detail_history>>();
            this._shippingOrderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            this._shippingSignDetailCrud = unity.Resolve<CrudRepository<shipping_sign_detail>>();
            this._shippingPickDetailCrud = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            this._vendorCrud = unity.Resolve<CrudRepository<vendor>>();
        }
        CrudRepository<shipping_detail_history> _shippingDetailHistoryCrud;
        CrudRepository<shipping_order> _shippingOrderCrud;
        CrudRepository<shipping_sign_detail> _shippingSignDetailCrud;
        CrudRepository<shipping_pick_detail> _shippingPickDetailCrud;
        CrudRepository<vendor> _vendorCrud;
        CrudRepositoryBase _repo;
        /// <summary>
        /// 获取发货明细数据
        /// </summary>
        /// <param name="seachParameters"></param>
        public List<ShippingSignDetailDTO> GetShippingSignDetails(SearchParameters seachParameters)
        {
            // Adds the current user's OWNER authority conditions to the caller's own query model,
            // so the object passed in is changed and each call appends them again.
            seachParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            var dtoList = _sdhDataService.GetQueryModeList<ShippingSignDetailDTO>(seachParameters, "", "PC");
            if (dtoList.Any())
            {
                // Pick and sign lookups cover every order present in the result.
                var orderIds = dtoList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

                // Pick and sign records are loaded once for all orders in the result, instead of
                // once per row.
                var pickDetails = _shippingPickDetailCrud.GetByQuery(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true, true);
                var signDetails = _shippingSignDetailCrud.GetByQuery(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true, true);

                // Each PICK_ID may appear only once among the loaded picks; a repeated key makes
                // ToDictionary throw.
                Dictionary<string, shipping_pick_detail> pickDetailDic = pickDetails?.ToDictionary(x => x.PICK_ID, x => x);
                // Sums the sign records per history line; records of 3 and 1 for one line give 4.
                Dictionary<string, decimal> signDetailDic = signDetails?.GroupBy(x => x.SHIPPING_HISTORY_ID, (k, m) => new { SHIPPING_HISTORY_ID = k, SIGN_QTY = m.Sum(x => x.SIGN_QTY) }).ToDictionary(x => x.SHIPPING_HISTORY_ID, x => x.SIGN_QTY);

                // Turns numeric sign status codes into display names from the shipping order
                // status code table.
                var orderStatusList = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);

                dtoList.ForEach(x =>
                   {
                       x.SIGN_STATUS_DESCR = orderStatusList.GetDetailName(x.SIGN_STATUS.ToString());
                       // The vendor is read with a separate query for each row; when none matches,
                       // VENDOR_NAME keeps its mapped value.
                       var vendor = _vendorCrud.GetByQuery(c => c.VENDOR_ID == x.VENDOR_ID, true, false).FirstOrDefault();
                       if (vendor != null)
                           x.VENDOR_NAME = vendor.VENDOR_NAME;
                       // Converts units into packs when a pack size is set: 24 shipped with
                       // PACK_QTY 12 gives 2, and PACK_QTY 0 leaves 24.
                       x.SHIPPED_QTY = x.PACK_QTY == 0 ? x.SHIPPED_QTY : x.SHIPPED_QTY / x.PACK_QTY;
                       var pickDetail = pickDetailDic != null && pickDetailDic.ContainsKey(x.PICK_ID) ? pickDetailDic[x.PICK_ID] : null;
                       if (pickDetail != null)
                       {
                           x.ALLOCATED_DATE = pickDetail.CREATED_DATE;
                           x.ALLOCATED_QTY = pickDetail.PICKED_QTY;
                       }
                       // A line with no sign records counts as 0 signed.
                       var signedQty = signDetailDic != null && signDetailDic.ContainsKey(x.SHIPPING_HISTORY_ID) ? signDetailDic[x.SHIPPING_HISTORY_ID] : 0;
                       // SIGN_QTY on the returned row is the quantity still open for signing, not
                       // what has been signed: shipped 10 with 4 already signed gives 6. The
                       // signed sum is in raw sign-detail units, so it is converted to packs the
                       // same way as SHIPPED_QTY.
                       x.SIGN_QTY = x.SHIPPED_QTY - (x.PACK_QTY == 0 ? signedQty : signedQty / x.PACK_QTY);
                   });

            }

            return dtoList;
        }
        /// <summary>
        /// Signs one shipping history line for dto.SIGN_QTY more units, adding to what that line
        /// already has signed.
        /// </summary>
        public SyncResult Sign(ShippingSignDetailDTO dto)
        {
            var result = new SyncResult() { IS_OK = "Y" };
            try
            {
                if (dto.SIGN_QTY <= 0)
                {
                    return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]签收数量需大于0！") };
                }
                // All lines of the order are loaded, not only the one being signed, because
                // UpdateOrderSign and IsLastCaseId need every line.
                var details = _shippingDetailHistoryCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == dto.SHIPPING_ORDER_ID, true, false);
                var detail = details.FirstOrDefault(x => x.SHIPPING_HISTORY_ID == dto.SHIPPING_HISTORY_ID);
                // A missing line, or one whose status is past PartSigned (already fully signed),
                // is rejected before anything is changed.
                if (detail == null || detail.SIGN_STATUS > OrderSignStatus.PartSigned)
                {
                    return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]不存在或已操作回单签收！") };
                }

                #region Sign qty
                decimal? shippedQty = detail.SHIPPED_QTY;
                decimal signedQty = 0;
                // Only a line that already has sign-off has its existing sign records summed; an
                // Open line counts as 0 signed, so its whole SHIPPED_QTY is available.
                if (detail.SIGN_STATUS > OrderSignStatus.Open)
                {
                    var signDetails = _shippingSignDetailCrud.GetByQuery(x => x.SHIPPING_HISTORY_ID == detail.SHIPPING_HISTORY_ID, true, false);
                    signedQty = signDetails?.Sum(x => x.SIGN_QTY) ?? 0;
                    shippedQty = shippedQty - signedQty;
                }
                // For shipped 10 with 4 already signed, a request of 7 is rejected here and a
                // request of 6 passes.
                if (dto.SIGN_QTY > shippedQty)
                {
                    return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]签收数量大于发货数量！") };
                }

                detail.SIGNER = dto.SIGNER;
                detail.SIGN_DATE = DateTime.Now;
                // SIGN_QTY on the line is cumulative: 4 signed plus a request of 6 gives 10, which
                // equals SHIPPED_QTY 10 and makes the line Signed; a request of 3 gives 7 and
                // leaves it PartSigned.
                detail.SIGN_QTY = dto.SIGN_QTY + signedQty;
                detail.SIGN_STATUS = detail.SIGN_QTY == detail.SHIPPED_QTY ? OrderSignStatus.Signed : OrderSignStatus.PartSigned;
                #endregion

                #region Update order sign status
                // Must run after the line's status is set, because detail is the same object held
                // in details, so the order status is derived from the new line status.
                this.UpdateOrderSign(dto.SHIPPING_ORDER_ID, details);
                #endregion

                #region Insert sign detail
                //获取签收明细
                var signDetail = BuildShippingSignDetail(dto, detail);
                _shippingSignDetailCrud.Insert(signDetail);
                #endregion
                // One commit saves the line, the order status and the new sign record together;
                // any failure before this point leaves nothing committed.
                _unitofWork.Commit(true);

                // Computed in memory after the commit: true when no other line of the order is
                // still below PartSigned, so this sign leaves every line with some sign-off.
                result.IsLastCaseId = !details.Where(x => x.SHIPPING_HISTORY_ID != dto.SHIPPING_HISTORY_ID && x.SIGN_STATUS < OrderSignStatus.PartSigned).Any(); //是否最后一项

            }
            catch (Exception ex)
            {
                // Every exception, including one raised by Commit, is returned as IS_OK "N" with
                // its message instead of being thrown.
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Derives the order's sign status from its lines: Signed when every line is signed, Open
        /// when none has any sign-off, PartSigned otherwise.
        /// </summary>
        private void UpdateOrderSign(string orderId, List<shipping_detail_history> details)
        {
            // If the order is not found, the lines still carry their changes and only the order
            // status is left as it was.
            var order = _shippingOrderCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == orderId, true, false).FirstOrDefault();
            if (order == null)
            {
                return;
            }
            // All is true on an empty list, so an order with no lines passed in becomes Signed.
            if (details.All(x => x.SIGN_STATUS == OrderSignStatus.Signed))
            {
                order.SIGN_STATUS = OrderSignStatus.Signed;
            }
            else if (details.All(x => x.SIGN_STATUS == OrderSignStatus.Open))
            {
                order.SIGN_STATUS = OrderSignStatus.Open;
            }
            else
            {
                order.SIGN_STATUS = OrderSignStatus.PartSigned;
            }
        }
        /// <summary>
        /// Static, so the counter is shared by every instance and thread; Interlocked keeps
        /// increments atomic.
        /// </summary>
        private static int _signSeq;
        private static string GenerateSignNum()
        {
            // Sign number is the current time to the second plus a rolling sequence value 0-99,
            // so signs in the same second differ.
            return string.Format("{0:yyyyMMddHHmmss}{1}", DateTime.Now, (Interlocked.Increment(ref _signSeq) & int.MaxValue) % 100);
        }
        /// <summary>
        /// Validates every item and builds every sign record in memory first, then writes
        /// everything inside one transaction; any invalid item cancels the whole batch.
        /// </summary>
        public void BatchSign(List<ShippingSignDetailDTO> list)
        {
            var signs = new List<shipping_sign_detail>();
            try
            {
                // Only the history lines named in the batch are loaded, together with their
                // existing sign records.
                var historyIds = list.Select(n => n.SHIPPING_HISTORY_ID).Distinct().RemoveNull();
                var details = _shippingDetailHistoryCrud.GetByQuery(x => historyIds.Contains(x.SHIPPING_HISTORY_ID), true, false);
                var signDetails = _shippingSignDetailCrud.GetByQuery(x => historyIds.Contains(x.SHIPPING_HISTORY_ID), true, false);
                foreach (var dto in list)
                {
                    #region Sign qty
                    if (dto.SIGN_QTY <= 0)
                    {
                        // A single invalid quantity throws and stops the batch before anything is
                        // written.
                        throw new BusinessException(C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]签收数量需大于0！"));
                    }
                    var detail = details.FirstOrDefault(x => x.SHIPPING_HISTORY_ID == dto.SHIPPING_HISTORY_ID);
                    // The line found here is the same object across items, so a line made Signed
                    // by an earlier item in the batch is rejected for later items.
                    if (detail == null || detail.SIGN_STATUS > OrderSignStatus.PartSigned)
                    {
                        throw new BusinessException(C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]不存在或已操作回单签收！"));
                    }
                    decimal? shippedQty = detail.SHIPPED_QTY;
                    decimal signedQty = 0;
                    // The status checked here may already have been changed by an earlier item, so
                    // a line that was Open at load time picks up this batch's earlier signs.
                    if (detail.SIGN_STATUS > OrderSignStatus.Open)
                    {
                        // Uses sign records loaded before the loop plus those already built in
                        // this batch, so several items for the same line add up.
                        signedQty = (signDetails.Where(x => x.SHIPPING_HISTORY_ID == detail.SHIPPING_HISTORY_ID)?.Sum(x => x.SIGN_QTY) ?? 0)
                            + signs.Where(x => x.SHIPPING_HISTORY_ID == detail.SHIPPING_HISTORY_ID).Sum(x => x.SIGN_QTY);
                        shippedQty = shippedQty - signedQty;
                    }

                    if (dto.SIGN_QTY > shippedQty)
                    {
                        throw new BusinessException(C.R("发货明细[" + dto.SHIPPING_HISTORY_ID + "]签收数量大于发货数量！"));
                    }
                    detail.SIGNER = dto.SIGNER;
                    detail.SIGN_DATE = DateTime.Now;
                    // Shipped 10, Open, with items of 4 and 6: the first gives 4, PartSigned; the
                    // second sees 4 already signed and 6 remaining, and gives 10, Signed.
                    detail.SIGN_QTY = dto.SIGN_QTY + signedQty;
                    detail.SIGN_STATUS = detail.SIGN_QTY == detail.SHIPPED_QTY ? OrderSignStatus.Signed : OrderSignStatus.PartSigned;
                    #endregion

                    #region Insert sign detail
                    //获取签收明细
                    var signDetail = BuildShippingSignDetail(dto, detail);
                    signs.Add(signDetail);
                    #endregion
                }
                // Every line of each affected order is queried again, because details holds only
                // the lines named in the batch and the order status depends on all of them.
                foreach (var orderId in details.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList())
                {
                    this.UpdateOrderSign(orderId, _shippingDetailHistoryCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == orderId, true, false));
                }
            }
            catch (Exception ex)
            {

                // Validation and lookup failures leave the method as BusinessException carrying
                // only the original message, before any write is attempted.
                throw new BusinessException(ex.Message);
            }

            // The sign records, line changes and order changes are committed together in one
            // database transaction; on failure it is rolled back, the unit of work is reset and a
            // BusinessException is thrown.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // An empty input list reaches this point with no records, and an empty array
                    // is passed to BatchInsert.
                    _shippingSignDetailCrud.BatchInsert(signs.ToArray());
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception exx)
                {
                    transaction.Rollback();
                    _unitofWork.Reset();
                    throw new BusinessException(exx.Message);
                }
            }


        }
        /// <summary>
        /// Copies the history line's mapped fields into a new sign record. Callers run it after
        /// updating the line, so copied fields carry the line's new values.
        /// </summary>
        private static shipping_sign_detail BuildShippingSignDetail(ShippingSignDetailDTO dto, shipping_detail_history detail)
        {
            var item = AutoMapperTool.Map<shipping_detail_history, shipping_sign_detail>(detail);
            item.SIGN_NUM = GenerateSignNum();
            // Holds only this request's quantity, while the line's SIGN_QTY is the running total.
            item.SIGN_QTY = dto.SIGN_QTY.GetValueOrDefault();
            item.CREATED_BY = dto.SIGNER;
            item.CREATED_DATE = DateTime.Now;
            item.UPDATED_BY = dto.SIGNER;
            item.UPDATED_DATE = DateTime.Now;
            item.REMARK = dto.REMARK;
            item.UDF1 = dto.UDF1;
            item.UDF2 = dto.UDF2;
            item.UDF3 = dto.UDF3;
            item.UDF4 = dto.UDF4;
            item.UDF5 = dto.UDF5;
            return item;
        }
        /// <summary>
        /// 取消签收
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        internal SyncResult CancelSign(ShippingSignDetailDTO dto)
        {
            SyncResult result = new SyncResult() { IS_OK = "Y" };
            string SHIPPING_HISTORY_ID = string.Empty;
            try
            {

                // The sign record's line is looked up among this order's lines only, so a record
                // belonging to another order is reported as not existing.
                var details = _shippingDetailHistoryCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == dto.SHIPPING_ORDER_ID, true, false);
                //删除指定签收明细,否则删除签收明细对应发货明细所有签收明细
                if (dto.Id > 0)
                {
                    // Mode one, with a positive Id: removes a single sign record and subtracts its
                    // quantity from the line's total.
                    var signInfo = _shippingSignDetailCrud.GetByID(dto.Id);
                    if (signInfo == null)
                    {
                        return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R(string.Format("签收明细[{0}]不存在！", dto.Id)) };
                    }
                    var signQty = signInfo.SIGN_QTY;
                    SHIPPING_HISTORY_ID = signInfo.SHIPPING_HISTORY_ID;
                    var pdrHistory = details.FirstOrDefault(x => x.SHIPPING_HISTORY_ID == SHIPPING_HISTORY_ID);
                    if (pdrHistory == null)
                    {
                        return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("发货明细[" + SHIPPING_HISTORY_ID + "]不存在") };
                    }
                    // A line at 10 signed, losing a record of 4, goes to 6 and PartSigned; at 0 or
                    // below it returns to Open. SIGNER and SIGN_DATE are left as they are in this
                    // mode.
                    pdrHistory.SIGN_QTY = pdrHistory.SIGN_QTY - signQty;
                    pdrHistory.SIGN_STATUS = OrderSignStatus.PartSigned;
                    if (pdrHistory.SIGN_QTY <= 0)
                    {
                        pdrHistory.SIGN_STATUS = OrderSignStatus.Open;
                    }
                    _shippingSignDetailCrud.Delete(dto.Id);
                }
                else
                {
                    // Mode two, with no Id: clears every sign-off on the named line and deletes
                    // all of its sign records.
                    SHIPPING_HISTORY_ID = dto.SHIPPING_HISTORY_ID;
                    var pdrHistory = details.FirstOrDefault(x => x.SHIPPING_HISTORY_ID == SHIPPING_HISTORY_ID);
                    if (pdrHistory == null)
                    {
                        return new SyncResult() { IS_OK = "N", ERROR_MSG = C.R("发货明细[" + SHIPPING_HISTORY_ID + "]不存在") };
                    }
                    pdrHistory.SIGNER = string.Empty;
                    pdrHistory.SIGN_DATE = null;
                    pdrHistory.SIGN_QTY = 0;
                    pdrHistory.SIGN_STATUS = OrderSignStatus.Open;

                    _shippingSignDetailCrud.Delete(x => x.SHIPPING_HISTORY_ID == SHIPPING_HISTORY_ID);
                }
                // The changed line is an object in details, so the order status is recomputed from
                // the new line status.
                this.UpdateOrderSign(dto.SHIPPING_ORDER_ID, details);
                // True when, after the cancel, no other line of the order has any sign-off left.
                result.IsLastCaseId = !details.Where(x => x.SHIPPING_HISTORY_ID != SHIPPING_HISTORY_ID && x.SIGN_STATUS > OrderSignStatus.Open).Any(); //是否最后一项
                // Not-found cases return before this line, so nothing is committed for them; an
                // exception raised here is returned in the result.
                _unitofWork.Commit(true);

            }
            catch (Exception ex)
            {
                result.IS_OK = "N";
                result.ERROR_MSG = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// 获取发货单基础信息
        /// </summary>
        /// <param name="orderId">发货单号</param>
        /// <returns></returns>
        public SyncResult GetShippingOrderSignInfo(string orderId)
        {
            // The result starts as failed and is set to "Y" only after every lookup succeeds.
            SyncResult result = new SyncResult() { IS_OK = "N" };
            try
            {
                if (string.IsNullOrEmpty(orderId))
                {
                    result.ERROR_MSG = C.R("获取订单基本信息失败：订单ID不能为空！");
                    return result;
                }
                var so = _shippingOrderCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == orderId, true, true)?.FirstOrDefault();
                // Only orders with a shipping status of at least PartShipped can be viewed for
                // signing.
                if (so == null || so.ORDER_STATUS_SC < OrderStatus.PartShipped)
                {
                    result.ERROR_MSG = C.R("该订单不存在或未发货，不能签收！");
                    return result;
                }
                var sysCodeOrdStatus = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                var sysCodeOrdType = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, _unity);
                var soSignInfo = new ShippingOrderSignInfoDTO();
                AutoMapperTool.Map<shipping_order, ShippingOrderSignInfoDTO>(so, soSignInfo);
                var details = _shippingDetailHistoryCrud.GetByQuery(x => x.SHIPPING_ORDER_ID == orderId, true, true);
                soSignInfo.ORDER_TYPE_DESCR = sysCodeOrdType.GetDetailName(soSignInfo.ORDER_TYPE_SC.ToString());
                soSignInfo.ORDER_STATUS_DESCR = sysCodeOrdStatus.GetDetailName(soSignInfo.ORDER_STATUS_SC.ToString());
                if (details != null && details.Any())
                {
                    // The signed total sums the cumulative SIGN_QTY of lines with any sign-off,
                    // and the unsigned total sums SHIPPED_QTY of Open lines only. For line A (10
                    // shipped, 4 signed) and line B (5 shipped, Open) this gives 4 and 5; A's
                    // unsigned 6 is in neither total.
                    soSignInfo.TOTAL_SIGN_QTY = details.Where(x => x.SIGN_STATUS > OrderSignStatus.Open).Sum(x => x.SIGN_QTY);
                    soSignInfo.TOTAL_NOTSIGN_QTY = details.Where(x => x.SIGN_STATUS == OrderSignStatus.Open).Sum(x => x.SHIPPED_QTY);
                }
                else
                {
                    soSignInfo.TOTAL_SIGN_QTY = 0;
                    soSignInfo.TOTAL_NOTSIGN_QTY = 0;
                }
                result.IS_OK = "Y";
                result.DATA = soSignInfo;
                return result;
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = C.R("获取订单基本信息异常：") + ex.Message;
                return result;
            }
        }
        /// <summary>
        /// 获取发货明细数据合集
        /// </summary>
        /// <param name="searchParameters"></param>
        public SyncResult GetShippingOrderSignInfos(SearchParameters searchParameters)
        {
            SyncResult result = new SyncResult() { IS_OK = "N" };
            try
            {
                // Any exception further on is caught and returned with the same error prefix as
                // the single-order lookup.
                if (searchParameters == null)
                {
                    result.ERROR_MSG = C.R("查询条件不能为空");
                    return result;
                }
                // Orders come from the caller's paged search, and no shipping status filter is
                // applied to them here.
                var so = _shippingOrderCrud.GetByPage(searchParameters, "", true)?.ToList();
                if (so == null || !so.Any())
                {
                    // An empty page is not an error: IS_OK is "Y", the message says no data was
                    // found and DATA is left unset.
                    result.IS_OK = "Y";
                    result.ERROR_MSG = C.R("未查询到数据");
                    return result;
                }
                var sysCodeOrdStatus = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                var sysCodeOrdType = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, _unity);
                var soSignInfos = new List<ShippingOrderSignInfoDTO>();
                AutoMapperTool.Map<List<shipping_order>, List<ShippingOrderSignInfoDTO>>(so, soSignInfos);
                var orderIds = soSignInfos.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();
                // Lines for every order on the page are loaded in one query and then split per
                // order in the loop below.
                var details = _shippingDetailHistoryCrud.GetByQuery(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true, true);

                foreach (var signInfo in soSignInfos)
                {
                    signInfo.ORDER_TYPE_DESCR = sysCodeOrdType.GetDetailName(signInfo.ORDER_TYPE_SC.ToString());
                    signInfo.ORDER_STATUS_DESCR = sysCodeOrdStatus.GetDetailName(signInfo.ORDER_STATUS_SC.ToString());
                    var signDetails = details.Where(x=>x.SHIPPING_ORDER_ID == signInfo.SHIPPING_ORDER_ID);
                    if (signDetails != null && signDetails.Any())
                    {
                        // Uses the same totals rule as the single-order lookup: signed is the
                        // cumulative SIGN_QTY of lines with sign-off, unsigned is the SHIPPED_QTY
                        // of Open lines.
                        signInfo.TOTAL_SIGN_QTY = signDetails.Where(x => x.SIGN_STATUS > OrderSignStatus.Open).Sum(x => x.SIGN_QTY);
                        signInfo.TOTAL_NOTSIGN_QTY = signDetails.Where(x => x.SIGN_STATUS == OrderSignStatus.Open).Sum(x => x.SHIPPED_QTY);
                    }
                    else
                    {
                        signInfo.TOTAL_SIGN_QTY = 0;
                        signInfo.TOTAL_NOTSIGN_QTY = 0;
                    }
                }

                result.IS_OK = "Y";
                result.DATA = soSignInfos;
                return result;
            }
            catch (Exception ex)
            {
                result.ERROR_MSG = C.R("获取订单基本信息异常：") + ex.Message;
                return result;
            }
        }
    }
}
