/*
 * Checks scanned barcodes against barcode rule lines and prepares and runs receiving for a case or
 * a pallet (LPN) against an inbound receipt. Barcode checking loads the filters for all given rule
 * lines in one query, then tests each line in a fixed order and returns one pass or fail result
 * per line. The case and LPN checks both reject IDs that already hold inventory, read the
 * receipt's unreceived detail rows, and fall back to equipment detail rows when there are none.
 * They then merge rows into one per SKU/case/receipt with summed expected quantities. Receiving
 * takes a lock on the receipt and LPN, runs an ASNReceivingService through Init then Execute, and
 * returns its print data.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Oracle.ManagedDataAccess.Client;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.LogicProcessing;
using SCM.WMS7.DTO.New;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Entity;
using SCM.WMS7.Service.CustomsDeclaration.Lorrovex;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ConditionOperate;
using SCM.WMS7.Service.Common.LogBase;
using SCM.WMS7.Service.Common.ParamConvert;
using SCM.WMS7.Service.QuarizaWmsBcmSendToAldadexInter03;
using SCM.WMS7.Service.IService;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Lock;
using SCM.Contract.WMS7.IService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using VBA;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.Repository.Entity;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ParamConvert;
using SCM.WMS7.Service.Common.LogBase;
using SCM.WMS7.DTO.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.ConditionOperate;
using SCM.WMS7.DTO.Other;
using System.Text.RegularExpressions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Lock;
using SCM.WMS7.DTO.New;
using SCM.WMS7.Service.QuarizaWmsBcmSendToAldadexInter03;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 保税仓集运入区
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 条码对象校验
        /// </summary>
        /// <param name="ruleid"></param>
        /// <param name="ruledetailList"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        private List<SyncResult> CheckBarcode(string ruleid, List<barcode_rule_detail> ruledetailList, string barcode)
        {
            // Rule line IDs are collected so the filters for every line of this rule come back in
            // a single query instead of one query per line.
            var syncResults = new List<SyncResult>();
            var lineids = ruledetailList.Select(s => s.LINE_ID).ToList();
            var filterList = _repo.GetByQuery<barcode_rule_filter>(q => q.BARCODE_RULE_ID == ruleid && lineids.Contains(q.LINE_ID.Value), true, false).ToList();
            // Each rule line yields exactly one SyncResult. The checks run in order: type, fixed
            // length, minimum, maximum, fixed text, then filters. The first failure is recorded
            // and `continue` skips the rest; for example, FIXED_LENGTH 10 with an 8-character
            // barcode fails on length, and the filters are never evaluated.
            foreach (var item in ruledetailList)
            {
                //检验类型
                if (!string.IsNullOrEmpty(item.BARCODE_TYPE) && !CheckBarocdeType(item.BARCODE_TYPE, barcode))
                {
                    // DATA_ID carries the rule ID and DATA_LINE_ID the line number as text, so the
                    // caller can tell which rule line a result belongs to.
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("条码不满足条件") });
                    continue;
                }
                //检验条码长度，固定长度
                if (item.FIXED_LENGTH > 0 && barcode.Length != item.FIXED_LENGTH)
                {
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("不满足条码长度要求") });
                    continue;
                }
                //最小长度
                if (item.MIN_LENGTH > 0 && barcode.Length < item.MIN_LENGTH)
                {
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("不满足条码长度要求") });
                    continue;
                }
                //最大长度
                if (item.MAX_LENGTH > 0 && barcode.Length > item.MAX_LENGTH)
                {
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("不满足条码长度要求") });
                    continue;
                }
                //固定字符串
                if (!string.IsNullOrEmpty(item.FIXED_CHAR) && !barcode.Contains(item.FIXED_CHAR))
                {
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("不满足条码固定字段") });
                    continue;
                }
                //检查删选条件
                if (!CheckConstraint(filterList.Where(w => w.BARCODE_RULE_ID == item.BARCODE_RULE_ID && w.LINE_ID == item.LINE_ID).ToList(), barcode))
                {
                    syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("条码不满足条件") });
                    continue;
                }
                // Only a passing line carries the rule detail object in DATA.
                syncResults.Add(new SyncResult { DATA_ID = item.BARCODE_RULE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = C.R("过账完成"), DATA = item });

            }

            return syncResults;
        }
        bool CheckBarocdeType(string barcodeType, string barcode)
        {
            // An unrecognised type falls to default and returns false, so that rule line always
            // fails. An empty type never reaches here, because the caller skips the type check
            // then.
            switch (barcodeType)
            {
                case "Digit":
                    // Every pattern uses {1,} and is anchored with ^ and $, so an empty barcode
                    // fails all the regex types and the whole string must match.
                    Regex reg1 = new Regex(@"^[0-9]{1,}$");
                    return reg1.IsMatch(barcode);
                case "Char":
                    Regex reg2 = new Regex(@"^[A-Za-z]{1,}$");
                    return reg2.IsMatch(barcode);
                // Matches letters followed by digits: "AB12" passes and "12AB" does not.
                case "CharAfterDigit":
                    Regex reg3 = new Regex(@"^[A-Za-z]{1,}[0-9]{1,}$");
                    return reg3.IsMatch(barcode);
                case "DigitAfterChar":
                    // Matches digits followed by letters: "12AB" passes and "AB12" does not.
                    Regex reg4 = new Regex(@"^[0-9]{1,}[A-Za-z]{1,}$");
                    return reg4.IsMatch(barcode);
                case "Mixed":
                    // Mixed accepts any characters and only requires a non-empty barcode.
                    return barcode.Length > 0;
                default: return false;
            }
        }


        bool CheckConstraint(List<barcode_rule_filter> filterList, string barcode)
        {

            // All filters must match, so they are combined as AND. The first mismatch returns
            // false at once.
            foreach (var q in filterList)
            {
                string filter_value = q.FILTER_VALUE;
                // The operator text is turned into a comparison over strings, and the barcode is
                // tested against the filter's FILTER_VALUE.
                var condition = ConditionOperateBuilder.Create(q.OPERATOR, typeof(string));
                if (!condition.IsMatch(barcode, filter_value))
                {
                    return false;

                }
            }


            return true;
          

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

            // A case that already holds inventory with positive quantity cannot be received again.
            if (_repo.Get<vinventory_std>(p => p.CASE_ID == caseId && p.INV_QTY > 0, false) != null)
            {
                throw new BusinessException(string.Format(C.R("CaseId[{0}],在WMS系统已存在上架任务"), caseId));
            }
            var receipt = _repo.GetByID<receipt>(receiptId);//主单
            // Only detail lines whose status is still below Received are picked up, so lines that
            // are already received are ignored.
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


            // If neither receipt details nor equipment rows match, the case has nothing to receive
            // and the call stops with an error.
            if (responseList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Case[{0}],不存在此ASN收货任务"), caseId));
            }

            // Rows that share SKU, name, case, receipt and external receipt are merged and their
            // expected quantities summed. For example, two rows for SKU A on the same case with 5
            // and 3 become one row with 8.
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
        /// 按托盘模式收货
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        private List<ReceiptDetailEditDTO> CheckByLpnMode(string lpnId, string receiptId)
        {
            // The LPN is validated first, before any inventory or receipt lookup.
            CheckLpn(lpnId);

            List<ReceiptDetailEditDTO> responseList = new List<ReceiptDetailEditDTO>();
            // Unlike case mode, inventory already on this same receipt is allowed. Only positive
            // inventory for the LPN under a different receipt blocks receiving.
            if (_repo.GetQueryableByQuery<vinventory_std>(c => c.LPN_ID == lpnId && c.RECEIPT_ID != receiptId && c.INV_QTY > 0, false).Any())
            {
                throw new BusinessException(string.Format(C.R("Lpn[{0}],在WMS系统已存在库存"), lpnId));
            }
            var receipt = _repo.GetByID<receipt>(receiptId);//主单
            var asngitdDTO = _repo.GetByQuery<receipt_detail>(c => c.RECEIPT_ID == receiptId && c.LPN_ID == lpnId && c.RECEIPT_STATUS_SC < ReceiptStatus.Received, true, true).ToList();//明细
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

            if (responseList.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Lpn[{0}],不存在此ASN收货任务"), lpnId));
            }

            // This uses the same merge as case mode, so one pallet holding several cases gives one
            // row per SKU and case.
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

        /// <summary>
        /// 检验库位
        /// </summary>
        /// <param name="Loc"></param>
        public void CheckLoc(ref string Loc)
        {

            #region 
            // A null or empty location is rejected before any database lookup.
            if (string.IsNullOrEmpty(Loc))
            {
                throw new BusinessException(C.R("传入接收库位为空"));
            }
            // The location is looked up by its ID.
            var locQuery = _repo.GetByID<location>(Loc);
            if (locQuery == null)
            {
                throw new BusinessException(string.Format(C.R("接收库位[{0}],在WMS系统不存在,请重新输入!"), Loc));
            }
            // Loc is passed by ref, so the caller continues with the LOC value stored on the
            // location record, not the text it passed in.
            Loc = locQuery.LOC;

            #endregion
        }

        public List<ReceiptDetailEditDTO> ReceiveByLpnAndCase(string receiveType, string lpnId, List<ReceiptDetailEditDTO> list, string Loc, string receiptId, string serialFrom)
        {
            // A receiving service instance is resolved from the container for this call, and it
            // carries the receipt state between Init, Execute and GetPrintCaseData.
            ASNReceivingService asnReceive = _unity.Resolve<ASNReceivingService>();
            // The lock is keyed on this function name, the receipt ID and the LPN, and it is
            // requested with the NoWait condition. The using block disposes the lock manager when
            // execution ends, including when Execute throws.
            using (var lock1 = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiveByLpnAndCase", receiptId, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, lpnId: lpnId))
            {
                // The warehouse ID is set before Lock() is called.
                lock1.SetWhId(CommonMethod.GetWhGid(_unity));
                lock1.Lock();
                // Init must run before Execute, because it passes in the receive type, lines, LPN,
                // location and serial source that Execute works on.
                asnReceive.Init(receiptId, receiveType, list, lpnId, Loc, serialFrom);
                asnReceive.Execute();
            }
            // Print case data is read from the same service instance after the lock scope has
            // closed.
            return asnReceive.GetPrintCaseData();
        }

        private void FullEquipment(List<ReceiptEquipmentDetailEditDTO> equipmentQuerys)
        {
            // Each equipment row must carry a valid total package count in EQUIPMENT_UDF4, and any
            // bad row aborts the whole call.
            foreach (var equipment in equipmentQuerys)
            {
                decimal EquipmentQty = 0;
                var caseId = equipment.EQUIPMENT_UDF3;
                // A null, empty or non-numeric UDF4 raises an error that names the case from UDF3.
                // For example, "12" parses to 12, while "abc" fails.
                if (!decimal.TryParse(equipment.EQUIPMENT_UDF4, out EquipmentQty) || string.IsNullOrEmpty(equipment.EQUIPMENT_UDF4))
                {
                    throw new BusinessException(string.Format(C.R("箱[{0}]预收总板数不正确"), caseId));
                }
                // The parsed count is written back onto the DTO in place, so the caller's list is
                // updated and nothing is returned.
                equipment.TOTAL_PACKAGE = EquipmentQty;

            }
        }
    }
}
