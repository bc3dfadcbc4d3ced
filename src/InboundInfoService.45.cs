/*
 * Splits the still-open quantity of a receipt line into receipt_detail_lpn rows, one per pallet,
 * case or other unit, as a palletizing rule directs. InsertReceiptDetailLpn works out the pack
 * size and how many units are needed, and updates the line's receipt status. It then either writes
 * the rows itself or passes a pallet-and-case rule to GenerateCaseLpn. GenerateCaseLpn nests case
 * rows inside each pallet, building each row with GenerateReceiptLpn and saving it with
 * SaveReceiptLpn. Every saved row adds its quantity to the line's PALLETIZED_QTY and, when it has
 * an LPN_ID, makes sure an lpn master row exists. Problems are appended to errormsg, separated by
 * ";", rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameworkInfrastructure.Schedule;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameworkInfrastructure;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.DTO.QueryParam.Base;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Tools;
using SCM.Contract.WebWork;
using SCM.Contract.Log.Front;
using SCM.WMS7.Service.BaseInfo;
using SCM.WMS7.Service.Common.Palletized;
using System.Threading;
using AutoMapper.Configuration.Conventions;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other.Web_App;
using Microsoft.AspNetCore.Mvc;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        
        /// <summary>
        /// Builds the LPN rows for one receipt line. Each early return leaves the line unchanged
        /// apart from errormsg, so callers must check errormsg after the call. The pack size comes
        /// from the sku_udf property named by SKU_UDF when that name is given. Otherwise it comes
        /// from the pack detail at packlevel.
        /// </summary>
        private void InsertReceiptDetailLpn(IWmsWorkContext unity, WMSCrudRepository repo, CrudRepository<pack_detail> _pack_detailCrud, CrudRepository<receipt_detail_lot> _receiptdetailLotCrud, CrudRepository<receipt_detail_lpn> _receipt_detail_lpnCrud, CrudRepository<lpn> _lpnCrud, receipt_detail detailmodel, palletized_rule palletizedrulemodel, string packlevel, ref string errormsg, sku_udf skuudf = null, string SKU_UDF = "")
        {
            var isCase = false;
            decimal packPackQty = 0, packCasePackQty = 0;
            // Only the exact rule "LPN_ID/CASE_ID" takes the nested pallet-and-case path. Other
            // rules, such as "LPN_ID" or "CASE_ID", give one row per unit below.
            if (palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID/CASE_ID"))
            {
                isCase = true;
            }

            decimal num, remainder;

            //据指定属性判断整件
            if (!string.IsNullOrEmpty(SKU_UDF))
            {
                if (skuudf != null)
                {
                    // The sku_udf property is read by name through reflection. A value that is
                    // empty or will not parse leaves packPackQty at 0, which the check below
                    // reports as an error.
                    var columnValue = typeof(sku_udf).GetProperty(SKU_UDF).GetValue(skuudf);
                    if (columnValue != null && !string.IsNullOrEmpty(columnValue.ToString()))
                    {
                        decimal.TryParse(Convert.ToString(columnValue), out packPackQty);
                    }
                }
                if (packPackQty <= 0)
                {
                    errormsg += string.Format(C.R("InboundInfoService_000160"), SKU_UDF) + ";";
                    return;
                }
            }
            else
            {
                // A zero pack quantity is rejected here, so the division and modulo further down
                // never divide by zero.
                packPackQty = CommonMethod.GetDecValue(CacheMethod.GetPackDetail(detailmodel.PACK_ID, packlevel, unity).PACK_QTY);
                if (packPackQty == 0)
                {
                    errormsg += C.R("InboundInfoService_000161") + ";";
                    return;
                }
                //按箱类型再取一次箱规
                if (isCase && packlevel == "4")//确保是整件按件来生成
                {
                    packCasePackQty = CommonMethod.GetDecValue(CacheMethod.GetPackDetail(detailmodel.PACK_ID, "3", unity).PACK_QTY);
                    if (packCasePackQty == 0)
                    {
                        errormsg += C.R("InboundInfoService_000161") + ";";
                        return;
                    }
                }

            }

            //除法无法整除，向下取整
            num = Math.Floor((CommonMethod.GetDecValue(detailmodel.EXPECTED_QTY)
                              - CommonMethod.GetDecValue(detailmodel.PALLETIZED_QTY)) / packPackQty);
            //无法整除部分取余
            remainder = (CommonMethod.GetDecValue(detailmodel.EXPECTED_QTY) -
                        CommonMethod.GetDecValue(detailmodel.PALLETIZED_QTY)) % packPackQty;


            // A line that is already Palletized or beyond is never moved back. Otherwise a
            // leftover makes it PartPalletized.
            if (detailmodel.RECEIPT_STATUS_SC < ReceiptStatus.Palletized)
            {
                detailmodel.RECEIPT_STATUS_SC = (remainder != 0
                    ? ReceiptStatus.PartPalletized
                    : ReceiptStatus.Palletized);
            }
            // With IS_HANDLE_MANTISSA "Y", the leftover gets its own extra unit. In the example
            // that gives 3 units, the last holding 5, and the line counts as fully Palletized.
            if (palletizedrulemodel.IS_HANDLE_MANTISSA.Equals("Y") && remainder > 0)
            {
                num += 1;
                //如果需要处理尾数，必须生成LPN
                if (detailmodel.RECEIPT_STATUS_SC < ReceiptStatus.Palletized)
                {
                    detailmodel.RECEIPT_STATUS_SC = ReceiptStatus.Palletized;
                }
            }
            else
            {
                // Without the mantissa option the leftover is dropped, so the last unit gets the
                // full pack quantity. The 5 pieces in the example stay unpalletized.
                remainder = 0;
            }

            // num is below 1 when the open quantity is smaller than one pack and the leftover is
            // not handled, or when nothing is open.
            if (num < 1)
            {
                errormsg = errormsg + C.R("InboundInfoService_000052") + " " + detailmodel.LINE_ID + C.R("InboundInfoService_000162");

                return;
            }

            // The lot row is looked up once and reused for every row made below.
            receipt_detail_lot detailLot = _receiptdetailLotCrud.GetByID(detailmodel.RECEIPT_ID, detailmodel.LINE_ID);

            if (isCase)
            {
                GenerateCaseLpn(num, packCasePackQty, packPackQty, detailmodel, _receiptdetailLotCrud, palletizedrulemodel, ref errormsg, detailLot, _receipt_detail_lpnCrud, _lpnCrud, remainder);
                return;
            }

            for (int index = 1; index <= num; index++)
            {
                // Each unit takes a fresh number from the sequence named by the rule. Under "N/A"
                // no number is taken, so LPN_ID, CASE_ID and OTHER_ID all stay empty.
                var nextnum = palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("N/A") ? "" : _nextNumberGenService.GenNextNumStr(palletizedrulemodel.PALLETIZED_FIELD_SC);
                var detaillpnmodel = new receipt_detail_lpn
                {
                    WH_ID = detailmodel.WH_ID,
                    RECEIPT_ID = detailmodel.RECEIPT_ID,
                    LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN"),
                    RECEIPT_LINE_ID = detailmodel.LINE_ID,
                    OWNER_ID = detailmodel.OWNER_ID,
                    SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                    SKU_ID = detailmodel.SKU_ID,
                    SKU_NAME = detailmodel.SKU_NAME,
                    PALLETIZED_QTY = index == num ? (remainder > 0 ? remainder : packPackQty) : packPackQty,
                    PACK_ID = detailmodel.PACK_ID,
                    UOM_ID = detailmodel.UOM_ID,
                    EA_UOM_ID = detailmodel.EA_UOM_ID,
                    PACK_QTY = detailmodel.PACK_QTY,
                    LPN_ID =
                        palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID") ? nextnum :
                        "",
                    CASE_ID =
                        palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("CASE_ID") ? nextnum :
                        "",
                    OTHER_ID = !palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("CASE_ID") &&
                               !palletizedrulemodel.PALLETIZED_FIELD_SC.Equals("LPN_ID")
                        ? nextnum
                        : "",
                    IS_RECEIVED = "N",
                    LOC = detailmodel.LOC
                };
                // The lot's attributes are copied into the row through an intermediate object. Its
                // LINE_ID is set to the generated one first, so the second mapping does not
                // replace the row's own LINE_ID with the lot's.
                if (detailLot != null)
                {
                    var newdetaillpnmodel = CommonMethod.MapData(detailLot, new receipt_detail_lpn());
                    newdetaillpnmodel.LINE_ID = detaillpnmodel.LINE_ID;
                    detaillpnmodel = CommonMethod.MapData(newdetaillpnmodel, detaillpnmodel);
                }
                AutoFillModelData(detaillpnmodel);
                CommonMethod.CheckQty<receipt_detail_lpn>(detaillpnmodel);

                repo.Insert(detaillpnmodel);
                // PALLETIZED_QTY grows row by row. After the loop it equals the earlier value plus
                // every unit written.
                detailmodel.PALLETIZED_QTY =
                    CommonMethod.GetDecPlus(detailmodel.PALLETIZED_QTY, detaillpnmodel.PALLETIZED_QTY);

                // An lpn master row is created with zero inventory only when none exists yet for
                // this LPN_ID.
                if (!string.IsNullOrEmpty(detaillpnmodel.LPN_ID))
                {
                    var lpnmodel = _lpnCrud.GetByID(detaillpnmodel.LPN_ID);
                    if (lpnmodel == null)
                    {
                        lpnmodel = new lpn()
                        {
                            LPN_ID = detaillpnmodel.LPN_ID,
                            INV_QTY = 0,
                            STATUS = "OK",
                            IS_ACTIVE = "Y"
                        };
                        AutoFillModelData(lpnmodel);
                        _lpnCrud.Insert(lpnmodel);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the rows for a pallet-and-case rule. Every pallet in the loop gets one LPN number.
        /// When pacKCaseqty is non-zero, each pallet is split into case rows that all share that
        /// pallet's LPN number. Otherwise each pallet becomes a single row carrying both an LPN and
        /// a case number.
        /// </summary>
        private void GenerateCaseLpn(decimal num, decimal pacKCaseqty, decimal packLpnqty, receipt_detail detailmodel, CrudRepository<receipt_detail_lot> receiptdetailLotCrud, palletized_rule palletizedrulemodel, ref string errormsg, receipt_detail_lot detailLot, CrudRepository<receipt_detail_lpn> _receipt_detail_lpnCrud, CrudRepository<lpn> _lpnCrud, decimal remainder)
        {
            // For "LPN_ID/CASE_ID", names[0] is the LPN sequence and names[1] is the case
            // sequence.
            List<string> names = new List<string>(palletizedrulemodel.PALLETIZED_FIELD_SC.Split(@"/"));//整件(箱)整托
            var judgeIsCase = false;
            decimal caseremainder = 0;
            var expectqty = Math.Floor(CommonMethod.GetDecValue(detailmodel.EXPECTED_QTY) - CommonMethod.GetDecValue(detailmodel.PALLETIZED_QTY));
            if (pacKCaseqty != 0)
            {
                judgeIsCase = true;
                // The case leftover is taken from the whole open quantity, so only the final
                // pallet can end in a short case.
                caseremainder = CommonMethod.GetDecValue(expectqty) % pacKCaseqty;
            }
            decimal expectqtyTemp = expectqty;
            for (int index = 1; index <= num; index++)
            {
                bool isLast = false;
                decimal casenum = 0M;
                var detailnum = string.Empty;
                string nextnumLpn = _nextNumberGenService.GenNextNumStr(names[0]);
                if (judgeIsCase)
                {
                    // A full pallet holds floor(pallet qty / case qty) cases.
                    casenum = Math.Floor(CommonMethod.GetDecValue(packLpnqty) / CommonMethod.GetDecValue(pacKCaseqty));
                    // The pallet that can take all that is left counts only the remaining cases,
                    // plus one short case when leftovers are handled. Example: open 240, pallet
                    // 100, case 25 and mantissa "Y" give num 3 and a case leftover of 15. Pallets
                    // 1 and 2 each get 4 cases of 25. Pallet 3 has 40 left, so it gets
                    // floor(40/25)=1 case plus 1, and the final case holds 15.
                    if (expectqtyTemp <= packLpnqty)
                    {
                        casenum = Math.Floor(CommonMethod.GetDecValue(expectqtyTemp) / CommonMethod.GetDecValue(pacKCaseqty));
                        if (palletizedrulemodel.IS_HANDLE_MANTISSA.Equals("Y") && caseremainder > 0)
                        {
                            isLast = true;
                            casenum++;
                        }
                    }
                    for (int ncase = 1; ncase <= casenum; ncase++)
                    {
                        detailnum = _nextNumberGenService.GenNextNumStr(names[1]);//箱号
                        var detaillpnmodel = GenerateReceiptLpn(palletizedrulemodel, detailmodel, ncase, casenum, caseremainder, pacKCaseqty, nextnumLpn, detailnum, isLast);
                        SaveReceiptLpn(detailmodel, receiptdetailLotCrud, palletizedrulemodel, detailLot, _receipt_detail_lpnCrud, _lpnCrud, detaillpnmodel);
                    }
                    // The remaining quantity is reduced only while more than one pallet's worth is
                    // left. expectqtyTemp follows it, which is what the check above reads.
                    if (expectqty > packLpnqty)
                    {
                        expectqtyTemp = expectqty = expectqty - packLpnqty;
                    }
                }
                else
                {
                    // Without a case size, only the last pallet may carry the leftover passed in
                    // from InsertReceiptDetailLpn.
                    if (index == num)
                    {
                        isLast = true;
                    }
                    detailnum = _nextNumberGenService.GenNextNumStr(names[1]);//箱号
                    var detaillpnmodel = GenerateReceiptLpn(palletizedrulemodel, detailmodel, index, num, remainder, packLpnqty, nextnumLpn, detailnum, isLast);
                    SaveReceiptLpn(detailmodel, receiptdetailLotCrud, palletizedrulemodel, detailLot, _receipt_detail_lpnCrud, _lpnCrud, detaillpnmodel);
                }
            }
        }
        /// <summary>
        /// Builds one unsaved row with a newly generated LINE_ID. The quantity is the leftover only
        /// for the last unit (index equal to num, with isLast set) and only when the leftover is
        /// positive. Every other row gets packqty. LPN_ID and CASE_ID are filled whenever the
        /// rule's text contains those names.
        /// </summary>
        private receipt_detail_lpn GenerateReceiptLpn(palletized_rule palletizedrulemodel, receipt_detail detailmodel, int index, decimal num, decimal remainder, decimal packqty, string nextnumLpn, string nextnumCase, bool isLast = false)
        {
            return new receipt_detail_lpn
            {
                WH_ID = detailmodel.WH_ID,
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                LINE_ID = _nextNumberGenService.GenNextNumStr("RECEIPT_DETAIL_LPN"),
                RECEIPT_LINE_ID = detailmodel.LINE_ID,
                OWNER_ID = detailmodel.OWNER_ID,
                SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                SKU_ID = detailmodel.SKU_ID,
                SKU_NAME = detailmodel.SKU_NAME,
                PALLETIZED_QTY = index == num && isLast ? (remainder > 0 ? remainder : packqty) : packqty,
                PACK_ID = detailmodel.PACK_ID,
                UOM_ID = detailmodel.UOM_ID,
                EA_UOM_ID = detailmodel.EA_UOM_ID,
                PACK_QTY = detailmodel.PACK_QTY,
                LPN_ID = palletizedrulemodel.PALLETIZED_FIELD_SC.Contains("LPN_ID") ?
                         nextnumLpn : "",
                CASE_ID = palletizedrulemodel.PALLETIZED_FIELD_SC.Contains("CASE_ID") ? nextnumCase : "",
                IS_RECEIVED = "N",
            };
        }
        /// <summary>
        /// Writes one row built by GenerateReceiptLpn. It does what the loop body of
        /// InsertReceiptDetailLpn does: copy the lot data, fill defaults, check quantities, insert,
        /// add to the line's PALLETIZED_QTY and create the lpn master row if needed.
        /// </summary>
        private void SaveReceiptLpn(receipt_detail detailmodel, CrudRepository<receipt_detail_lot> receiptdetailLotCrud, palletized_rule palletizedrulemodel, receipt_detail_lot detailLot, CrudRepository<receipt_detail_lpn> _receipt_detail_lpnCrud, CrudRepository<lpn> _lpnCrud, receipt_detail_lpn detaillpnmodel)
        {
            if (detailLot != null)
            {
                var newdetaillpnmodel = CommonMethod.MapData(detailLot, new receipt_detail_lpn());
                // This keeps the generated LINE_ID, so the lot's LINE_ID does not overwrite it
                // during the second mapping.
                newdetaillpnmodel.LINE_ID = detaillpnmodel.LINE_ID;
                detaillpnmodel = CommonMethod.MapData(newdetaillpnmodel, detaillpnmodel);
            }
            AutoFillModelData(detaillpnmodel);
            CommonMethod.CheckQty<receipt_detail_lpn>(detaillpnmodel);

            _receipt_detail_lpnCrud.Insert(detaillpnmodel);
            detailmodel.PALLETIZED_QTY =
                CommonMethod.GetDecPlus(detailmodel.PALLETIZED_QTY, detaillpnmodel.PALLETIZED_QTY);

            // All case rows of one pallet share an LPN_ID, so this lookup runs once per case. An
            // lpn row is inserted only when the lookup finds none.
            if (!string.IsNullOrEmpty(detaillpnmodel.LPN_ID))
            {
                var lpnmodel = _lpnCrud.GetByID(detaillpnmodel.LPN_ID);
                if (lpnmodel == null)
                {
                    lpnmodel = new lpn()
                    {
                        LPN_ID = detaillpnmodel.LPN_ID,
                        INV_QTY = 0,
                        STATUS = "OK",
                        IS_ACTIVE = "Y"
                    };
                    AutoFillModelData(lpnmodel);
                    _lpnCrud.Insert(lpnmodel);
                }
            }
        }
    }
}
