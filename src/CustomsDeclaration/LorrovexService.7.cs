/*
 * Checks barcodes against the barcode rule lines set up for an owner, checks locations, and
 * prepares receiving data: it turns pallet (equipment) rows into receipt detail history records,
 * finds what can be received for an LPN or a case, and runs LPN/case receiving under a lock.
 * CheckBarcodeRule loads the owner and its rule, then CheckBarcode tests each matching rule line
 * in turn, using CheckBarocdeType and CheckConstraint. BuildRdhFromDetailAndEquipment first fills
 * and checks pallet quantities (FullEquipment, then CheckReceivingQty), then hands each pallet's
 * share of a line to GenerateRDH. CheckByLpnMode and CheckByCaseMode both read open receipt lines
 * first and fall back to new equipment rows, then merge rows with the same key.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.ExceptionEx;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.ConditionOperate;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 申报物品检验检疫主要物征对应工具
    /// </summary>
    public partial class LorrovexService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, ILorrovexService
    {
        /// <summary>
        /// 校验条码规则
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="Ownerid"></param>
        /// <param name="businesstype">业务类型</param>
        /// <param name="Type"></param>
        public void CheckBarcodeRule(string barcode, string Ownerid, string businesstype, string Type)
        {
            // 获取用户配置的条码规则  
            var owner = _repo.GetByID<SCM.WMS7.Model.Models.owner>(Ownerid);

            // An owner that is not found stops the check with an error naming the owner id.
            if (owner == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000090)/*未维护[{0}]*/, Ownerid));
            }
            // An owner with no barcode rule id fails with the same message as a missing owner.
            if (string.IsNullOrEmpty(owner.BARCODE_RULE_ID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000090), Ownerid));
            }
            var barcoderule = _repo.GetByID<SCM.WMS7.Model.Models.barcode_rule>(owner.BARCODE_RULE_ID);
            // A rule id that does not resolve to a rule record ends the check without error, so
            // the barcode is accepted.
            if (barcoderule == null)
            {
                return;
            }
            // Only rule lines for the requested field (Type, e.g. "LPN") take part.
            var barcodedetail = barcoderule.barcode_rule_detail.Where(w => w.BARCODE_FIELD == Type).ToList();
            // A null or empty businesstype keeps the lines of every business type; otherwise only
            // lines of that business type remain.
            if (!string.IsNullOrEmpty(businesstype))
            {
                barcodedetail = barcodedetail.Where(w => w.BUSINESS_TYPE_SC == businesstype).ToList();
            }
            // With no matching rule lines there is nothing to check and the barcode passes.
            if (!barcodedetail.Any())
            {
                return;
            }

            // The rule lines are alternatives: the barcode passes when at least one line returns
            // IS_OK "Y". Example: line A needs fixed length 10 and line B minimum length 12; a
            // 10-character barcode fails B but passes A, so no error is thrown.
            if (CheckBarcode(barcoderule.BARCODE_RULE_ID, barcodedetail, barcode).FirstOrDefault(x => x.IS_OK == "Y") == null)
            {
                // The type name "LPN" (any case) goes into the message as written; other type
                // names go through C.R first.
                string typeStr = (Type.ToUpper() == "LPN" ? Type : C.R(Type));
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(typeStr + string.Format(C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000087), barcode, typeStr, owner.BARCODE_RULE_ID));
            }
        }

        /// <summary>
        /// 条码校验
        /// </summary>
        /// <param name="ruleid">条码规则id</param>
        /// <param name="ruledetailList"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private List<SyncResult> CheckBarcode(string ruleid, List<SCM.WMS7.Model.Models.barcode_rule_detail> ruledetailList, string barcode)
        {
            // 定义校验结果
            var result = new List<SyncResult>();

            // Loads the filters of all given lines in one query, so the loop below only filters
            // them in memory.
            var lineids = ruledetailList.Select(s => s.LINE_ID).ToList();
            var barcodefilters = _repo.GetByQuery<barcode_rule_filter>(q => q.BARCODE_RULE_ID == ruleid && lineids.Contains(q.LINE_ID.Value), true, false);

            // Each line gets exactly one result: the checks run in a fixed order (type, fixed
            // length, minimum, maximum, fixed character, constraints) and the first failing one
            // records "N" and skips to the next line.
            foreach (var item in ruledetailList)
            {
                #region 1    校验条码类型
                // An empty BARCODE_TYPE skips the type check for this line.
                if (!string.IsNullOrEmpty(item.BARCODE_TYPE) && !CheckBarocdeType(item.BARCODE_TYPE, barcode))
                {
                    // 条码类型与条码规则定义的类型不符
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("条码类型不符")
                    });
                    continue;
                }
                #endregion
                #region 固定长度
                // A FIXED_LENGTH of zero or less turns this check off; otherwise the length must
                // match exactly.
                if (item.FIXED_LENGTH>0 && barcode.Length!=item.FIXED_LENGTH)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("条码长度不符")
                    });
                    continue;
                }
                #endregion
                #region 最短长度
                // MIN_LENGTH and MAX_LENGTH are each ignored when zero or less. Example: minimum
                // 5, maximum 8 and barcode "ABC123456" (9 characters) passes the minimum check and
                // fails here at the maximum.
                if (item.MIN_LENGTH>0 && barcode.Length<item.MIN_LENGTH)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("条码长度不符")
                    });
                    continue;
                }
                #endregion
                #region MaxLength
                if (item.MAX_LENGTH>0 && barcode.Length > item.MAX_LENGTH)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("条码长度不符")
                    });
                    continue;
                }
                #endregion
                #region FixedChar
                // FIXED_CHAR only has to appear somewhere in the barcode as a substring; its
                // position is not checked.
                if (!string.IsNullOrEmpty(item.FIXED_CHAR) && !barcode.Contains(item.FIXED_CHAR))
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("固定字符不符")
                    });
                    continue;
                }
                #endregion
                #region constraint
                // Only the filters of this rule and this line are passed on; a line with no
                // filters passes this step.
                if (!CheckConstraint(barcodefilters.Where(w => w.BARCODE_RULE_ID == item.BARCODE_RULE_ID && w.LINE_ID == item.LINE_ID).ToList(), barcode))
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.BARCODE_RULE_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("限制条件不符")
                    });
                    continue;
                }
                #endregion
                // A passing line also carries the rule line itself in DATA.
                result.Add(new SyncResult()
                {
                    DATA_ID = item.BARCODE_RULE_ID,
                    DATA_LINE_ID = item.LINE_ID.ToString(),
                    IS_OK = "Y",
                    ERROR_MSG = C.R(""),
                    DATA = item
                });
            }
            // The list holds one entry per rule line, in the order of ruledetailList.
            return result;
        }

        /// <summary>
        /// 条码类型对应条码校验
        /// </summary>
        /// <param name="barcodeType"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private bool CheckBarocdeType(string barcodeType, string barcode)
        {
            // The switch is case-sensitive, so "digit" matches no case and falls through to false.
            switch (barcodeType)
            {
                case "Digit":
                    // Digits only, at least one.
                    Regex regexdigit = new Regex("^[0-9]{1,}$");
                    return regexdigit.IsMatch(barcode);
                case "Char":
                    // ASCII letters only, at least one.
                    Regex regexchar = new Regex("^[A-Za-z]{1,}$");
                    return regexchar.IsMatch(barcode);
                case "CharAfterDigit":
                    // One or more letters followed by one or more digits: "AB123" matches, "12AB"
                    // and "A1B2" do not.
                    Regex regexcharafterdigit = new Regex("^[A-Za-z]{1,}[0-9]{1,}$");
                    return regexcharafterdigit.IsMatch(barcode);
                case "DigitAfterChar":
                    // The reverse order: "123AB" matches, "AB123" does not.
                    Regex regexdigitafterchar = new Regex("^[0-9]{1,}[A-Za-z]{1,}$");
                    return regexdigitafterchar.IsMatch(barcode);
                case "Mixed":
                    // Any non-empty barcode counts as mixed.
                    return barcode.Length > 0;
            }
            // An unknown type name never matches, so a rule line with such a type always fails the
            // type check.
            return false;
        }

        /// <summary>
        /// 限制条件符合性判断
        /// </summary>
        /// <param name="filterList"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private bool CheckConstraint(List<barcode_rule_filter> filterList, string barcode)
        {
            // All filters must match (logical AND); the first mismatch returns false, and an empty
            // list returns true.
            foreach (var item in filterList)
            {
                string filtervalue = item.FILTER_VALUE;
                // Each filter builds a string comparison from its OPERATOR and compares the
                // barcode (first argument) with FILTER_VALUE.
                bool isold = ConditionOperateBuilder.Create(item.OPERATOR, typeof(string)).IsMatch(barcode, filtervalue);
                if (!isold)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 校验库位
        /// </summary>
        /// <param name="Loc"></param>
        /// <exception cref="Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
        public void CheckLoc(ref string Loc)
        {
            // A null or empty location fails before any lookup.
            if (string.IsNullOrEmpty(Loc))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000031));
            }
            // The location is looked up by its id; a missing record throws with the value that was
            // given.
            var inventory_loc = _repo.GetByID<location>(Loc);

            if (inventory_loc == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000059), Loc));
            }
            // Overwrites the caller's variable through ref with the LOC of the stored record, so
            // callers go on with the stored value and not the raw input.
            Loc = inventory_loc.LOC;
        }

        /// <summary>
        /// 检验栈板数量个数一致
        /// </summary>
        /// <param name="equipmentQuerys"></param>
        private void FullEquipment(List<ReceiptEquipmentDetailEditDTO> equipmentQuerys)
        {
            // Changes the given DTOs in place: TOTAL_PACKAGE of each item is set from the text in
            // EQUIPMENT_UDF4.
            foreach (var item in equipmentQuerys)
            {
                decimal addpackage = 0;
                string caseid = item.EQUIPMENT_UDF3;
                // Text that does not parse as a decimal throws, and the message names the case id
                // taken from EQUIPMENT_UDF3.
                if (!decimal.TryParse(item.EQUIPMENT_UDF4, out addpackage) || string.IsNullOrEmpty(item.EQUIPMENT_UDF4))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000013)/*包裹号[{0}]对应包裹数量必须为正整数*/, caseid));
                }
                item.TOTAL_PACKAGE = addpackage;
            }
        }

        /// <summary>
        /// 校验栈板数量是否超过存储数量
        /// </summary>
        /// <param name="details"></param>
        /// <param name="equiDetails"></param>
        /// <exception cref="Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
        private void CheckReceivingQty(List<SCM.WMS7.Model.Models.receipt_detail> details, List<ReceiptEquipmentDetailEditDTO> equiDetails)
        {
            // Case ids come from EQUIPMENT_UDF3 of the pallet rows.
            var caseids = equiDetails.Select(s => s.EQUIPMENT_UDF3).Distinct().ToList();
            // Only receipt lines with a case id that one of the pallet rows refers to are checked.
            var needcheckcasedetail = details.Where(w => !w.CASE_ID.CheckIsNull() && caseids.Contains(w.CASE_ID)).ToList();
            if (!needcheckcasedetail.Any())
            {
                return;
            }
            // Grouped by case and SKU, so several lines of one SKU in one case share a single
            // limit.
            var skuCase = needcheckcasedetail.GroupBy(n => new { n.CASE_ID, n.SKU_ID });
            foreach (var detailItem in skuCase)
            {
                decimal totalpackage = 0;
                // Pallet rows match a group through EQUIPMENT_UDF1 (SKU) and EQUIPMENT_UDF3
                // (case).
                var equipmentItems = equiDetails.Where(n => n.EQUIPMENT_UDF1 == detailItem.Key.SKU_ID && n.EQUIPMENT_UDF3 == detailItem.Key.CASE_ID).ToList();
                if (equipmentItems.Any())
                {
                    // A null TOTAL_PACKAGE counts as zero, so FullEquipment has to run first or
                    // every pallet adds nothing.
                    totalpackage = equipmentItems.Sum(n => { return n.TOTAL_PACKAGE.HasValue ? n.TOTAL_PACKAGE.Value : decimal.Zero; });
                }
                decimal remainQty = detailItem.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY) ?? 0;
                // Pallets may not plan more than the open quantity: with 11 open and pallet totals
                // of 12 this throws.
                if (remainQty < totalpackage)
                {
                    throw new BusinessException(string.Format(C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000161)/*当前包裹[{0}]对应资源[{1}]规划栈板数量超最大可收数*/, detailItem.Key.CASE_ID, detailItem.Key.SKU_ID));
                }
            }

        }

        /// <summary>
        /// 单包裹引出栈板信息
        /// </summary>
        /// <param name="details"></param>
        /// <param name="equiDetails"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> BuildRdhFromDetailAndEquipment(List<SCM.WMS7.Model.Models.receipt_detail> details, List<SCM.WMS7.Model.Models.receipt_equipment_detail> equiDetails)
        {
            List<ReceiptDetailHistoryEditDTO> equipmentRdhs = new List<ReceiptDetailHistoryEditDTO>();
            // With no pallet rows the result is empty and the details are not read.
            if (!equiDetails.Any())
            {
                return equipmentRdhs;
            }
            //获取  栈板界面生成的栈板信息
            var equiList = AutoMapperTool.Map<List<SCM.WMS7.Model.Models.receipt_equipment_detail>, List<ReceiptEquipmentDetailEditDTO>>(equiDetails, new List<ReceiptEquipmentDetailEditDTO>());

            //检查栈板是否有数量
            FullEquipment(equiList);
            //检验栈板数量是否超收
            CheckReceivingQty(details, equiList);

            //计量单位转数量使用变量
            decimal qty = 0;
            //检验栈板会随着循环值逐渐减少，直至为0时跳出循环
            decimal qtyCheck = 0;
            // details must not be empty (First throws), and the lot query below uses only this
            // first line's receipt id for all lines.
            var _receiptID = details.First().RECEIPT_ID;
            var _lineids = details.Select(s => s.LINE_ID).ToList();
            // All lot rows for the given lines are read in one query and then looked up per line
            // in memory.
            var receiptLotList = _repo.GetByQuery<SCM.WMS7.Model.Models.receipt_detail_lot>(q => q.RECEIPT_ID == _receiptID && _lineids.Contains(q.LINE_ID), true, true);
          

            // Lines are walked SKU by SKU; within a SKU they keep their original order, which
            // decides which line uses a shared pallet first.
            var lvdl = details.GroupBy(n => n.SKU_ID);
            foreach (var dl in lvdl)
            {
                foreach (var item_detail in dl)
                {
                    // Lines with no open quantity are skipped.
                    qtyCheck = CommonMethod.GetDecReduce(item_detail.EXPECTED_QTY, item_detail.RECEIVED_QTY);
                    if (qtyCheck == decimal.Zero)
                    {
                        continue;
                    }
                    // Candidates are pallets of this receipt and SKU (EQUIPMENT_UDF1) with
                    // quantity left; because TOTAL_PACKAGE is reduced below, a pallet used up by
                    // one line drops out for later lines.
                    var equipmentItems = equiList.Where(c => c.RECEIPT_ID == _receiptID && c.EQUIPMENT_UDF1 == item_detail.SKU_ID && c.TOTAL_PACKAGE > decimal.Zero).ToList();
                    // A line with an LPN only takes pallets whose EQUIPMENT_UDF7 holds that LPN.
                    if (!CommonMethod.CheckIsNull(item_detail.LPN_ID))
                    {
                        equipmentItems = equipmentItems.Where(w => w.EQUIPMENT_UDF7 == item_detail.LPN_ID).ToList();
                    }

                    // A line with a case id only takes pallets whose EQUIPMENT_UDF3 holds that
                    // case.
                    if (!CommonMethod.CheckIsNull(item_detail.CASE_ID))
                    {
                        equipmentItems = equipmentItems.Where(w => w.EQUIPMENT_UDF3 == item_detail.CASE_ID).ToList();
                    }
                    //在收货明细批次中查找
                    var receiptLotItem = receiptLotList.FirstOrDefault(f => f.RECEIPT_ID == item_detail.RECEIPT_ID && f.LINE_ID == item_detail.LINE_ID);

                    // Each pallet gives the smaller of the line's open quantity and its own
                    // remainder. Example: open 10, pallets 6 and 7: the first gives 6 (pallet 0,
                    // open 4), the second gives 4 (pallet 3 left, open 0) and the loop stops.
                    foreach (var item in equipmentItems)
                    {
                        //获取  栈板界面生成的栈板数量 用于栈板转数量
                        qty = qtyCheck;
                        if (qtyCheck > item.TOTAL_PACKAGE)
                        {
                            qty = item.TOTAL_PACKAGE.Value;
                        }
                        item.TOTAL_PACKAGE = CommonMethod.GetDecReduce(item.TOTAL_PACKAGE, qty);
                        qtyCheck = CommonMethod.GetDecReduce(qtyCheck, qty);
                        #region 1 获取收货入库明细表收货数量、及添加收货明细历史表

                        //获取  栈板界面生成的栈板信息
                        var rdhs = GenerateRDH(new List<receipt_detail>() { item_detail }, ref qty);
                        // Only the first generated record is given the pallet's values.
                        if (rdhs.Count > 0)
                        {
                            var rdh = rdhs.First();
                            // Pallet values win over line values where set: name from
                            // EQUIPMENT_UDF2, LPN from EQUIPMENT_UDF7, otherwise the line's own.
                            rdh.SKU_NAME = !string.IsNullOrEmpty(item.EQUIPMENT_UDF2) ? item.EQUIPMENT_UDF2 : item_detail.SKU_NAME;
                            rdh.CASE_ID = item.EQUIPMENT_UDF3;
                            rdh.EXTERNAL_LOT = item.EQUIPMENT_UDF10;
                            rdh.LPN_ID = item.EQUIPMENT_UDF7.CheckIsNull() ? item_detail.LPN_ID : item.EQUIPMENT_UDF7;
                            rdh.SERIAL_NO = item.EQUIPMENT_UDF8;
                            // Lot attributes 05 and 06 come from the pallet, or else from the
                            // line's lot row.
                            rdh.LOT_ATTR05 = string.IsNullOrEmpty(item.EQUIPMENT_UDF5) ? receiptLotItem?.LOT_ATTR05 : item.EQUIPMENT_UDF5;
                            rdh.LOT_ATTR06 = string.IsNullOrEmpty(item.EQUIPMENT_UDF6) ? receiptLotItem?.LOT_ATTR06 : item.EQUIPMENT_UDF6;
                            // A set LOT_ATTR05 is read as the production date; text that FullStr
                            // turns into something that does not parse as a date throws.
                            if (!string.IsNullOrEmpty(rdh.LOT_ATTR05))
                            {
                                DateTime insertDate = DateTime.MinValue;
                                if (!DateTime.TryParse(FullStr(rdh.LOT_ATTR05), out insertDate))
                                {
                                    throw new BusinessException(C.R(Quantum.FrameWorkCore.Common.Constants.MessageResource.Msg0000110)/*日期格式不合法*/);
                                }
                                // A parsed DateTime.MinValue is not written to PRODUCE_DATE.
                                if (insertDate != DateTime.MinValue)
                                {
                                    rdh.PRODUCE_DATE = insertDate;
                                }
                            }
                        }
                        #endregion
                        // All records for this pallet are added, including records that were not
                        // given pallet values.
                        equipmentRdhs.AddRange(rdhs);
                        // Once the line's open quantity is used up, the remaining pallets are left
                        // for later lines.
                        if (qtyCheck == decimal.Zero)
                        {
                            break;
                        }
                    }
                }
            }

            return equipmentRdhs;
        }

        /// <summary>
        /// 按托盘模式收货
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        private List<ReceiptDetailEditDTO> CheckByLpnMode(string lpnId, string receiptId)
        {
            // The LPN is checked by CheckLpn before any lookup.
            CheckLpn(lpnId);

            List<ReceiptDetailEditDTO> responseList = new List<ReceiptDetailEditDTO>();
            // An LPN that holds stock under another receipt is refused; stock under this same
            // receipt does not block it.
            if (_repo.GetQueryableByQuery<vinventory_std>(c => c.LPN_ID == lpnId && c.RECEIPT_ID != receiptId && c.INV_QTY > 0, false).Any())
            {
                throw new BusinessException(string.Format(C.R("Lpn[{0}],在WMS系统已存在库存"), lpnId));
            }
            var receipt = _repo.GetByID<receipt>(receiptId);//主单
            // Only lines of this receipt with this LPN whose status is still below Received count.
            var asngitdDTO = _repo.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId && c.LPN_ID == lpnId && c.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true).ToList();//明细
            // Receipt lines take priority; equipment rows are only read when StringHelper.IsEmpty
            // reports the line list empty.
            if (!StringHelper.IsEmpty(asngitdDTO))
            {
                responseList = asngitdDTO.Select(c => new ReceiptDetailEditDTO()
                {
                    SKU_ID = c.SKU_ID,
                    SKU_NAME = c.SKU_NAME,
                    CASE_ID = c.CASE_ID,
                    RECEIPT_ID = c.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = c.EXTERNAL_RECEIPT_ID,
                    EXPECTED_QTY = c.EXPECTED_QTY.Value

                }).ToList();
            }
            else
            {
                //note: 设备接收
                responseList = _repo.GetByQuery<receipt_equipment_detail>(c => c.RECEIPT_ID == receiptId
                  && c.EQUIPMENT_UDF7 == lpnId
                  && c.EQIPMENT_STATUS == CommonStatus.New.ToString(), true, true).Select(c => new ReceiptDetailEditDTO()
                  {
                      SKU_ID = c.SKU_ID,
                      SKU_NAME = c.EQUIPMENT_DESC,
                      CASE_ID = c.EQUIPMENT_UDF3,
                      RECEIPT_ID = c.RECEIPT_ID,
                      EXTERNAL_RECEIPT_ID = c.EXTERNAL_RECEIPT_ID,
                      EXPECTED_QTY = c.EQUIPMENT_QTY.Value

                  }).ToList();

            }

            // Neither source gave a row, so the LPN has no receiving task on this receipt.
            if (responseList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Lpn[{0}],不存在此ASN收货任务"), lpnId));
            }

            // Rows with the same SKU, name, case, receipt and external receipt id are merged and
            // their expected quantities added: two rows of SKU A in case C1 with 3 and 5 become
            // one row with 8.
            responseList = responseList.GroupBy(c => new { c.SKU_ID, c.SKU_NAME, c.CASE_ID, c.RECEIPT_ID, c.EXTERNAL_RECEIPT_ID }).Select(g =>
            new ReceiptDetailEditDTO()
            {
                SKU_ID = g.Key.SKU_ID,
                SKU_NAME = g.Key.SKU_NAME,
                CASE_ID = g.Key.CASE_ID,
                RECEIPT_ID = g.Key.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = g.Key.EXTERNAL_RECEIPT_ID,
                EXPECTED_QTY = g.Sum(x => x.EXPECTED_QTY)

            }).ToList();

            return responseList;
        }

        public List<ReceiptDetailEditDTO> ReceiveByLpnAndCase(string receiveType, string lpnId, List<ReceiptDetailEditDTO> list, string Loc, string receiptId, string serialFrom)
        {
            // The receiving service is resolved per call and is set up with Init before Execute.
            ASNReceivingService asnReceive = _unity.Resolve<ASNReceivingService>();
            // The lock is keyed by this function's name and the receipt id, with the LPN as extra
            // information, and is requested with NoWait; the using block releases it once Execute
            // returns or throws.
            using (var lock1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiveByLpnAndCase", receiptId, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, otherInfoStr: lpnId))
            {
                // The warehouse id is set on the lock before Lock is called.
                lock1.SetWhId(CommonMethod.GetWhGid(_unity));
                lock1.Lock();
                asnReceive.Init(receiptId, receiveType, list, lpnId, Loc, serialFrom);
                asnReceive.Execute();
            }
            // Print data is read from the service after the using block, that is, after the lock
            // is released.
            return asnReceive.GetPrintCaseData();
        }

        /// <summary>
        /// 按箱模式收货检查并带出信息
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        private List<ReceiptDetailEditDTO> CheckByCaseMode(string caseId, string receiptId)
        {
            #region S

            List<ReceiptDetailEditDTO> responseList = new List<ReceiptDetailEditDTO>();

            // Any stock on this case blocks it, whatever receipt it belongs to.
            if (_repo.Get<vinventory_std>(p => p.CASE_ID == caseId && p.INV_QTY > 0, false) != null)
            {
                throw new BusinessException(string.Format(C.R("CaseId[{0}],在WMS系统已存在上架任务"), caseId));
            }
            var receipt = _repo.GetByID<receipt>(receiptId);//主单
            // Same line lookup as the LPN mode, but matched on CASE_ID.
            var asngitdDTO = _repo.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId && c.CASE_ID == caseId && c.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true).ToList();//明细
            if (!StringHelper.IsEmpty(asngitdDTO))
            {
                responseList = asngitdDTO.Select(c => new ReceiptDetailEditDTO()
                {
                    SKU_ID = c.SKU_ID,
                    SKU_NAME = c.SKU_NAME,
                    CASE_ID = c.CASE_ID,
                    RECEIPT_ID = c.RECEIPT_ID,
                    EXTERNAL_RECEIPT_ID = c.EXTERNAL_RECEIPT_ID,
                    EXPECTED_QTY = c.EXPECTED_QTY.Value

                }).ToList();
            }
            else
            {
                //note: 设备接收
                responseList = _repo.GetByQuery<receipt_equipment_detail>(c => c.RECEIPT_ID == receiptId
                  && c.EQUIPMENT_UDF3 == caseId
                  && c.EQIPMENT_STATUS == CommonStatus.New.ToString(), true, true).Select(c => new ReceiptDetailEditDTO()
                  {
                      SKU_ID = c.SKU_ID,
                      SKU_NAME = c.EQUIPMENT_DESC,
                      CASE_ID = c.EQUIPMENT_UDF3,
                      RECEIPT_ID = c.RECEIPT_ID,
                      EXTERNAL_RECEIPT_ID = c.EXTERNAL_RECEIPT_ID,
                      EXPECTED_QTY = c.EQUIPMENT_QTY.Value

                  }).ToList();

            }


            // Neither source gave a row, so the case has no receiving task on this receipt.
            if (responseList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Case[{0}],不存在此ASN收货任务"), caseId));
            }

            // Rows are merged on the same key as in the LPN mode, adding expected quantities.
            responseList = responseList.GroupBy(c => new { c.SKU_ID, c.SKU_NAME, c.CASE_ID, c.RECEIPT_ID, c.EXTERNAL_RECEIPT_ID }).Select(g =>
            new ReceiptDetailEditDTO()
            {
                SKU_ID = g.Key.SKU_ID,
                SKU_NAME = g.Key.SKU_NAME,
                CASE_ID = g.Key.CASE_ID,
                RECEIPT_ID = g.Key.RECEIPT_ID,
                EXTERNAL_RECEIPT_ID = g.Key.EXTERNAL_RECEIPT_ID,
                EXPECTED_QTY = g.Sum(x => x.EXPECTED_QTY)

            }).ToList();

            #endregion

            return responseList;
        }

        /// <summary>
        /// Fills the lines in list order, each up to its open quantity (expected minus received),
        /// until the amount is used up; receivedQty comes back as what could not be placed.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, ref decimal receivedQty)
        {
            var rdh = new List<ReceiptDetailHistoryEditDTO>();
            // A new ReceivingProcessor is resolved on each call and creates the actual history
            // records.
            var rProcessor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>();
            foreach (var detail in details)
            {
                var canBeReceived = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY);
                // The line can take all that is left: one record for the full remainder, and
                // receivedQty goes to zero. Example: open 4 and 6, receivedQty 7: the first line
                // takes 4 (3 left), the second takes the 3.
                if (canBeReceived >= receivedQty)
                {
                    rdh.AddRange(rProcessor.GenerateRDH(detail, receivedQty, null, null, null));
                    receivedQty = 0;
                    break;
                }
                // Otherwise the line takes its whole open quantity and the rest carries on to the
                // next line.
                rdh.AddRange(rProcessor.GenerateRDH(detail, canBeReceived, null, null, null));
                receivedQty -= canBeReceived;
                if (receivedQty == 0)
                    break;
            }
            // When the lines run out first, receivedQty keeps the part that was not placed.
            return rdh;
        }
    }
}
