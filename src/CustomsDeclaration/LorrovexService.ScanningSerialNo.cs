/*
 * Validates one scan against an outbound order's tally work order and returns the rows the caller
 * records for it. All rows are anonymous objects with the same fields. The scan is tried three
 * ways in order: as a tallied child case ID, as serial numbers in this order's shipping serial
 * history, and finally as a LOT_ATTR06 value in the order's pick list. Rules depend on IsTally:
 * "Y" checks packing against the plan, and any other value checks it against prior packing and
 * review. Any failed check throws BusinessException with a message key instead of returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 扫描商品检查及参数生成
        /// </summary>
        /// <param name="SerialNo">扫描内容</param>
        /// <param name="OrderId">出库单号</param>
        /// <returns></returns>
        public List<object> ScanningSerialNo(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs,string IsTally)
        {
            // Default quantity: used for NINE_CODE rows, and for serial rows whose history
            // PACK_QTY is null or not positive.
            int Qty = 1;
            //出库计划验证及工单编号取得
            var tallyworkorder = _repo.Get<tally_work_order>(q => q.SHIPPING_ORDER_ID == OrderId, true);
            // Every path needs the work order ID, so an order with no tally work order is rejected
            // before the scan is parsed.
            if (tallyworkorder == null)
            {
                throw new BusinessException(C.R("lorrovex_003"));//"出库计划不存在，请重新确认！");
            }
            var workOrderId = tallyworkorder.WORK_ORDER_ID;
            List<object> result = new List<object>();
            //尝试取得子箱信息
            var childcase = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.CASE_ID == SerialNo && x.SHIPPING_ORDER_ID == OrderId && x.IS_CHILD_CASE_ID.Equals("Y"), true).FirstOrDefault();
            // The raw scan is tried as a child case of this order first; a match ends the method
            // with a single CHILD_CASE row.
            if (childcase != null)
            {
                // Only a child case whose WORK_STATUS equals TallyWorkStatus.Tally is accepted.
                if (!childcase.WORK_STATUS.Equals(TallyWorkStatus.Tally))
                {
                    throw new BusinessException(C.R("lorrovex_002"));//"子箱号未理货不能抽检！");
                }
                result.Add(new { NINE_CODE = SerialNo, SKU_ID = SerialNo, Qty = 1, Type = "CHILD_CASE", CaseID = SerialNo, GUID = childcase.GUID, SubCaseID = "", BatchSN = "", IsTally = "" });
                return result;
            }
            //实际发货记录
            List<string> SerialNos = SerialNo.Split(new string[] { " ", ",", "，", "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var shippingserialdetailhistorys = this._repo.GetByQuery<shipping_serial_detail_history>(x => SerialNos.Contains(x.SERIAL_NO) && x.SHIPPING_ORDER_ID == OrderId, true, true);
            if (shippingserialdetailhistorys != null && shippingserialdetailhistorys.Any())
            {
                var firsthistory = shippingserialdetailhistorys.FirstOrDefault();
                // Owner and SKU come from the first history row, and SerialNos is replaced by the
                // serial list GetSerialByBarcode resolves from the raw scan text.
                var serialcodeinfos = _unity.Resolve<BaseInfoService>().GetSerialByBarcode(firsthistory.OWNER_ID, firsthistory.SKU_ID, SerialNo);
                SerialNos = serialcodeinfos.SERIAL_NO_LIST;
                // The resolved serials must match the history rows one for one, e.g. three history
                // rows but two resolved serials is rejected.
                if (!SerialNos.Any() || shippingserialdetailhistorys.Count != SerialNos.Count)
                {
                    throw new BusinessException(C.R("lorrovex_004"));//"未找到此序列号对应的出库计划记录或序列号数量不对应，请重新确认！");
                }
                var serialList = _repo.GetByQuery<inv_serial>(x => SerialNos.Contains(x.SERIAL_NO), true, true);
                // Every resolved serial must exist in inv_serial.
                if (serialList.Count != SerialNos.Count)
                {
                    throw new BusinessException(C.R("lorrovex_005"));//实际发货记录的序列号在库存中不存在！");
                }
                // If any serial has Removal status the scan is rejected, and the message lists
                // every serial in serialList, not only the removed ones.
                if (serialList.Any(c => c.SERIAL_STATUS == (int)SerialStatus.Removal))
                {
                    var SERIALNOs = string.Join(',', serialList.Select(c => c.SERIAL_NO).ToList());
                    throw new BusinessException(string.Format(C.R("lorrovex_006"), SERIALNOs));
                }
                if (IsTally == "Y")
                {
                    this.CheckSerialNoDiff(workOrderId ,SerialNos, true);
                }
                else
                {
                    var serialSkuIds = ScanningSerialNoDTOs.Select(s => s.SKU_ID).Distinct().ToList();
                    // Outside tally mode, each serial must already have a packing record in this
                    // work order under a SKU in the scanned case list, counted one record per
                    // serial.
                    if (this._repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId && SerialNos.Contains(x.SERIAL_NO) && serialSkuIds.Contains(x.SKU_ID), true, true).Count != SerialNos.Count)
                    {
                        throw new BusinessException(string.Format(C.R("lorrovex_003"), string.Join(",", SerialNos.ToArray())));
                    }
                    this.CheckSerialNoDiff(workOrderId, SerialNos, false);
                }
                foreach (shipping_serial_detail_history shippingserialdetailhistory in shippingserialdetailhistorys)
                {
                    if (shippingserialdetailhistory.SHIPPING_ORDER_ID != OrderId)
                    {
                        throw new BusinessException(string.Format(C.R("lorrovex_010"), shippingserialdetailhistory.SERIAL_NO,OrderId));
                    }
                    // The first case row with the history row's SKU supplies the plan-detail GUID;
                    // a SKU not in the case list is rejected.
                    var tallycaseinfo = ScanningSerialNoDTOs.FirstOrDefault(x => x.SKU_ID == shippingserialdetailhistory.SKU_ID);
                    if (tallycaseinfo == null)
                    {
                        throw new BusinessException(string.Format(C.R("lorrovex_008"), shippingserialdetailhistory.SERIAL_NO));
                    }                                       
                    var tallydetails = this._repo.GetByID<tally_packing_plan_detail>(tallycaseinfo.GUID);
                    // Example: PACK_QTY 6 gives Qty 6; PACK_QTY null or 0 gives 1.
                    decimal? qty = (shippingserialdetailhistory.PACK_QTY != null && shippingserialdetailhistory.PACK_QTY > 0) ? shippingserialdetailhistory.PACK_QTY : Qty;
                    result.Add(new { NINE_CODE = shippingserialdetailhistory.SERIAL_NO, SKU_ID = shippingserialdetailhistory.SKU_ID, Qty = qty, Type = "SERIAL_NO", CaseID = tallydetails.CASE_ID, GUID = tallydetails.GUID, SubCaseID = tallydetails.CHILD_CASE_ID, BatchSN = shippingserialdetailhistory.LOT_ATTR06,IsTally="Y"});
                }
                return result;
            }
            // No history matched, so the raw scan is matched against LOT_ATTR06 on this order's
            // pick list.
            var shippinglist = _repo.GetQueryableByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == OrderId && x.LOT_ATTR06 == SerialNo, true);
            if (shippinglist == null || !shippinglist.Any())
            {
                throw new BusinessException(string.Format(C.R("lorrovex_009"), SerialNo));
            }
            var skuids = shippinglist.Select(x => x.SKU_ID).ToList();
            var OWNERID = shippinglist.First().OWNER_ID;
            // SKU rules are loaded into the owner cache here because GetSkuRule reads them in the
            // loop below.
            this._cacheOwnerInfo.AddSkuRules(OWNERID, skuids.ToArray());

            var caseDTOsku = ScanningSerialNoDTOs.Where(x => skuids.Contains(x.SKU_ID));
            var planids = caseDTOsku.Select(x => x.GUID).ToList();
            // Plan details are loaded only for case rows whose SKU appears in the matched pick
            // list rows.
            var tallydetailPlans = this._repo.GetByIDs<tally_packing_plan_detail>(x => x.GUID, planids, true);

            // Existing packing records for these SKUs whose NINE_CODE is one of the scanned
            // tokens; tally mode compares them with the plan and the other mode with review
            // counts.
            var tallydetail = this._repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId && SerialNos.Contains(x.NINE_CODE) && skuids.Contains(x.SKU_ID), true, true);

            if (IsTally == "Y")
            {
                var skuCaseIDs = tallydetailPlans.Where(w => !String.IsNullOrWhiteSpace(w.CHILD_CASE_ID)).Select(s => s.CHILD_CASE_ID).Distinct().ToList();
                if (ScanningSerialNoDTOs.Any())
                {
                    // The case rows must not span more than one distinct case among the plans'
                    // child case IDs.
                    if (ScanningSerialNoDTOs.Where(w => skuCaseIDs.Contains(w.CASE_ID)).Select(s => s.CASE_ID).Distinct().Count() > 1)
                    {
                        throw new BusinessException(C.R("lorrovex_007"));
                    }
                }

                var CaseId = ScanningSerialNoDTOs.First().CASE_ID;
                // The first case row's CASE_ID is treated as a child case; if it already holds a
                // packed NINE_CODE that is not among the scanned tokens, the scan is rejected.
                if (this._repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId && !string.IsNullOrWhiteSpace(x.CHILD_CASE_ID) && x.CHILD_CASE_ID == CaseId && !string.IsNullOrWhiteSpace(x.NINE_CODE), true, true).Where(w => !SerialNos.Contains(w.NINE_CODE)).Any())
                {
                    throw new BusinessException(C.R("lorrovex_007"));
                }

                // Planned quantity is allocated plus picked plus shipped; e.g. plan 10 with 10
                // already packed leaves no room, so the scan is rejected.
                decimal plan_qty = shippinglist.Sum(s => s.ALLOCATED_QTY + s.PICKED_QTY + s.SHIPPED_QTY);
                var actual_qtys = tallydetail.Sum(s => s.PACKING_QTY);
                if (plan_qty <= actual_qtys)
                {
                    throw new BusinessException(string.Format(C.R("lorrovex_008"), SerialNo));
                }
            }
            else
            {
                // Quantity still open for review is packed minus reviewed; a total of 0 means
                // nothing is left to review for this scan.
                decimal? actual_qtys = tallydetail.Sum(s => s.PACKING_QTY - s.REVIEW_QTY);
                if (actual_qtys == 0)
                {
                    throw new BusinessException(string.Format(C.R("lorrovex_012"), SerialNo));
                }
                var caseIds = ScanningSerialNoDTOs.Select(s => s.CASE_ID).Distinct().ToList();
                // The first case row's IS_CHILD_CASE_ID decides whether packing records are
                // matched on CASE_ID or CHILD_CASE_ID; at least one must match a scanned case.
                if (ScanningSerialNoDTOs.First().IS_CHILD_CASE_ID == "N" && !tallydetail.Any(a => caseIds.Contains(a.CASE_ID)))
                {
                    throw new BusinessException(string.Format(C.R("lorrovex_011"), SerialNo));
                }
                if (ScanningSerialNoDTOs.First().IS_CHILD_CASE_ID == "Y" && !tallydetail.Any(a => caseIds.Contains(a.CHILD_CASE_ID)))
                {
                    throw new BusinessException(string.Format(C.R("lorrovex_011"), SerialNo));
                }
            }
            // Tracks SKUs already emitted, so several pick list rows for one SKU give only one
            // result row.
            List<String> OKSku = new List<String>();
            foreach (var item in shippinglist)//SKU
            {
                if (OKSku.Contains(item.SKU_ID))
                {
                    continue;
                }
                var caseDTO = ScanningSerialNoDTOs.FirstOrDefault(x => x.SKU_ID == item.SKU_ID);

                var skurule = _cacheOwnerInfo.GetSkuRule(OWNERID, item.SKU_ID);

                // The case row's GUID must be among the plan details loaded above, otherwise the
                // scan is rejected.
                var tallycaseinfo = tallydetailPlans.FirstOrDefault(x => x.GUID == caseDTO.GUID);
                if (tallycaseinfo == null)
                {
                    throw new BusinessException(string.Format(C.R("lorrovex_003"), SerialNo));
                }

                // Here IsTally holds the SKU rule's IS_SERIAL value, or null when no rule is
                // cached, not the incoming flag.
                result.Add(new { NINE_CODE = SerialNo, SKU_ID = item.SKU_ID, Qty = Qty, Type = "NINE_CODE", CaseID = tallycaseinfo.CASE_ID, GUID = tallycaseinfo.GUID, SubCaseID = tallycaseinfo.CHILD_CASE_ID, BatchSN = "",IsTally=skurule?.IS_SERIAL });
                OKSku.Add(item.SKU_ID);
            }
            return result;
            
        }
    }
}
