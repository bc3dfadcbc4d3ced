/*
 * Looks up a scanned pallet (LPN) and returns an anonymous object with the SKU, lot attributes,
 * quantities and location a receiving screen needs, or throws a BusinessException when the pallet
 * cannot be received. Three sources are tried in a fixed order: recent receipt history backed by
 * matching inventory, then pending receipt LPN rows, then receipt details with status 10. The
 * first source that yields a record builds the result. Each path calls Init on the shared
 * _skuPackService with that record's PACK_ID before reading its pack quantity, so Init must come
 * before GetPack. A smaller helper returns put-away detail rows for an LPN.
 */
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.QueryCondition;
using Quantum.FrameWorkCore.RepositoryEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Net.Http;

#pragma warning disable

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService
    {
        /// <summary>
        /// 获取检出信息
        /// </summary>
        /// <param name="LPN"></param>
        /// <returns></returns>
        public object GetReceiptLpnDetailUnReceiving(string LPN)
        {

            var date = DateTime.Now;

            // Despite its name this is a DateTime one day before now, the cut-off for every
            // recent-record query below; older rows are ignored.
            var dateStr = date.AddDays(-1);

            var receipt_detail_history = _repo.GetByQuery<receipt_detail_history>(d => d.LPN_ID == LPN && d.CREATED_DATE >= dateStr);

            // Put-away task rows for this pallet within the one-day window; any match stops the
            // method before a branch runs.
            var putaway_task_detail = _repo.GetByQuery<putaway_task_detail>(p=>p.LPN_ID==LPN&&p.CREATED_DATE >= dateStr);

            // Checked before the history branch so that a pallet that is both received and put
            // away is rejected rather than shown again.
            if (putaway_task_detail != null && putaway_task_detail.Any())
            {
                throw new BusinessException(C.R("当前托盘已上架完成"));
            }

            if (receipt_detail_history != null && receipt_detail_history.Any())
            {
                 // Always true at this point, since a non-empty put-away result has already thrown
                 // above.
                 if (putaway_task_detail == null || !putaway_task_detail.Any())
                {

                    // Only the first history row is used; its LOC and LOT must match inventory for
                    // this branch to return.
                    var info = receipt_detail_history.FirstOrDefault();//hisinfo
                    // Inventory rows for this LPN at the history row's location and lot; an empty
                    // result sends control on to the pending-LPN lookup.
                    var invll = _repo.GetByQuery<inv_lot_loc_lpn_case>(d => d.LPN_ID == LPN && d.LOC == info.LOC && d.LOT == info.LOT);//库存
                    if (invll != null && invll.Any())
                    {
                        // Init must run before GetPack so the pack levels come from this record's
                        // PACK_ID; a missing PACK_QTY becomes 0 through GetValueOrDefault.
                        _skuPackService.Init(info.PACK_ID);

                        var onepack = _skuPackService.GetPack("4").PACK_QTY;

                        var PACK_SPEC = onepack.GetValueOrDefault();
                        //本次收货数量
                        var curQty = PACK_SPEC;



                        Model.Models.receipt receipt = _serviceReceipt.Get(info.RECEIPT_ID);

                        var user = UserContext.GetLoginUser();

                        // Reassigned to all history for the same receipt and SKU, regardless of
                        // LPN or date, so the per-user total below spans the whole receipt.
                        receipt_detail_history = _repo.GetByQuery<receipt_detail_history>(d => d.RECEIPT_ID == info.RECEIPT_ID && d.SKU_ID == info.SKU_ID);

                        //本次操作已收货数量
                        var txReceviedQty = receipt_detail_history?.Where(d =>
                       d.SKU_ID == info.SKU_ID && d.CREATED_BY == user.UserID)?.Sum(d => d.RECEIVED_QTY);

                        //合计已收货数量
                        var sumReceviedQty = receipt.receipt_detail?.Where(d =>
                      d.SKU_ID == info.SKU_ID)?.Sum(d => d.RECEIVED_QTY);

                        //合计预期数量
                        var expectedQty = receipt.receipt_detail?.Where(d =>
                      d.SKU_ID == info.SKU_ID)?.Sum(d => d.EXPECTED_QTY);

                        var detailLpns = _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_ID == info.RECEIPT_ID && d.SKU_ID == info.SKU_ID);//lpn
                        var lotatt = GetlotCodeByLot(info.SKU_ID);

                        // Location resolved from the history row's receipt line; the other
                        // branches return an empty LOC.
                        var LOC = GetLocByReceiptIDAndLinds(info.RECEIPT_ID, info.RECEIPT_LINE_ID);

                        // QTY is the smaller of the remaining quantity and PACK_SPEC: expected
                        // 100, received 90, PACK_SPEC 20 gives 10; expected 100, received 40 gives
                        // 20. If either sum is null, the difference is null, the comparison is
                        // false and QTY is null. ONEPACK is 1 here, and 2 and 3 in the later
                        // branches.
                        var data = new { SKU_ID = info.SKU_ID, SKU_NAME = info.SKU_NAME, LPN = LPN, QTY = expectedQty - sumReceviedQty > curQty ? curQty : expectedQty - sumReceviedQty, BOCODE = receipt.receipt_transport?.TRAILER_NUMBER, YDDH = receipt.EXTERNAL_RECEIPT_ID2, TM = info.LOT_ATTR03, PLGCLX = lotatt?.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR04)?.CODE_NAME, FHLX = lotatt?.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR05)?.CODE_NAME, SCRQ = info.PRODUCE_DATE != null ? info.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") : "", SHENGCHANPH = info.LOT_ATTR02, RECEVIEDQTY = sumReceviedQty, ONECTSHUL = txReceviedQty, PACK_SPEC = PACK_SPEC, LOC = LOC,ONEPACK= 1, EXPECTEDQTY= expectedQty, PALLETIZEDQTY = detailLpns?.Sum(d => d.PALLETIZED_QTY) };
                        return data;
                    }
                }
            }


            // Called with the LPN; when it returns any rows this branch either returns or throws,
            // so the third lookup runs only when nothing comes back.
            var lpn = GetReceiptLpnDetailByReceiptID(LPN);
            if (lpn != null && lpn.Any())
            {
                var list = lpn.FindAll(d => d.CREATED_DATE >= dateStr && d.IS_RECEIVED != "Y");
                // Rows exist, but every one is already received or older than a day, so the pallet
                // is reported as already received.
                if ( list == null || !list.Any())
                {
                    throw new BusinessException(C.R("当前托盘已收货完成"));
                }

                if (list != null && list.Any())
                {
                    var info = list.FirstOrDefault();
                    _skuPackService.Init(info.PACK_ID);
                    //一托盘几箱
                    var onepack = _skuPackService.GetPack("4").PACK_QTY;
                    var PACK_SPEC = onepack.GetValueOrDefault();

                    var receipt = _serviceReceipt.Get(info.RECEIPT_ID);

                    // Same receipt-and-SKU history as in the first branch; it feeds the current
                    // user's received total.
                    receipt_detail_history = _repo.GetByQuery<receipt_detail_history>(d => d.RECEIPT_ID == info.RECEIPT_ID && d.SKU_ID == info.SKU_ID);
                    var user = UserContext.GetLoginUser();
                    //本次操作已收货数量
                    var txReceviedQty = receipt_detail_history?.Where(d =>
                   d.SKU_ID == info.SKU_ID && d.CREATED_BY == user.UserID)?.Sum(d => d.RECEIVED_QTY);

                    //合计已收货数量
                    var sumReceviedQty = receipt.receipt_detail?.Where(d =>
                  d.SKU_ID == info.SKU_ID)?.Sum(d => d.RECEIVED_QTY);

                    //合计预期数量
                    var expectedQty = receipt.receipt_detail?.Where(d =>
                  d.SKU_ID == info.SKU_ID)?.Sum(d => d.EXPECTED_QTY);

                    var detailLpn = _repo.GetByQuery<receipt_detail_lpn>(d => d.RECEIPT_ID == info.RECEIPT_ID && d.SKU_ID == info.SKU_ID);//lpn

                    var lotatt = GetlotCodeByLot(info.SKU_ID);

                    // Same QTY rule as the first branch, with PACK_SPEC as the cap; LOC is left
                    // empty, ONEPACK is 2, and PALLETIZEDQTY sums the receipt's LPN rows for this
                    // SKU.
                    var data = new { SKU_ID = info.SKU_ID, SKU_NAME = info.SKU_NAME, LPN = LPN, QTY = expectedQty - sumReceviedQty > PACK_SPEC ? PACK_SPEC : expectedQty - sumReceviedQty, BOCODE = receipt.receipt_transport?.TRAILER_NUMBER, YDDH = receipt.EXTERNAL_RECEIPT_ID2, TM = info.LOT_ATTR03, PLGCLX = lotatt?.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR04)?.CODE_NAME, FHLX = lotatt?.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR05)?.CODE_NAME, SCRQ = info.PRODUCE_DATE != null ? info.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") : "", SHENGCHANPH = info.LOT_ATTR02, RECEVIEDQTY = sumReceviedQty, ONECTSHUL = txReceviedQty, PACK_SPEC = PACK_SPEC, LOC = "", ONEPACK = 2, EXPECTEDQTY= expectedQty, PALLETIZEDQTY=detailLpn?.Sum(d=>d.PALLETIZED_QTY) };
                    return data;

                }

            }
            // Last fallback: receipt detail rows for the LPN with RECEIPT_STATUS_SC equal to 10;
            // no date window applies here.
            var infoNocarLpns = this.GetReceiptDetailByLpn(LPN).Where(a => a.RECEIPT_STATUS_SC == 10).ToList();
            if (infoNocarLpns != null && infoNocarLpns.Any())
            {
                var info = infoNocarLpns.FirstOrDefault();
                _skuPackService.Init(info.PACK_ID);

                var onepack = _skuPackService.GetPack("4").PACK_QTY;

                var PACK_SPEC = onepack.GetValueOrDefault();

                var receipt = _serviceReceipt.Get(info.RECEIPT_ID);

                var user = UserContext.GetLoginUser();

                        //合计已收货数量
                        var sumReceviedQty = receipt?.receipt_detail?.Where(d =>
                      d.SKU_ID == info.SKU_ID)?.Sum(d => d.RECEIVED_QTY);

                        //合计预期数量
                        var expectedQty = receipt?.receipt_detail?.Where(d =>
                      d.SKU_ID == info.SKU_ID)?.Sum(d => d.EXPECTED_QTY);

                        //本次操作已收货数量
                        var txReceviedQty = receipt?.receipt_detail?.Where(d =>
                      d.SKU_ID == info.SKU_ID)?.Sum(d => d.RECEIVED_QTY);

                        var lotatt = GetlotCodeByLot(info.SKU_ID);

                        // ONECTSHUL receives the SKU's receipt-wide received total, the same value
                        // as RECEVIEDQTY, since no history or user filter applies here;
                        // PALLETIZEDQTY is fixed at 0 and ONEPACK is 3.
                        var data = new { SKU_ID = info.SKU_ID, SKU_NAME = info.SKU_NAME, LPN = LPN, QTY= expectedQty - sumReceviedQty > PACK_SPEC ? PACK_SPEC : expectedQty - sumReceviedQty,
                            BOCODE = receipt.receipt_transport?.TRAILER_NUMBER, YDDH = receipt.EXTERNAL_RECEIPT_ID2, TM = info.LOT_ATTR03,
                            PLGCLX = lotatt != null ? lotatt.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR04)?.CODE_NAME : null, FHLX = lotatt != null ? lotatt.FirstOrDefault(x => x.CODE_ID == info.LOT_ATTR05)?.CODE_NAME : null, SCRQ = info.PRODUCE_DATE != null ? info.PRODUCE_DATE.Value.ToString("yyyy-MM-dd") : "", SHENGCHANPH = info.LOT_ATTR02, RECEVIEDQTY = sumReceviedQty,
                            ONECTSHUL = txReceviedQty, PACK_SPEC = PACK_SPEC, LOC = "", ONEPACK = 3, EXPECTEDQTY= expectedQty, PALLETIZEDQTY= 0 };
                        return data;
                    
                }
            
            // Reached when all three lookups find nothing usable, for example when history exists
            // but inventory no longer matches and no LPN or status-10 detail rows exist.
            throw new BusinessException(C.R("扫描托盘有误"));
        }

        /// <summary>
        /// Returns put-away detail rows for the given LPN whose PT_STATUS_SC is 10, with no date
        /// limit; the lookup method above does not call it.
        /// </summary>
        public List<putaway_detail> GetputwaydetailByLpn(string lpn)
        {
            var putaway_detail = _repo.GetByQuery<putaway_detail>(p => p.LPN_ID == lpn && p.PT_STATUS_SC == 10);
            return putaway_detail;
        }
    }
}
