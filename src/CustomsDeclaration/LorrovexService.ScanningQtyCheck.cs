/*
 * Validates a scan of a serial number against a shipping order before packing or review, and
 * throws a BusinessException with a resource message at the first failed check. The public scan
 * check resolves the order's work order, its pick-list rows for the serial and the matching
 * packing plan rows. It then compares scanned quantities against picked or packed totals depending
 * on the tally flag. Two private helpers reject non-positive scan quantities and serials already
 * recorded on the work order.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonEx.Utils;
using Quantum.FrameWorkCore.CommonEx.Utils.InfoOperation;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.RepositoryFilter.EFCore20;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure;
using SCM.Contract.ConvertValue.Midware;
using SCM.Contract.ConvertValue.Midware.IService;
using SCM.Contract.WMS7.Dtos;
using SCM.Contract.WMS7.Dtos.CustomsDeclaration;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Contract.Dtos;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.ProfileExtension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 扫描核货
        /// </summary>
        /// <param name="IsTally">是否理货</param>
        public void ScanningCheck09CodeQty(string SerialNo, string OrderId, List<ScanningSerialNoDTO> ScanningSerialNoDTOs, string IsTally)
        {
            // The shipping order must already have a tally work order, because its WORK_ORDER_ID
            // keys every packing lookup below.
            tally_work_order entity = _repo.Get<tally_work_order>(q => q.SHIPPING_ORDER_ID == OrderId, true);
            if (entity == null)
            {
                throw new BusinessException(C.R("CR-IN00006"));
            }
            string workOrderId = entity.WORK_ORDER_ID;


            // Pick-list rows whose LOT_ATTR06 equals the scanned serial decide which SKUs the
            // serial covers.
            List<v_shipping_pick_list> ordlist = _repo.GetByQuery<v_shipping_pick_list>(x => x.SHIPPING_ORDER_ID == OrderId && x.LOT_ATTR06 == SerialNo, true, true);
            if (ordlist == null || !ordlist.Any())
            {
                throw new BusinessException(string.Format(C.R("CR-BD01017"), SerialNo));
            }

            var skuids = ordlist.Select(x => x.SKU_ID).ToList();
            // Scanned rows for SKUs outside the serial's pick list are dropped here, so they are
            // excluded from the plan lookup.
            var packingSerialNoList = ScanningSerialNoDTOs.Where(x => skuids.Contains(x.SKU_ID));

            List<string> guids = packingSerialNoList.Select(x => x.GUID).ToList();

            List<tally_packing_plan_detail> plans = _repo.GetByIDs<tally_packing_plan_detail>(x => x.GUID, guids, true);
            // Each SKU on the pick list needs a scanned row whose GUID resolves to a packing plan
            // detail, otherwise the serial is rejected.
            foreach (var item in ordlist.GroupBy(g => g.SKU_ID))
            {
                var curScanning = packingSerialNoList.FirstOrDefault(x => x.SKU_ID == item.Key);
                var plan = plans.FirstOrDefault(x => x.GUID == curScanning.GUID);
                if (plan == null)
                {
                    throw new BusinessException(string.Format(C.R("CR-BD01017"), SerialNo));
                }
            }


            // The scan total covers every scanned row, including those filtered out above.
            decimal scanningQty = ScanningSerialNoDTOs.Sum(s => s.SCANNING_QTY);
            var woDetails = _repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId && x.NINE_CODE == SerialNo && skuids.Contains(x.SKU_ID), true, true);

            // "Y" is tally (packing) mode; any other value is treated as review of already packed
            // quantities.
            if (IsTally == "Y")
            {
                var skuCaseIDs = plans.Where(w => !string.IsNullOrWhiteSpace(w.CHILD_CASE_ID)).Select(s => s.CHILD_CASE_ID).Distinct().ToList();
                if (ScanningSerialNoDTOs.Any())
                {
                    // Scanned rows may reference at most one distinct child case taken from the
                    // plans.
                    if (ScanningSerialNoDTOs.Where(w => skuCaseIDs.Contains(w.CASE_ID)).Select(s => s.CASE_ID).Distinct().Count() > 1)
                    {
                        throw new BusinessException(C.R("CR-IN00233"));
                    }
                }
                // First() throws if no rows were scanned; the first row's case stands for the
                // whole scan.
                string CaseId = ScanningSerialNoDTOs.First().CASE_ID;
                // A child case that already holds packed rows under a different serial cannot take
                // this one.
                if (_repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId &&
                        !string.IsNullOrWhiteSpace(x.CHILD_CASE_ID) && x.CHILD_CASE_ID == CaseId &&
                        !string.IsNullOrWhiteSpace(x.NINE_CODE), true, true).Where(w => w.NINE_CODE != SerialNo).Any())
                {
                    throw new BusinessException(C.R("CR-IN00232"));
                }

                var pickQty = ordlist.Sum(s => s.ALLOCATED_QTY + s.PICKED_QTY + s.SHIPPED_QTY);
                decimal? packingQty = woDetails.Sum(s => s.PACKING_QTY);
                // Rejects the scan when the already packed quantity has reached the allocated plus
                // picked plus shipped total.
                if (pickQty <= packingQty)
                {
                    throw new BusinessException(string.Format(C.R("CR-IN00234"), SerialNo));
                }

                var pickSumQty = ordlist.Sum(s => s.ALLOCATED_QTY + s.PICKED_QTY + s.SHIPPED_QTY);
                packingQty = woDetails.Sum(s => s.PACKING_QTY) + scanningQty;
                // For example, picked 10 and packed 8 allows a scan of 2, giving 10, but a scan of
                // 3 gives 11 and is rejected.
                if (pickSumQty < packingQty)
                {
                    throw new BusinessException(string.Format(C.R("CR-IN00234"), SerialNo));
                }
            }
            else
            {
                // Quantity still open for review is packed minus reviewed, summed over this
                // serial's packed rows; zero means nothing is left to review.
                decimal? packingQty = woDetails.Sum(s => s.PACKING_QTY - s.REVIEW_QTY);
                if (packingQty == 0)
                {
                    throw new BusinessException(string.Format(C.R("CR-IN00424"), SerialNo));
                }

                packingQty = woDetails.Sum(s => s.PACKING_QTY - s.REVIEW_QTY);
                decimal quantity = scanningQty;
                // For example, packed 10 and reviewed 7 leaves 3, so a scan of 4 is rejected.
                if (packingQty < quantity)
                {
                    throw new BusinessException(string.Format(C.R("CR-IN00424"), SerialNo));
                }

                var caseIds = ScanningSerialNoDTOs.Select(s => s.CASE_ID).Distinct().ToList();
                // The first scanned row's flag decides whether the scanned cases must match an
                // existing row's CASE_ID ("N") or its CHILD_CASE_ID ("Y").
                if (ScanningSerialNoDTOs.First().IS_CHILD_CASE_ID == "N")
                {
                    if (!woDetails.Any(a => caseIds.Contains(a.CASE_ID)))
                    {
                        throw new BusinessException(string.Format(C.R("CR-IN00233"), SerialNo));
                    }
                }

                if (ScanningSerialNoDTOs.First().IS_CHILD_CASE_ID == "Y")
                {
                    if (!woDetails.Any(a => caseIds.Contains(a.CHILD_CASE_ID)))
                    {
                        throw new BusinessException(string.Format(C.R("CR-IN00233"), SerialNo));
                    }
                }
            }
        }

        private void CheckScanningQty(List<TallyPackingConfirmDTO> ScanningInfos)
        {
            // Only the first row with a zero or negative quantity is reported, by its SKU.
            var scanningQtyA0 = ScanningInfos.FirstOrDefault(x => x.SCANNING_QTY <= 0);
            if (scanningQtyA0 != null)
            {
                throw new BusinessException(string.Format(C.R("CR-IN00195"), scanningQtyA0.SKU_ID));
            }
        }

        private void CheckSerialNoDiff(string workOrderId, List<string> SerialNos, bool isTally)
        {
            // An empty serial list matches no rows, so nothing is thrown.
            List<tally_packing_actual_detail> workOrderDetails = _repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == workOrderId && SerialNos.Contains(x.SERIAL_NO), true, true);
            if (workOrderDetails.Any())
            {
                // In tally mode any serial already recorded on the work order is a duplicate.
                if (isTally)
                {
                    throw new BusinessException(C.R("CR-IN00180"));
                }

                if (!isTally)
                {
                    // In review mode a serial is rejected only when one of its rows is fully
                    // reviewed, with REVIEW_QTY reaching PACKING_QTY.
                    if (workOrderDetails.Any(a => a.REVIEW_QTY >= a.PACKING_QTY))
                    {
                        throw new BusinessException(C.R("CR-IN00181"));

                    }
                }
            }
        }
    }
}
