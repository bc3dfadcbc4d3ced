/*
 * Pre-checks an ASN receipt upload for receive type "lpn", "case" or "lpn_case" before goods are
 * received against it. Init must be called first: it stores the LPN, case and SKU filters and the
 * cached receipt data, works out whether equipment rows or serial rows are present, and collects
 * serial numbers. CustomerExecute then runs the checks in a fixed order, and each check throws
 * BusinessException on the first problem it finds. The detail and equipment filters write their
 * narrowed lists back into the shared cache, and the later quantity checks read them from there.
 * Exceute does nothing.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ICore;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DataContract;
using SCM.Contract.WMS7.DataContract.Context;
using SCM.Contract.WMS7.IService.ComponentService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class ASNReceivingPreProcess : ICommandProcessor
    {
        /// <summary>
        /// Shared cache of receipt details, equipment rows, serial rows and SKU rules; the checks
        /// read from it, and the two filter steps write their narrowed lists back into it with
        /// SetData.
        /// </summary>
        private CacheReceiptRelatedDataExtension cacheRelatedData;

        private string receiveType;

        /// <summary>
        /// True when at least one equipment row belongs to the requested cases (any row counts when
        /// no case ids were given); the equipment steps return at once when it is false.
        /// </summary>
        private bool hasEquipment;

        /// <summary>
        /// True when the cache holds any serial row at all, whatever its LPN or case.
        /// </summary>
        private bool hasSerial;

        private List<string> skuIdList;
        private string lpnId;
        private List<string> caseIds;

        /// <summary>
        /// Accepted values for receiveType; CheckReceiveTypeValidate rejects any other value,
        /// including null.
        /// </summary>
        List<string> receiveTypes = new List<string>() { "lpn", "case", "lpn_case"};

        /// <summary>
        /// Must run before CustomerExecute. caseIds and skuIds must not be null, because the
        /// filters call Any and Contains on them; an empty caseIds list means every case.
        /// </summary>
        public void Init(string _receiveType, List<string> skuIds, string _lpnId, List<string> _caseIds, CacheReceiptRelatedDataExtension _cacheRelatedData)
        {
            this.receiveType = _receiveType;
            this.skuIdList = skuIds;
            this.lpnId = _lpnId;
            this.caseIds = _caseIds;
            this.cacheRelatedData = _cacheRelatedData;

            hasEquipment = !this.cacheRelatedData.GetEquipmentDetails()
                .Where(w => !this.caseIds.Any() || this.caseIds.Contains(w.EQUIPMENT_UDF3))
                .ToList()
                .IsEmpty();
            hasSerial = !this.cacheRelatedData.GetSerialDetails().IsEmpty();

            // SetSerialNos runs here, before CheckExistCanReceiveDetail narrows the details, so
            // its line ids come from the full cached detail list.
            SetSerialNos();
        }
        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {

        }
        /// <summary>
        /// Order matters: details and equipment are narrowed before the quantity checks read them,
        /// and TOTAL_PACKAGE is filled before CheckEquipmentReceiveQty sums it.
        /// CheckEquipementReceiveQtyValiade runs after the calculation, so an unparsable quantity
        /// is first stored as 0 and only then rejected.
        /// </summary>
        public void CustomerExecute()
        {
            CheckReceiveTypeValidate();
            CheckExistCanReceiveDetail();
            CheckReceiveValidate();
            CalculateEquipmentReceiveQty();
            CheckEquipementReceiveQtyValiade();
            CheckSerialSku();
            CheckEquipmentReceiveQty();
            CheckSerialReceiveQty();
        }

        /// <summary>
        /// 收货类型
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckReceiveTypeValidate()
        {
            if (!receiveTypes.Contains(receiveType))
            {
                throw new BusinessException(C.R(""));
            }
        }

        /// <summary>
        /// 校验收货通知单以及上传数据是否匹配
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckReceiveValidate()
        {
            // An upload may carry equipment rows or serial rows but not both; equipment counts
            // only when it matches the requested cases, whereas any serial row counts.
            if (hasEquipment
                && !this.cacheRelatedData.GetSerialDetails().IsEmpty())
            {
                throw new BusinessException(C.R(""));
            }
        }

        /// <summary>
        /// 校验收货通知单是否有可用单据
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckExistCanReceiveDetail()
        {
            // Narrows the receipt details by LPN, then by case, then by SKU, and stores the
            // survivors with SetData for the later checks. Lines whose LPN or case is "N/A" or
            // empty act as wildcards.
            var query = this.cacheRelatedData.GetDetails().AsQueryable();
            // lpn类型不用判断
            if (receiveType != "lpn")
            {
                // 检查lpn是否存在
                if (!lpnId.CheckIsNull())
                {
                    // The LPN filter applies only if some line matches it; if none does, all lines
                    // are kept instead of failing here.
                    if (query.Any(c => c.LPN_ID == lpnId || c.LPN_ID == "N/A" || string.IsNullOrEmpty(c.LPN_ID)))
                    {
                        query = query.Where(c => c.LPN_ID == lpnId || c.LPN_ID == "N/A" || string.IsNullOrEmpty(c.LPN_ID));
                    }
                }
                //// 检查箱明细是否存在
                if (query.Any())
                {
                    // With no case ids every line passes; otherwise a line passes on a listed case
                    // or on a wildcard case.
                    query = query.Where(c => !this.caseIds.Any() || this.caseIds.Contains(c.CASE_ID) || c.CASE_ID == "N/A" || string.IsNullOrEmpty(c.CASE_ID));
                    if (!query.Any())
                    {
                        throw new BusinessException(string.Format("{0},{1}:{2},{3}:{4},{5}", C.R("RECEIPT_DETAIL"), C.R("LPN_ID"), this.lpnId, C.R("CASE_ID"), string.Join(",", this.caseIds.ToArray()), C.R("不匹配")));
                    }
                    // 检查明细中是否存在箱
                    if (!this.lpnId.CheckIsNull())
                    {
                        // Reports requested cases that no line under exactly this LPN carries.
                        // Example: with lpnId "L1", caseIds ["C1","C2"] and L1 lines only in case
                        // C1, C2 is listed in the error. The check is skipped when no line has
                        // exactly this LPN.
                        if (query.Any(a => a.LPN_ID == this.lpnId)
                            && this.caseIds.Any()
                            && this.caseIds.Where(w => !query.Where(a => a.LPN_ID == this.lpnId && this.caseIds.Contains(a.CASE_ID)).Select(s => s.CASE_ID).Distinct().Contains(w)).Any()
                            )
                        {
                            throw new BusinessException(string.Format("{0},{1}:{2},{3}:{4},{5}",
                                    C.R("RECEIPT_DETAIL"),
                                    C.R("LPN_ID"),
                                    this.lpnId,
                                    C.R("CASE_ID"),
                                    string.Join(",", this.caseIds.Where(w => !query.Where(a => a.LPN_ID == this.lpnId && this.caseIds.Contains(a.CASE_ID)).Select(s => s.CASE_ID).Distinct().Contains(w)).ToArray()),
                                    C.R("不匹配")));
                        }
                    }
                }
            }
            else
            {
                // For "lpn" receiving the LPN filter always applies, and cases are not checked.
                query = query.Where(c => c.LPN_ID == lpnId || c.LPN_ID == "N/A" || string.IsNullOrEmpty(c.LPN_ID));
            }
            // 检查sku是否存在
            query = query.Where(c => this.skuIdList.Contains(c.SKU_ID));
            var detailList = query.ToList();

            // Empty means no line survived the LPN, case and SKU filters together.
            if (!detailList.Any())
            {
                throw new BusinessException(C.R(""));
            }
            this.cacheRelatedData.SetData(details: detailList);
        }

        /// <summary>
        /// 校验设备数据
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckEquipementReceiveQtyValiade()
        {
            if (!hasEquipment)
            {
                return;
            }
            // Checks every cached equipment row; the quantity text in EQUIPMENT_UDF4 must be
            // non-empty and parse as a decimal, and the message carries the row's EQUIPMENT_UDF3.
            foreach (var item in this.cacheRelatedData.GetEquipmentDetails())
            {
                var caseNo = item.EQUIPMENT_UDF3;
                if (string.IsNullOrEmpty(item.EQUIPMENT_UDF4))
                {
                    throw new BusinessException(string.Format(C.R(""), caseNo));
                }
                var result = decimal.TryParse(item.EQUIPMENT_UDF4, out decimal value);
                if (!result)
                {
                    throw new BusinessException(string.Format(C.R(""), caseNo));
                }
            }
        }

        /// <summary>
        /// 如果有设备信息，则处理设备表内的收货数量
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CalculateEquipmentReceiveQty()
        {
            if (!hasEquipment)
            {
                return;
            }
            // Mirrors the detail filter on equipment rows, with EQUIPMENT_UDF7 as the LPN and
            // EQUIPMENT_UDF3 as the case; here only a blank LPN is a wildcard, and there is no
            // wildcard case.
            var equips = this.cacheRelatedData.GetEquipmentDetails().AsQueryable();
            if (receiveType != "lpn")
            {
                // 检查lpn是否存在
                if (!lpnId.CheckIsNull())
                {
                    if (equips.Any(a => a.EQUIPMENT_UDF7 == lpnId || string.IsNullOrWhiteSpace(a.EQUIPMENT_UDF7)))
                    {
                        equips = equips.Where(w => w.EQUIPMENT_UDF7 == lpnId || string.IsNullOrWhiteSpace(w.EQUIPMENT_UDF7));
                    }
                }
                // 检查箱明细是否存在
                if (equips.Any())
                {
                    equips = equips.Where(w => !this.caseIds.Any() || this.caseIds.Contains(w.EQUIPMENT_UDF3));
                    if (!equips.Any())
                    {
                        throw new BusinessException(string.Format("{0},{1}:{2},{3}:{4},{5}", C.R("EQUIPMENT_DETAIL"), C.R("LPN_ID"), this.lpnId, C.R("CASE_ID"), string.Join(",", this.caseIds.ToArray()), C.R("不匹配")));
                    }
                    // 检查明细中是否存在箱
                    if (!this.lpnId.CheckIsNull())
                    {
                        // Unlike the detail check, the missing-case test looks at the cases of all
                        // remaining equipment rows, not only those under this LPN.
                        if (equips.Any(a => a.EQUIPMENT_UDF7 == this.lpnId)
                            && this.caseIds.Any()
                            && this.caseIds.Where(w => !equips.Select(s => s.EQUIPMENT_UDF3).Distinct().Contains(w)).Any()
                            )
                        {
                            throw new BusinessException(string.Format("{0},{1}:{2},{3}:{4},{5}",
                                    C.R("EQUIPMENT_DETAIL"),
                                    C.R("LPN_ID"),
                                    this.lpnId,
                                    C.R("CASE_ID"),
                                    string.Join(",", this.caseIds.Where(w => !equips.Select(s => s.EQUIPMENT_UDF3).Distinct().Contains(w)).ToArray()),
                                    C.R("不匹配")));
                        }
                    }
                }

            }
            else
            {
                equips = equips.Where(w => w.EQUIPMENT_UDF7 == lpnId || string.IsNullOrWhiteSpace(w.EQUIPMENT_UDF7));
            }

            // 计算设备表中数量
            foreach (var item in equips)
            {
                // A failed parse leaves value at 0, so TOTAL_PACKAGE becomes 0 for that row.
                decimal.TryParse(item.EQUIPMENT_UDF4, out decimal value);
                item.TOTAL_PACKAGE = value;
            }

            this.cacheRelatedData.SetData(equips: equips.ToList());
        }
        /// <summary>
        /// 校验设备数量是否相当
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckEquipmentReceiveQty()
        {
            if (!hasEquipment)
            {
                return;
            }
            // Groups details by case and SKU; only groups whose SKU's first rule has IS_SERIAL "Y"
            // are checked, and rules are matched by SKU alone, ignoring owner.
            var detailGorup = this.cacheRelatedData.GetDetails().GroupBy(n => new { n.CASE_ID, n.SKU_ID });
            var details = this.cacheRelatedData.GetSkuRule();
            foreach (var detailItem in detailGorup)
            {
                // Equipment for a group is matched by SKU in EQUIPMENT_UDF1 and by case in
                // EQUIPMENT_UDF3; a group whose case is "N/A" or empty takes every equipment row
                // of that SKU.
                var equipmentList = this.cacheRelatedData.GetEquipmentDetails()
                    .Where(n => n.EQUIPMENT_UDF1 == detailItem.Key.SKU_ID && (n.EQUIPMENT_UDF3 == detailItem.Key.CASE_ID || detailItem.Key.CASE_ID == "N/A" || string.IsNullOrEmpty(detailItem.Key.CASE_ID))).ToList();
                if (details.FirstOrDefault(x => x.SKU_ID == detailItem.Key.SKU_ID)?.IS_SERIAL == "Y")
                {
                    if (equipmentList.IsEmpty())
                    {
                        throw new BusinessException(C.R("SKU_ID") + ":" + detailItem.Key.SKU_ID + "," + C.R("SERIAL_NO") + "," + C.R("IS_NOT_NULL"));
                    }

                    // EQUIPMENT_UDF8 is the value SetSerialNos collects as a serial number, so
                    // every matched row must have one.
                    if (equipmentList.Any(a => string.IsNullOrWhiteSpace(a.EQUIPMENT_UDF8)))
                    {
                        throw new BusinessException(C.R("CASE_ID") + ":" + equipmentList.Where(w => string.IsNullOrWhiteSpace(w.EQUIPMENT_UDF8)).First().EQUIPMENT_UDF3 + "," + C.R("SKU_ID") + ":" + detailItem.Key.SKU_ID + "," + C.R("SERIAL_NO") + "," + C.R("IS_NOT_NULL"));
                    }
                    // Rows without TOTAL_PACKAGE count as 0.
                    var equipSum = equipmentList.Sum(n =>
                    {
                        if (!n.TOTAL_PACKAGE.HasValue)
                        {
                            return 0;
                        }
                        return n.TOTAL_PACKAGE.Value;
                    });
                    // With a case, the equipment total must equal the outstanding quantity
                    // exactly. Example: lines in case C1 for SKU S expecting 10 with 4 received
                    // and 5 with 0 received leave 6 + 5 = 11, so the equipment must total 11.
                    // Without a case, the equipment total may be below the outstanding quantity
                    // but not above it.
                    if (!detailItem.Key.CASE_ID.CheckIsNull())
                    {
                        if (detailItem.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY) != equipSum)
                        {
                            throw new BusinessException(string.Format(C.R("设备表中的{0}行，{1}的差异数量不等于设备表数量"), detailItem.Key.CASE_ID, detailItem.Key.SKU_ID));
                        }
                    }
                    else
                    {
                        if (detailItem.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY) < equipSum)
                        {
                            throw new BusinessException(string.Format(C.R("设备表中的数量大于差异数量,{0}行,{1}"), equipmentList.First().EQUIPMENT_UDF3, detailItem.Key.SKU_ID));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 校验序列号与通知单是否匹配
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckSerialReceiveQty()
        {
            if (!hasSerial)
            {
                return;
            }
            var details = this.cacheRelatedData.GetSkuRule();
            // For each serial-controlled SKU, the number of serial rows linked to its line ids
            // must equal the summed EXPECTED_QTY; received quantity is ignored. Example: two lines
            // expecting 3 and 2 need exactly 5 serial rows.
            foreach (var group in this.cacheRelatedData.GetDetails().GroupBy(x => x.SKU_ID))
            {
                if (details.FirstOrDefault(x => x.SKU_ID == group.Key)?.IS_SERIAL == "Y")
                {
                    var lineIds = group.Select(x => x.LINE_ID).ToList();

                    var expectedQty = group.Sum(x => x.EXPECTED_QTY);

                    // Every serial row needs a RECEIPT_LINE_ID here, because Value on an empty
                    // nullable throws InvalidOperationException.
                    var serailQty = (decimal)this.cacheRelatedData.GetSerialDetails().Where(c => lineIds.Contains(c.RECEIPT_LINE_ID.Value)).Count();
                    if (expectedQty != serailQty)
                    {
                        throw new BusinessException(C.R("SKU_ID") + group.Key + C.R(""));
                    }
                }
            }
        }

        /// <summary>
        /// 校验序列号Sku
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckSerialSku()
        {
            // Applies only when the upload has neither equipment nor serial rows: then any
            // remaining detail whose owner and SKU have a serial rule "Y" is rejected, because it
            // would have no serial numbers.
            if (!hasEquipment && !hasSerial)
            {
                var details = this.cacheRelatedData.GetDetails();
                var skuRuleList = this.cacheRelatedData.GetSkuRule();

                foreach (var item in details)
                {
                    if (skuRuleList.Any(c => c.OWNER_ID== item.OWNER_ID && c.SKU_ID==item.SKU_ID && c.IS_SERIAL=="Y"))
                    {
                        throw new BusinessException(C.R("")??"");
                    }
                }
            }
        }

        /// <summary>
        /// 设置exceptionReceipt追加序列号
        /// </summary>
        public void SetSerialNos()
        {
            var serialNos = new List<string>();
            if (hasEquipment)
            {
                // Equipment serials come from every cached row with a non-empty EQUIPMENT_UDF8,
                // not only from rows for the requested cases.
                serialNos.AddRange(this.cacheRelatedData.GetEquipmentDetails().Where(c => !string.IsNullOrEmpty(c.EQUIPMENT_UDF8))
                  .Select(c=>c.EQUIPMENT_UDF8).ToList());
            }

            if (this.cacheRelatedData.GetSerialDetails()!=null&&this.cacheRelatedData.GetSerialDetails().Count>0)
            {
                // Serial rows count only when they are linked to a detail line; at Init time these
                // are all cached details, before any filtering.
                var lineIds = this.cacheRelatedData.GetDetails().Select(c => c.LINE_ID).ToList();

                serialNos.AddRange(this.cacheRelatedData.GetSerialDetails()
                    .Where(c => lineIds.Contains(c.RECEIPT_LINE_ID.Value)).Select(x => x.SERIAL_NO)
                    .ToList());
            }

            // SetSerialNo is called even when the list is empty.
            this.cacheRelatedData.SetSerialNo(serialNos);
        }
    }
}
